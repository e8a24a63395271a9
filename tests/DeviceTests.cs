/*
 * Checks how punches from monitored terminals reach the WAData cache. Each test writes a terminal
 * JSON file through the fixture and registers a device for it over the API. It then polls the
 * database with Until, because the service picks the data up on its own. Rows reads a device's
 * cached punches ordered by time, and Punch builds the log entry shape that the terminal file
 * holds. Ports and device IDs differ between tests because every class in the collection shares
 * one running service and one cache.
 */
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using ZB_WorkAttendanceAPI.Helper;

namespace ZB_WorkAttendanceAPI.Tests
{
    [Collection("service")]
    public class DeviceTests
    {
        private readonly ServiceFixture service;

        public DeviceTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// inOut and verify default to 0 and 1, and the first test passes 1 and 15 and expects them
        /// back as WA_Status and WA_Style.
        /// </summary>
        private static object Punch(string user, string time, int inOut = 0, int verify = 1) => new { EnrollNumber = user, VerifyMode = verify, InOutMode = inOut, Time = time };

        private static DataTable Rows(string devId) =>
            SQLiteHelper.SQLite.ExecuteQuery("select * from WAData where WA_DevID = @devId order by WA_DateTime;", new SQLiteParameter("@devId", devId));

        [Fact]
        public void APunchOnAMonitoredTerminalIsStoredForItsDevice()
        {
            // The terminal is written first with no logs, and the punch is added later once the
            // device shows as connected.
            int port = service.Terminal(4381, new { SerialNumber = "RT1", NewFirmware = true });
            service.AddDevice("RT1", port, "RT1");
            // The test waits up to 20 seconds for IsConnect to read 0 before it writes any punch.
            Assert.True(ServiceFixture.Until(() => System.Convert.ToInt32(SQLiteHelper.SQLite.ExecuteScalar("select IsConnect from WADeviceInfo where Dev_ID = 'RT1';")) == 0, 20));

            string time = ServiceFixture.Now();
            // Rewriting the same file with a single log adds the punch to a terminal that already
            // exists.
            service.Terminal(port, new { SerialNumber = "RT1", NewFirmware = true, Logs = new[] { Punch("2001", time, 1, 15) } });

            Assert.True(ServiceFixture.Until(() => Rows("RT1").Rows.Count == 1, 20));
            DataRow row = Rows("RT1").Rows[0];
            Assert.Equal("2001", row["User_ID"]);
            Assert.Equal(time, row["WA_DateTime"]);
            Assert.Equal("RT1", row["Dev_SerialNumber"]);
            Assert.Equal("1", row["WA_Status"].ToString());
            Assert.Equal("15", row["WA_Style"].ToString());
        }

        [Fact]
        public void TheTimedSyncReadsRecentPunchesOnceAndTheNextTickUploadsThem()
        {
            // With the ERP server out of reach the rows stay at WA_Upload = 2.
            service.SetConfig("ServicePort", ServiceFixture.FreePort().ToString());
            // recent is 10 minutes ago and old is 200 minutes ago, and the assertions expect only
            // the recent punch to be stored, so the sync window lies between the two.
            string recent = ServiceFixture.Now(-10), old = ServiceFixture.Now(-200);
            foreach (bool newFirmware in new[] { true, false })
            {
                // The cache keeps one row per user and clock time, so each terminal has its own users.
                string devId = newFirmware ? "TS1" : "TS2", user = newFirmware ? "3001" : "3101";
                // Each terminal holds an old punch and a recent punch for its own user, plus a
                // recent one for user X, and only the user's recent punch is expected in the
                // cache.
                int port = service.Terminal(newFirmware ? 4382 : 4383, new { SerialNumber = "SN-" + devId, NewFirmware = newFirmware, Logs = new[] { Punch(user, old), Punch(user, recent), Punch("X", recent) } });
                // No serial number is passed here, so the later check that WADeviceInfo holds
                // SN-TS1 or SN-TS2 shows the serial is read from the terminal.
                service.AddDevice(devId, port);
            }
            // The wait lasts only until both devices have some row, and the exact count is
            // asserted next.
            Assert.True(ServiceFixture.Until(() => Rows("TS1").Rows.Count > 0 && Rows("TS2").Rows.Count > 0, 30));

            foreach (string devId in new[] { "TS1", "TS2" })
            {
                DataTable rows = Rows(devId);
                Assert.Equal(1, rows.Rows.Count);
                Assert.Equal(devId == "TS1" ? "3001" : "3101", rows.Rows[0]["User_ID"]);
                Assert.Equal(recent, rows.Rows[0]["WA_DateTime"]);
                // WA_Upload 2 is the state the rows hold while the server cannot be reached, which
                // the free port set above ensures.
                Assert.Equal("2", rows.Rows[0]["WA_Upload"].ToString());
                Assert.Equal("SN-" + devId, rows.Rows[0]["Dev_SerialNumber"]);
                Assert.Equal("SN-" + devId, SQLiteHelper.SQLite.ExecuteScalar("select Dev_SerialNumber from WADeviceInfo where Dev_ID = @devId;", new SQLiteParameter("@devId", devId)));
            }

            // The reload restarts the timer: its next tick adds no duplicates and uploads the rows.
            service.SetConfig("ServicePort", service.ErpPort);
            // Once ServicePort points back at the server, the rows are expected to reach WA_Upload
            // 4, the uploaded state, within 30 seconds.
            Assert.True(ServiceFixture.Until(() => Rows("TS1").Rows[0]["WA_Upload"].ToString() == "4" && Rows("TS2").Rows[0]["WA_Upload"].ToString() == "4", 30));
            // There is still one row for each device, so reading the same punches again must not
            // insert duplicates.
            Assert.Equal(1, Rows("TS1").Rows.Count);
            Assert.Equal(1, Rows("TS2").Rows.Count);
        }
    }
}
