/*
 * Builds the environment that every test class in the "service" collection shares, once for the
 * collection. The constructor deletes the cache file and creates the terminal folder, exposing
 * that folder through ZKEM_DEVICES. It then starts the ERP server, which logs its requests into
 * ErpOutput, starts the API and waits until api/Config answers. Only after that does it point
 * ServiceURL and ServicePort at the ERP server, because those settings must go to a running
 * service. The remaining members are helpers: terminal files are written by port, requests go
 * through Send, and Until polls conditions that the service fulfils on its own timers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZB_WorkAttendanceAPI;

namespace ZB_WorkAttendanceAPI.Tests
{
    /// <summary>
    /// Starts the real service once, on a free loopback port, with a fresh cache and the terminal
    /// stand-in's folder in a temporary directory, against the ERP server stand-in.
    /// </summary>
    public class ServiceFixture
    {
        /// <summary>
        /// Url and ErpPort each take a port from FreePort when the fixture is constructed.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";
        public readonly string Devices = Path.Combine(Path.GetTempPath(), "zkem-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The constructor deletes this file before the service starts, so each run begins with an
        /// empty cache.
        /// </summary>
        public readonly string CachePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZBWorkAttendance.dll");
        public readonly HttpClient Http = new HttpClient();
        public readonly string ErpPort = FreePort().ToString();
        /// <summary>
        /// ErpLines locks on this writer while it reads the collected text.
        /// </summary>
        public readonly StringWriter ErpOutput = new StringWriter();

        public ServiceFixture()
        {
            // The service joins BaseDirectory and its file names as a program's own domain gives it,
            // with a trailing separator; the test runner's domain leaves it out.
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            // ApplicationBase ends up with exactly one trailing '/', whether or not BaseDirectory
            // already had one.
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
            File.Delete(CachePath);
            Directory.CreateDirectory(Devices);
            Environment.SetEnvironmentVariable("ZKEM_DEVICES", Devices);
            new ErpServer.ErpServer(Devices, "admin", "admin", ErpOutput).Start("http://127.0.0.1:" + ErpPort + "/");
            new ZBAPI().StartApiAsync(Url);
            // This blocks for up to 30 seconds, and a failed connection while the listener is
            // still starting counts as not ready.
            Until(() => { try { return Http.GetAsync(Url + "api/Config").Result.IsSuccessStatusCode; } catch (Exception) { return false; } }, 30);
            SetConfig("ServiceURL", "http://127.0.0.1/");
            SetConfig("ServicePort", ErpPort);
        }

        /// <summary>
        /// Port 0 lets the system choose a free port, and the listener is stopped so the caller can
        /// bind that port itself.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Formats local time in the same yyyy-MM-dd HH:mm:ss form the tests compare with
        /// WA_DateTime, so Now(-10) is ten minutes ago.
        /// </summary>
        public static string Now(int minutes = 0) => DateTime.Now.AddMinutes(minutes).ToString("yyyy-MM-dd HH:mm:ss");

        /// <summary>Writes the terminal file for 127.0.0.1:port and returns the port.</summary>
        public int Terminal(int port, object terminal)
        {
            string path = Path.Combine(Devices, "127.0.0.1_" + port + ".json");
            // The content goes to a .tmp file that is then swapped in, so a reader of the .json
            // name sees either the old content or the new, never a partial write.
            File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(terminal));
            // File.Replace needs an existing target, so the first write for a port uses Move
            // instead.
            if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
            else File.Move(path + ".tmp", path);
            return port;
        }

        public JObject ReadTerminal(int port) => JObject.Parse(File.ReadAllText(Path.Combine(Devices, "127.0.0.1_" + port + ".json")));

        /// <summary>Adds a device for the terminal at 127.0.0.1:port through the API.</summary>
        public JToken AddDevice(string devId, int port, string serial = "")
        {
            // The name is the device ID, the IP is loopback and the description is empty, and an
            // empty serial relies on the service reading it from the terminal.
            return Send(HttpMethod.Post, "api/DevInfo", new[] { new { Dev_Id = devId, Dev_SerialNumber = serial, Dev_Name = devId, Dev_Ip = "127.0.0.1", Dev_Port = port.ToString(), Dev_Description = "" } });
        }

        public JToken Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, Url + path);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response = Http.SendAsync(request).Result;
            // Every response body is parsed as JSON whatever its status code, so a body that is
            // not JSON throws here.
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public JToken Get(string path) => Send(HttpMethod.Get, path);

        public void SetConfig(string name, string value) => Send(HttpMethod.Put, "api/Config", new[] { new { Name = name, Value = value } });

        public string[] ErpLines()
        {
            lock (ErpOutput)
                return ErpOutput.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Checks every 500 ms until the seconds run out and then once more, so a condition that
        /// turns true at the deadline still counts. It returns false otherwise.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                if (condition())
                    return true;
                Thread.Sleep(500);
            }
            return condition();
        }
    }

    /// <summary>
    /// Binds the fixture to the "service" collection, so one instance is shared and the classes in
    /// it do not run in parallel.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
