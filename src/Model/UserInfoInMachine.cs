namespace ZB_WorkAttendanceAPI.Model
{
    /// <summary>
    /// User record as held on the device. ID and cardID are strings, so leading zeros are kept.
    /// </summary>
    public class UserInfoInMachine
    {
        /// <summary>
        /// 员工编号
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 密码
        /// </summary>
        public string Pwd { get; set; }
        /// <summary>
        /// 权限 0:普通 2:注册 14:超级用户
        /// </summary>
        public int Role { get; set; }
        /// <summary>
        /// 该用户是否有效
        /// </summary>
        public bool isEnable { get; set; }
        /// <summary>
        /// 卡号
        /// </summary>
        public string cardID { get; set; }
    }
}
