/*
 * Wraps an IMigrationServiceStorage as the service's configuration source. Connection settings for
 * Active Directory, on-premises Exchange and Exchange Online pass straight through, and reads
 * always send true to storage. Security settings are converted at this boundary: reads turn stored
 * group SIDs into Windows account names, and writes turn the names back into SIDs before saving.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace Cyverex.Migrator
{
    internal class MigrationServiceConfiguration : IMigrationServiceConfiguration
    {
        public MigrationServiceConfiguration(IMigrationServiceStorage storage)
        {
            this.storage = storage;
        }

        public ActiveDirectoryConnectionSettings GetActiveDirectoryConnectionSettings()
        {
            return storage.GetActiveDirectoryConnectionSettings(true);
        }

        public void UpdateActiveDirectoryConnectionSettings(ActiveDirectoryConnectionSettings settings)
        {
            storage.UpdateActiveDirectoryConnectionSettings(settings);
        }

        public ExchangeOnPremisesConnectionSettings GetExchangeOnPremisesConnectionSettings()
        {
            return storage.GetExchangeOnPremisesConnectionSettings(true);
        }

        public void UpdateExchangeOnPremisesConnectionSettings(ExchangeOnPremisesConnectionSettings settings)
        {
            storage.UpdateExchangeOnPremisesConnectionSettings(settings);
        }

        public ExchangeOnlineConnectionSettings GetExchangeOnlineConnectionSettings()
        {
            return storage.GetExchangeOnlineConnectionSettings(true);
        }

        public void UpdateExchangeOnlineConnectionSettings(ExchangeOnlineConnectionSettings settings)
        {
            storage.UpdateExchangeOnlineConnectionSettings(settings);
        }

        /// <summary>
        /// Returns the account name for a SID string. Null, empty, malformed or untranslatable
        /// input comes back unchanged, and failures are only traced, so callers never see an
        /// exception.
        /// </summary>
        private static string TryResolveSidString(string sidString)
        {
            if (!string.IsNullOrEmpty(sidString))
            {
                try
                {
                    return new SecurityIdentifier(sidString).Translate(typeof(NTAccount)).ToString();
                }
                catch(Exception ex)
                {
                    Trace.TraceError("Unable to resolve SID {0}, {1}", sidString, ex.Message);
                }
            }
            return sidString;
        }

        public SecuritySettings GetSecuritySettings()
        {            
            var settings = storage.GetSecuritySettings();
            // If no admin group is stored, the builtin Administrators group SID (S-1-5-32-544) is
            // used.
            if (string.IsNullOrEmpty(settings.AdminGroupSid))
            {
                settings.AdminGroupSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).ToString();
            }
            // Names are rebuilt from the SIDs on every read, so names held in storage are
            // overwritten.
            settings.AdminGroupName = TryResolveSidString(settings.AdminGroupSid);
            settings.UserGroupName = TryResolveSidString(settings.UserGroupSid);
            return settings;
        }

        public void UpdateSecuritySettings(SecuritySettings settings)
        {
            // Without an admin group name, the call returns and nothing is saved.
            if (string.IsNullOrEmpty(settings.AdminGroupName))
                return;

            try
            {
                var adminAcc = new NTAccount(settings.AdminGroupName);
                settings.AdminGroupSid = adminAcc.Translate(typeof(SecurityIdentifier)).ToString();

                if (!string.IsNullOrEmpty(settings.UserGroupName))
                {
                    var userAcc = new NTAccount(settings.UserGroupName);
                    settings.UserGroupSid = userAcc.Translate(typeof(SecurityIdentifier)).ToString();
                }
                else
                {
                    // An empty or null user group name becomes the user SID, which clears the
                    // group.
                    settings.UserGroupSid = settings.UserGroupName;
                }
            }
            catch(Exception ex)
            {
                Trace.TraceWarning("Unable to resolve account name {0}, {1}", settings.AdminGroupName, ex.Message);
                // Rethrowing skips the save, but settings may already carry the new admin SID.
                throw;
            }
            storage.UpdateSecuritySettings(settings);
        }

        IMigrationServiceStorage storage;
    }
}
