/*
 * Settings for the hybrid code: a directory domain with its credentials, a second credential set,
 * and a default email domain.
 */
using System.Net;

namespace Cyverex.Migrator.ExchangeHybrid
{
    public class ExchangeHybridConfiguration
    {
        public string ActiveDirectoryDomain { get; set; }

        public NetworkCredential ActiveDirectoryCredentials { get; set; }

        public NetworkCredential MSOnlineCredentials { get; set; }

        public string DefaultEmailDomain { get; set; }
    }
}
