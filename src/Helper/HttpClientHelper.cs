/*
 * Sends HTTP requests through one HttpClient shared by the whole process. The client is created
 * lazily with double-checked locking and has a five-minute timeout. The instance methods read the
 * static field directly, so the constructor's call to GetInstance is what makes sure it exists.
 * Post bodies go out as StringContent with its default text/plain UTF-8 encoding. Post, PostAsync
 * and Get return the body text or null. PostResponse returns a deserialized object and lets
 * exceptions escape.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZB_WorkAttendanceAPI.Helper
{
    public class HttpClientHelper
    {
        public HttpClientHelper()
        {
            GetInstance();
        }

        private static readonly object LockObj = new object();
        private static HttpClient client = null;
        public static HttpClient GetInstance()
        {
            if (client == null)
            {
                lock (LockObj)
                {
                    // Checked again inside the lock so that two threads that both saw null create
                    // only one client.
                    if (client == null)
                    {
                        client = new HttpClient();
                        client.Timeout = new TimeSpan(0, 5, 0);
                    }
                }
            }
            return client;
        }

        public async Task<string> PostAsync(string url, string strJson, string Token = "")
        {
            try
            {
                HttpContent httpContent = new StringContent(strJson);    // 解决编码乱码问题
                if (!string.IsNullOrWhiteSpace(Token))
                    httpContent.Headers.Add("ZBAuthorization", Token);
                HttpResponseMessage response = await client.PostAsync(url, httpContent);
                // Only status 200 counts here; a 201 or 204 also returns null.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    string content = response.Content.ReadAsStringAsync().Result;
                    return content;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public string Post(string url, string strJson)
        {
            try
            {
                HttpContent httpContent = new StringContent(strJson);    // 解决编码乱码问题
                var response = client.PostAsync(url, httpContent);
                if (response.Result.StatusCode == HttpStatusCode.OK)
                {
                    string content = response.Result.Content.ReadAsStringAsync().Result;
                    return content;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public T PostResponse<T>(string url, string postData) where T : class ,new()
        {
            // This changes the protocol setting for the whole process, not only for this request.
            if (url.StartsWith("https"))
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;   //强制使用TLS协议

            HttpContent httpContent = new StringContent(postData);
            T resultJson = default(T);
            HttpResponseMessage response = client.PostAsync(url, httpContent).Result;
            // IsSuccessStatusCode accepts any 2xx status, unlike Post and PostAsync, which accept
            // only 200. A non-success status returns null, and network or JSON errors are not
            // caught.
            if (response.IsSuccessStatusCode)
            {
                Task<string> resultStr = response.Content.ReadAsStringAsync();
                string strResult = resultStr.Result;
                resultJson = JsonConvert.DeserializeObject<T>(strResult);
            }
            return resultJson;
        }

        public string Get(string url)
        {
            try
            {
                // GetStringAsync throws on a non-success status, so both error statuses and
                // network failures end up returning null.
                var retString = client.GetStringAsync(url);
                return retString.Result;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
    }
}
