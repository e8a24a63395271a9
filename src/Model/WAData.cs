using System;

namespace ZB_WorkAttendanceAPI.Model
{
    /// <summary>
    /// 考勤记录表
    /// </summary>
    public class WAData
    {
        /// <summary>
        /// 唯一识别码
        /// </summary>
        public Guid GUID { get; set; }
        /// <summary>
        /// 考勤员工编号
        /// </summary>
        public string User_ID { get; set; }
        /// <summary>
        /// 考勤状态 (0: 考勤失败 1: 考勤成功)
        /// </summary>
        public int WA_Status { get; set; }
        /// <summary>
        /// WA_Style (0:上班 1:下班 2:25 3:26 4:27 5:28 6:29)
        /// </summary>
        public int WA_Style { get; set; }
        /// <summary>
        /// 考勤日期
        /// </summary>
        public string WA_DateTime { get; set; }
        /// <summary>
        /// 考勤设备编号
        /// </summary>
        public string WA_DevID { get; set; }
        /// <summary>
        /// 考勤设备序列号
        /// </summary>
        public string Dev_SerialNumber { get; set; }
        /// <summary>
        /// 是否上传记录 0.未完成 1.已完成
        /// </summary>
        public int WA_Upload { get; set; }
        /// <summary>
        /// 上传次数
        /// </summary>
        public int WA_UploadNum { get; set; }
        /// <summary>
        /// 更新时间
        /// </summary>
        public string LastUpdateTime { get; set; }
    }
}
