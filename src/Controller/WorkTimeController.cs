/*
 * Reads and writes the six shortcut-key (F1 to F6) state settings on an attendance terminal
 * through the zkemkeeper COM object. Both actions look up the device by Dev_ID in the SQLite table
 * WADeviceInfo and connect over the network with the stored IP and port. They then loop over keys
 * 1 to 6 and disconnect in a finally block. A missing device, a failed connection or a failed key
 * returns result=false with a message.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using Newtonsoft.Json;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;
namespace ZB_WorkAttendanceAPI.Controller
{
    //快捷按键
    public class WorkTimeController : ApiController
    {
        ///<summary>
        /// 获取快捷按键设置
        ///</summary>
        public AutoState Get(string DevId)
        {
            // A new COM object is created for each request, so no connection is shared between
            // calls.
            zkemkeeper.CZKEM device = new zkemkeeper.CZKEM();

            var DevList = SQLiteHelper.SQLite.ExecuteQuery<WADeviceInfo>(@"select * from WADeviceInfo where Dev_ID = @DevId;", new SQLiteParameter("@DevId", DevId));
            if (DevList?.Count <= 0)
            {
                return new AutoState
                {
                    result = false,
                    msg = "中间服务未找到该设备",
                    Dev_Id = DevId
                };
            }

            // Only the first matching row is used, and int.Parse throws on a non-numeric Dev_Port
            // before any connection is attempted.
            if (!device.Connect_Net(DevList[0].Dev_IP, int.Parse(DevList[0].Dev_Port)))
            {
                return new AutoState
                {
                    result = false,
                    msg = "设备连接失败,请检查网络",
                    Dev_Id = DevId
                };
            }
            // The device session is closed on every path once it is open.
            try
            {
                // These ref buffers are reused for all six keys, so each SDK call overwrites
                // whatever the previous key left in them.
                int ID = -1;
                int K1 = -1;
                var StateName = string.Empty;
                int Time = -1;
                string date = string.Empty;
                List<AutoStateModel> stateModels = new List<AutoStateModel>();
                //(F1-F6)
                for (int i = 1; i <= 6; i++)
                {
                    if (device.SSR_GetShortkey(i, ref ID, ref K1, ref StateName, ref Time, ref date))
                    {
                        var state = new AutoStateModel();
                        // ID is set from the loop index 1 to 6, not from the ID value the device
                        // returned.
                        state.ID = i;
                        // The name is cut at its first NUL, so "Work\0\0\0" becomes "Work"; a NUL
                        // at index 0 leaves the string unchanged.
                        state.StateName = StateName.IndexOf('\0') > 0 ? StateName.Substring(0, StateName.IndexOf('\0')) : StateName;
                        state.AutoStateEnable = Time;
                        state.StateTime = date;
                        stateModels.Add(state);
                    }
                    else
                    {
                        // One failed key discards the keys already read, and no partial list is
                        // returned; finally still disconnects.
                        return new AutoState
                        {
                            result = false,
                            msg = "获取信息失败",
                            Dev_Id = DevId
                        };
                    }
                }

                return new AutoState
                {
                    result = true,
                    msg = "",
                    data = stateModels,
                    Dev_Id = DevId
                };
            }
            finally
            {
                device.Disconnect();
            }
        }

        ///<summary>
        /// 修改快捷按键设置
        ///</summary>
        public ResultModel Put(PutAutoStateModel stateModels)
        {
            zkemkeeper.CZKEM device = new zkemkeeper.CZKEM();
            var DevList = SQLiteHelper.SQLite.ExecuteQuery<WADeviceInfo>(@"select * from WADeviceInfo where Dev_ID = @DevId;", new SQLiteParameter("@DevId", stateModels.Dev_Id));
            if (DevList?.Count <= 0)
            {
                return new ResultModel
                {
                    result = false,
                    msg = "中间服务未找到该设备"
                };
            }

            if (!device.Connect_Net(DevList[0].Dev_IP, int.Parse(DevList[0].Dev_Port)))
            {
                return new ResultModel
                {
                    result = false,
                    msg = "设备连接失败,请检查网络"
                };
            }

            // The device session is closed on every path once it is open.
            try
            {
                for (int i = 1; i <= 6; i++)
                {
                    // Entries are matched by ID 1 to 6, so their order in the request does not
                    // matter and any other IDs are ignored.
                    var data = stateModels.data.FirstOrDefault(t => t.ID == i);
                    // Each key is sent as slot i, the constant 1 and i - 1, followed by the name,
                    // enable value and time taken from the request.
                    if (!device.SSR_SetShortkey(i, 1, i - 1, data.StateName, data.AutoStateEnable, data.StateTime))
                    {
                        // Keys before the failing one have already been written to the device and
                        // are left as written.
                        return new ResultModel
                        {
                            result = false,
                            msg = "更新信息失败"
                        };
                    }
                }

                return new ResultModel
                {
                    result = true,
                    msg = ""
                };
            }
            finally
            {
                device.Disconnect();
            }
        }
    }
}
