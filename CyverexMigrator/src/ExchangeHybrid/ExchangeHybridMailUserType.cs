/*
 * Which recipients a mail-user query selects, and each found user's location.
 */
namespace Cyverex.Migrator.ExchangeHybrid
{
    public enum ExchangeHybridMailUserType
    {
        Any,
        OnPremises,
        ExchangeOnline,
    }
}
