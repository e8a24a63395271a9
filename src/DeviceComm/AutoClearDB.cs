/*
 * Runs a timer that fires ten seconds after start and then every six hours. On each run, if the
 * last clearing day stored in WAServiceConfig is before today, it deletes old WAData rows whose
 * WA_Upload is 4 and stores today as the clearing day. It then trims the log. Because the stored
 * day is the gate, the delete runs at most once per calendar day.
 */
using System;
using System.Linq;
using System.Threading;
using ZB_WorkAttendanceAPI.Helper;
using System.Data;
using System.Data.SQLite;
using ZB_WorkAttendedAPI.Helper;

namespace ZB_WorkAttendanceAPI.DeviceComm
{
    /// <summary>
    /// 自动清理过期数据
    /// </summary>
    public class AutoClearDB
    {
        /// <summary>
        /// Static, so the timer belongs to the process rather than to an instance and stays
        /// referenced while it runs.
        /// </summary>
        private static System.Threading.Timer timer;

        public static void StartAutoClearDB()
        {
            // A restart replaces the previous timer.
            timer?.Dispose();
            timer = new System.Threading.Timer(new TimerCallback(CheckAndClearDB));
            timer.Change(new TimeSpan(0, 0, 10), new TimeSpan(6, 0, 0));
        }

        private static void CheckAndClearDB(object status)
        {
            try
            {
                LogHelper.Logger.Info("自动清理过期数据");
                DataTable dt = SQLiteHelper.SQLite.ExecuteQuery("select Value from WAServiceConfig where Name = 'LastClearDBDate';");
                // A missing or unparsable LastClearDBDate ends the run here, which also skips the
                // log trimming below.
                if (dt == null || dt.Rows.Count == 0)
                    return;
                string date = dt.Rows[0][0].ToString();

                DateTime d;
                if (!DateTime.TryParse(date, out d))
                    return;
                var ld = d.Date;
                var nd = DateTime.Now;
                if (ld < nd.Date)//比较日期是否大于上次清理数据库日期
                {
                    nd = DateTime.Now;
                    nd = nd.AddDays(-ZBAPI.DataRetentionDay);
                    var dd = nd.Date;//获取清理数据
                    // With DataRetentionDay 30, the cutoff is today minus 30 days and only rows
                    // dated strictly before it are deleted; date() drops the time of day on both
                    // sides.
                    SQLiteHelper.SQLite.ExecuteNonQuery("delete from WAData where date(WA_DateTime) < date(@clearDate) and WA_Upload = 4;", new SQLiteParameter("@clearDate", dd.ToString("yyyy-MM-dd")));//清理数据库
                    // Storing today makes later runs on the same day fail the check above.
                    SQLiteHelper.SQLite.ExecuteNonQuery("update WAServiceConfig set Value = @lastClearDate where Name = 'LastClearDBDate';", new SQLiteParameter("@lastClearDate", DateTime.Now.ToString("yyyy-MM-dd")));//更新清理日期
                }
                //清理日志
                LogHelper.Logger.ClearLog();
            }
            catch (Exception ex)
            {
                LogHelper.Logger.Error(ex, "自动清理异常");
            }
        }
    }
}
