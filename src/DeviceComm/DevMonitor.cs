using System;
using System.Data.SQLite;
using System.Threading;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;
using ZB_WorkAttendedAPI.Helper;
using zkemkeeper;

namespace ZB_WorkAttendanceAPI.DeviceComm
{
    public partial class DeviceMonitor
    {
        /// <summary>
        /// 实时监控考勤机打卡记录
        /// </summary>
        private void DevMonitor(ref MonitorTaskModel monitor)
        {
            try
            {
                if (monitor.CZKEM == null)
                {
                    monitor.CZKEM = new CZKEM();
                }
                // The event handler cannot capture the ref parameter, so it takes copies of the ids.
                string devId = monitor.DevId;
                string serialNumber = monitor.SerialNumber;
                _IZKEMEvents_OnAttTransactionExEventHandler onAttTransaction = (EnrollNumber, IsInValid, AttState, VerifyMethod, Year, Month, Day, Hour, Minute, Second, WorkCode) =>
                    CZKEM_OnAttTransactionEx(EnrollNumber, IsInValid, AttState, VerifyMethod, Year, Month, Day, Hour, Minute, Second, WorkCode, devId, serialNumber);
                CancellationToken cancel = monitor.taskCancel.Token;
                bool connected = false;

                while (!cancel.IsCancellationRequested)
                {
                    string serial;
                    // A connected device that no longer answers counts as lost and is connected
                    // again on the next pass.
                    if (connected && !monitor.CZKEM.GetSerialNumber(1, out serial))
                    {
                        monitor.CZKEM.OnAttTransactionEx -= onAttTransaction;
                        monitor.CZKEM.Disconnect();
                        connected = false;
                    }
                    if (!connected)
                    {
                        connected = monitor.CZKEM.Connect_Net(monitor.IP, monitor.Port) && monitor.CZKEM.RegEvent(1, 65535);
                        if (connected)
                        {
                            monitor.CZKEM.OnAttTransactionEx += onAttTransaction;
                            LogHelper.Logger.Info(string.Format("{0}:{1}设备连接成功, 开始实时监控", monitor.IP, monitor.Port));
                        }
                        else
                        {
                            LogHelper.Logger.Error(string.Format("{0}:{1}设备连接失败, {2}秒后重新连接", monitor.IP, monitor.Port, ZBAPI.ReconnTimeSpan));
                        }
                        // IsConnect: 0 connected, 1 failed.
                        SQLiteHelper.SQLite.ExecuteNonQuery("update WADeviceInfo set IsConnect = @isConnect where Dev_ID = @devId;",
                            new[] { new SQLiteParameter("@isConnect", connected ? 0 : 1), new SQLiteParameter("@devId", devId ?? string.Empty) });
                    }
                    cancel.WaitHandle.WaitOne(ZBAPI.ReconnTimeSpan * 1000);
                }

                monitor.CZKEM.OnAttTransactionEx -= onAttTransaction;
                monitor.CZKEM.Disconnect();
                LogHelper.Logger.Info(string.Format("{0}:{1}设备实时监控已停止", monitor.IP, monitor.Port));
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex, string.Format("设备实时监控异常, 设备{0}:{1}", monitor.IP, monitor.Port));
            }
        }
    }
}
