/*
 * Adds a device id and an initially empty list of AutoStateModel entries to ResultModel.
 */
using System.Collections.Generic;

namespace ZB_WorkAttendanceAPI.Model
{
    public class AutoState : ResultModel
    {
        public string Dev_Id { get; set; }
        public List<AutoStateModel> data { get; set; } = new List<AutoStateModel>();
    }
}
