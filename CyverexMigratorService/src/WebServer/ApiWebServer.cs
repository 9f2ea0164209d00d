/*
 * Hosts the web page and the Web API controllers on a bare HttpListener rather than a Web API
 * host. A background thread accepts each connection and hands it to HandleAsync on the thread
 * pool. The page path is answered from a file; any other path is converted into an
 * HttpRequestMessage carrying the Basic sign-in principal, passed through an in-memory HttpServer,
 * and its response copied back. SettingsDependencyResolver is the one hook by which a controller
 * gets the service configuration passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using Cyverex.Migrator.Service.Api;

namespace Cyverex.Migrator.Service.WebServer {
    /// <summary>
    /// Serves the page at the URL and hands every other request under it to Web API, routed as
    /// api/{controller}/{id} and authorized by AdminFilter.
    /// </summary>
    class ApiWebServer {
        private HttpListener listener = new HttpListener();
        private HttpConfiguration config = new HttpConfiguration();
        private HttpMessageInvoker invoker;
        private string virtualPathRoot;
        /// <summary>
        /// Resolved next to the assembly and read on every page request, so editing the file takes
        /// effect without a restart.
        /// </summary>
        private string pagePath = Path.Combine(Path.GetDirectoryName(typeof(ApiWebServer).Assembly.Location), "www", "index.html");

        public ApiWebServer(string url, IMigrationServiceConfiguration serviceConfig) {
            config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{id}", new { id = RouteParameter.Optional });
            config.Filters.Add(new AdminFilter());
            config.DependencyResolver = new SettingsDependencyResolver(serviceConfig);
            // HttpServer runs the whole Web API pipeline (routing, filters, controllers) in
            // memory; the invoker lets HandleAsync call it directly without a network hop.
            invoker = new HttpMessageInvoker(new HttpServer(config));

            listener.Prefixes.Add(url);
            // HttpListener itself answers a request without Basic credentials with 401, so every
            // request that reaches GetContext has a user name.
            listener.AuthenticationSchemes = BasicSignIn.Scheme;
            virtualPathRoot = new Uri(url).AbsolutePath;
        }

        public void Start() {
            listener.Start();
            new Thread(() => {
                // Stop ends the loop: the pending GetContext then throws, the filtered catch is
                // skipped because IsListening is false, and the empty catch swallows it.
                while (listener.IsListening) {
                    try {
                        var context = listener.GetContext();
                        // Not awaited; HandleAsync catches its own failures, so one slow or
                        // failing request does not hold up accepting the next.
                        Task.Run(() => HandleAsync(context));
                    }
                    catch (Exception ex) when (listener.IsListening) {
                        Trace.TraceError("Web server: {0}", ex.Message);
                    }
                    catch {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() {
            listener.Stop();
        }

        private async Task HandleAsync(HttpListenerContext context) {
            try {
                if (context.Request.Url.AbsolutePath == virtualPathRoot) {
                    context.Response.ContentType = "text/html; charset=utf-8";
                    var page = File.ReadAllBytes(pagePath);
                    context.Response.OutputStream.Write(page, 0, page.Length);
                }
                else {
                    using (var request = ToRequestMessage(context))
                    using (var response = await invoker.SendAsync(request, CancellationToken.None)) {
                        // Only the status, Content-Type and body are copied back; other response
                        // headers set by Web API are not passed to the client.
                        context.Response.StatusCode = (int)response.StatusCode;
                        if (response.Content != null) {
                            context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                            await response.Content.CopyToAsync(context.Response.OutputStream);
                        }
                    }
                }
            }
            catch (Exception ex) {
                Trace.TraceError("Request {0} failed: {1}", context.Request.Url, ex);
                context.Response.StatusCode = 500;
            }
            // Runs after success and after a failure alike, so every accepted request is answered
            // and its connection released.
            context.Response.Close();
        }

        private HttpRequestMessage ToRequestMessage(HttpListenerContext context) {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
            if (context.Request.HasEntityBody) {
                // The body is streamed from the listener rather than buffered, and is read only
                // when a controller reads it.
                request.Content = new StreamContent(context.Request.InputStream);
            }
            foreach (var name in context.Request.Headers.AllKeys) {
                var values = context.Request.Headers.GetValues(name);
                // Headers HttpRequestMessage refuses as request headers, such as Content-Type or
                // Content-Length, are added to the content instead; without a body they are
                // dropped.
                if (!request.Headers.TryAddWithoutValidation(name, values)) {
                    request.Content?.Headers.TryAddWithoutValidation(name, values);
                }
            }
            // Web API reads the principal for AdminFilter and the virtual path root for routing
            // from this context, so api/{controller} is matched relative to the listener's path.
            request.SetRequestContext(new HttpRequestContext {
                Configuration = config,
                Principal = BasicSignIn.GetPrincipal(context),
                VirtualPathRoot = virtualPathRoot,
            });
            return request;
        }
    }

    /// <summary>
    /// Gives SettingsController the service's configuration; every other controller is made by
    /// Web API itself.
    /// </summary>
    class SettingsDependencyResolver : IDependencyResolver {
        private IMigrationServiceConfiguration serviceConfig;

        public SettingsDependencyResolver(IMigrationServiceConfiguration serviceConfig) {
            this.serviceConfig = serviceConfig;
        }

        public object GetService(Type serviceType) {
            // Returning null for every other type makes Web API create the controller through its
            // default activator.
            return serviceType == typeof(SettingsController) ? new SettingsController(serviceConfig) : null;
        }

        public IEnumerable<object> GetServices(Type serviceType) {
            return Enumerable.Empty<object>();
        }

        public IDependencyScope BeginScope() {
            // The resolver is its own scope, so disposing a scope after a request disposes
            // nothing.
            return this;
        }

        public void Dispose() {
        }
    }
}
