/*
 * Searches mail users for the admin UI. GetAll turns the type and filter query parameters into an
 * ExchangeHybridMailUserQuery, asks the sync engine for five LDAP attributes, drops on-premises
 * users already in a batch and converts each remaining user to a JObject. ParseFilter splits the
 * filter into free-text ANR words and name:value tokens, which become escaped LDAP prefix clauses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Web.Http;

using Cyverex.Migrator.ExchangeHybrid;

namespace Cyverex.Migrator.Service.Api {
    public class MailUsersController : ApiController {
        /// <summary>
        /// Example: "smith department:Sales" sets Anr to "smith" and LdapFilter to
        /// "(department=Sales*)".
        /// </summary>
        static void ParseFilter(string filter, ExchangeHybridMailUserQuery query) {
            // Only 'prefix' searches are supported: Name* and Category=Name*
            string anr = null, ldapFilter = null;

            filter = filter.Trim();
            var tokens = filter.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim());
            foreach (var token in tokens) {
                // Only the first colon splits the token, so a value may itself contain colons. A
                // token with no name, such as ":x", gives "(=x*)".
                if (token.Contains(':')) {
                    var name = token.Substring(0, token.IndexOf(':')).Trim();
                    var value = token.Substring(token.IndexOf(':') + 1).Trim();
                    // A value that already ends in '*' would produce '**', which is collapsed to
                    // one wildcard.
                    var entry = String.Format("({0}={1}*)", EscapeLdapFilterText(name), EscapeLdapFilterText(value)).Replace("**", "*");
                    // Several clauses are joined in token order with nothing between or around
                    // them.
                    if (ldapFilter != null) {
                        ldapFilter += entry;
                    }
                    else {
                        ldapFilter = entry;
                    }
                }
                else {
                    if (anr != null) {
                        anr = anr + " " + token;
                    }
                    else {
                        anr = token;
                    }
                }
            }
            query.Anr = anr;
            // Tokens are split on ordinary spaces, so a non-breaking space can carry a space
            // inside a value. It is turned back into a normal space only here.
            query.LdapFilter = ldapFilter?.Replace('\u00A0', ' ');
        }

        // Escapes filter syntax characters (RFC 4515); '*' is kept as the wildcard.
        private static string EscapeLdapFilterText(string text) {
            var sb = new StringBuilder(text.Length);
            foreach (var c in text) {
                switch (c) {
                    case '\\': sb.Append("\\5c"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        // GET api/<controller>
        public List<Newtonsoft.Json.Linq.JObject> GetAll(string type = null, string filter = null) {
            var result = new List<Newtonsoft.Json.Linq.JObject>();

            var query = new ExchangeHybridMailUserQuery();
            // Type is compared case-insensitively. Any other value, or none, leaves UserType at
            // the query's default.
            if (String.Equals(type, "exchonline", StringComparison.OrdinalIgnoreCase)) {
                query.UserType = ExchangeHybridMailUserType.ExchangeOnline;
            }
            else if (String.Equals(type, "exchonprem", StringComparison.OrdinalIgnoreCase)) {
                query.UserType = ExchangeHybridMailUserType.OnPremises;
            }

            if (query != null && filter != null) {
                ParseFilter(filter, query);
            }
            query.LdapAttributeNames = new string[] { "mail", "description", "physicalDeliveryOfficeName", "department", "mailNickname" };

            foreach (var hybridUser in ServiceApp.SyncEngine.QueryMailUsers(query)) {
                // Exchange Online users are always listed. On-premises users are listed only when
                // their email is not in the batch cache.
                if (hybridUser.Type != ExchangeHybridMailUserType.OnPremises || !ServiceApp.SyncEngine.IsEmailInBatchCache(hybridUser.Email)) {
                    result.Add(HybridMailUserToJson(hybridUser));
                }
            }

            return result;
        }

        Newtonsoft.Json.Linq.JObject HybridMailUserToJson(ExchangeHybridMailUser src) {
            var result = new Newtonsoft.Json.Linq.JObject();
            // A user of any other type gets no "type" key.
            if (src.Type == ExchangeHybridMailUserType.ExchangeOnline) {
                result["type"] = "exchonline";
            }
            else if (src.Type == ExchangeHybridMailUserType.OnPremises) {
                result["type"] = "exchonprem";
            }
            if (!String.IsNullOrEmpty(src.ParentCanonicalName)) {
                result["parentCanonicalName"] = src.ParentCanonicalName;
            }
            if (!String.IsNullOrEmpty(src.DisplayName)) {
                result["displayName"] = src.DisplayName;
            }
            foreach (var pair in src.LdapAttributes) {
                // Each requested LDAP attribute appears under an "ad_" prefix, for example
                // "ad_mail".
                result["ad_" + pair.Key] = new Newtonsoft.Json.Linq.JValue(pair.Value);
            }
            return result;
        }
    }
}
