/*
 * Base result with a success flag and a message that defaults to empty.
 */
namespace ZB_WorkAttendanceAPI.Model
{
    public class ResultModel
    {
        public bool result { get; set; }

        public string msg { get; set; } = string.Empty;
    }
}
