using Newtonsoft.Json;

namespace Cyverex.Migrator
{
    /// <summary>
    /// The account a connection signs in with. A section read for display comes without its
    /// password, and one saved without a password keeps the stored one.
    /// </summary>
    public abstract class ConnectionSettings
    {
        [JsonProperty("userName")]
        public string UserName { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }

    /// <summary>
    /// The directory to search; Domain is the host part of its LDAP path, such as example.test or
    /// 127.0.0.1:3891.
    /// </summary>
    public class ActiveDirectoryConnectionSettings : ConnectionSettings
    {
        [JsonProperty("domain")]
        public string Domain { get; set; }
    }

    public class ExchangeOnlineConnectionSettings : ConnectionSettings
    {
        [JsonProperty("defaultEmailDomain")]
        public string DefaultEmailDomain { get; set; }
    }

    public class ExchangeOnPremisesConnectionSettings : ConnectionSettings
    {
        [JsonProperty("ewsUrl")]
        public string EwsUrl { get; set; }
    }

    /// <summary>
    /// The groups are stored by SID; the names are resolved from the SIDs when read.
    /// </summary>
    public class SecuritySettings
    {
        [JsonProperty("adminGroupSid")]
        public string AdminGroupSid { get; set; }

        [JsonProperty("adminGroupName")]
        public string AdminGroupName { get; set; }

        [JsonProperty("userGroupSid")]
        public string UserGroupSid { get; set; }

        [JsonProperty("userGroupName")]
        public string UserGroupName { get; set; }
    }
}
