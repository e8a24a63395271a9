/*
 * Polls a remote server once a minute for commands addressed to each registered attendance device,
 * runs them on the device over a CZKEM connection, and posts a result for every command back to
 * the same URL. StartGetOrderTask starts one background thread, which reloads the device list from
 * WADeviceInfo on each pass. For each device it keeps polling until the server sends nothing, OK,
 * or text that does not begin with C:. Two command kinds are handled, UPDATE USERINFO and QUERY
 * USERINFO; the device's current user list is read once per batch into a shared cache and cleared
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;
using zkemkeeper;
using ZB_WorkAttendedAPI.Helper;

namespace ZB_WorkAttendanceAPI.DeviceComm
{
    public static class GetOrder
    {
        /// <summary>
        /// Device rows from the most recent pass; they are replaced each minute, and their count
        /// decides whether the inner do loop repeats.
        /// </summary>
        private static List<WADeviceInfo> wADeviceInfos = new List<WADeviceInfo>();

        /// <summary>
        /// Cache of the users stored on the device being served; the first command of a batch fills
        /// it, and it is set back to null once the batch is done, so each batch reads the device
        /// afresh.
        /// </summary>
        private static List<UserInfoInMachine> userInfosInMachine = null;
       
        private static HttpClientHelper httpClient;

        private static Thread thread;

        /// <summary>
        /// The HTTP client is replaced on every call, but the thread is created only the first
        /// time, so repeated calls never start a second poller.
        /// </summary>
        public static void StartGetOrderTask()
        {
            LogHelper.Logger.Info("Start StartGetOrderTask()");
            httpClient = new HttpClientHelper();
            if (thread == null)
            {
                thread = new Thread(StartGetOrder);
                thread.Start();
            }
        }

        /// <summary>
        /// Runs forever: an exception anywhere in a pass is logged, and the outer loop starts
        /// another pass after the next one-minute sleep. Because the method is async void, code
        /// after each await may continue on a different thread than the one created here.
        /// </summary>
        private static async void StartGetOrder()
        {
            while (true)
            {
                try
                {
                    // Both this loop and the outer one repeat, so an empty device list only makes
                    // the do body run again with the same one-minute wait.
                    do
                    {
                        // The wait comes before the query, so the first poll happens a minute
                        // after start.
                        Thread.Sleep(60 * 1000);
                        wADeviceInfos = SQLiteHelper.SQLite.ExecuteQuery<WADeviceInfo>("select * from WADeviceInfo;");
                        foreach (var item in wADeviceInfos)
                        {
                            var hasOrder = true;
                            while (hasOrder)
                            {
                                // The serial number in the query string identifies the asking
                                // device; a reply carrying commands has lines shaped like C:id
                                // verb table fields.
                                var resultStr = await httpClient.PostAsync(ZBAPI.AutoGetOrderUrl + "?SN=" + item.Dev_SerialNumber, "");
                                if (string.IsNullOrWhiteSpace(resultStr))
                                {
                                    hasOrder = false;
                                    continue;
                                }
                                resultStr = resultStr.Trim();
                                if (resultStr.StartsWith("OK"))
                                {
                                    hasOrder = false;
                                    continue;
                                }
                                if (!resultStr.StartsWith("C:"))
                                {
                                    hasOrder = false;
                                    continue;
                                }
                                var monitor = new MonitorTaskModel
                                {
                                    IP = item.Dev_IP,
                                    Port = int.Parse(item.Dev_Port),
                                    SerialNumber =  item.Dev_SerialNumber,
                                    CZKEM = new CZKEM()
                                };
                                // A failed connection drops the whole batch without posting any
                                // result for it, and polling moves on to the next device.
                                if (!monitor.CZKEM.Connect_Net(monitor.IP, monitor.Port))
                                {
                                    LogHelper.Logger.Error($"{monitor.IP}:{monitor.Port}设备连接失败, 执行服务器下发的命令失败!");
                                    hasOrder = false;
                                    continue;
                                }

                                // 命令编号及执行结果 0:成功 -1:失败 每条命令都回复服务器 以免重复下发
                                Dictionary<string, int> CIDs = new Dictionary<string, int>();
                                var orders = resultStr.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var order in orders)
                                {
                                    if (userInfosInMachine == null)
                                        userInfosInMachine = GetAllUserInfoFromMachine(ref monitor);
                                    // Worked example: "C:42 UPDATE USERINFO PIN=7\tName=A B"
                                    // splits on spaces into C:42, UPDATE, USERINFO, PIN=7\tName=A
                                    // and B; CID[1] is "42", which is recorded as -1 until the
                                    // command succeeds.
                                    var keys = order.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                                    var CID = keys[0].Split(':');
                                    CIDs[CID[1]] = -1;
                                    if (keys[1] == "UPDATE" && keys[2] == "USERINFO")
                                    {
                                        try
                                        {
                                            // Tokens after the third are rejoined with spaces
                                            // before splitting on tabs, so a Name containing
                                            // spaces survives: the example above yields PIN=7 and
                                            // Name=A B.
                                            var contents = string.Join(" ", keys.Skip(3).ToArray()).Split('\t');
                                            var keyValues = new Dictionary<string, string>();
                                            foreach (var content in contents)
                                            {
                                                // A field with no value, such as Name=, gives a pair
                                                // of length 1 and an empty value; a repeated key
                                                // makes Add throw, which the catch below logs while
                                                // the command stays at -1.
                                                var pair = content.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                                                keyValues.Add(pair[0], pair.Length >= 2 ? pair[1] : "");
                                            }
                                            if (keyValues.ContainsKey("PIN") && keyValues.ContainsKey("Name"))
                                            {
                                                int iPIN = 0;
                                                string sPwd = string.Empty;
                                                bool bEnable = true;
                                                int iRole = 0;
                                                string cardID = "0";
                                                // A user already on the device keeps its password,
                                                // role, enabled flag and card number; a new PIN gets
                                                // an empty password, role 0, enabled, and card "0".
                                                var userInfoInMachine = userInfosInMachine.FirstOrDefault(t => t.ID == keyValues["PIN"]);
                                                if (userInfoInMachine != null)
                                                {
                                                    sPwd = userInfoInMachine.Pwd;
                                                    iRole = userInfoInMachine.Role;
                                                    bEnable = userInfoInMachine.isEnable;
                                                    cardID = userInfoInMachine.cardID;
                                                }
                                                // The PIN must parse as an integer before anything
                                                // is written, though the string form is what is sent
                                                // to the device.
                                                if (Int32.TryParse(keyValues["PIN"], out iPIN))
                                                {
                                                    LogHelper.Logger.Info("同步 " + keyValues["PIN"] + " : " + keyValues["Name"] + "   |" + iRole + "|" + bEnable);
                                                    // The card number is set before SSR_SetUserInfo for
                                                    // this user; a false return here is not logged and
                                                    // does not stop the user update.
                                                    if (monitor.CZKEM.SetStrCardNumber(cardID))
                                                    {
                                                        LogHelper.Logger.Info($"录入CardID:{cardID}");
                                                    }
                                                    if (!monitor.CZKEM.SSR_SetUserInfo(1, keyValues["PIN"], keyValues["Name"], sPwd, iRole, bEnable))
                                                    {
                                                        LogHelper.Logger.Info("同步失败: " + keyValues["PIN"] + " : " + keyValues["Name"] + "   |" + iRole + "|" + bEnable);
                                                        if (monitor.CZKEM.IsNewFirmwareMachine(1))
                                                        {
                                                            var nexterr = 0;
                                                            monitor.CZKEM.GetLastError(ref nexterr);
                                                            LogHelper.Logger.Info($"错误码:{nexterr}");
                                                        }
                                                    }
                                                    else
                                                        CIDs[CID[1]] = 0;
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogHelper.Logger.Error(ex, "执行命令出错");
                                        }
                                    }
                                    else if (keys[1] == "QUERY" && keys[2] == "USERINFO")
                                    {
                                        // Only the fourth token is read, and there is no local
                                        // catch: a missing PIN key or malformed field throws into
                                        // the outer handler, which ends the pass before the device
                                        // is disconnected or any results are posted.
                                        var contents = keys[3].Split('\t');
                                        var keyValues = new Dictionary<string, string>();
                                        foreach (var content in contents)
                                        {
                                            var pair = content.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                                            keyValues.Add(pair[0], pair.Length >= 2 ? pair[1] : "");
                                        }
                                        string sName = string.Empty;
                                        string sPwrd = string.Empty;
                                        int iPrivilege = 0;
                                        bool bEnable = true;

                                        // A successful read only marks the command 0; the values
                                        // read are neither used nor sent back.
                                        if (monitor.CZKEM.SSR_GetUserInfo(1, keyValues["PIN"], out sName, out sPwrd, out iPrivilege,
                                                        out bEnable))
                                            CIDs[CID[1]] = 0;
                                    }
                                }
                                // Clearing the cache forces the next batch, possibly for another
                                // device, to read its own user list.
                                userInfosInMachine = null;
                                monitor.CZKEM.Disconnect();
                                var postData = new StringBuilder();
                                foreach (var cid in CIDs)
                                {
                                    // Each command id gets one line, e.g. ID=42&Return=0&CMD=DATA;
                                    // after posting, the loop polls the same device again for more
                                    // commands.
                                    postData.AppendLine($"ID={cid.Key}&Return={cid.Value}&CMD=DATA");
                                }
                                await httpClient.PostAsync(ZBAPI.AutoGetOrderUrl, postData.ToString());
                            }
                        }

                    } while (wADeviceInfos.Count == 0);

                }
                catch (Exception ex)
                {
                    LogHelper.Logger.Error(ex, "执行服务器命令异常");
                }
            }
        }
        /// <summary>
        ///  获取设备中保存的用户信息
        /// </summary>
        /// <param name="monitor"></param>
        /// <returns></returns>
        private static List<UserInfoInMachine> GetAllUserInfoFromMachine(ref MonitorTaskModel monitor)
        {
            // ReadAllUserID is called once before the SSR_GetAllUserInfo loop, which returns one
            // user per call until it returns false.
            monitor.CZKEM.ReadAllUserID(1);
            var userInfoInMachines = new List<UserInfoInMachine>();
            bool bSuccess = true;
            while (bSuccess)
            {
                UserInfoInMachine userInfo = new UserInfoInMachine();
                string strId = "";
                string strName = "";
                string strPwd = "";
                int iRole = -1;
                bool bEnable = false;
                bSuccess = monitor.CZKEM.SSR_GetAllUserInfo(1, out strId, out strName, out strPwd, out iRole,
                    out bEnable);

                if (bSuccess)
                {
                    userInfo.ID = strId;
                    userInfo.Name = strName;
                    userInfo.Pwd = strPwd;
                    userInfo.Role = iRole;
                    userInfo.isEnable = bEnable;
                }
                // The card number is read after each user, including after the final failed call,
                // but only users from successful calls are added.
                var cardId = "";
                if (monitor.CZKEM.GetStrCardNumber(out cardId))
                {
                    userInfo.cardID = cardId;
                }
                if (bSuccess)
                    userInfoInMachines.Add(userInfo);
            }
            return userInfoInMachines;
        }
    }
}
