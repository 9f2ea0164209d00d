/*
 * Finds mail users by LDAP search under the domain's default naming context, and reads, creates,
 * starts, completes and removes Exchange Online migration batches through PowerShell on a remote
 * runspace. Start binds to the directory, tries an early connection and launches a thread that
 * every 15 seconds starts batches queued in a PendingBatchManager. Stop ends that thread before
 * closing the runspace and the directory entry. The runspace is created lazily, cached under a
 * lock on the instance and replaced once it is no longer open. A one-minute, case-insensitive
 * cache records addresses already in a batch and is updated as batches are added or users removed.
 */
#region using
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.DirectoryServices;
using System.Text;
#endregion

namespace Cyverex.Migrator.ExchangeHybrid
{
    public class ExchangeHybridSyncEngine : IDisposable
    {
        /// <summary>
        /// Serialises every command on the shared runspace, which runs one pipeline at a time: start,
        /// complete and delete of migration batches and the queries, from the scheduler thread and
        /// callers alike.
        /// </summary>
        private object migrationBatchActionLock = new object();

        /// <summary>
        /// Supplies the domain, the directory and Exchange Online credentials and the default email
        /// domain, read on every bind, connect and batch creation.
        /// </summary>
        private ExchangeHybridConfiguration config;

        public ExchangeHybridSyncEngine(ExchangeHybridConfiguration config)
        {
            this.config = config;
        }

        /// <summary>
        /// Queue of batches not yet sent to Exchange Online; it is created by Start, so every
        /// method that touches it needs Start to have run first.
        /// </summary>
        private PendingBatchManager pendingBatches;
        /// <summary>
        /// Set by Stop to wake the scheduler out of its 15-second wait and end its loop.
        /// </summary>
        private ManualResetEventSlim schedulerExit;
        private Thread schedulerThread;

        public void Start()
        {
            pendingBatches = new PendingBatchManager();

            // The directory bind comes first, and an LDAP failure here throws out of Start before
            // the scheduler thread exists.
            BindToDomainRoot();
            // The result is ignored: a null here does not stop Start, because every later call
            // retries through GetExchangeOnlineRunspace.
            GetExchangeOnlineRunspace();
            schedulerExit = new ManualResetEventSlim();
            schedulerThread = new Thread(SchedulerThreadProc);
            // A background thread does not keep the process alive if Stop is never called.
            schedulerThread.IsBackground = true;
            schedulerThread.Start();
            
        }

        public void Stop()
        {
            // If Start never ran, both are null and only the runspace and directory cleanup below
            // runs.
            if (schedulerExit != null && schedulerThread != null)
            {
                schedulerExit.Set();
                // Joining first means no scheduled batch start is still running when the runspace
                // is closed below.
                schedulerThread.Join();
                schedulerExit.Dispose();
            }
            // Same lock as GetExchangeOnlineRunspace, so no reconnect can run while the field is
            // closed and cleared.
            lock (this)
            {
                if (msOnlineRS != null)
                {
                    try
                    {
                        msOnlineRS.Close();
                        msOnlineRS.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Unable to close remote runspace: {0}", ex.Message);
                    }
                    // Cleared even when Close throws, so nothing later picks up the old runspace
                    // from this field.
                    msOnlineRS = null;
                }
            }
            if (domainRootDE != null)
            {
                domainRootDE.Dispose();
            }
        }

        void IDisposable.Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Waits up to 15 seconds per round and returns as soon as schedulerExit is set; otherwise
        /// it starts queued batches in the order GetNextQueuedBatch gives them.
        /// </summary>
        private void SchedulerThreadProc()
        {
            while (!schedulerExit.Wait(15 * 1000))
            {
                try
                {
                    // Keeps starting batches until the queue reports none or a recently failed
                    // batch comes up.
                    while (true)
                    {
                        var nextBatchConfig = pendingBatches.GetNextQueuedBatch();
                        if (nextBatchConfig == null)
                            break;

                        // Example: a batch that failed at 10:00:00 and is picked at 10:02:00 is 2
                        // minutes old, so the round ends, and batches behind it wait too; the
                        // first wake-up at or after 10:03:00 retries it.
                        if (nextBatchConfig.LastErrorTime != null)
                        {
                            // wait for 3 minutes before retrying failed batch
                            if (DateTime.UtcNow - nextBatchConfig.LastErrorTime.Value < TimeSpan.FromMinutes(3))
                                break;
                        }

                        StartMigrationBatch(nextBatchConfig.BatchId);
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends only the current round; the loop goes back to waiting and
                    // tries again 15 seconds later.
                    Trace.TraceWarning("SchedulerThreadProc: {0}", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Binds to a DN on the configured domain, or to RootDSE when the DN is empty, with the
        /// configured credentials or, without a user name, the process's own identity.
        /// </summary>
        internal DirectoryEntry BindToDN(string dn)
        {
            string ldapPath = string.Format("LDAP://{0}/{1}", config.ActiveDirectoryDomain, (dn==string.Empty ? "RootDSE" : dn.Replace("/", "\\/")));
            string username = (config.ActiveDirectoryCredentials != null && !string.IsNullOrEmpty(config.ActiveDirectoryCredentials.UserName)) ? config.ActiveDirectoryCredentials.UserName : null;
			// A password is passed only together with a non-empty user name; otherwise both stay
			// null.
			string password = (username!=null) ? config.ActiveDirectoryCredentials.Password : null;
			
            // Secure asks for Windows authentication, and Signing asks for signed LDAP traffic.
            return new DirectoryEntry(ldapPath, username, password, AuthenticationTypes.Secure | AuthenticationTypes.Signing);        
        }

        
		/// <summary>
		/// Distinguished name of the domain, read from RootDSE by BindToDomainRoot.
		/// </summary>
		string domainNamingContext;
		/// <summary>
		/// Search root for QueryMailUsers; disposed in Stop.
		/// </summary>
		DirectoryEntry domainRootDE;
		
        private void BindToDomainRoot()
        {
            using (DirectoryEntry rootDSE = BindToDN(""))
            {
                // Naming the one attribute loads just that value instead of every RootDSE
                // attribute.
                rootDSE.RefreshCache(new[]{ "defaultNamingContext" });
                this.domainNamingContext = (string)rootDSE.Properties["defaultNamingContext"].Value;
            }
            this.domainRootDE = BindToDN(this.domainNamingContext);
        }

        /// <summary>
        /// Cached Exchange Online runspace; read and replaced only under lock(this).
        /// </summary>
        Runspace msOnlineRS;
        /// <summary>
        /// UTC time of the last failed open. It starts at DateTime.MinValue, so the first attempt
        /// is never throttled.
        /// </summary>
        DateTime lastFailedAttempt;

        private Runspace ConnectToExchangeOnline()
        {
            // Both user name and password must be present; otherwise no connection is tried, and
            // every caller treats Exchange Online as unavailable.
            if (config.MSOnlineCredentials == null || string.IsNullOrEmpty(config.MSOnlineCredentials.UserName) || string.IsNullOrEmpty(config.MSOnlineCredentials.Password))
            {
                Trace.TraceWarning("Office 365 connection parameters are not specified - skipping Exchange 365 connection");
                return null;
            }
            // Example: a failure at 12:00:00 makes every call until 12:00:30 return null at once,
            // without a network attempt.
            if (DateTime.UtcNow.Subtract(TimeSpan.FromSeconds(30)) < lastFailedAttempt)
            {
                // do not try to connect more than once per 30 seconds
                return null;
            }
            // Opens a remote PowerShell session on the Exchange Online endpoint with the Exchange
            // shell configuration; the credential uses the stored password's SecurePassword form.
            var connectionInfo = new WSManConnectionInfo(
                new Uri("https://outlook.office365.com/powershell-liveid/"),
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange",
                new PSCredential(this.config.MSOnlineCredentials.UserName, this.config.MSOnlineCredentials.SecurePassword));
            // The credential is sent with Basic authentication over the HTTPS connection given in
            // the URI.
            connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
            Runspace result = RunspaceFactory.CreateRunspace(connectionInfo);
            
            try
            {
                result.Open();
            }
            catch (Exception ex)
            {
                // Only a failed open is throttled; a missing credential returns before
                // lastFailedAttempt is touched.
                lastFailedAttempt = DateTime.UtcNow;
                Trace.TraceError("ConnectToExchangeOnline: Failed to open remote runspace - {0}", ex);
                try
                {
                    // The unopened runspace is disposed so nothing is kept open, and a dispose
                    // error is swallowed so it cannot replace the original one.
                    result.Dispose();
                } catch
                {
                }
                return null;
            }

            return result;
        }

        /// <summary>
        /// Returns an open runspace or null. Every caller checks for null and then skips the
        /// command, logs it or records it as a failure.
        /// </summary>
        private Runspace GetExchangeOnlineRunspace()
        {
            lock (this)
            {
                // create connection to O365 if needed
                var tempRunspace = msOnlineRS;
                // Only the Opened state counts; a runspace in any other state is disposed and
                // replaced.
                if (tempRunspace != null && tempRunspace.RunspaceStateInfo.State == RunspaceState.Opened)
                {
                    return tempRunspace;
                }
                else
                {
                    if (tempRunspace != null)
                    {
                        // Cleared first, so if the reconnect fails the field stays null rather
                        // than pointing at a disposed runspace.
                        msOnlineRS = null;
                        try
                        {
                            tempRunspace.Dispose();
                        }
                        catch { }
                    }

                    tempRunspace = ConnectToExchangeOnline();
                    if (tempRunspace != null)
                    {
                        // success - remember the runspace
                        msOnlineRS = tempRunspace;
                    }
                    return tempRunspace;
                }
            }
        }

        /// <summary>
        /// Searches the subtree under the domain root for users with a mail attribute. The query's
        /// type, name prefix and raw filter narrow the search, and the result is a fully built
        /// list.
        /// </summary>
        public IEnumerable<ExchangeHybridMailUser> QueryMailUsers(ExchangeHybridMailUserQuery query)
        {
            string[] ldapAttributes;
            // The required attributes are added only when the caller names some. An empty list makes
            // DirectorySearcher load every attribute, which still includes them.
            if (query.LdapAttributeNames != null && query.LdapAttributeNames.Length > 0)
            {
                var requiredAttributes = new[]{
                    "mail",
                    "displayName",
                    "msExchRecipientTypeDetails",
                };
                // query.LdapAttributeNames + requiredAttributes;
                ldapAttributes = query.LdapAttributeNames.Union(requiredAttributes).ToArray();
            }

            else
            {
                ldapAttributes = new string[0];
            }

            var ldapFilter = string.Empty;
            // These two numbers are the values this code maps to ExchangeOnline and OnPremises;
            // LdapSearchResultToMailUser maps them back the same way.
            if (query.UserType == ExchangeHybridMailUserType.ExchangeOnline)
            {
                ldapFilter = "(msExchRecipientTypeDetails=2147483648)";
            }
            else if (query.UserType == ExchangeHybridMailUserType.OnPremises)
            {
                ldapFilter = "(msExchRecipientTypeDetails=1)";
            }

            if (!string.IsNullOrEmpty(query.Anr))
            {
                // The escaped input becomes an ambiguous-name-resolution prefix search; a * typed
                // by the caller matches literally instead of acting as a wildcard.
                ldapFilter += string.Format("(anr={0}*)", EscapeLdapFilterValue(query.Anr));
            }
            
            if (!string.IsNullOrEmpty(query.LdapFilter))
            {
                // Appended unchanged inside the outer AND, so it must be a complete parenthesised
                // filter such as (department=Sales).
                ldapFilter += query.LdapFilter;
            }
            // Example: OnPremises with Anr "jo" gives
            // (&(objectClass=user)(objectCategory=person)(mail=*)(msExchRecipientTypeDetails=1)(anr=jo*));
            // Any with no other input leaves just the three base terms.
            var finalFilter = string.Format("(&(objectClass=user)(objectCategory=person)(mail=*){0})", ldapFilter);

            using (DirectorySearcher directorySearcher = new DirectorySearcher(domainRootDE, finalFilter, ldapAttributes))
            {
                // Zero sets no client-side limit, leaving the server's own maximum in force.
                directorySearcher.SizeLimit = query.SizeLimit;
                using (SearchResultCollection results = directorySearcher.FindAll())
                {
                    // Users are copied into a list before the using blocks end, because the result
                    // collection cannot be read once disposed.
                    var mailUsers = new List<ExchangeHybridMailUser>();
                    foreach (SearchResult result in results)
                    {
                        var mailUser = LdapSearchResultToMailUser(query, result);
                        if (mailUser != null)
                        {
                            mailUsers.Add(mailUser);
                        }
                    }
                    
                    return mailUsers;
                }
            }
        }

        /// <summary>
        /// Removes the migration user with this address from Exchange Online and then from the
        /// batch cache. Without a connection it only logs a warning.
        /// </summary>
        public void DeleteMigrationUser(string email)
        {
            var runspace = GetExchangeOnlineRunspace();
            if (runspace == null)
            {
                Trace.TraceWarning("QueryMigrationUsers - Office 365 connection is not ready - returning empty result");
                return;
            }

            lock (migrationBatchActionLock)
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = runspace;
                powerShell.AddCommand("Remove-MigrationUser")
                    .AddParameter("Identity", email)
                    .AddParameter("Confirm", false);

                powerShell.Invoke();
                // The field is read once because IsEmailInBatchCache may clear or replace it at
                // the same time; if Invoke throws, the cache keeps the address.
                var cache = batchCache;
                if (cache != null)
                {
                    lock (cache)
                    {
                        cache.Remove(email);
                    }
                }
            }
        }

        /// <summary>
        /// Case-insensitive set of addresses known to be in a migration batch. It is null until
        /// first needed and again after it expires.
        /// </summary>
        HashSet<string> batchCache;
        /// <summary>
        /// UTC time after which IsEmailInBatchCache rebuilds the set; its default MinValue forces a
        /// build on the first call.
        /// </summary>
        DateTime batchCacheExpires;

        public bool IsEmailInBatchCache(string email)
        {
            // Example: a set built at 09:00:00 expires at 09:01:00, and the first check after that
            // rebuilds it from QueryMigrationUsers.
            if (batchCacheExpires < DateTime.UtcNow)
            {
                batchCache = null;
            }
            // Read once into a local, because another caller may set the field to null at any time.
            var cache = batchCache;
            if (cache == null)
            {
                // create new cache
                cache = batchCache = new HashSet<string>(QueryMigrationUsers().Select(r => r.Email), StringComparer.OrdinalIgnoreCase);
                batchCacheExpires = DateTime.UtcNow.AddMinutes(1);
            }

            // The same lock guards every Add and Remove on this set in the other methods.
            lock (cache)
            {
                return cache.Contains(email);
            }
        }

        /// <summary>
        /// Combines Exchange Online migration users with the addresses in local pending batches;
        /// each pending address carries its batch's status, message and name.
        /// </summary>
        public IEnumerable<ExchangeHybridMigrationUser> QueryMigrationUsers()
        {
            var runspace = GetExchangeOnlineRunspace();
            if (runspace == null)
            {
                Trace.TraceWarning("QueryMigrationUsers - Office 365 connection is not ready - returning empty result");
                return Enumerable.Empty<ExchangeHybridMigrationUser>();
            }

            var result = new List<ExchangeHybridMigrationUser>();
            // The lock is held only around the remote call; pending batches are read after it is
            // released.
            lock (migrationBatchActionLock)
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = runspace;
                powerShell.AddCommand("Get-MigrationUser");

                var results = powerShell.Invoke();
                {
                    foreach (var user in results)
                    {
                        var dstUser = new ExchangeHybridMigrationUser();
                        // Identity is read as the user's address, which the batch cache uses as
                        // its key.
                        dstUser.Email = (string)user.Properties["Identity"].Value;
                        dstUser.Status = (string)user.Properties["Status"].Value;
                        dstUser.Message = (string)user.Properties["ErrorSummary"].Value;
                        dstUser.Batch = (string)user.Properties["BatchId"].Value;

                        result.Add(dstUser);
                    }
                }
            }

            // enumerate all users in the pending batches
            foreach (var pendingBatch in pendingBatches.GetAllPendingBatches())
            {
                foreach (var email in pendingBatch.EmailAddresses)
                {
                    var dstUser = new ExchangeHybridMigrationUser();
                    dstUser.Email = email;
                    dstUser.Status = pendingBatch.Status;
                    dstUser.Message = pendingBatch.Message;
                    dstUser.Batch = pendingBatch.BatchName;

                    result.Add(dstUser);
                }
            }

            return result;
        }


        /// <summary>
        /// Iterator: the pending queue is read each time the result is enumerated, not when the
        /// method is called, and no connection is needed.
        /// </summary>
        public IEnumerable<ExchangeHybridMigrationBatch> QueryPendingMigrationBatches()
        {
            foreach (var batch in pendingBatches.GetAllPendingBatches())
            {
                var dstBatch = new ExchangeHybridMigrationBatch();
     
                dstBatch.Id = batch.BatchId;
                dstBatch.Name = batch.BatchName;
                dstBatch.Created = batch.CreationTime;
                // Only the total is known for a batch not yet sent; its synced, finalized and
                // failed counts stay at their defaults.
                dstBatch.TotalCount = batch.EmailAddresses.Length;
                dstBatch.Status = batch.Status;
                dstBatch.Message = batch.Message;
                
                dstBatch.PlannedStartTime = batch.PlannedStartTime;

                yield return dstBatch;
            }
        }

        public IEnumerable<ExchangeHybridMigrationBatch> QueryMigrationBatches()
        {
            var runspace = GetExchangeOnlineRunspace();
            if (runspace == null)
            {
                Trace.TraceWarning("QueryMigrationBatches - Office 365 connection is not ready - returning empty result");
                return Enumerable.Empty<ExchangeHybridMigrationBatch>();
            }

            var result = new List<ExchangeHybridMigrationBatch>();
            lock (migrationBatchActionLock)
            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = runspace;
                powerShell.AddCommand("Get-MigrationBatch");

                var results = powerShell.Invoke();
                {
                    foreach (var batch in results)
                    {
                        var dstBatch = new ExchangeHybridMigrationBatch();

                        // Identity is itself a PowerShell object carrying the batch's GUID and
                        // name.
                        var srcIdentity = (PSObject)batch.Properties["Identity"].Value;
                        // The Id goes through its text form, so the GUID parses whatever object
                        // type the remote session returns.
                        dstBatch.Id = new Guid(srcIdentity.Properties["Id"].Value.ToString());
                        dstBatch.Name = srcIdentity.Properties["Name"].Value.ToString();

                        dstBatch.Created = (DateTime)batch.Properties["CreationDateTimeUTC"].Value;
                        dstBatch.Status = batch.Properties["Status"].Value.ToString();
                        // as string tolerates a missing message; the other fields are cast or
                        // converted directly.
                        dstBatch.Message = batch.Properties["Message"].Value as string;
                        // Convert.ToInt32 accepts any numeric type the session returns and turns
                        // null into 0.
                        dstBatch.TotalCount = Convert.ToInt32(batch.Properties["TotalCount"].Value);

                        dstBatch.SyncedCount = Convert.ToInt32(batch.Properties["SyncedCount"].Value);
                        dstBatch.FinalizedCount = Convert.ToInt32(batch.Properties["FinalizedCount"].Value);
                        dstBatch.FailedCount = Convert.ToInt32(batch.Properties["FailedCount"].Value);

                        result.Add(dstBatch);
                    }
                }
            }

            // Pending batches follow the remote ones. Without a connection neither kind is
            // returned, since the method exits before this point.
            result.AddRange(QueryPendingMigrationBatches());
            return result;
        }
        
        /// <summary>
        /// Returns the Identity of the first ExchangeRemoteMove endpoint, or null when there is no
        /// connection, no such endpoint or a non-string identity. It takes no lock itself; its one
        /// caller, CreateAndStartMigrationBatch, already holds the batch lock.
        /// </summary>
        string GetMigrationEndpointName()
        {
            var runspace = GetExchangeOnlineRunspace();
            if (runspace == null)
            {
                return null;
            }

            using (PowerShell powerShell = PowerShell.Create())
            {
                powerShell.Runspace = runspace;
                powerShell.AddCommand("Get-MigrationEndpoint")
                    .AddParameter("Type", "ExchangeRemoteMove");

                var results = powerShell.Invoke();
                foreach (var ep in results)
                {
                    return ep.Properties["Identity"].Value as string;
                }
            }

            return null;
        }

        /// <summary>
        /// Sends a queued batch to Exchange Online and removes it from the queue on success.
        /// Failures are recorded on the batch rather than thrown, and an ID with no pending batch
        /// does nothing.
        /// </summary>
        public void StartMigrationBatch(Guid batchID)
        {
            // The lock is re-entrant for the same thread, so the nested lock in
            // CreateAndStartMigrationBatch does not block.
            lock (migrationBatchActionLock)
            {
                // Without a connection, the pending batch is marked Failed and stays queued, and the
                // scheduler tries it again after the retry delay.
                if (GetExchangeOnlineRunspace() == null)
                {
                    Trace.TraceWarning("StartMigrationBatch - Office 365 connection is not ready - aborting");
                    pendingBatches.SetBatchStatus(batchID, "Failed", "Office 365 connection is not ready");
                    return;
                }

                var pendingBatch = pendingBatches.GetPendingBatch(batchID);
                if (pendingBatch != null)
                {
                    try
                    {
                        // The pending batch is removed only after a true result. A false result
                        // leaves it queued and marks it Failed.
                        if (CreateAndStartMigrationBatch(pendingBatch.BatchName, pendingBatch.EmailAddresses))
                        {
                            pendingBatches.DeletePendingBatch(batchID);
                        }
                        else
                        {
                            pendingBatches.SetBatchStatus(batchID, "Failed", "Office 365 connection, default email domain or migration endpoint is missing");
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("StartMigrationBatch failed: {0}", ex.Message);
                        // When CreateAndStartMigrationBatch throws the first error record, that
                        // record's message becomes the batch's failure text here.
                        pendingBatches.SetBatchStatus(batchID, "Failed", ex.Message);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Asks Exchange Online to complete the batch with this GUID; Confirm false suppresses the
        /// command's confirmation prompt.
        /// </summary>
        public void CompleteMigrationBatch(Guid batchID)
        {
            var runspace = GetExchangeOnlineRunspace();
            if (runspace == null)
            {
                Trace.TraceWarning("CompleteMigrationBatch - Office 365 connection is not ready - aborting");
                return;
            }

            lock (migrationBatchActionLock)
            {
                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Complete-MigrationBatch")
                        .AddParameter("Identity", batchID.ToString())
                        .AddParameter("Confirm", false);

                    powerShell.Invoke();
                }
            }
        }
        
        /// <summary>
        /// A pending batch is deleted locally without needing a connection; Remove-MigrationBatch
        /// is sent only for other IDs.
        /// </summary>
        public void DeleteMigrationBatch(Guid batchID)
        {
            if (pendingBatches.GetPendingBatch(batchID) != null)
            {
                // deleting pending batch
                pendingBatches.DeletePendingBatch(batchID);
                return;
            }

            lock (migrationBatchActionLock)
            {
                var runspace = GetExchangeOnlineRunspace();
                if (runspace == null)
                {
                    Trace.TraceWarning("DeleteMigrationBatch - Office 365 connection is not ready - aborting");
                    return;
                }

                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("Remove-MigrationBatch")
                        .AddParameter("Identity", batchID.ToString())
                        .AddParameter("Confirm", false);

                    powerShell.Invoke();
                }
            }
        }
        
        /// <summary>
        /// Changes a pending batch's addresses and planned time, and with startNow sends the batch
        /// at once. Without a connection nothing changes, although NewPendingMigrationBatch and
        /// DeleteMigrationBatch work on pending batches without one.
        /// </summary>
        public void UpdateMigrationBatch(Guid batchID, string[] emailAddresses, bool startNow, DateTime? plannedStartTime)
        {
            if (GetExchangeOnlineRunspace() == null)
            {
                Trace.TraceWarning("NewMigrationBatch - Office 365 connection is not ready - aborting");
                return;
            }

            if (startNow)
            {
                // Starting now discards any planned time, so ModifyPendingBatch receives null.
                plannedStartTime = null;
            }
            pendingBatches.ModifyPendingBatch(batchID, emailAddresses: emailAddresses, plannedStartTime: plannedStartTime);
            var cache = batchCache;
            if (cache != null)
            {
                lock (cache)
                {
                    // Addresses are only added; an address dropped from the batch stays in the
                    // cache until it expires.
                    foreach (var email in emailAddresses)
                    {
                        cache.Add(email);
                    }
                }
            }
            if (startNow)
            {
                StartMigrationBatch(batchID);
            }
        }

        /// <summary>
        /// Queues a batch without needing a connection; the scheduler thread picks it up through
        /// GetNextQueuedBatch on a later round.
        /// </summary>
        public void NewPendingMigrationBatch(string batchName, string[] emailAddresses, DateTime? plannedStartTime)
        {
            pendingBatches.AddPendingBatch(batchName, emailAddresses, plannedStartTime);
            var cache = batchCache;
            if (cache != null)
            {
                lock (cache)
                {
                    foreach (var email in emailAddresses)
                    {
                        cache.Add(email);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when the connection, the default email domain or the migration endpoint is
        /// missing. Throws the first error record when the remote command fails, and returns true
        /// once the batch is created and auto-started.
        /// </summary>
        public bool CreateAndStartMigrationBatch(string batchName, string[] emailAddresses)
        {
            lock (migrationBatchActionLock)
            {
                var runspace = GetExchangeOnlineRunspace();
                if (runspace == null)
                {
                    Trace.TraceWarning("NewMigrationBatch - Office 365 connection is not ready - aborting");
                    return false;
                }
                if (string.IsNullOrEmpty(config.DefaultEmailDomain))
                {
                    Trace.TraceWarning("DefaultEmailDomain is not set - aborting");
                    return false;
                }

                var endpointName = GetMigrationEndpointName();
                if (string.IsNullOrEmpty(endpointName))
                {
                    Trace.TraceWarning("Migration endpoint is missing - aborting");
                    return false;
                }

                // One-column CSV with a header. Example: a@x and b@x become
                // "EmailAddress\r\na@x\r\nb@x", sent as UTF-8 bytes.
                var csvData = Encoding.UTF8.GetBytes(string.Join("\r\n", (new[]{"EmailAddress"}).Concat(emailAddresses)));

                using (PowerShell powerShell = PowerShell.Create())
                {
                    powerShell.Runspace = runspace;
                    powerShell.AddCommand("New-MigrationBatch")
                        .AddParameter("Name", batchName)
                        .AddParameter("SourceEndpoint", endpointName)
                        .AddParameter("TargetDeliveryDomain", config.DefaultEmailDomain)
                        .AddParameter("CSVData", csvData);

                        // Added with no value, AutoStart is passed as a switch, so the batch
                        // starts as soon as it is created.
                        powerShell.AddParameter("AutoStart");

                    powerShell.Invoke();
                    // The remote command reports its errors as records instead of throwing.
                    if (powerShell.Streams.Error.Count > 0)
                    {
                        // StartMigrationBatch catches this and records the batch as Failed with
                        // the exception's message.
                        throw powerShell.Streams.Error[0].Exception;
                    }
                }
            }
            // Reached only after success, so this path never caches addresses from a failed batch.
            var cache = batchCache;
            if (cache != null)
            {
                lock (cache)
                {
                    foreach (var email in emailAddresses)
                    {
                        cache.Add(email);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one mail user from a search result: type, DN, address, display name, and the
        /// attributes the caller named.
        /// </summary>
        private ExchangeHybridMailUser LdapSearchResultToMailUser(ExchangeHybridMailUserQuery query, SearchResult src)
        {
            // query.LdapAttributeNames + all attributes required for ExchangeHybridMailUser
            var result = new ExchangeHybridMailUser();

            // Each user's own recipient type; a user without one takes the query's type.
            var recipientTypeDetails = Convert.ToInt64(TryGetAttrValue(src, "msExchRecipientTypeDetails"));
            // Convert.ToInt64 turns a missing attribute (null) into 0, which matches neither
            // value, so such a user takes query.UserType, even Any.
            result.Type = recipientTypeDetails == 1 ? ExchangeHybridMailUserType.OnPremises : recipientTypeDetails == 2147483648 ? ExchangeHybridMailUserType.ExchangeOnline : query.UserType;
            result.DN = LdapUtils.GetDNFromADsPath(src.Path);
            result.Email = TryGetAttrValue(src, "mail") as string;
            result.DisplayName = TryGetAttrValue(src, "displayName") as string;
            if (string.IsNullOrEmpty(result.DisplayName))
            {
                // An empty displayName falls back to the last part of the DN taken from the
                // result's ADsPath.
                result.DisplayName = LdapUtils.GetChildName(result.DN);
            }

            if (query.LdapAttributeNames != null)
            {
                foreach (var name in query.LdapAttributeNames)
                {
                    var value = TryGetAttrValue(src, name);
                    // A requested attribute the user lacks is still assigned, with a null value;
                    // the required attributes added in QueryMailUsers are not copied here.
                    result.LdapAttributes[name] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns only the first value of a multi-valued attribute, and null when the attribute is
        /// absent or empty.
        /// </summary>
        static object TryGetAttrValue(SearchResult searchResult, string attrName)
        {
            var collection = searchResult.Properties[attrName];
            if (collection == null || collection.Count == 0)
            {
                return null;
            }
            return collection[0];
        }

        /// <summary>
        /// Escapes the characters that have special meaning in an LDAP filter value as a backslash
        /// and two hex digits. Example: a*(b becomes a\2a\28b.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            var sb = new StringBuilder();
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
