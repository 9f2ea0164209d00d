/*
 * Reads and writes the service's connection and security settings through the
 * IMigrationServiceConfiguration given to the constructor. The SettingIDs values serve both as the
 * route ids and as the keys of the combined GET result. PUT deserialises the body into the
 * settings type that matches the id.
 */
using System.Collections.Generic;

using System.Web.Http;

using Newtonsoft.Json.Linq;

namespace Cyverex.Migrator.Service.Api {
    public static class SettingIDs {
        public const string ActiveDirectory = "activedirectory";
        public const string ExchangeOnline = "exchonline";
        public const string ExchangeOnPremises = "exchonprem";
        public const string Security = "security";
    }

    public class SettingsController : ApiController {
        private IMigrationServiceConfiguration serviceConfig;

        public SettingsController(IMigrationServiceConfiguration serviceConfig) {
            this.serviceConfig = serviceConfig;
        }

        /// <summary>
        /// The combined view holds only the three connection settings. Security settings can be
        /// reached only through Get("security").
        /// </summary>
        public Dictionary<string, object> Get() {
            return new Dictionary<string, object> {
                [SettingIDs.ActiveDirectory] = serviceConfig.GetActiveDirectoryConnectionSettings(),
                [SettingIDs.ExchangeOnline] = serviceConfig.GetExchangeOnlineConnectionSettings(),
                [SettingIDs.ExchangeOnPremises] = serviceConfig.GetExchangeOnPremisesConnectionSettings()
            };
        }

        public object Get(string id) {
            switch (id) {
                case SettingIDs.ActiveDirectory:
                    return serviceConfig.GetActiveDirectoryConnectionSettings();

                case SettingIDs.ExchangeOnline:
                    return serviceConfig.GetExchangeOnlineConnectionSettings();

                case SettingIDs.ExchangeOnPremises:
                    return serviceConfig.GetExchangeOnPremisesConnectionSettings();

                case SettingIDs.Security:
                    return serviceConfig.GetSecuritySettings();
            }
            // Ids are matched case-sensitively against SettingIDs. An unknown id returns a
            // NotFound result as the object.
            return NotFound();
        }

        public IHttpActionResult Put(string id, [FromBody]JObject value) {
            // An empty body binds to null.
            if (value == null) {
                return BadRequest();
            }
            switch (id) {
                case SettingIDs.ActiveDirectory:
                    // ToObject maps the JSON properties onto a new settings object. Fields missing
                    // from the body keep whatever that new object starts with.
                    serviceConfig.UpdateActiveDirectoryConnectionSettings(value.ToObject<ActiveDirectoryConnectionSettings>());
                    break;

                case SettingIDs.ExchangeOnline:
                    serviceConfig.UpdateExchangeOnlineConnectionSettings(value.ToObject<ExchangeOnlineConnectionSettings>());
                    // Exchange Online is the only section whose update calls NotifyConfigUpdate.
                    // The other sections are stored without that notification.
                    ServiceApp.Instance.NotifyConfigUpdate();
                    break;

                case SettingIDs.ExchangeOnPremises:
                    serviceConfig.UpdateExchangeOnPremisesConnectionSettings(value.ToObject<ExchangeOnPremisesConnectionSettings>());
                    break;

                case SettingIDs.Security:
                    serviceConfig.UpdateSecuritySettings(value.ToObject<SecuritySettings>());
                    break;

                default:
                    // An unknown id is rejected before anything is stored.
                    return NotFound();
            }
            return Ok();
        }
    }
}
