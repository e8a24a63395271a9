/*
 * Login outcome: a success flag, plus message, token and shelf life as strings that default to
 * empty.
 */
namespace ZB_WorkAttendanceAPI.Model
{
    public class LoginResult
    {
        public bool Result { get; set; }
        public string Msg { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public string ShelfLife { get; set; } = string.Empty;
    }
}
