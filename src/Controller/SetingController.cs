/*
 * Serves the settings web page and the static files it loads (layui styles, fonts and script, Vue,
 * axios, polyfills, PNG images) from the Resource folder under the application base directory.
 * Each action is bound to one fixed route. It builds the disk path by appending a hard-coded
 * relative path to AppDomain.CurrentDomain.BaseDirectory, then returns the file with a
 * Content-Type set by hand. Text files are read whole into a string, the woff2, woff and ttf fonts
 * are streamed, and images are read as bytes. The actions share no state, and in each of them a
 * missing file produces an empty response rather than an error.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Routing;
using System.IO;
namespace ZB_WorkAttendanceAPI.Controller
{
    //🔰🔰:网页相关
    ///<summary>
    /// 设置
    ///</summary>
    public class SetingController : ApiController
    {
        #region 网页
        /// <summary>
        /// The template-less Route and the Index route both lead to this action, so the settings
        /// page answers on the bare route and on Index alike.
        /// </summary>
        [Route]
        [Route("Index")]
        public HttpResponseMessage Get()
        {
            
            // Plain concatenation assumes BaseDirectory already ends in a separator, giving for
            // example C:\app\ plus Resource\Seting.html; the backslashes tie every path in this
            // class to Windows-style separators.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\Seting.html";
            // The existence check decides between the file and an empty reply; every action in
            // this class repeats this same test.
            if (File.Exists(path))
            {
                // ReadAllText uses a byte order mark if one is present and otherwise decodes as
                // UTF-8, and StringContent then encodes the text back as UTF-8 for the body.
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                // Assigning a new MediaTypeHeaderValue replaces the text/plain; charset=utf-8
                // header that StringContent set, so the response carries text/html with no charset
                // parameter while the bytes are still UTF-8.
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("text/html");
                return resp;
            }
            else
            {
                // A bare HttpResponseMessage defaults to status 200 OK with no content, so a
                // missing page reaches the browser as an empty successful response rather than a
                // 404.
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// layui.css
        ///</summary>
        [HttpGet]
        [Route("layui/css/layui.css")]
        public HttpResponseMessage layui_css()
        {
            
            // The path mirrors the URL under Resource, so the page's relative link
            // layui/css/layui.css resolves to Resource\layui\css\layui.css on disk.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\layui\\css\\layui.css";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                // Stylesheets are labelled text/css; without that type a browser in strict MIME
                // mode will refuse to apply them.
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("text/css");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// code.css
        ///</summary>
        [HttpGet]
        [Route("layui/css/modules/code.css")]
        public HttpResponseMessage code_css()
        {
            
            // code.css lives under modules, matching the sub-path layui uses when it loads its own
            // module styles.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\layui\\css\\modules\\code.css";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("text/css");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// layui.all.js
        ///</summary>
        [HttpGet]
        [Route("layui/layui.all.js")]
        public HttpResponseMessage layui_all_js()
        {
            
            // The layui bundle is read whole as text before sending, so the entire file is held in
            // memory for each request.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\layui\\layui.all.js";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                // application/x-javascript is the script type used by every JavaScript action in
                // this class.
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/x-javascript");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// laydate.css
        ///</summary>
        [HttpGet]
        [Route("layui/css/modules/laydate/default/laydate.css")]
        public HttpResponseMessage laydate_css()
        {
            
            // The laydate stylesheet sits three folders deep, and its route repeats that nesting
            // so the URL and the disk path stay in step.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\layui\\css\\modules\\laydate\\default\\laydate.css";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("text/css");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// layer.css
        ///</summary>
        [HttpGet]
        [Route("layui/css/modules/layer/default/layer.css")]
        public HttpResponseMessage layer_css()
        {
            
            // Same text/css pattern as the other stylesheets, here for the layer module's default
            // theme.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\layui\\css\\modules\\layer\\default\\layer.css";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("text/css");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// iconfont.woff2
        ///</summary>
        [HttpGet]
        [Route("layui/font/iconfont.woff2")]
        public HttpResponseMessage iconfont_woff2()
        {
            
            // Binary font files cannot go through ReadAllText without damage, so this action
            // streams the raw file instead.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\layui\\font\\iconfont.woff2";
            if (File.Exists(path))
            {
                // File.OpenRead opens a read-only FileStream that StreamContent copies to the
                // response while it is being written; the stream stays open until the response
                // content is disposed.
                FileStream result = File.OpenRead(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StreamContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// iconfont.woff
        ///</summary>
        [HttpGet]
        [Route("layui/font/iconfont.woff")]
        public HttpResponseMessage iconfont_woff()
        {
            
            // Same streaming pattern as the woff2 action, for the older woff format the stylesheet
            // can fall back to.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\layui\\font\\iconfont.woff";
            if (File.Exists(path))
            {
                FileStream result = File.OpenRead(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StreamContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// iconfont.ttf
        ///</summary>
        [HttpGet]
        [Route("layui/font/iconfont.ttf")]
        public HttpResponseMessage iconfont_ttf()
        {
            
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\layui\\font\\iconfont.ttf";
            if (File.Exists(path))
            {
                // Typed as Stream rather than FileStream, but StreamContent accepts either, so
                // this behaves exactly like the woff actions.
                Stream result = File.OpenRead(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StreamContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// iconfont.svg
        ///</summary>
        [HttpGet]
        [Route("layui/font/iconfont.svg")]
        public HttpResponseMessage iconfont_svg()
        {
            
            // The SVG font is XML text, so unlike the other fonts it goes through the string path.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\layui\\font\\iconfont.svg";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("text/xml");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// vue.min.js
        ///</summary>
        [HttpGet]
        [Route("javascript/vue.min.js")]
        public HttpResponseMessage vue_min_js()
        {
            
            // Vue is read as text and returned like the other scripts.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\javascript\\vue.min.js";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/x-javascript");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// axios.min.js
        ///</summary>
        [HttpGet]
        [Route("javascript/axios.min.js")]
        public HttpResponseMessage axios_min_js()
        {
            
            // axios is served from the same Resource\javascript folder as Vue, and its route
            // prefix is javascript as well.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\javascript\\axios.min.js";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/x-javascript");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// babel-polyfill.min.js
        ///</summary>
        [HttpGet]
        [Route("javascript/babel-polyfill.min.js")]
        public HttpResponseMessage babel_polyfill_min_js()
        {
            
            // The babel polyfill is served with the same script type as the other libraries.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\javascript\\babel-polyfill.min.js";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/x-javascript");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// es6-promise.auto.min.js
        ///</summary>
        [HttpGet]
        [Route("javascript/es6-promise.auto.min.js")]
        public HttpResponseMessage es6_promise_auto_min_js()
        {
            
            // The es6-promise auto build follows the same text-read pattern.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\javascript\\es6-promise.auto.min.js";
            if (File.Exists(path))
            {
                string result = File.ReadAllText(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new StringContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("application/x-javascript");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// logo.png
        ///</summary>
        [HttpGet]
        [Route("images/logo.png")]
        public HttpResponseMessage logo_png()
        {
            
            // Images live in Resource\images and are reached through the images/ route prefix.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\images\\logo.png";
            if (File.Exists(path))
            {
                // PNG data is binary, so ReadAllBytes with ByteArrayContent passes the bytes
                // through untouched; reading them as text would corrupt the image.
                byte[] result = File.ReadAllBytes(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new ByteArrayContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("image/png");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// titleIoc.png
        ///</summary>
        [HttpGet]
        [Route("images/titleIoc.png")]
        public HttpResponseMessage titleIoc_png()
        {
            
            // Same byte-array pattern as logo.png, for the title icon.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\images\\titleIoc.png";
            if (File.Exists(path))
            {
                byte[] result = File.ReadAllBytes(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new ByteArrayContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("image/png");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// kaoqin.png
        ///</summary>
        [HttpGet]
        [Route("images/kaoqin.png")]
        public HttpResponseMessage kaoqin_png()
        {
            
            // Same byte-array pattern, for kaoqin.png.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\images\\kaoqin.png";
            if (File.Exists(path))
            {
                byte[] result = File.ReadAllBytes(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new ByteArrayContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("image/png");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        ///<summary>
        /// shezhi.png
        ///</summary>
        [HttpGet]
        [Route("images/shezhi.png")]
        public HttpResponseMessage shezhi_png()
        {
            
            // Same byte-array pattern for shezhi.png; this is the final asset action, and like all
            // the others it falls back to an empty 200 response.
            string path = AppDomain.CurrentDomain.BaseDirectory + "Resource\\images\\shezhi.png";
            if (File.Exists(path))
            {
                byte[] result = File.ReadAllBytes(path);
                HttpResponseMessage resp = new HttpResponseMessage();
                resp.Content = new ByteArrayContent(result);
                resp.Content.Headers.ContentType =
                    new MediaTypeHeaderValue("image/png");
                return resp;
            }
            else
            {
                return new HttpResponseMessage();
            }
        }
        #endregion
    }
}
