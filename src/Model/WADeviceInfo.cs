namespace ZB_WorkAttendanceAPI.Model
{
    /// <summary>
    /// Row of the WADeviceInfo table; properties match its columns and Dev_ID is the primary key.
    /// IsConnect uses 0 for connected, the reverse of a usual flag. Dev_Port is text, as in the
    /// table.
    /// </summary>
    public class WADeviceInfo
    {
        /// <summary>
        /// 设备编号
        /// </summary>
        public string Dev_ID { get; set; }
        /// <summary>
        /// 设备序列号
        /// </summary>
        public string Dev_SerialNumber { get; set; }
        /// <summary>
        /// 是否异步
        /// </summary>
        public int IsAsync { get; set; }
        /// <summary>
        /// 是否已连接 0:已连接 1:失败
        /// </summary>
        public int IsConnect { get; set; }
        /// <summary>
        /// 考勤机名称
        /// </summary>
        public string Dev_Name { get; set; }
        /// <summary>
        /// 考勤机IP
        /// </summary>
        public string Dev_IP { get; set; }
        /// <summary>
        /// 考勤机端口
        /// </summary>
        public string Dev_Port { get; set; }
        /// <summary>
        /// 考勤机描述
        /// </summary>
        public string Dev_Description { get; set; }

        /// <summary>
        /// 最后更新时间
        /// </summary>
        public string LastUpdateTime { get; set; }
    }
}
