/*
 * Stores the connection and security sections as one JSON object held in memory and mirrored to
 * disk. The constructor loads the file once into that object; each getter returns a JSON copy
 * taken under a lock on it, and each update applies its change and rewrites the file under the
 * same lock. Connection sections pass through Read, which can blank the password on the copy, and
 * KeepPassword, which carries the stored password over when the incoming one is empty.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using Cyverex.Migrator.ExchangeHybrid;

namespace Cyverex.Migrator
{
    /// <summary>
    /// Keeps the four settings sections in settings.json, in the same Config folder as the pending
    /// batches, and rewrites the whole file after each update. Every read returns a copy.
    /// </summary>
    public class MigrationServiceStorage : IMigrationServiceStorage
    {
        /// <summary>
        /// Each section starts as an empty object, so a file that lacks a section, or no file at
        /// all, still leaves a non-null section for the getters.
        /// </summary>
        private class StoredSettings
        {
            [JsonProperty("activeDirectory")]
            public ActiveDirectoryConnectionSettings ActiveDirectory = new ActiveDirectoryConnectionSettings();

            [JsonProperty("exchangeOnline")]
            public ExchangeOnlineConnectionSettings ExchangeOnline = new ExchangeOnlineConnectionSettings();

            [JsonProperty("exchangeOnPremises")]
            public ExchangeOnPremisesConnectionSettings ExchangeOnPremises = new ExchangeOnPremisesConnectionSettings();

            [JsonProperty("security")]
            public SecuritySettings Security = new SecuritySettings();
        }

        private string settingsFilePath;
        /// <summary>
        /// Also the lock for every read and update; updates replace its fields but never the object
        /// itself, so all callers keep locking the same instance.
        /// </summary>
        private StoredSettings stored = new StoredSettings();

        public MigrationServiceStorage()
        {
            // Created first so that the later File.WriteAllText in Update has a folder to write
            // into.
            Directory.CreateDirectory(PendingBatchManager.ConfigFolder);
            this.settingsFilePath = Path.Combine(PendingBatchManager.ConfigFolder, "settings.json");

            // A missing file keeps the empty sections; an unreadable one is traced.
            try
            {
                if (File.Exists(settingsFilePath))
                {
                    // PopulateObject fills the existing object, so sections absent from the file
                    // keep their empty defaults.
                    JsonConvert.PopulateObject(File.ReadAllText(settingsFilePath), stored);
                }
            }
            catch (Exception ex)
            {
                // Caught so the service still starts with whatever was loaded and the settings can
                // be entered again.
                Trace.TraceError("Loading settings failed: {0}", ex);
            }
        }

        public ActiveDirectoryConnectionSettings GetActiveDirectoryConnectionSettings(bool hidePassword)
        {
            return Read(stored.ActiveDirectory, hidePassword);
        }

        public void UpdateActiveDirectoryConnectionSettings(ActiveDirectoryConnectionSettings settings)
        {
            // The lambda runs inside Update's lock, so the stored password is read and the section
            // replaced without another update in between.
            Update(() => stored.ActiveDirectory = KeepPassword(stored.ActiveDirectory, settings));
        }

        public ExchangeOnPremisesConnectionSettings GetExchangeOnPremisesConnectionSettings(bool hidePassword)
        {
            return Read(stored.ExchangeOnPremises, hidePassword);
        }

        public void UpdateExchangeOnPremisesConnectionSettings(ExchangeOnPremisesConnectionSettings settings)
        {
            Update(() => stored.ExchangeOnPremises = KeepPassword(stored.ExchangeOnPremises, settings));
        }

        public ExchangeOnlineConnectionSettings GetExchangeOnlineConnectionSettings(bool hidePassword)
        {
            return Read(stored.ExchangeOnline, hidePassword);
        }

        public void UpdateExchangeOnlineConnectionSettings(ExchangeOnlineConnectionSettings settings)
        {
            Update(() => stored.ExchangeOnline = KeepPassword(stored.ExchangeOnline, settings));
        }

        public SecuritySettings GetSecuritySettings()
        {
            lock (stored)
            {
                return Copy(stored.Security);
            }
        }

        public void UpdateSecuritySettings(SecuritySettings settings)
        {
            Update(() => stored.Security = Copy(settings));
        }

        private T Read<T>(T section, bool hidePassword) where T : ConnectionSettings
        {
            lock (stored)
            {
                // The copy is cleared, never the stored section, so hiding the password for
                // display does not lose it.
                var result = Copy(section);
                if (hidePassword)
                {
                    result.Password = null;
                }
                return result;
            }
        }

        /// <summary>
        /// A section saved without a password keeps the stored one.
        /// </summary>
        private static T KeepPassword<T>(T section, T settings) where T : ConnectionSettings
        {
            var result = Copy(settings);
            // Null and empty are treated alike: stored password s3cret plus an update with
            // password "" saves s3cret, so the password cannot be cleared to empty this way.
            if (string.IsNullOrEmpty(result.Password))
            {
                result.Password = section.Password;
            }
            return result;
        }

        private static T Copy<T>(T settings)
        {
            // A JSON round trip gives a deep copy, so neither a caller's object nor a returned one
            // shares state with the stored sections.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(settings));
        }

        /// <summary>
        /// Changes a section and rewrites the file, under the same lock as the reads.
        /// </summary>
        private void Update(Action change)
        {
            lock (stored)
            {
                change();
                // The whole file is written while the lock is held, so two updates cannot
                // interleave their writes; if the write throws, the in-memory change has already
                // been applied.
                File.WriteAllText(settingsFilePath, JsonConvert.SerializeObject(stored, Formatting.Indented));
            }
        }
    }
}
