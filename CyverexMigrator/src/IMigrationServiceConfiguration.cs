/*
 * Two contracts that read and replace the service's settings for Active Directory, on-premises
 * Exchange, Exchange Online and security. The storage contract differs only in a flag on each
 * connection-settings read.
 */
namespace Cyverex.Migrator
{
    public interface IMigrationServiceConfiguration
    {
        ActiveDirectoryConnectionSettings GetActiveDirectoryConnectionSettings();
        void UpdateActiveDirectoryConnectionSettings(ActiveDirectoryConnectionSettings settings);
        ExchangeOnPremisesConnectionSettings GetExchangeOnPremisesConnectionSettings();
        void UpdateExchangeOnPremisesConnectionSettings(ExchangeOnPremisesConnectionSettings settings);
        ExchangeOnlineConnectionSettings GetExchangeOnlineConnectionSettings();
        void UpdateExchangeOnlineConnectionSettings(ExchangeOnlineConnectionSettings settings);
        SecuritySettings GetSecuritySettings();
        void UpdateSecuritySettings(SecuritySettings settings);
    }

    public interface IMigrationServiceStorage
    {
        /// <summary>
        /// hidePassword lets a caller ask for connection settings without the stored password; the
        /// implementation decides what takes its place.
        /// </summary>
        ActiveDirectoryConnectionSettings GetActiveDirectoryConnectionSettings(bool hidePassword);
        void UpdateActiveDirectoryConnectionSettings(ActiveDirectoryConnectionSettings settings);
        ExchangeOnPremisesConnectionSettings GetExchangeOnPremisesConnectionSettings(bool hidePassword);
        void UpdateExchangeOnPremisesConnectionSettings(ExchangeOnPremisesConnectionSettings settings);
        ExchangeOnlineConnectionSettings GetExchangeOnlineConnectionSettings(bool hidePassword);
        void UpdateExchangeOnlineConnectionSettings(ExchangeOnlineConnectionSettings settings);
        /// <summary>
        /// Security settings are read without any password flag.
        /// </summary>
        SecuritySettings GetSecuritySettings();
        void UpdateSecuritySettings(SecuritySettings settings);
    }
}
