/*
 * Migration job kinds; Unspecified is the zero default value.
 */
namespace Cyverex.Migrator
{
    public enum MigrationJobType
    {
        Unspecified,
        ExchangeHybrid,
    }
}
