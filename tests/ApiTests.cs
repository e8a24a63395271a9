using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using ZB_WorkAttendanceAPI.Helper;

namespace ZB_WorkAttendanceAPI.Tests
{
    [Collection("service")]
    public class ApiTests
    {
        private readonly ServiceFixture service;

        public ApiTests(ServiceFixture service)
        {
            this.service = service;
        }

        private static object Key(int id, string name) => new { ShortKeyID = id, ShortKeyFun = 1, StateCode = id - 1, StateName = name, AutoChange = 0, AutoChangeTime = "" };

        [Fact]
        public void StartCreatesTheEncryptedCacheWithDefaultsAndServesTheApi()
        {
            byte[] header = File.ReadAllBytes(service.CachePath).Take(15).ToArray();
            Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(header));
            var settings = service.Get("api/Config").ToDictionary(s => (string)s["Name"], s => (string)s["Value"]);
            Assert.Equal(12, settings.Count);
            Assert.Equal("admin", settings["UserName"]);
            Assert.Equal("10", settings["ReconnTimeSpan"]);
        }

        [Fact]
        public void ConfigPutChangesAValueAndRefusesUnknownNamesAndEmptyBodies()
        {
            var put = service.Send(HttpMethod.Put, "api/Config", new[] { new { Name = "MServiceName", Value = "服务2" } });
            Assert.True((bool)put["result"]);
            Assert.Equal("服务2", (string)service.Get("api/Config").Single(s => (string)s["Name"] == "MServiceName")["Value"]);

            var unknown = service.Send(HttpMethod.Put, "api/Config", new[] { new { Name = "NoSuchSetting", Value = "1" } });
            Assert.False((bool)unknown["result"]);
            Assert.Equal("NoSuchSetting数据不存在", (string)unknown["msg"]);

            Assert.Equal("参数为空", (string)service.Send(HttpMethod.Put, "api/Config")["msg"]);
        }

        [Fact]
        public void DevInfoAddsListsEditsAndDeletesDevices()
        {
            Assert.True((bool)service.AddDevice("CRUD1", 1)["result"]);
            Assert.Contains(service.Get("api/DevInfo"), d => (string)d["Dev_ID"] == "CRUD1" && (string)d["Dev_Port"] == "1");

            var edit = service.Send(HttpMethod.Put, "api/DevInfo", new[] { new { Dev_Id = "CRUD1", Dev_Name = "door", Dev_Ip = "127.0.0.1", Dev_Port = "2", Dev_Description = "east" } });
            Assert.True((bool)edit["result"]);
            var device = service.Get("api/DevInfo").Single(d => (string)d["Dev_ID"] == "CRUD1");
            Assert.Equal("door", (string)device["Dev_Name"]);
            Assert.Equal("2", (string)device["Dev_Port"]);
            var unknown = service.Send(HttpMethod.Put, "api/DevInfo", new[] { new { Dev_Id = "NONE", Dev_Name = "ghost" } });
            Assert.Equal("ghost数据不存在", (string)unknown["msg"]);

            Assert.Equal("参数为空", (string)service.Send(HttpMethod.Delete, "api/DevInfo?DevId=")["msg"]);
            Assert.Equal("NONE数据不存在", (string)service.Send(HttpMethod.Delete, "api/DevInfo?DevId=NONE")["msg"]);
            Assert.True((bool)service.Send(HttpMethod.Delete, "api/DevInfo?DevId=CRUD1")["result"]);
            Assert.DoesNotContain(service.Get("api/DevInfo"), d => (string)d["Dev_ID"] == "CRUD1");
        }

        [Fact]
        public void OnlyTheServicesOwnOriginGetsTheAllowHeadersAndPreflights()
        {
            string own = service.Url.TrimEnd('/');
            var get = new HttpRequestMessage(HttpMethod.Get, service.Url + "api/Config");
            get.Headers.Add("Origin", "http://erp.example");
            Assert.False(service.Http.SendAsync(get).Result.Headers.Contains("Access-Control-Allow-Origin"));
            var other = new HttpRequestMessage(HttpMethod.Options, service.Url + "api/DevInfo");
            other.Headers.Add("Origin", "http://erp.example");
            other.Headers.Add("Access-Control-Request-Method", "DELETE");
            Assert.False(service.Http.SendAsync(other).Result.Headers.Contains("Access-Control-Allow-Origin"));

            var preflight = new HttpRequestMessage(HttpMethod.Options, service.Url + "api/DevInfo");
            preflight.Headers.Add("Origin", own);
            preflight.Headers.Add("Access-Control-Request-Method", "DELETE");
            preflight.Headers.Add("Access-Control-Request-Headers", "content-type");
            var response = service.Http.SendAsync(preflight).Result;
            Assert.True(response.IsSuccessStatusCode);
            Assert.Equal(own, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("DELETE", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("content-type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
        }

        [Fact]
        public void DevConnectTestSucceedsOnlyForAnExistingTerminal()
        {
            // The terminal takes one session at a time: each call closes its own.
            int port = service.Terminal(4371, new { SerialNumber = "CT1", MaxConnections = 1 });
            var ok = service.Get("api/DevConnectTest?DevId=T1&DevIp=127.0.0.1&DevPort=" + port);
            Assert.True((bool)ok["Result"]);
            Assert.Equal("连接成功", (string)ok["Msg"]);
            Assert.Equal("连接成功", (string)service.Get("api/DevConnectTest?DevId=T1&DevIp=127.0.0.1&DevPort=" + port)["Msg"]);
            Assert.Equal("连接失败", (string)service.Get("api/DevConnectTest?DevId=T2&DevIp=127.0.0.1&DevPort=4999")["Msg"]);
        }

        [Fact]
        public void WorkTimeReadsAndWritesTheSixShortcutKeys()
        {
            // Room for the monitor, the timed sync and one call: each call closes its session.
            int port = service.Terminal(4372, new { SerialNumber = "WT1", MaxConnections = 3, Shortkeys = Enumerable.Range(1, 5).Select(i => Key(i, "K" + i)) });
            service.AddDevice("WT1", port, "WT1");

            Assert.Equal("中间服务未找到该设备", (string)service.Get("api/WorkTime?DevId=NONE")["msg"]);
            Assert.Equal("获取信息失败", (string)service.Get("api/WorkTime?DevId=WT1")["msg"]);

            var keys = Enumerable.Range(1, 6).Select(i => new { ID = i, StateName = i == 1 ? "上班\0\0\0" : "S" + i, AutoStateEnable = i % 2, StateTime = "08:0" + i }).ToArray();
            var put = service.Send(HttpMethod.Put, "api/WorkTime", new { Dev_Id = "WT1", data = keys });
            Assert.True((bool)put["result"]);
            Assert.Equal(6, service.ReadTerminal(port)["Shortkeys"].Count());

            var get = service.Get("api/WorkTime?DevId=WT1");
            Assert.True((bool)get["result"]);
            Assert.Equal(new[] { "上班", "S2", "S3", "S4", "S5", "S6" }, get["data"].Select(k => (string)k["StateName"]));
            Assert.Equal(new[] { 1, 0, 1, 0, 1, 0 }, get["data"].Select(k => (int)k["AutoStateEnable"]));
            Assert.Equal("08:06", (string)get["data"][5]["StateTime"]);
        }
    }
}
