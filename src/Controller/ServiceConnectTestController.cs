/*
 * Tests whether a server accepts the given credentials by posting them as JSON to the server's
 * login path and reading the Result flag of the JSON reply. Any exception becomes a failed result
 * with a fixed message about the server's attendance-machine connection mode. Such exceptions
 * include a null ServerUrl, an unreachable host and an unparsable reply.
 */
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendanceAPI.Model;
using Newtonsoft.Json;

namespace ZB_WorkAttendanceAPI.Controller
{
    public class ServiceConnectTestController : ApiController
    {
        // GET: api/ServiceConnectTest
        public async Task<ServiceConnectTestModel> Get(string ServerUrl,string ServerPort, string UserName, string PassWord)
        {
            try
            {
                var httpClient = new HttpClientHelper();
                string serverUrl = ServerUrl.Trim(new char[] { '\\', '/' }) + (string.IsNullOrWhiteSpace(ServerPort) ? "" : ":" + ServerPort);

                string resultStr = await httpClient.PostAsync(serverUrl + ZBAPI.loginPath, JsonConvert.SerializeObject(new LoginInfo() { username = UserName, password = PassWord }));
                LoginResult result = JsonConvert.DeserializeObject<LoginResult>(resultStr);
                if (result.Result)
                {
                    return new ServiceConnectTestModel
                    {
                        Result = true,
                        Msg = ""
                    };
                }
                else
                {
                    return new ServiceConnectTestModel
                    {
                        Result = false,
                        Msg = result.Msg
                    };
                }
            }
            catch (Exception)
            {
                return new ServiceConnectTestModel
                {
                    Result = false,
                    Msg = "请确认服务器已设置考勤机对接方式为中转服务模式"
                };
            }
        }
    }
}
