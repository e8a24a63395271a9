/*
 * Plain data holders: one device's connection test outcome, and an internal pairing of an address
 * string with an integer port.
 */
namespace ZB_WorkAttendanceAPI.Model
{
    public class DevConnectTestModel
    {
        /// <summary>
        /// 设备ID
        /// </summary>
        public string DevId { get; set; }
        /// <summary>
        /// 运行状态
        /// </summary>
        public bool Result { get; set; }
        /// <summary>
        /// 测试结果描述
        /// </summary>
        public string Msg { get; set; }
    }

    internal class IPAndPortModel
    {
        internal string IP { get; set; }
        internal int Port { get; set; }
    }
}
