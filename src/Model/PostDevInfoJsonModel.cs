/*
 * Device description in which every field, including the async flag and the port, is held as a
 * string.
 */
namespace ZB_WorkAttendanceAPI.Model
{
    public class PostDevInfoJsonModel
    {
        public string Dev_Id { get; set; }
        public string Dev_SerialNumber { get; set; }
        public string IsAsync { get; set; }
        public string Dev_Name { get; set; }
        public string Dev_Ip { get; set; }
        public string Dev_Port { get; set; }
        public string Dev_Description { get; set; }
    }
}
