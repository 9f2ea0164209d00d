/*
 * Tests mail user search and distinguished-name parsing against the directory run by the shared
 * LdapStandIn fixture. Query starts a new engine on the fixture's host:port domain and searches
 * for "jo" with two extra attributes. It sorts the results by display name so the tests can pick
 * users by position. The theory passes ADsPath strings straight to LdapUtils.
 */
using System.Linq;
using Cyverex.Migrator.ExchangeHybrid;
using Xunit;

namespace Cyverex.Migrator.Tests
{
    /// <summary>
    /// Mail user search through the engine, against the directory stand-in's sample directory.
    /// </summary>
    public class DirectoryTests : IClassFixture<LdapStandIn>
    {
        private readonly LdapStandIn fixture;

        public DirectoryTests(LdapStandIn fixture)
        {
            this.fixture = fixture;
        }

        private ExchangeHybridMailUser[] Query(ExchangeHybridMailUserType type)
        {
            var engine = new ExchangeHybridSyncEngine(new ExchangeHybridConfiguration { ActiveDirectoryDomain = fixture.Domain });
            engine.Start();
            try
            {
                // Sorting by DisplayName keeps the positional checks stable whatever order the
                // server returns entries in.
                return engine.QueryMailUsers(new ExchangeHybridMailUserQuery
                {
                    UserType = type,
                    Anr = "jo",
                    LdapAttributeNames = new[] { "department", "description" },
                }).OrderBy(u => u.DisplayName).ToArray();
            }
            finally
            {
                // Stop is in finally so a query that throws does not leave the engine running.
                engine.Stop();
            }
        }

        [Fact]
        public void OnPremisesSearchFindsUsersByName()
        {
            var users = Query(ExchangeHybridMailUserType.OnPremises);

            // Mary Jones matches through her surname.
            Assert.Equal(new[] { "Joanna Lee", "John Smith", "Mary Jones" }, users.Select(u => u.DisplayName));
            Assert.All(users, u => Assert.Equal(ExchangeHybridMailUserType.OnPremises, u.Type));
            // Index 1 is John Smith because Query sorts alphabetically.
            var john = users[1];
            Assert.Equal("john.smith@example.test", john.Email);
            Assert.Equal("example.test/HQ/Staff", john.ParentCanonicalName);
            Assert.Equal("Sales", john.LdapAttributes["department"]);
            // A requested attribute that the entry lacks reads as null rather than failing.
            Assert.Null(john.LdapAttributes["description"]);
            Assert.Equal("Accounts payable", users[0].LdapAttributes["description"]);
        }

        [Fact]
        public void ExchangeOnlineSearchFindsOnlyOnlineUsers()
        {
            var users = Query(ExchangeHybridMailUserType.ExchangeOnline);

            Assert.Equal("Jordan Park", users.Single().DisplayName);
            Assert.Equal(ExchangeHybridMailUserType.ExchangeOnline, users[0].Type);
        }

        [Theory]
        [InlineData(@"LDAP://dc1/CN=Smith\, John,OU=Staff,OU=HQ,DC=example,DC=test", @"CN=Smith\, John,OU=Staff,OU=HQ,DC=example,DC=test", "Smith, John", "example.test/HQ/Staff")]
        [InlineData(@"ldap://127.0.0.1:3891/CN=A\/B Team,OU=Staff,DC=example,DC=test", "CN=A/B Team,OU=Staff,DC=example,DC=test", "A/B Team", "example.test/Staff")]
        public void PathsAndNamesAreTakenApart(string adsPath, string dn, string childName, string parentCanonicalName)
        {
            // The expected values show that the scheme, host and port are dropped and an escaped
            // slash is unescaped in the DN while an escaped comma is kept. The canonical name is
            // built from the DC parts joined by dots, followed by the OUs in reverse order.
            var user = new ExchangeHybridMailUser { DN = LdapUtils.GetDNFromADsPath(adsPath) };

            Assert.Equal(dn, user.DN);
            Assert.Equal(childName, LdapUtils.GetChildName(user.DN));
            Assert.Equal(parentCanonicalName, user.ParentCanonicalName);
        }
    }
}
