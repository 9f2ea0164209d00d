/*
 * Plain data for one user in a migration: address, batch, status, message.
 */
namespace Cyverex.Migrator.ExchangeHybrid
{
    public class ExchangeHybridMigrationUser
    {
        public string Email { get; set; }

        public string Batch { get; set; }

        public string Status { get; set; }

        public string Message { get; set; }
    }
}
