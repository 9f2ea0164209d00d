/*
 * Plain data for one migration batch: id, name, status, creation time, per-state user counts, a
 * message, member addresses and an optional planned start.
 */
using System;

namespace Cyverex.Migrator.ExchangeHybrid
{
    public class ExchangeHybridMigrationBatch
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public DateTime Created { get; set; }

        public int TotalCount { get; set; }
        public int SyncedCount { get; set; }
        public int FinalizedCount { get; set; }
        public int FailedCount { get; set; }

        public string Message { get; set; }
        public string[] EmailAddresses { get; set; }
        public DateTime? PlannedStartTime { get; set; }
    }
}
