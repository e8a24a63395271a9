/*
 * Keeps attendance punch records flowing from networked time clocks into a local SQLite cache and
 * on to a remote service. StartDevMonitor reads the WADeviceInfo table, starts one long-running
 * monitor task per device, and schedules a timer. The timer callback, TimingAsyncData, pulls
 * recent punches from every device through AsyncData, stores the new ones in WAData and then
 * starts a database upload. A loop in AsyncDevInfo posts unregistered device serial numbers once a
 * minute. CZKEM_OnAttTransactionEx stores a single live punch and sends it at once through
 * UpLoadDataToServiceAsync. All service calls share the ZBAPI token, which GetLoginTokenAsync
 * refreshes when it expires or a reply is not authorized.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;
using ZB_WorkAttendedAPI.Helper;

namespace ZB_WorkAttendanceAPI.DeviceComm
{
    public partial class DeviceMonitor
    {
        /// <summary>
        /// Long-running monitors keyed by the trimmed Dev_ID. The field is static, so every
        /// instance shares one set, and StartDevMonitor replaces it on each restart.
        /// </summary>
        private static Dictionary<string, MonitorTaskModel> devMonitorList = new Dictionary<string, MonitorTaskModel>();
        /// <summary>
        /// Created when the type initializes, so Instance normally returns this object without
        /// reaching its null branch.
        /// </summary>
        private static DeviceMonitor deviceMonitor = new DeviceMonitor();

        /// <summary>
        /// One helper is shared by the registration, upload and login posts made by this instance.
        /// </summary>
        private HttpClientHelper httpClient = new HttpClientHelper();

        /// <summary>
        /// Holds the AsyncDevInfo loop so that repeated StartDevMonitor calls do not start a second
        /// copy.
        /// </summary>
        private Task asyncDevInfoTask;

        public static DeviceMonitor Instance
        {
            get
            {
                if (deviceMonitor == null)
                {
                    deviceMonitor = new DeviceMonitor();
                }
                return deviceMonitor;
            }
        }

        /// <summary>
        /// Restarts all monitoring. It cancels the old monitors, rebuilds them from the database,
        /// and then starts the timed sync, the registration loop, database cleanup and order
        /// fetching. If the device table is empty, none of these later services is started or
        /// restarted.
        /// </summary>
        public void StartDevMonitor()
        {
            try
            {
                if (devMonitorList != null)
                {
                    foreach (var kv in devMonitorList)
                    {
                        // Cancelling only signals the token. The old task is not awaited, so it
                        // stops only where its own code checks the token.
                        kv.Value.taskCancel.Cancel();
                        LogHelper.Logger.Info("取消设备" + kv.Key + "的监视进程");
                    }
                    // A fresh dictionary is needed so that ContainsKey below does not see the
                    // cancelled entries.
                    devMonitorList = new Dictionary<string, MonitorTaskModel>();
                }
                List<WADeviceInfo> deviceList = SQLiteHelper.SQLite.ExecuteQuery<WADeviceInfo>("select * from WADeviceInfo;");

                if (deviceList != null && deviceList.Any())
                {
                    foreach (var dev in deviceList)
                    {
                        string devID = dev.Dev_ID.Trim();
                        int port = 0;
                        // A device is skipped if its port does not parse as an integer or if its
                        // trimmed ID already appeared earlier in this pass. Only the first row for
                        // a given ID gets a monitor.
                        if (!devMonitorList.ContainsKey(devID) && int.TryParse(dev.Dev_Port, out port))
                        {
                            MonitorTaskModel monitorTask = new MonitorTaskModel();

                            monitorTask.IP = dev.Dev_IP.Trim();
                            monitorTask.Port = port;
                            monitorTask.DevId = devID;
                            monitorTask.SerialNumber = dev.Dev_SerialNumber;
                            monitorTask.taskCancel = new CancellationTokenSource();
                            // The lambda captures the per-iteration local, so each device's task
                            // works on its own model. Passing the token to StartNew only prevents
                            // a start that has not begun yet. A running DevMonitor must check the
                            // token itself.
                            monitorTask.task = Task.Factory.StartNew(() => DevMonitor(ref monitorTask), monitorTask.taskCancel.Token);

                            devMonitorList.Add(devID, monitorTask);

                            LogHelper.Logger.Info("启动设备" + devID + "的监视进程");
                        }
                    }

                    // The first sync runs 15 seconds after start, then every AsyncTimeSpan
                    // minutes. A restart replaces the previous timer.
                    ZBAPI.timerCM?.Dispose();
                    ZBAPI.timerCM = new System.Threading.Timer(TimingAsyncData);
                    // The TimeSpan arguments are hours, minutes and seconds, so an AsyncTimeSpan
                    // of 10 gives a first tick after 15 seconds and then one every 10 minutes.
                    ZBAPI.timerCM.Change(new TimeSpan(0, 0, 15), new TimeSpan(0, ZBAPI.AsyncTimeSpan, 0));

                    // The registration loop runs for the life of the process, so it is started once.
                    if (asyncDevInfoTask == null)
                        asyncDevInfoTask = Task.Factory.StartNew(AsyncDevInfo);

                    AutoClearDB.StartAutoClearDB();

                    GetOrder.StartGetOrderTask();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex, "启动定时任务失败");
            }
        }

        /// <summary>
        /// Timer callback that pulls punches from every device in parallel and blocks until all of
        /// them finish. It then hands the cached rows to DataBaseMonitor for upload. Rows whose
        /// port does not parse are skipped.
        /// </summary>
        private void TimingAsyncData(object status)
        {
            try
            {
                LogHelper.Logger.Info("TimingAsyncData Task Start");

                var deviceList = SQLiteHelper.SQLite.ExecuteQuery("select * from WADeviceInfo;");

                if (deviceList != null)
                {
                    List<Task> taskList = new List<Task>();
                    foreach (DataRow dr in deviceList.Rows)
                    {
                        string devID = dr["Dev_ID"].ToString().Trim();
                        int port = 0;
                        if (int.TryParse(dr["Dev_Port"].ToString(), out port))
                        {
                            MonitorTaskModel monitorTask = new MonitorTaskModel();

                            monitorTask.IP = dr["Dev_IP"].ToString().Trim();
                            monitorTask.Port = port;
                            monitorTask.DevId = devID;
                            // Each tick builds a new monitor and COM object per device, separate
                            // from the long-running monitors in devMonitorList; AsyncData disconnects it.
                            monitorTask.taskCancel = new CancellationTokenSource();
                            monitorTask.task = Task.Factory.StartNew(() => AsyncData(ref monitorTask), monitorTask.taskCancel.Token);

                            taskList.Add(monitorTask.task);
                        }
                    }

                    // The upload must not start until every device's records have reached WAData.
                    // AsyncData catches its own exceptions, so one failing device does not make
                    // WaitAll throw.
                    Task.WaitAll(taskList.ToArray());

                    DataBaseMonitor dataBaseMonitor = new DataBaseMonitor();
                    dataBaseMonitor.UploadDataAsync();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex, "定时同步打卡机中的数据异常 定时任务异常");
            }
        }

        /// <summary>
        /// Once a minute, posts the serial numbers of devices with IsAsync = 0 to the service. Each
        /// serial the service lists back in Data is marked IsAsync = 1, so the next pass sends only
        /// the devices that remain.
        /// </summary>
        private async void AsyncDevInfo()
        {
            while (true)
            {
                // This runs once a minute for the life of the process. Errors are logged and caught
                // so the loop never ends.
                Thread.Sleep(1 * 60 * 1000);
                try
                {
                    List<WADeviceInfo> deviceList = SQLiteHelper.SQLite.ExecuteQuery<WADeviceInfo>("select * from WADeviceInfo where IsAsync = 0");

                    if (deviceList != null && deviceList.Any())
                    {
                        List<string> serialNumberList = new List<string>();
                        deviceList.ForEach(t => serialNumberList.Add(t.Dev_SerialNumber));

                        // If the stored expiry time has passed, a new login happens before the
                        // post.
                        if (ZBAPI.TokenShelfLife <= DateTime.Now)
                        {
                            await this.GetLoginTokenAsync();
                        }

                        string returnJson = await httpClient.PostAsync(ZBAPI.AsyncDevIdUrl, JsonConvert.SerializeObject(serialNumberList), ZBAPI.Token);
                        AttendanceResult result = JsonConvert.DeserializeObject<AttendanceResult>(returnJson);
                        // A missing or unauthorized reply causes one new login and one retry. Any
                        // failure after that lands in the catch below, and the loop goes on to the
                        // next minute.
                        if (result == null || !result.Authorize)
                        {
                            await this.GetLoginTokenAsync();
                            returnJson = await httpClient.PostAsync(ZBAPI.AsyncDevIdUrl, JsonConvert.SerializeObject(serialNumberList), ZBAPI.Token);
                            result = JsonConvert.DeserializeObject<AttendanceResult>(returnJson);
                        }
                        foreach (string serial in result.Data)
                        {
                            SQLiteHelper.SQLite.ExecuteNonQuery("update WADeviceInfo set IsAsync = 1 where Dev_SerialNumber = @serial;",
                                new[] { new SQLiteParameter("@serial", serial ?? string.Empty) });
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Logger.Error(ex, "同步考勤设备编号异常");
                }
            }
        }

        /// <summary>
        /// 定时同步打卡记录
        /// </summary>
        private void AsyncData(ref MonitorTaskModel monitor)
        {
            try
            {
                if (monitor.CZKEM == null)
                {
                    // A zkemkeeper CZKEM object is created through the SDK's interop class, so the
                    // SDK must be registered on the machine.
                    monitor.CZKEM = new zkemkeeper.CZKEM();
                }

                List<WAData> normalDataList = new List<WAData>();

                // If the connection fails, the method returns early, but the finally block still
                // calls Disconnect.
                if (!monitor.CZKEM.Connect_Net(monitor.IP, monitor.Port))
                {
                    LogHelper.Logger.Error(string.Format("{0}:{1}设备连接失败, 数据自动同步失败!", monitor.IP, monitor.Port));
                    return;
                }
                string serialNumber = string.Empty;
                // Whenever the device reports a serial number, the device table row and the model
                // are both updated. Inserted records then carry the serial the device reported,
                // not the stored one.
                if (monitor.CZKEM.GetSerialNumber(1, out serialNumber))
                {
                    SQLiteHelper.SQLite.ExecuteNonQuery("update WADeviceInfo set Dev_SerialNumber = @serialNumber where Dev_ID = @devId;",
                        new[] { new SQLiteParameter("@serialNumber", serialNumber ?? string.Empty), new SQLiteParameter("@devId", monitor.DevId ?? string.Empty) });
                    monitor.SerialNumber = serialNumber;
                }

                // Newer firmware can read only the records inside the time window. Older firmware
                // goes to the else branch, which reads the whole log and filters each record by
                // time in code.
                if (monitor.CZKEM.IsNewFirmwareMachine(1))
                {
                    DateTime endDate = DateTime.Now;
                    DateTime startDate = endDate.AddMinutes(0 - ZBAPI.AsyncDataRange - 1);

                    if (monitor.CZKEM.ReadTimeGLogData(1, startDate.ToString("yyyy-MM-dd HH:mm:ss"), endDate.ToString("yyyy-MM-dd HH:mm:ss")))
                    {
                        bool loop = true;
                        while (loop)
                        {
                            try
                            {
                                string EnrollNumber;
                                int Verifymode, InOutMode, DwYear, DwMonth, DwDay, DwHour, DwMinute, DwSecond;
                                int idwWorkcode = 0;
                                // Each call returns the next buffered record. The loop ends when
                                // the call returns false.
                                loop = monitor.CZKEM.SSR_GetGeneralLogData(1, out EnrollNumber, out Verifymode, out InOutMode, out DwYear,
                                    out DwMonth, out DwDay, out DwHour, out DwMinute, out DwSecond, ref idwWorkcode);

                                if (loop)
                                {
                                    double userId = 0;
                                    // Records whose enroll number is blank or not numeric are
                                    // dropped. Here continue returns to the while check with loop
                                    // still true, so reading moves on to the next record.
                                    if (string.IsNullOrWhiteSpace(EnrollNumber) || !double.TryParse(EnrollNumber, out userId))
                                    {
                                        continue;
                                    }

                                    WAData waData = new WAData();
                                    waData.User_ID = EnrollNumber;
                                    waData.WA_Style = Verifymode;
                                    waData.WA_Status = InOutMode;
                                    waData.WA_Upload = 2;
                                    waData.WA_UploadNum = 0;
                                    // Every part except the year is padded to two digits, so month
                                    // 3 and minute 5 become 03 and 05. This matches the string
                                    // form that the duplicate check compares against.
                                    waData.WA_DateTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", DwYear, DwMonth.ToString().PadLeft(2, '0'), DwDay.ToString().PadLeft(2, '0'), DwHour.ToString().PadLeft(2, '0'), DwMinute.ToString().PadLeft(2, '0'), DwSecond.ToString().PadLeft(2, '0'));

                                    normalDataList.Add(waData);
                                }
                            }
                            catch (Exception exi)
                            {
                                LogHelper.Logger.Error(exi, string.Format("同步打卡机数据到缓存数据库异常, 设备{0}:{1}", monitor.IP, monitor.Port));
                            }
                        }
                    }
                }
                else
                {
                    if (monitor.CZKEM.ReadAllGLogData(1))
                    {
                        bool loop = true;
                        DateTime startDate = DateTime.Now.AddMinutes(0 - ZBAPI.AsyncDataRange - 1);

                        while (loop)
                        {
                            try
                            {
                                // Only this branch checks for cancellation inside the read loop,
                                // because it may walk the device's entire log.
                                if (monitor.taskCancel.IsCancellationRequested)
                                {
                                    return;
                                }

                                string EnrollNumber;
                                int Verifymode, InOutMode, DwYear, DwMonth, DwDay, DwHour, DwMinute, DwSecond;
                                int idwWorkcode = 0;
                                loop = monitor.CZKEM.SSR_GetGeneralLogData(1, out EnrollNumber, out Verifymode, out InOutMode, out DwYear,
                                    out DwMonth, out DwDay, out DwHour, out DwMinute, out DwSecond, ref idwWorkcode);

                                // Records older than startDate are read but not kept, which limits
                                // the result to the same window the new-firmware branch requests.
                                if (loop && startDate <= new DateTime(DwYear, DwMonth, DwDay, DwHour, DwMinute, DwSecond))
                                {
                                    double userId = 0;
                                    if (string.IsNullOrWhiteSpace(EnrollNumber) || !double.TryParse(EnrollNumber, out userId))
                                    {
                                        continue;
                                    }

                                    WAData waData = new WAData();
                                    waData.User_ID = EnrollNumber;
                                    waData.WA_Style = Verifymode;
                                    waData.WA_Status = InOutMode;
                                    waData.WA_Upload = 2;
                                    waData.WA_UploadNum = 0;
                                    waData.WA_DateTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", DwYear, DwMonth.ToString().PadLeft(2, '0'), DwDay.ToString().PadLeft(2, '0'), DwHour.ToString().PadLeft(2, '0'), DwMinute.ToString().PadLeft(2, '0'), DwSecond.ToString().PadLeft(2, '0'));
                                    normalDataList.Add(waData);
                                }
                            }
                            catch (Exception exi)
                            {
                                LogHelper.Logger.Error(exi, string.Format("同步打卡机数据到缓存数据库异常, 设备{0}:{1}", monitor.IP, monitor.Port));
                            }
                        }
                    }
                }

                // Cancellation is checked before each insert, so a cancelled sync may leave only
                // part of the list cached.
                foreach (WAData waData in normalDataList)
                {
                    if (monitor.taskCancel.IsCancellationRequested)
                    {
                        return;
                    }
                    // The duplicate check compares user and formatted time only, so a punch
                    // already stored by the live event handler, or by an earlier tick, is not
                    // inserted again.
                    if (SQLiteHelper.SQLite.DataCount("select User_ID from WAData where User_ID = @userId and WA_DateTime = @dateTime ",
                        new[] { new SQLiteParameter("@userId", waData.User_ID ?? string.Empty), new SQLiteParameter("@dateTime", waData.WA_DateTime ?? string.Empty) }) == 0)
                    {
                        // The values follow the table's column order: GUID, user, status, style,
                        // time, device ID, serial, upload flag 2, upload count 0, and the insert
                        // time.
                        SQLiteHelper.SQLite.ExecuteNonQuery(string.Format("insert into WAData values(@guid, @userId, {0}, {1}, @dateTime, @devId, @serialNumber, 2, 0, '{2}');", waData.WA_Status, waData.WA_Style, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                            new[]
                            {
                                new SQLiteParameter("@guid", Guid.NewGuid().ToString()),
                                new SQLiteParameter("@userId", waData.User_ID ?? string.Empty),
                                new SQLiteParameter("@dateTime", waData.WA_DateTime ?? string.Empty),
                                new SQLiteParameter("@devId", monitor.DevId ?? string.Empty),
                                new SQLiteParameter("@serialNumber", monitor.SerialNumber ?? string.Empty)
                            });
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex, string.Format("同步打卡机数据到缓存数据库异常, 设备{0}:{1}", monitor.IP, monitor.Port));
            }
            finally
            {
                // Each tick opens its own session, which is closed again here on every path.
                monitor.CZKEM?.Disconnect();
            }
        }

        /// <summary>
        /// Stores one live punch with upload flag 1 and then sends it straight to the service under
        /// the same GUID. UpLoadDataToServiceAsync is not awaited, so this method returns while the
        /// post is still in progress.
        /// </summary>
        private void CZKEM_OnAttTransactionEx(string EnrollNumber, int IsInValid, int AttState, int VerifyMethod, int Year, int Month, int Day, int Hour, int Minute, int Second, int WorkCode, string Dev_Id, string SerialNumber)
        {
            try
            {
                Guid guid = Guid.NewGuid();
                string str_Time = string.Format("{0}-{1}-{2} {3}:{4}:{5}", Year, Month.ToString().PadLeft(2, '0'), Day.ToString().PadLeft(2, '0'), Hour.ToString().PadLeft(2, '0'), Minute.ToString().PadLeft(2, '0'), Second.ToString().PadLeft(2, '0'));
                SQLiteHelper.SQLite.ExecuteNonQuery(string.Format("insert into WAData values(@guid, @userId, {0}, {1}, @dateTime, @devId, @serialNumber, 1 , 0 ,'{2}');", AttState, VerifyMethod, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                    new[]
                    {
                        new SQLiteParameter("@guid", guid.ToString()),
                        new SQLiteParameter("@userId", EnrollNumber ?? string.Empty),
                        new SQLiteParameter("@dateTime", str_Time),
                        new SQLiteParameter("@devId", Dev_Id ?? string.Empty),
                        new SQLiteParameter("@serialNumber", SerialNumber ?? string.Empty)
                    });

                List<PostDataToServiceModel> postDataToServiceList = new List<PostDataToServiceModel>();

                PostDataToServiceModel postDataToService = new PostDataToServiceModel();

                postDataToService.GUID = guid;
                postDataToService.DevId = Dev_Id;
                postDataToService.DevSerialNumber = SerialNumber;
                postDataToService.MedService = ZBAPI.MServiceName;
                postDataToService.UserID = EnrollNumber;
                postDataToService.ClockTime = str_Time;
                // Date holds only the day part of the punch time. ClockTime carries the full time.
                postDataToService.Date = string.Format("{0}-{1}-{2}", Year, Month.ToString().PadLeft(2, '0'), Day.ToString().PadLeft(2, '0'));
                postDataToService.Device = 2;
                postDataToService.SystemClock = VerifyMethod;
                postDataToServiceList.Add(postDataToService);

                UpLoadDataToServiceAsync(postDataToServiceList);
            }
            catch (Exception exi)
            {
                LogHelper.Logger.Error(exi, "打卡机触发事件异常");
            }
        }

        /// <summary>
        /// Posts records to the service, then updates each record's row by GUID. The upload flag
        /// becomes 4 if the reply's Data lists that GUID and 2 otherwise. WA_UploadNum goes up by
        /// one on every attempt. As an async void method, its exceptions never reach the caller;
        /// they are logged here.
        /// </summary>
        public async void UpLoadDataToServiceAsync(List<PostDataToServiceModel> postDataToService)
        {
            try
            {
                if (postDataToService != null && postDataToService.Any())
                {
                    if (ZBAPI.TokenShelfLife <= DateTime.Now)
                    {
                        await this.GetLoginTokenAsync();
                    }
                    string returnJson = await httpClient.PostAsync(ZBAPI.UploadDataUrl, JsonConvert.SerializeObject(postDataToService), ZBAPI.Token);

                    AttendanceResult result = JsonConvert.DeserializeObject<AttendanceResult>(returnJson);
                    // Same token handling as the registration loop: one new login and one retry.
                    if (result == null || !result.Authorize)
                    {
                        await this.GetLoginTokenAsync();
                        returnJson = await httpClient.PostAsync(ZBAPI.UploadDataUrl, JsonConvert.SerializeObject(postDataToService), ZBAPI.Token);
                        result = JsonConvert.DeserializeObject<AttendanceResult>(returnJson);
                    }
                    foreach (PostDataToServiceModel model in postDataToService)
                    {
                        DataTable dt = SQLiteHelper.SQLite.ExecuteQuery(string.Format("select WA_UploadNum from WAData where GUID = '{0}';", model.GUID));

                        int uploadNum = 0;
                        int flag = 2;

                        // If no row matches the GUID, the count starts from 0, so the update
                        // writes 1 and simply affects no row.
                        if (dt?.Rows?.Count > 0)
                            int.TryParse(dt.Rows[0]["WA_UploadNum"].ToString(), out uploadNum);

                        // If the retried result is still null, every record keeps flag 2 but still
                        // has its attempt counted.
                        if (result != null && result.Data.Contains(model.GUID.ToString()))
                            flag = 4;
                        else
                            flag = 2;

                        // The prefix increment writes the new count. For example, a stored 2
                        // becomes 3.
                        SQLiteHelper.SQLite.ExecuteNonQuery(string.Format("update WAData set WA_Upload = {0}, WA_UploadNum = {1} where GUID = '{2}';", flag, ++uploadNum, model.GUID));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Logs in with the configured credentials and an empty token. On success, it sets the
        /// shared ZBAPI token and expiry and saves both to WAServiceConfig. If the login fails or
        /// its reply has no token, the current token is left unchanged.
        /// </summary>
        public async Task GetLoginTokenAsync()
        {
            try
            {

                string resultStr = await this.httpClient.PostAsync(ZBAPI.LoginUrl, JsonConvert.SerializeObject(
                    new LoginInfo
                    {
                        username = ZBAPI.UserName,
                        password = ZBAPI.PassWord
                    }), "");
                LoginResult result = JsonConvert.DeserializeObject<LoginResult>(resultStr);
                if ((result?.Result ?? false) && !string.IsNullOrWhiteSpace(result.Token))
                {
                    ZBAPI.Token = result.Token;
                    // If ShelfLife does not parse, TryParse sets the expiry to DateTime.MinValue.
                    // That is always at or before now, so the next service call logs in again
                    // first.
                    DateTime.TryParse(result.ShelfLife, out ZBAPI.TokenShelfLife);
                    SQLiteHelper.SQLite.ExecuteNonQuery("update WAServiceConfig set Value = @value where Name = 'Token';",
                        new[] { new SQLiteParameter("@value", result.Token) });
                    SQLiteHelper.SQLite.ExecuteNonQuery("update WAServiceConfig set Value = @value where Name = 'TokenShelfLife';",
                        new[] { new SQLiteParameter("@value", result.ShelfLife ?? string.Empty) });
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers go on with whatever token they already had.
                LogHelper.Logger.Error(ex);
            }
        }
    }
}
