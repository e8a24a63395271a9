/*
 * One auto-state entry: id, name, integer enable flag, and time kept as text.
 */
namespace ZB_WorkAttendanceAPI.Model
{
    public class AutoStateModel
    {
        public int ID { get; set; }
        public string StateName { get; set; }
        public int AutoStateEnable { get; set; }
        public string StateTime { get; set; }
    }
}
