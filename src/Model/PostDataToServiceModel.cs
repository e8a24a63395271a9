/*
 * Attendance record for sending to the server: GUID, device id and serial, service name, user, and
 * date and time as text, plus integer status and device type, with Device defaulting to 2.
 */
using System;

namespace ZB_WorkAttendanceAPI.Model
{
    public class PostDataToServiceModel
    {
        public Guid GUID { get; set; }
        public string DevId { get; set; }
        public string DevSerialNumber { get; set; }
        public string MedService { get; set; }
        public string UserID { get; set; }
        public string Date { get; set; }
        public string ClockTime { get; set; }
        /// <summary>
        /// 考勤状态
        /// </summary>
        public int SystemClock { get; set; }
        /// <summary>
        /// 考勤设备类型  默认为 2 U盘式采集器
        /// </summary>
        public int Device { get; set; } = 2;
    }
}
