/*
 * Checks whether a device answers at a given IP and port by opening a network connection with a
 * CZKEM object on a background task and closing it again at once. GET echoes the DevId it was
 * given with a true or false result and a fixed message; nothing is read from or written to the
 * device or the database.
 */
using System;
using System.Data.SQLite;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;
using zkemkeeper;

namespace ZB_WorkAttendanceAPI.Controller
{
    public class DevConnectTestController : ApiController
    {
        // GET: api/DevConnectTest
        public async Task<DevConnectTestModel> Get(string DevId, string DevIp, string DevPort)
        {
            if (await TryConnectAsync(DevIp, DevPort))
            {
                return new DevConnectTestModel
                {
                    DevId = DevId,
                    Result = true,
                    Msg = "连接成功"
                };
            }
            else
            {
                return new DevConnectTestModel
                {
                    DevId = DevId,
                    Result = false,
                    Msg = "连接失败"
                };
            }
        }
        
        private Task<bool> TryConnectAsync(string DevIp, string DevPort)
        {
            return Task.Factory.StartNew(() =>
            {
                var dev = new CZKEM();
                // int.Parse throws on a missing or non-numeric port, which faults the task instead
                // of returning false.
                if (dev.Connect_Net(DevIp, int.Parse(DevPort)))
                {
                    dev.Disconnect();
                    return true;
                }
                else
                {
                    return false;
                }
            });
        }

    }
}
