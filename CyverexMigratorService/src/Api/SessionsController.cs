/*
 * Reports the caller's own session: the name and first Role claim of the request principal,
 * returned either as a one-element list or under the id "current".
 */
using System.Web.Http;

using System.Security.Claims;

namespace Cyverex.Migrator.Service.Api {
    public class SessionsController : ApiController {
        public SessionsController() {
        }

        public UserSessionInfo[] GetAll() {
            return new UserSessionInfo[] { GetCurrentSession() };
        }

        public IHttpActionResult Get(string id) {
            if (id == "current") {
                return Json(GetCurrentSession());
            }
            // Any id other than "current" gives 404.
            return NotFound();
        }

        private UserSessionInfo GetCurrentSession() {
            // A principal whose identity is not a ClaimsIdentity yields null, so GetAll then
            // returns an array holding null.
            if (RequestContext.Principal.Identity is ClaimsIdentity identity) {
                return new UserSessionInfo {
                    Name = identity.Name,
                    Role = identity.FindFirst("Role")?.Value
                };
            }
            return null;
        }
    }

    public class UserSessionInfo {
        [Newtonsoft.Json.JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "role")]
        public string Role { get; set; }
    }
}
