namespace ZB_WorkAttendanceAPI.Model
{
    /// <summary>
    /// Outcome of a service connection test; Msg has no default and may be null.
    /// </summary>
    public class ServiceConnectTestModel
    {
        /// <summary>
        /// 运行状态
        /// </summary>
        public bool Result { get; set; }
        /// <summary>
        /// 测试结果描述
        /// </summary>
        public string Msg { get; set; }
    }
}
