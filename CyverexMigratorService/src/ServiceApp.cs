using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Cyverex.Migrator.ExchangeHybrid;
using Cyverex.Migrator.Service.WebServer;

namespace Cyverex.Migrator.Service {
    /// <summary>
    /// The running service: the stored settings, the sync engine made from them and the web
    /// server. The controllers reach it through the static members.
    /// </summary>
    public class ServiceApp {
        public static ServiceApp Instance { get; private set; }

        public static ExchangeHybridSyncEngine SyncEngine { get; private set; }

        /// <summary>
        /// Everything traced since start, as GET api/debuglog shows it.
        /// </summary>
        public static MemoryStream debugStream;

        private IMigrationServiceStorage storage;
        private IMigrationServiceConfiguration configuration;
        private ApiWebServer webServer;

        public ServiceApp() {
            Instance = this;
            storage = new MigrationServiceStorage();
            configuration = new MigrationServiceConfiguration(storage);
        }

        public void Start(string url) {
            debugStream = new MemoryStream();
            Trace.Listeners.Add(new TextWriterTraceListener(debugStream));
            Trace.TraceInformation("Starting the service at {0}", url);

            StartSyncEngine();
            webServer = new ApiWebServer(url, configuration);
            webServer.Start();
        }

        public void Stop() {
            webServer.Stop();
            SyncEngine.Stop();
            Trace.Flush();
        }

        /// <summary>
        /// Remakes the engine from the stored settings: the old one is stopped, the new one started.
        /// </summary>
        public void NotifyConfigUpdate() {
            lock (this) {
                SyncEngine.Stop();
                StartSyncEngine();
            }
        }

        /// <summary>
        /// A start that fails, for example with no directory reachable yet, is traced and leaves the
        /// service running, so the settings can still be entered.
        /// </summary>
        private void StartSyncEngine() {
            var directory = storage.GetActiveDirectoryConnectionSettings(false);
            var exchangeOnline = storage.GetExchangeOnlineConnectionSettings(false);
            SyncEngine = new ExchangeHybridSyncEngine(new ExchangeHybridConfiguration {
                ActiveDirectoryDomain = directory.Domain,
                ActiveDirectoryCredentials = new NetworkCredential(directory.UserName, directory.Password),
                MSOnlineCredentials = new NetworkCredential(exchangeOnline.UserName, exchangeOnline.Password),
                DefaultEmailDomain = exchangeOnline.DefaultEmailDomain,
            });
            try {
                SyncEngine.Start();
            }
            catch (Exception ex) {
                Trace.TraceError("Unable to start the sync engine: {0}", ex.Message);
            }
        }
    }
}
