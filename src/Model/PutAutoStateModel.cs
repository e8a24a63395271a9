/*
 * A device id paired with a list of auto-state entries; the list starts null.
 */
using System.Collections.Generic;

namespace ZB_WorkAttendanceAPI.Model
{
    public class PutAutoStateModel
    {
        public string Dev_Id { get; set; }
        public List<AutoStateModel> data { get; set; }
    }
}
