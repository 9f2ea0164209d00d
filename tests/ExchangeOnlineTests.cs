/*
 * Drives the migration batch operations of ExchangeHybridSyncEngine against the tenant described
 * by the endpoints file named in MIGRATOR_EXO_ENDPOINTS, using the directory from the shared
 * LdapStandIn fixture. Each test instance starts one engine with credentials and a default email
 * domain, and uses its own batch name, which also goes into the generated addresses. Started
 * batches are read through QueryMigrationBatches, and batches that have not started yet through
 * QueryPendingMigrationBatches.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Cyverex.Migrator.ExchangeHybrid;
using Xunit;

namespace Cyverex.Migrator.Tests
{
    /// <summary>
    /// Migration batches through the engine, against the Exchange Online stand-in's tenant.
    /// </summary>
    public class ExchangeOnlineTests : IClassFixture<LdapStandIn>, IDisposable
    {
        private const string Prefix = "exo-test-";
        private readonly LdapStandIn fixture;
        private readonly ExchangeHybridSyncEngine engine;
        // The tenant lives as long as the process, so every batch gets a new name.
        private readonly string name = Prefix + Guid.NewGuid().ToString("N");

        public ExchangeOnlineTests(LdapStandIn fixture)
        {
            // The variable is set ahead of NewEngine so that the engine created just below sees
            // it.
            Environment.SetEnvironmentVariable("MIGRATOR_EXO_ENDPOINTS",
                Path.Combine(TestHosts.RepoRoot, "stubs", "System.Management.Automation", "endpoints.json"));
            this.fixture = fixture;
            engine = NewEngine(new NetworkCredential("admin@tenant", "pw"));
        }

        private ExchangeHybridSyncEngine NewEngine(NetworkCredential credentials, string defaultEmailDomain = "tenant.mail.test")
        {
            var result = new ExchangeHybridSyncEngine(new ExchangeHybridConfiguration
            {
                ActiveDirectoryDomain = fixture.Domain,
                MSOnlineCredentials = credentials,
                DefaultEmailDomain = defaultEmailDomain,
            });
            result.Start();
            return result;
        }

        private string[] Emails(int count) =>
            Enumerable.Range(1, count).Select(i => $"user{i}.{name}@tenant.mail.test").ToArray();

        private string[] UsersOf(string batchName) =>
            engine.QueryMigrationUsers().Where(u => u.Batch == batchName).Select(u => u.Email).ToArray();

        /// <summary>
        /// Returns null once the batch has left the pending list, which the scheduling test waits
        /// for. Throws if two pending batches share the name.
        /// </summary>
        private ExchangeHybridMigrationBatch Pending() =>
            engine.QueryPendingMigrationBatches().SingleOrDefault(b => b.Name == name);

        [Fact]
        public void CreatedBatchIsListedWithItsUsers()
        {
            Assert.True(engine.CreateAndStartMigrationBatch(name, Emails(2)));

            var batch = engine.QueryMigrationBatches().Single(b => b.Name == name);
            Assert.Equal(2, batch.TotalCount);
            Assert.Equal(2, batch.SyncedCount);
            Assert.Equal(Emails(2), UsersOf(name));
        }

        [Fact]
        public void PendingBatchIsChangedThenStartedBySchedule()
        {
            engine.NewPendingMigrationBatch(name, Emails(1), DateTime.UtcNow.AddHours(1));
            var id = Pending().Id;

            // After this update the batch is still pending, now with three users and a start time
            // that is already due.
            engine.UpdateMigrationBatch(id, Emails(3), false, DateTime.UtcNow);
            Assert.Equal(3, Pending().TotalCount);

            // Polls once a second for up to 25 seconds until the scheduler has started the batch
            // and it drops off the pending list.
            for (int i = 0; i < 25 && Pending() != null; i++)
                Thread.Sleep(1000);

            Assert.Null(Pending());
            Assert.Equal(3, engine.QueryMigrationBatches().Single(b => b.Name == name).TotalCount);
        }

        [Fact]
        public void CompleteAndDeleteActOnTheBatch()
        {
            engine.CreateAndStartMigrationBatch(name, Emails(2));
            var id = engine.QueryMigrationBatches().Single(b => b.Name == name).Id;

            engine.CompleteMigrationBatch(id);
            var batch = engine.QueryMigrationBatches().Single(b => b.Id == id);
            Assert.Equal("Completed", batch.Status);
            Assert.Equal(2, batch.FinalizedCount);

            engine.DeleteMigrationBatch(id);
            Assert.DoesNotContain(engine.QueryMigrationBatches(), b => b.Id == id);
            // Deleting the batch also takes its users off the migration user list.
            Assert.Empty(UsersOf(name));
        }

        [Fact]
        public void WithoutCredentialsListsAreEmpty()
        {
            // A null credential still lets the engine start; the queries then return empty lists
            // instead of failing.
            var offline = NewEngine(null);
            try
            {
                Assert.Empty(offline.QueryMigrationBatches());
                Assert.Empty(offline.QueryMigrationUsers());
            }
            finally
            {
                offline.Stop();
            }
        }

        [Fact]
        public void FailedStartMarksPendingBatchFailed()
        {
            engine.CreateAndStartMigrationBatch(name, Emails(1));
            // No planned start, and the name clashes with the batch just created, so the manual
            // start below fails.
            engine.NewPendingMigrationBatch(name, Emails(1), null);
            var id = Pending().Id;

            engine.StartMigrationBatch(id);

            var pending = Pending();
            Assert.Equal("Failed", pending.Status);
            // The failure is recorded on the pending record as a status and message rather than
            // thrown.
            Assert.Contains("already exists", pending.Message);
        }

        [Fact]
        public void StartWithoutDefaultDomainMarksPendingBatchFailed()
        {
            // The null default email domain is what makes the start below fail.
            var misconfigured = NewEngine(new NetworkCredential("admin@tenant", "pw"), null);
            try
            {
                misconfigured.NewPendingMigrationBatch(name, Emails(1), null);
                var id = misconfigured.QueryPendingMigrationBatches().Single(b => b.Name == name).Id;

                // The scheduler would pick a batch left unchanged again at once, without end.
                misconfigured.StartMigrationBatch(id);

                Assert.Equal("Failed", misconfigured.QueryPendingMigrationBatches().Single(b => b.Id == id).Status);
                misconfigured.DeleteMigrationBatch(id);
            }
            finally
            {
                misconfigured.Stop();
            }
        }

        public void Dispose()
        {
            // The prefix matches batches from every instance in the process, so pending batches
            // left behind by any test in this class are removed as well.
            foreach (var batch in engine.QueryPendingMigrationBatches().Where(b => b.Name.StartsWith(Prefix)).ToList())
                engine.DeleteMigrationBatch(batch.Id);
            engine.Stop();
        }
    }
}
