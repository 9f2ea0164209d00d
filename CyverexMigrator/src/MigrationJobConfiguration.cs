using System;

namespace Cyverex.Migrator
{
    /// <summary>
    /// One migration job as the job manager lists and starts it.
    /// </summary>
    public class MigrationJobConfiguration
    {
        public Guid Id { get; set; }

        public MigrationJobType JobType { get; set; }
    }
}
