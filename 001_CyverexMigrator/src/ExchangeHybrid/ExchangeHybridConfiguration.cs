using System.DirectoryServices;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Cyverex.Migrator.ExchangeHybrid
{
    /// <summary>
    /// Credentials and domains used for the hybrid setup.
    /// </summary>
    public class ExchangeHybridConfiguration
    {
        public string ActiveDirectoryDomain { get; set; }

        public NetworkCredential ActiveDirectoryCredentials { get; set; }

        public NetworkCredential MSOnlineCredentials { get; set; }

        public string DefaultEmailDomain { get; set; }
    }
}
