namespace ZB_WorkAttendanceAPI.Model
{
    /// <summary>
    /// Name/value row of WAServiceConfig. Name is the primary key and must match a case in
    /// InitConfig to take effect.
    /// </summary>
    public class WAServiceConfig
    {
        /// <summary>
        /// 设置名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 设置值
        /// </summary>
        public string Value { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string Description { get; set; }
    }
}
