/*
 * Web API authorization filter that lets a request run only when its principal is a Windows
 * principal in the built-in Administrators role. Any other request gets a 403 "Access is denied"
 * and the action does not run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Net.Http;
using System.Net;
using System.Web.Http.Filters;
using System.Web.Http.Controllers;

namespace Cyverex.Migrator.Service.WebServer {
    class AdminFilter : IAuthorizationFilter {
        /// <summary>
        /// Only one instance of this filter applies to an action.
        /// </summary>
        public bool AllowMultiple { get { return false; } }

        public async Task<HttpResponseMessage> ExecuteAuthorizationFilterAsync(HttpActionContext actionContext, CancellationToken cancellationToken, Func<Task<HttpResponseMessage>> continuation) {
            if (IsAllowed(actionContext.RequestContext.Principal as WindowsPrincipal)) {
                return await continuation();
            }
            var response = actionContext.Request.CreateErrorResponse(HttpStatusCode.Forbidden, "Access is denied");
            // Setting actionContext.Response as well as returning it short-circuits the pipeline,
            // so continuation is never called.
            actionContext.Response = response;
            return response;
        }

        private bool IsAllowed(WindowsPrincipal principal) {
            if (principal == null) {
                return false;
            }

            var identity = principal.Identity as WindowsIdentity;
            if (identity == null) {
                return false;
            }

            // Asked through the principal's built-in role, which Mono answers; its
            // WindowsIdentity.Groups is not implemented.
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
