// Stand-in for the ERP server that the service uploads to (its attendance login, data and device
// endpoints and the terminal command queue). It answers the paths that ZBAPI names, from what the
// service sends, and prints each request it handles as one line.
//   mono ErpServer.exe <url> <commands folder> [user] [password]
// A terminal's pending commands are the text of <commands folder>/<serial>.txt, handed out once.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ErpServer
{
    public class ErpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, DateTime> tokens = new ConcurrentDictionary<string, DateTime>();
        private readonly string commands, user, password;
        private readonly TextWriter output;

        public ErpServer(string commands, string user, string password, TextWriter output)
        {
            this.commands = commands;
            this.user = user;
            this.password = password;
            this.output = output;
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono ErpServer.exe <url> <commands folder> [user] [password]");
                Environment.Exit(2);
            }
            new ErpServer(args[1], args.Length > 2 ? args[2] : "admin", args.Length > 3 ? args[3] : "admin", Console.Out).Start(args[0]);
            Console.WriteLine("ERP server stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string url)
        {
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try { Handle(listener.GetContext()); }
                    catch (Exception) { }
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string path = context.Request.Url.AbsolutePath;
            lock (output)
                output.WriteLine(context.Request.Url.PathAndQuery + " " + body.Replace("\r", "").Replace("\n", " ").Trim());
            string answer;
            switch (path.ToLowerInvariant())
            {
                case "/sysn/json/attendance/workattendancelogin.ashx":
                    answer = Login(JObject.Parse(body));
                    break;
                case "/sysn/json/attendance/workattendancedata.ashx":
                    answer = Authorized(context, () => JArray.Parse(body).Select(record => (string)record["GUID"]));
                    break;
                case "/sysn/json/attendance/workattendancedevid.ashx":
                    answer = Authorized(context, () => JArray.Parse(body).Select(serial => (string)serial));
                    break;
                case "/iclock/getrequest":
                    answer = PendingCommands(context.Request.QueryString["SN"]);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    answer = "";
                    break;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Login(JObject account)
        {
            if ((string)account["username"] != user || (string)account["password"] != password)
                return JsonConvert.SerializeObject(new { Result = false, Msg = "账号或密码错误" });
            string token = Guid.NewGuid().ToString("N");
            DateTime shelfLife = DateTime.Now.AddHours(1);
            tokens[token] = shelfLife;
            return JsonConvert.SerializeObject(new { Result = true, Token = token, ShelfLife = shelfLife.ToString("yyyy-MM-dd HH:mm:ss") });
        }

        private string Authorized(HttpListenerContext context, Func<System.Collections.Generic.IEnumerable<string>> received)
        {
            string token = context.Request.Headers["ZBAuthorization"];
            bool valid = token != null && tokens.TryGetValue(token, out DateTime shelfLife) && shelfLife > DateTime.Now;
            return JsonConvert.SerializeObject(new { Authorize = valid, Data = valid ? received().ToArray() : new string[0] });
        }

        private string PendingCommands(string serial)
        {
            // Without SN the service is acknowledging commands: they are printed above.
            if (string.IsNullOrEmpty(serial))
                return "OK";
            string file = Path.Combine(commands, Path.GetFileName(serial) + ".txt");
            if (!File.Exists(file))
                return "OK";
            string text = File.ReadAllText(file);
            File.Delete(file);
            return text;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
