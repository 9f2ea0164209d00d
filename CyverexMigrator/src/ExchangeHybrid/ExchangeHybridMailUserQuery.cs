/*
 * Search parameters for mail users: Anr text, an LDAP filter, a user type, the attribute names to
 * fetch, and a result cap that defaults to 300.
 */
namespace Cyverex.Migrator.ExchangeHybrid
{
    public class ExchangeHybridMailUserQuery
    {
        public ExchangeHybridMailUserQuery()
        {
            this.SizeLimit = 300;
        }

        public string Anr { get; set; }

        public string LdapFilter { get; set; }

        public ExchangeHybridMailUserType UserType { get; set; }

        public int SizeLimit { get; set; }

        public string[] LdapAttributeNames { get; set; }
    }
}
