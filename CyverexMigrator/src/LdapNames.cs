/*
 * Shared constants for LDAP attribute names and the RootDSE entry; each constant's value is
 * spelled exactly like its own identifier.
 */
namespace Cyverex.Migrator
{
    public static class LdapNames
    {
        public const string defaultNamingContext = "defaultNamingContext";
        public const string description = "description";
        public const string distinguishedName = "distinguishedName";
        public const string displayName = "displayName";
        public const string mail = "mail";
        public const string RootDSE = "RootDSE";
    }
}
