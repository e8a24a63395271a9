/*
 * Configures the self-hosted Web API that ZBAPI starts: attribute and conventional routes,
 * JSON-only responses, and CORS limited to the listening address.
 */
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Owin;
using System.Web.Http;
using ZB_WorkAttendanceAPI.DeviceComm;
using ZB_WorkAttendanceAPI.Helper;
using ZB_WorkAttendedAPI.Helper;

namespace ZB_WorkAttendanceAPI
{
    class Startup
    {
        /// <summary>
        /// OWIN服务配置文件
        /// </summary>
        /// <param name="appBuilder"></param>
        public void Configuration(IAppBuilder appBuilder)
        {
            // Configure Web API for self-host. 
            HttpConfiguration config = new HttpConfiguration();

            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            // With no media types left, the XML formatter is never chosen, so responses come out
            // as JSON.
            config.Formatters.XmlFormatter.SupportedMediaTypes.Clear();
            config.EnableCors(new System.Web.Http.Cors.EnableCorsAttribute(ZBAPI.OriginAddress.TrimEnd('/'), "*", "*"));

            appBuilder.UseWebApi(config);
        }
    }
}
