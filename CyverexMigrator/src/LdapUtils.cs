using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Cyverex.Migrator
{
    /// <summary>
    /// Takes ADsPaths and distinguished names apart. A comma escaped with a backslash is part of
    /// a name, not a separator.
    /// </summary>
    public static class LdapUtils
    {
        /// <summary>
        /// Returns the DN after the host part of LDAP://host[:port]/dn (any case of the scheme),
        /// with the escaped forward slashes of the path restored.
        /// </summary>
        public static string GetDNFromADsPath(string adsPath)
        {
            int slash = adsPath.IndexOf('/', adsPath.IndexOf("://", StringComparison.Ordinal) + 3);
            return slash < 0 ? string.Empty : adsPath.Substring(slash + 1).Replace("\\/", "/");
        }

        /// <summary>
        /// Returns the DN without its first RDN; empty when the DN has only one.
        /// </summary>
        public static string GetParentDN(string dn)
        {
            return string.Join(",", SplitDN(dn).Skip(1));
        }

        /// <summary>
        /// Returns the unescaped value of the first RDN, for example John Smith for
        /// CN=John Smith,OU=Staff,DC=example,DC=test.
        /// </summary>
        public static string GetChildName(string dn)
        {
            return GetValue(SplitDN(dn)[0]);
        }

        /// <summary>
        /// Returns the domain from the DC parts followed by the other names from the top down, for
        /// example example.test/HQ/Staff for OU=Staff,OU=HQ,DC=example,DC=test.
        /// </summary>
        public static string GetCanonicalName(string dn)
        {
            var rdns = SplitDN(dn);
            var domain = string.Join(".", rdns.Where(IsDomainPart).Select(GetValue));
            return string.Join("/", new[] { domain }.Concat(rdns.Where(r => !IsDomainPart(r)).Reverse().Select(GetValue)));
        }

        private static List<string> SplitDN(string dn)
        {
            var rdns = new List<string>();
            int start = 0;
            for (int i = 0; i < dn.Length; i++)
            {
                if (dn[i] == '\\')
                {
                    i++;
                }
                else if (dn[i] == ',')
                {
                    rdns.Add(dn.Substring(start, i - start).Trim());
                    start = i + 1;
                }
            }
            rdns.Add(dn.Substring(start).Trim());
            return rdns;
        }

        private static bool IsDomainPart(string rdn)
        {
            return rdn.StartsWith("DC=", StringComparison.OrdinalIgnoreCase);
        }

        private static string GetValue(string rdn)
        {
            return Regex.Replace(rdn.Substring(rdn.IndexOf('=') + 1), @"\\(.)", "$1");
        }
    }
}
