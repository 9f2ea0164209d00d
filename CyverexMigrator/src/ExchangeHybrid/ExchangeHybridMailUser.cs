/*
 * Describes one mail user found in the directory: type, address, DN, display name and raw LDAP
 * attribute values.
 */
using System;
using System.Collections.Generic;

namespace Cyverex.Migrator.ExchangeHybrid
{
    public class ExchangeHybridMailUser
    {
        public ExchangeHybridMailUser()
        {
            // Created here and never replaced, so LdapAttributes is never null.
            LdapAttributes = new Dictionary<string, object>();
        }

        public ExchangeHybridMailUserType Type { get; set; }

        public string Email { get; set; }

        public string DN { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Returns null when DN is empty or LdapUtils yields no parent DN; otherwise it returns
        /// LdapUtils' canonical name for the parent DN.
        /// </summary>
        public string ParentCanonicalName
        {
            get
            {
                if (String.IsNullOrEmpty(this.DN))
                {
                    return null;
                }

                string parentDN = LdapUtils.GetParentDN(this.DN);
                if (String.IsNullOrEmpty(parentDN))
                {
                    return null;
                }

                return LdapUtils.GetCanonicalName(parentDN);
            }
        }

        public Dictionary<string, object> LdapAttributes { get; private set; }
    }
}
