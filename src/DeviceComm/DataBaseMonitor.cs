/*
 * Prepares WAData rows for upload on a thread-pool task started by Task.Factory.StartNew. Rows in
 * state 1 that are older than three minutes are first moved to state 2. Every state-2 row is then
 * copied into a post model, and the whole list is passed to DeviceMonitor in one call. Any
 * failure, including a null list from the mapper, is logged, and the task still completes.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;
using ZB_WorkAttendedAPI.Helper;
using ZB_WorkAttendanceAPI;

namespace ZB_WorkAttendanceAPI.DeviceComm
{
    public class DataBaseMonitor
    {
        public Task UploadDataAsync()
        {
            return Task.Factory.StartNew(Upload);
        }

        private void Upload()
        {
            try
            {
                // The cutoff uses the yyyy-MM-dd HH:mm:ss layout that SQLite datetime() reads, so
                // rows clocked within the last three minutes stay in state 1 until a later call.
                SQLiteHelper.SQLite.ExecuteNonQuery("update WAData set WA_Upload = 2 where WA_Upload = 1 and datetime(WA_DateTime) < datetime(@limitTime);", new SQLiteParameter("@limitTime", DateTime.Now.AddMinutes(-3).ToString("yyyy-MM-dd HH:mm:ss")));

                // This selects every state-2 row, including rows moved by earlier calls that are
                // still in that state.
                List<WAData> list = SQLiteHelper.SQLite.ExecuteQuery<WAData>("select * from WAData where WA_Upload = 2");
                List<PostDataToServiceModel> postList = new List<PostDataToServiceModel>();
                foreach (var item in list)
                {
                    PostDataToServiceModel data = new PostDataToServiceModel();
                    data.GUID = item.GUID;
                    data.DevId = item.WA_DevID;
                    data.DevSerialNumber = item.Dev_SerialNumber;
                    data.MedService = ZBAPI.MServiceName;
                    data.UserID = item.User_ID;
                    data.ClockTime = item.WA_DateTime;
                    // Keeps the text before the first space, so a yyyy-MM-dd HH:mm:ss timestamp
                    // yields its yyyy-MM-dd part; text with no space, or starting with one, is
                    // used whole.
                    data.Date = item.WA_DateTime.IndexOf(' ') > 0 ? item.WA_DateTime.Substring(0, item.WA_DateTime.IndexOf(' ')) : item.WA_DateTime;
                    data.Device = 2;
                    data.SystemClock = item.WA_Style;
                    postList.Add(data);
                }
                // This call is made even when no rows were found and the list is empty.
                DeviceMonitor.Instance.UpLoadDataToServiceAsync(postList);
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex, "上传数据异常");
            }
        }
    }
}
