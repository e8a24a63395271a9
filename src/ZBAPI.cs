/*
 * Starts the attendance service on a background task. It prepares the local SQLite cache, loads
 * settings from the WAServiceConfig table into static fields, starts the OWIN Web API host
 * configured by Startup, and then starts the device monitor. The static fields hold their initial
 * values until InitConfig overwrites them. InitConfig also builds UploadDataUrl, LoginUrl,
 * AsyncDevIdUrl and AutoGetOrderUrl from the server address and port. ReloadAbsolute rereads the
 * settings and restarts device monitoring without touching the database.
 */
using Microsoft.Owin.Hosting;
using Owin;
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Cors;
using ZB_WorkAttendanceAPI.DeviceComm;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;
using ZB_WorkAttendedAPI.Helper;

namespace ZB_WorkAttendanceAPI
{
    /// <summary>
    /// 考勤模块对外接口
    /// </summary>
    public class ZBAPI
    {
        /// <summary>
        /// 定时上传考勤记录时间间隔 (单位: 分钟)
        /// </summary>
        internal static int AsyncTimeSpan = 60;
        /// <summary>
        /// 同步考勤数据日期范围 (单位: 分钟) 当前时间的多少分钟之前的数据需要检查  防止数据遗漏
        /// </summary>
        internal static int AsyncDataRange = 120;
        /// <summary>
        /// 考勤中间服务名称 唯一编号
        /// </summary>
        internal static string MServiceName = "MService";
        /// <summary>
        /// 考勤数据同步URL
        /// </summary>
        internal static string UploadDataUrl = String.Empty;
        /// <summary>
        /// 考勤中间服务登录URL
        /// </summary>
        internal static string LoginUrl = string.Empty;
        /// <summary>
        /// 定时同步考勤记录
        /// </summary>
        internal static Timer timerCM;
        /// <summary>
        /// 定时同步考勤设备编号URL
        /// </summary>
        internal static string AsyncDevIdUrl = String.Empty;
        /// <summary>
        /// 定时同步考勤设备编号
        /// </summary>
        internal static Timer timerDev;
        /// <summary>
        /// 获取自动空格设置URL
        /// </summary>
        internal static string AutoGetOrderUrl = String.Empty;

        /// <summary>
        /// 设备连接失败重连时间间隔 (单位: 秒)
        /// </summary>
        internal static int ReconnTimeSpan = 10;
        /// <summary>
        /// 缓存数据库数据留存时间
        /// </summary>
        internal static int DataRetentionDay = 10;
        /// <summary>
        /// 考勤中间服务登录账号
        /// </summary>
        internal static string UserName = "";
        /// <summary>
        /// 考勤中间服务登录密码
        /// </summary>
        internal static string PassWord = "";
        /// <summary>
        /// 登录Token
        /// </summary>
        internal static string Token = string.Empty;
        /// <summary>
        /// Token有效日期
        /// </summary>
        internal static DateTime TokenShelfLife = DateTime.Now;
        /// <summary>
        /// ERP网络服务URL
        /// </summary>
        internal static string ServiceUrl = string.Empty;
        /// <summary>
        /// ERP网络服务URL
        /// </summary>
        internal static string ServicePort = string.Empty;
        /// <summary>
        /// 考勤数据上传API接口
        /// </summary>
        internal static string apiPath = "/sysn/json/attendance/WorkAttendanceData.ashx";
        /// <summary>
        /// 登录接口
        /// </summary>
        internal static string loginPath = "/sysn/json/attendance/WorkAttendanceLogin.ashx";
        /// <summary>
        /// 考勤设备同步API接口
        /// </summary>
        internal static string asyncDevIdPath = "/sysn/json/attendance/WorkAttendanceDevID.ashx";
        /// <summary>
        /// 设备自动空格设置
        /// </summary>
        internal static string AutoGetOrderPath = "/iclock/getrequest";
        /// <summary>
        /// API监听地址 跨域请求只允许来自该地址的页面
        /// </summary>
        internal static string OriginAddress = string.Empty;

        #region 对外方法

        /// <summary>
        /// 启动API监听服务
        /// </summary>
        /// <param name="originAddress">监听地址</param>
        public Task StartApiAsync(string originAddress = "http://127.0.0.1:9370/")
        {
            // Stays null only if creating the task throws, and callers then receive null.
            Task task = null;
            // Set before the host starts because Startup.Configuration builds the CORS origin from
            // this field.
            OriginAddress = originAddress;
            // This catch covers only the StartNew call. An exception thrown inside the lambda puts
            // the returned task in the Faulted state instead of reaching this handler.
            try
            {
                LogHelper.Logger.Info("OWIN服务正在启动");
                // The steps run in order. The database has to exist before InitConfig reads
                // settings from it, and ReloadAbsolute uses the same
                // InitConfig-then-StartDevMonitor order.
                task = Task.Factory.StartNew(() =>
                {
                    LogHelper.Logger.Info("初始化缓存数据库");
                    // InitSqlLite logs and swallows its own errors, so startup continues to
                    // InitConfig even if the database could not be created; InitConfig behaves the
                    // same way.
                    InitSqlLite();
                    LogHelper.Logger.Info("初始化配置信息");
                    InitConfig();
                    // - 必须先将一个对象加载到当前程序域(引用) 否则下一步调用时报错
                    Type lisenter = typeof(Microsoft.Owin.Host.HttpListener.OwinHttpListener);
                    // OWIN calls Startup.Configuration during this call, which is why
                    // OriginAddress must already be set.
                    WebApp.Start<Startup>(originAddress);
                    DeviceMonitor.Instance.StartDevMonitor();
                    LogHelper.Logger.Info("Web API 已启动.");
                    // A timeout of -1 is Timeout.Infinite. This thread blocks for good, so the
                    // returned task never completes while the process runs, and awaiting it waits
                    // indefinitely.
                    Thread.Sleep(-1);
                });
            }
            catch (Exception ex)
            {
                // The failure is logged and null is returned rather than rethrown.
                LogHelper.Logger.Error(ex, "OWIN服务启动失败! ");
                task = null;
            }
            return task;
        }

        /// <summary>
        /// 只初始化数据库中的判断条件
        /// </summary>
        internal void InitSqlLite()
        {
            /*
             * 1.在程序同级目录创建密码登录文件  编码需与插件端对应
             * 2.修改App.Config下SQLite加密类型(0,1,2,3)
             */
            try
            {
                // The database file lives in the application's base directory, and the same path
                // feeds both the connection string and the existence check.
                var dbPath = AppDomain.CurrentDomain.BaseDirectory;
                string sqlitePath = dbPath + "\\ZBWorkAttendance.dll";               
                // Set before any database call below so that creation and the statements that
                // follow use this connection.
                SQLiteHelper.SetConnectionString(sqlitePath, "DB_PASSWORD_PLACEHOLDER", 3);
                //检查数据库文件是否存在 不存在创建数据库文件并初始化 
                if (!File.Exists(sqlitePath))
                {
                    // Schema and default rows are created only when the file is missing. An
                    // existing database is left as it is, so tables or rows added to this block
                    // never reach databases that already exist.
                    SQLiteHelper.CreateDB(sqlitePath);
                    // 保存考勤记录
                    SQLiteHelper.SQLite.ExecuteNonQuery("create table WAData(GUID GUID PRIMARY KEY UNIQUE, User_ID NVARCHAR2(50), WA_Status INT, WA_Style INT, WA_DateTime NVARCHAR2(30), WA_DevID NVARCHAR2(50), Dev_SerialNumber NVARCHAR2(50), WA_Upload INT, WA_UploadNum INT, LastUpdateTime NVARCHAR2(30));");
                    // The composite index covers filters on User_ID together with WA_DateTime.
                    SQLiteHelper.SQLite.ExecuteNonQuery(@"CREATE INDEX [UserID_WADateTime] ON [WAData] ([User_ID], [WA_DateTime]); ");
                    SQLiteHelper.SQLite.ExecuteNonQuery("CREATE INDEX [GUID] ON [WAData]([GUID]);");

                    // 保存设备信息
                    SQLiteHelper.SQLite.ExecuteNonQuery("create table WADeviceInfo (Dev_ID NVARCHAR2(50) PRIMARY KEY, Dev_SerialNumber NVARCHAR2(50), IsAsync INT, IsConnect INT, Dev_Name NVARCHAR2(50), Dev_IP NVARCHAR2(50), Dev_Port NVARCHAR2(10), Dev_Description NVARCHAR2(300), LastUpdateTime NVARCHAR2(30));");

                    // 服务设置
                    SQLiteHelper.SQLite.ExecuteNonQuery("create table WAServiceConfig(Name NVARCHAR2(50) PRIMARY KEY, Value NVARCHAR2(200), Description NVARCHAR2(200));");
                    // InitConfig's switch matches these Name values case-sensitively, including
                    // the capitalised 'ServiceURL', so renaming one side stops that value from
                    // loading.
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('MServiceName','服务1','当前中间服务名称');");
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('AsyncTimeSpan','60','(单位: 分钟)考勤机到中间服务 数据同步时间间隔 不低于1分钟');");
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('AsyncDataRange','120','(单位:分钟)只检查同步设备中前几分钟内的数据 ');");
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('ServiceURL','http://127.0.0.1','ERP服务器URL');");
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('ServicePort','80','ERP服务器端口号');");
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('ReconnTimeSpan','10','(单位: 秒)设备网络连接中断 重连间隔 建议不低于10秒');");
                    // Seeded as 60, so after InitConfig runs, DataRetentionDay is 60 rather than
                    // the field's initial 10.
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('DataRetentionDay','60','(单位: 天)本地缓存中保留数据的最大天数');");
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('LastClearDBDate','2019-01-02','上次清除缓存日期');");
                    // The token starts empty, and its shelf life is seeded with a time that has
                    // already passed.
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('Token','','登录的Token');");
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('TokenShelfLife','2010-10-10 10:10:10','Token过期时间');");
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('UserName','admin','账号');");
                    SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAServiceConfig values('PassWord','admin','密码');");

                    // 数据格式化错误数据记录表
                    SQLiteHelper.SQLite.ExecuteNonQuery("create table WAErrorDataLog(ErrorSql NVARCHAR2, Error NVARCHAR2, LastUpdateTime NVARCHAR2(30));");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller carries on with whatever was
                // created before the failure.
                LogHelper.Logger.Error(ex, "初始化数据库失败");
            }
        }

        /// <summary>
        /// 初始化系统设置
        /// </summary>
        internal static void InitConfig()
        {
            //系统设置初始化
            try
            {
                // Column 0 is Name and column 1 is Value, in the order of the select.
                DataTable dt = SQLiteHelper.SQLite.ExecuteQuery("select Name,Value from WAServiceConfig;");
                // With no rows, the method returns before building URLs, so the four URL fields
                // keep their earlier values, which are empty on first start.
                if (dt == null || dt.Rows.Count == 0)
                    return;
                foreach (DataRow dr in dt.Rows)
                {
                    // Names without a case, such as LastClearDBDate, are skipped.
                    switch (dr[0].ToString())
                    {
                        case "AsyncTimeSpan":
                            // TryParse writes straight into the static field and sets it to 0 when
                            // the text is not a number. A stored value like 'abc' therefore turns
                            // a 60-minute interval into 0 instead of keeping the default; the
                            // other integer settings behave the same way.
                            int.TryParse(dr[1].ToString(), out AsyncTimeSpan);
                            break;
                        case "AsyncDataRange":
                            int.TryParse(dr[1].ToString(), out AsyncDataRange);
                            break;
                        case "MServiceName":
                            MServiceName = dr[1].ToString().Trim();
                            break;
                        case "ServiceURL":
                            ServiceUrl = dr[1].ToString().Trim(' ', '/');
                            break;
                        case "ServicePort":
                            // Not trimmed; a blank port is left out of the URL built below.
                            ServicePort = dr[1].ToString();
                            break;
                        case "ReconnTimeSpan":
                            int.TryParse(dr[1].ToString(), out ReconnTimeSpan);
                            break;
                        case "DataRetentionDay":
                            int.TryParse(dr[1].ToString(), out DataRetentionDay);
                            break;
                        case "Token":
                            Token = dr[1].ToString();
                            break;
                        case "TokenShelfLife":
                            // If parsing fails, TokenShelfLife becomes DateTime.MinValue.
                            DateTime.TryParse(dr[1].ToString(), out TokenShelfLife);
                            break;
                        case "UserName":
                            UserName = dr[1].ToString();
                            break;
                        case "PassWord":
                            PassWord = dr[1].ToString();
                            break;
                    }
                }
                var url = ServiceUrl + (string.IsNullOrWhiteSpace(ServicePort) ? "" : ":" + ServicePort);
                UploadDataUrl = url + apiPath;
                LoginUrl = url + loginPath;
                AsyncDevIdUrl = url + asyncDevIdPath;
                AutoGetOrderUrl = url + AutoGetOrderPath;
            }
            catch (Exception ex)
            {
                // An exception stops the loop partway. Settings read before it keep their new
                // values, and the URLs are not rebuilt.
                LogHelper.Logger.Error(ex, "初始化系统设置失败!");
            }
        }

        /// <summary>
        /// 重启考勤服务
        /// </summary>
        internal static void ReloadAbsolute()
        {
            // Only settings and device monitoring are refreshed; the database and the Web API host
            // are not touched.
            LogHelper.Logger.Info("服务正在重启");
            // Runs first so that the reloaded values are in place before StartDevMonitor is
            // called.
            InitConfig();
            DeviceMonitor.Instance.StartDevMonitor();
        }
        #endregion
    }
}
