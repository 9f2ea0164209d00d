using Microsoft.Exchange.WebServices.Data;
using System;
using System.Net;

namespace Cyverex.Migrator.Ews
{
    /// <summary>
    /// Where and as whom a mailbox reader or writer connects: the EWS endpoint, the mailbox to
    /// impersonate and the credentials (null for the current Windows identity).
    /// </summary>
    public class EwsMailboxConnectionInfo
    {
        public Uri EwsUri { get; set; }

        public ImpersonatedUserId ImpersonatedUser { get; set; }

        public NetworkCredential Credentials { get; set; }
    }
}
