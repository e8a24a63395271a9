// Stand-in for the OWIN packages (Owin, Microsoft.Owin.Hosting, Microsoft.Owin.Host.HttpListener,
// Microsoft.AspNet.WebApi.Owin), which no registry here serves. It holds only what the service calls:
// WebApp.Start<TStartup>(url) runs TStartup.Configuration(IAppBuilder), listens on url with
// System.Net.HttpListener and hands every request to Web API's own HttpServer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(HttpMessageHandler handler);
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            return builder.Use(new HttpServer(configuration));
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var listener = new Host.HttpListener.OwinHttpListener();
            object startup = Activator.CreateInstance(typeof(TStartup), true);
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { listener });
            listener.Start(url);
            return listener;
        }
    }
}

namespace Microsoft.Owin.Host.HttpListener
{
    public class OwinHttpListener : global::Owin.IAppBuilder, IDisposable
    {
        // Headers that HttpListenerResponse sets itself.
        private static readonly string[] ownHeaders = { "Content-Length", "Transfer-Encoding", "Connection", "Keep-Alive" };

        private readonly System.Net.HttpListener listener = new System.Net.HttpListener();
        private HttpMessageInvoker invoker;

        public global::Owin.IAppBuilder Use(HttpMessageHandler handler)
        {
            invoker = new HttpMessageInvoker(handler);
            return this;
        }

        internal void Start(string url)
        {
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    _ = HandleAsync(context);
                }
            });
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            try
            {
                var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                request.Content = new ByteArrayContent(body.ToArray());
                foreach (string name in context.Request.Headers)
                {
                    string[] values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                }
                using (HttpResponseMessage response = await invoker.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                    foreach (var header in headers.Where(h => !ownHeaders.Contains(h.Key, StringComparer.OrdinalIgnoreCase)))
                        context.Response.Headers.Add(header.Key, string.Join(", ", header.Value));
                    byte[] bytes = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }
            finally
            {
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
