/*
 * Runs the service against the test ERP server and checks what it sends and what it stores. Tests
 * call the service over HTTP through the fixture, inspect WAServiceConfig and WADeviceInfo through
 * Config and Device, and read the server's received requests in order through ErpLines. The tests
 * cover the connection test endpoint, real-time upload with one token renewal, device
 * registration, server commands for terminals, and the daily cleanup of old rows. Several of them
 * depend on timers inside the service, so they poll with Until for up to 130 seconds or sleep for
 * fixed spans.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using ZB_WorkAttendanceAPI.Helper;

namespace ZB_WorkAttendanceAPI.Tests
{
    [Collection("service")]
    public class ErpTests
    {
        private readonly ServiceFixture service;

        public ErpTests(ServiceFixture service)
        {
            this.service = service;
        }

        private static string Config(string name) =>
            (string)SQLiteHelper.SQLite.ExecuteScalar("select Value from WAServiceConfig where Name = @name;", new SQLiteParameter("@name", name));

        private static DataRow Device(string devId) =>
            SQLiteHelper.SQLite.ExecuteQuery("select * from WADeviceInfo where Dev_ID = @devId;", new SQLiteParameter("@devId", devId)).Rows[0];

        [Fact]
        public void ServiceConnectTestLogsInToTheServer()
        {
            // The same query is sent three times, with the right credentials, with a wrong
            // password and with a port nothing listens on, and each case gives its own Result and
            // Msg.
            string query = "api/ServiceConnectTest?ServerUrl=http://127.0.0.1/&ServerPort=";
            Assert.True((bool)service.Get(query + service.ErpPort + "&UserName=admin&PassWord=admin")["Result"]);

            var wrong = service.Get(query + service.ErpPort + "&UserName=admin&PassWord=nope");
            Assert.False((bool)wrong["Result"]);
            Assert.Equal("账号或密码错误", (string)wrong["Msg"]);

            // FreePort returns a port that has just been released, so nothing answers there and
            // the service replies with its message for an unreachable server.
            var nobody = service.Get(query + ServiceFixture.FreePort() + "&UserName=admin&PassWord=admin");
            Assert.False((bool)nobody["Result"]);
            Assert.Equal("请确认服务器已设置考勤机对接方式为中转服务模式", (string)nobody["Msg"]);
        }

        [Fact]
        public void ARealTimePunchIsUploadedAndARefusedTokenIsRenewedOnce()
        {
            int port = service.Terminal(4391, new { SerialNumber = "UP1", NewFirmware = true });
            service.AddDevice("UP1", port, "UP1");
            // Past the timed sync's first tick, and with every device registered, nothing else
            // uses the token while the refused one is stored.
            System.Threading.Thread.Sleep(16000);
            SQLiteHelper.SQLite.ExecuteNonQuery("update WADeviceInfo set IsAsync = 1;");
            // Setting TokenShelfLife a day ahead keeps 'refused' from looking expired, so the
            // service is expected to try the stored token first.
            service.Send(System.Net.Http.HttpMethod.Put, "api/Config", new[]
            {
                new { Name = "Token", Value = "refused" },
                new { Name = "TokenShelfLife", Value = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss") }
            });
            // The test waits for the connected state and then 1.5 seconds more before writing the
            // punch into the terminal file.
            Assert.True(ServiceFixture.Until(() => Convert.ToInt32(Device("UP1")["IsConnect"]) == 0, 20));
            System.Threading.Thread.Sleep(1500);
            service.Terminal(port, new { SerialNumber = "UP1", NewFirmware = true, Logs = new[] { new { EnrollNumber = "4001", VerifyMode = 1, InOutMode = 0, Time = ServiceFixture.Now() } } });

            DataTable rows = null;
            // rows is assigned inside the condition so that the table which satisfied it is kept
            // for reading the GUID.
            Assert.True(ServiceFixture.Until(() => (rows = SQLiteHelper.SQLite.ExecuteQuery("select * from WAData where WA_DevID = 'UP1';")).Rows.Count == 1
                && rows.Rows[0]["WA_Upload"].ToString() == "4", 20));
            string guid = rows.Rows[0]["GUID"].ToString();

            // Refused once with the stored token, then sent again after a new login.
            var sent = service.ErpLines().Select((line, i) => new { line, i }).Where(l => l.line.Contains(guid)).ToArray();
            // Exactly two requests carry the GUID, the refused one and the retry.
            Assert.Equal(2, sent.Length);
            // The lines from the first send up to the second must include a login request, which
            // shows the retry followed a new login.
            Assert.Contains(service.ErpLines().Skip(sent[0].i).Take(sent[1].i - sent[0].i), l => l.StartsWith("/sysn/json/attendance/WorkAttendanceLogin.ashx"));
            Assert.NotEqual("refused", Config("Token"));
            // The renewed token's shelf life must lie more than 50 minutes ahead.
            Assert.True(DateTime.Parse(Config("TokenShelfLife")) > DateTime.Now.AddMinutes(50));
        }

        [Fact]
        public void DevicesAreRegisteredWithTheServerAboutAMinuteAfterTheMonitorsStart()
        {
            int port = service.Terminal(4392, new { SerialNumber = "REG1" });
            service.AddDevice("REG1", port, "REG1");
            // The wait allows up to 80 seconds because registration follows the start of
            // monitoring by about a minute, and IsAsync 1 marks the device as registered.
            Assert.True(ServiceFixture.Until(() => Convert.ToInt32(Device("REG1")["IsAsync"]) == 1, 80));
            // Matching "REG1" inside quotes means a longer ID that merely contains REG1 would not
            // satisfy the check.
            Assert.Contains(service.ErpLines(), l => l.StartsWith("/sysn/json/attendance/WorkAttendanceDevID.ashx") && l.Contains("\"REG1\""));
        }

        [Fact]
        public void TheServersUpdateUserInfoCommandSetsTheUserOnTheTerminalAndIsAcknowledged()
        {
            // User 1001 starts with a password, privilege 14 and a card, and the final assertions
            // show that an update naming only Name keeps those fields.
            var user = new { EnrollNumber = "1001", Name = "Zhang San", Password = "123", Privilege = 14, Enabled = true, CardNumber = "12345" };
            int port = service.Terminal(4393, new { SerialNumber = "CMD1", NewFirmware = true, Users = new[] { user } });
            // CMD1's queue holds an update and a query for 1001, who exists, an update for 1002,
            // who does not, and an update for PIN A1. The expected acknowledgement gives Return 0
            // for IDs 7 and 8 and -1 for IDs 10 and 11.
            File.WriteAllText(Path.Combine(service.Devices, "CMD1.txt"), "C:7:DATA UPDATE USERINFO PIN=1001\tName=Li Si\nC:8:DATA QUERY USERINFO PIN=1001\n"
                + "C:10:DATA UPDATE USERINFO PIN=1002\nC:11:DATA UPDATE USERINFO PIN=A1\tName=Wang\n");
            // A blank answer and a terminal that cannot be reached end that terminal's turn.
            File.WriteAllText(Path.Combine(service.Devices, "BLANK1.txt"), "\n");
            File.WriteAllText(Path.Combine(service.Devices, "OFF1.txt"), "C:9:DATA UPDATE USERINFO PIN=1001\tName=Li Si\n");
            // BLANK1 and OFF1 both point at port 4999, where no terminal file exists, and only
            // CMD1 gets the terminal's port.
            service.Send(System.Net.Http.HttpMethod.Post, "api/DevInfo", new[] { "BLANK1", "OFF1", "CMD1" }
                .Select(sn => new { Dev_Id = sn, Dev_SerialNumber = sn, Dev_Name = sn, Dev_Ip = "127.0.0.1", Dev_Port = sn == "CMD1" ? port.ToString() : "4999" }).ToArray());

            string ack = null;
            // The test waits up to 130 seconds for an acknowledgement line that includes ID=7.
            Assert.True(ServiceFixture.Until(() => (ack = service.ErpLines().FirstOrDefault(l => l.StartsWith("/iclock/getrequest ") && l.Contains("ID=7&"))) != null, 130));
            // All four results arrive in a single request, in the order they were queued.
            Assert.Equal("/iclock/getrequest ID=7&Return=0&CMD=DATA ID=8&Return=0&CMD=DATA ID=10&Return=-1&CMD=DATA ID=11&Return=-1&CMD=DATA", ack);
            // Exactly one fetch each for BLANK1 and OFF1 shows that their turns ended without
            // asking again.
            Assert.Single(service.ErpLines(), l => l.StartsWith("/iclock/getrequest?SN=BLANK1"));
            Assert.Single(service.ErpLines(), l => l.StartsWith("/iclock/getrequest?SN=OFF1"));
            // Single requires that the update changed user 1001 in place rather than adding a
            // second user.
            var stored = service.ReadTerminal(port)["Users"].Single();
            Assert.Equal("Li Si", (string)stored["Name"]);
            Assert.Equal("123", (string)stored["Password"]);
            Assert.Equal(14, (int)stored["Privilege"]);
            Assert.Equal("12345", (string)stored["CardNumber"]);
        }

        [Fact]
        public void AutoCleanDeletesOldUploadedRowsOnceADay()
        {
            // old is 20 days back and recent is 2 days back, on either side of the 10-day
            // retention set below.
            string old = DateTime.Now.AddDays(-20).ToString("yyyy-MM-dd HH:mm:ss"), recent = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss");
            // Only user 5001 is both old and uploaded with state 4. User 5002 is old but still at
            // state 2, user 5003 is recent, and both of those are expected to remain.
            foreach (var row in new[] { new { User = "5001", Time = old, Upload = 4 }, new { User = "5002", Time = old, Upload = 2 }, new { User = "5003", Time = recent, Upload = 4 } })
            {
                // The rows go straight into WAData under WA_DevID CL1, so the result can be read
                // back by device.
                SQLiteHelper.SQLite.ExecuteNonQuery("insert into WAData values(@guid, @user, 0, 1, @time, 'CL1', 'CL1', @upload, 1, @time);",
                    new SQLiteParameter("@guid", Guid.NewGuid().ToString()), new SQLiteParameter("@user", row.User), new SQLiteParameter("@time", row.Time), new SQLiteParameter("@upload", row.Upload));
            }
            service.SetConfig("DataRetentionDay", "10");
            // A past LastClearDBDate makes today's cleanup due.
            service.SetConfig("LastClearDBDate", "2019-01-02");
            service.AddDevice("CL1", service.Terminal(4394, new { SerialNumber = "CL1" }), "CL1");

            // LastClearDBDate becoming today's date marks the cleanup as done, and the rows are
            // checked only after that.
            Assert.True(ServiceFixture.Until(() => Config("LastClearDBDate") == DateTime.Now.ToString("yyyy-MM-dd"), 20));
            var left = SQLiteHelper.SQLite.ExecuteQuery("select User_ID from WAData where WA_DevID = 'CL1' order by User_ID;").Rows.Cast<DataRow>().Select(r => (string)r[0]);
            Assert.Equal(new[] { "5002", "5003" }, left);
        }
    }
}
