/*
 * Imports mail items into the Inbox of the configured mailbox in batches. The constructor sets up
 * the service the same way the reader does and binds the Inbox once. WriteMailItems then sends
 * each batch through EwsImportExportApi with that folder's id and change key, yielding the
 * per-item statuses as they return.
 */
using Microsoft.Exchange.WebServices.Data;
using System.Collections.Generic;
using System.Net;

namespace Cyverex.Migrator.Ews
{
    public class EwsMailboxWriter
    {
        private EwsMailboxConnectionInfo connectionInfo;
        private ExchangeService service;
        private FolderId inboxFolderID;

        public EwsMailboxWriter(EwsMailboxConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;

            this.service = new ExchangeService(ExchangeVersion.Exchange2013);
            this.service.Url = connectionInfo.EwsUri;
            this.service.ImpersonatedUserId = connectionInfo.ImpersonatedUser;

            if (connectionInfo.Credentials == null
                || connectionInfo.Credentials == CredentialCache.DefaultNetworkCredentials)
            {
                this.service.UseDefaultCredentials = true;
            }
            else
            {
                this.service.Credentials = connectionInfo.Credentials;
            }

            // This binds over the network, so a failure throws from the constructor. The id and
            // change key captured here are reused for every later import.
            this.inboxFolderID = Folder.Bind(service, WellKnownFolderName.Inbox, PropertySet.IdOnly).Id;

        }

        public IEnumerable<EwsMailItemImportStatus> WriteMailItems(IEnumerable<EwsMailItem> items, int batchSize)
        {
            // Lazy: nothing is imported until the caller enumerates. With 250 items and batchSize
            // 100, the calls carry 100, 100 and then 50 items. ToArray hands each call its own
            // array before the buffer is cleared.
            List<EwsMailItem> buffer = new List<EwsMailItem>();
            foreach (var item in items)
            {
                buffer.Add(item);
                if (buffer.Count >= batchSize)
                {
                    foreach (var status in EwsImportExportApi.ImportMailboxItems(connectionInfo, inboxFolderID.UniqueId, inboxFolderID.ChangeKey, buffer.ToArray()))
                    {
                        yield return status;
                    }
                    buffer.Clear();
                }
            }

            // Sends the last partial batch; nothing is sent if the item count was an exact
            // multiple of batchSize.
            if (buffer.Count > 0)
            {
                foreach (var status in EwsImportExportApi.ImportMailboxItems(connectionInfo, inboxFolderID.UniqueId, inboxFolderID.ChangeKey, buffer.ToArray()))
                {
                    yield return status;
                }
            }
        }
    }
}
