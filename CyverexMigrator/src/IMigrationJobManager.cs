/*
 * Contract for listing, fetching by GUID, creating and starting migration jobs, each described by
 * a MigrationJobConfiguration.
 */
using System.Collections.Generic;

namespace Cyverex.Migrator
{
    public interface IMigrationJobManager
    {
        IEnumerable<MigrationJobConfiguration> QueryMigrationJobs();
        MigrationJobConfiguration GetMigrationJob(System.Guid id);
        void NewMigrationJob(MigrationJobConfiguration configuration);
        void StartMigrationJob(System.Guid id);
    }
}
