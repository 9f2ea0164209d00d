// Stand-in for Windows integrated sign-in, which HttpListener can't offer under Mono: the listener
// takes Basic sign-in, and the user name becomes a WindowsPrincipal of the local account of that
// name. The password is not checked.
using System;
using System.Diagnostics;
using System.Net;
using System.Security.Principal;

namespace Cyverex.Migrator.Service.WebServer {
    static class BasicSignIn {
        public const AuthenticationSchemes Scheme = AuthenticationSchemes.Basic;

        /// <summary>
        /// Null for an unknown account, which AdminFilter then refuses.
        /// </summary>
        public static WindowsPrincipal GetPrincipal(HttpListenerContext context) {
            try {
                return new WindowsPrincipal(new WindowsIdentity(context.User.Identity.Name));
            }
            catch (Exception ex) {
                Trace.TraceWarning("Sign-in of {0} failed: {1}", context.User?.Identity.Name, ex.Message);
                return null;
            }
        }
    }
}
