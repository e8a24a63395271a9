/*
 * Result envelope with a message, a data list, an error list and an authorisation flag; both lists
 * start empty.
 */
using System.Collections.Generic;

namespace ZB_WorkAttendanceAPI.Model
{
    public class AttendanceResult
    {
        public string Msg { get; set; } = string.Empty;
        public List<string> Data { get; set; } = new List<string>();
        public List<string> Error { get; set; } = new List<string>();
        public bool Authorize { get; set; }
    }
}
