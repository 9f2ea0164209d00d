/*
 * Returns the accumulated debug trace output as plain text.
 */
using System.Diagnostics;
using System.IO;

using System.Web.Http;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Cyverex.Migrator.Service.Api {
    public class DebugLogController : ApiController {
        public HttpResponseMessage Get() {
            var result = new HttpResponseMessage(HttpStatusCode.OK);

            // Flushing first pushes buffered trace writes into debugStream, so the response
            // includes the latest entries.
            Trace.Flush();
            result.Content = new StreamContent(new MemoryStream(ServiceApp.debugStream.ToArray()));
            result.Content.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

            return result;
        }
    }
}
