/*
 * Holds a username and password pair.
 */
namespace ZB_WorkAttendanceAPI.Model
{
    public class LoginInfo
    {
        public string username { get; set; }
        public string password { get; set; }
    }
}
