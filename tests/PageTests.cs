/*
 * Checks that the service serves its own settings page and static files from its base URL with the
 * right content types. Expected bodies are read from the Resource folder under the test's base
 * directory. The script must therefore match that file as text, and the logo must match it byte
 * for byte.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ZB_WorkAttendanceAPI.Tests
{
    [Collection("service")]
    public class PageTests
    {
        private readonly ServiceFixture service;

        public PageTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void TheSettingsPageAndItsAssetsAreServed()
        {
            // The root URL returns the settings page, which must refer to the Vue script and to
            // the device API.
            var page = service.Http.GetAsync(service.Url).Result;
            Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
            string html = page.Content.ReadAsStringAsync().Result;
            Assert.Contains("javascript/vue.min.js", html);
            Assert.Contains("api/DevInfo", html);

            // This is the folder the expected script and image bodies are read from.
            string resource = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resource");
            var script = service.Http.GetAsync(service.Url + "javascript/vue.min.js").Result;
            Assert.Equal("application/x-javascript", script.Content.Headers.ContentType.MediaType);
            Assert.Equal(File.ReadAllText(Path.Combine(resource, "javascript", "vue.min.js")), script.Content.ReadAsStringAsync().Result);

            var image = service.Http.GetAsync(service.Url + "images/logo.png").Result;
            Assert.Equal("image/png", image.Content.Headers.ContentType.MediaType);
            Assert.Equal(File.ReadAllBytes(Path.Combine(resource, "images", "logo.png")), image.Content.ReadAsByteArrayAsync().Result);
        }
    }
}
