/*
 * Command-line copy of one mailbox's Inbox folders into another through the EWS reader and writer.
 * Both connections share the URL and optional credentials and differ only in the impersonated SMTP
 * address. For each folder the item ids are listed, then read and written in batches, with one
 * status line printed per item.
 */
using Cyverex.Migrator.Ews;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Net;

namespace Cyverex.Migrator.Examples
{
    /// <summary>
    /// Copies every item of a source mailbox's Inbox tree into a target mailbox's Inbox.
    /// Usage: MailboxCopy.exe EWS-URL SOURCE-ADDRESS TARGET-ADDRESS [USER PASSWORD]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Used both for reading and for writing, so each export call and each upload call carries
        /// at most 50 items.
        /// </summary>
        private const int BatchSize = 50;

        private static int Main(string[] args)
        {
            // Either three arguments, which use the current Windows identity, or five, which add a
            // user name and password.
            if (args.Length != 3 && args.Length != 5)
            {
                Console.Error.WriteLine("Usage: MailboxCopy.exe EWS-URL SOURCE-ADDRESS TARGET-ADDRESS [USER PASSWORD]");
                return 1;
            }
            // Null credentials are the connection info's sign for the current Windows identity.
            NetworkCredential credentials = args.Length == 5 ? new NetworkCredential(args[3], args[4]) : null;
            EwsMailboxReader reader = new EwsMailboxReader(Connect(args[0], args[1], credentials));
            EwsMailboxWriter writer = new EwsMailboxWriter(Connect(args[0], args[2], credentials));

            foreach (EwsMailFolderInfo folder in reader.EnumerateFolders())
            {
                EwsMailItemId[] itemIDs = reader.EnumerateItems(folder);
                Console.WriteLine("{0}: {1} items", folder.FullDisplayName, itemIDs.Length);
                // Items read from the source go straight to the writer; an item that fails to
                // export is missing from the batch and gets no status line.
                foreach (EwsMailItemImportStatus status in writer.WriteMailItems(reader.ReadMailItems(itemIDs, BatchSize), BatchSize))
                {
                    Console.WriteLine("  {0} {1} {2}", status.ItemID, status.ResponseClass, status.ResponseCode);
                }
            }
            // Failed uploads print Error statuses but do not change the exit code.
            return 0;
        }

        private static EwsMailboxConnectionInfo Connect(string ewsUrl, string address, NetworkCredential credentials)
        {
            return new EwsMailboxConnectionInfo
            {
                EwsUri = new Uri(ewsUrl),
                ImpersonatedUser = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, address),
                Credentials = credentials,
            };
        }
    }
}
