/*
 * Reads a mailbox over EWS: the folders under the Inbox, the item ids in a folder, and exported
 * item contents. The constructor sets up one ExchangeService with URL, impersonated user and
 * credentials, and both enumerations use it. Exports instead pass the connection info to
 * EwsImportExportApi. The ids that EnumerateItems returns are the input that ReadMailItems takes.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Cyverex.Migrator.Ews
{
    public class EwsMailboxReader
    {
        /// <summary>
        /// Each FindItems or FindFolders request asks for at most this many results, and the paging
        /// offset steps by the same amount.
        /// </summary>
        private const int PageSize = 100;

        private EwsMailboxConnectionInfo connectionInfo;
        private ExchangeService service;

        public EwsMailboxReader(EwsMailboxConnectionInfo connectionInfo)
        {
            this.connectionInfo = connectionInfo;

            this.service = new ExchangeService(ExchangeVersion.Exchange2013);
            this.service.Url = connectionInfo.EwsUri;
            this.service.ImpersonatedUserId = connectionInfo.ImpersonatedUser;

            // With no credentials, or the default network credentials, the service authenticates
            // as the running process; otherwise it uses the given credentials.
            if (connectionInfo.Credentials == null
                || connectionInfo.Credentials == CredentialCache.DefaultNetworkCredentials)
            {
                this.service.UseDefaultCredentials = true;
            }
            else
            {
                this.service.Credentials = connectionInfo.Credentials;
            }
        }


        public EwsMailItem[] ReadMailItemsBatch(EwsMailItemId[] itemIDs)
        {
            return EwsImportExportApi.ExportMailboxItems(this.connectionInfo, itemIDs);
        }

        /// <summary>
        /// Lazy iterator that slices the ids into consecutive batches and exports each batch only
        /// when enumeration reaches it. With 250 ids and batchSize 100, the batches are 100, 100
        /// and 50; an empty array yields nothing. Export errors surface during enumeration, not at
        /// the call. batchSize must be positive.
        /// </summary>
        public IEnumerable<EwsMailItem> ReadMailItems(EwsMailItemId[] itemIDs, int batchSize)
        {
            int exported = 0;
            while (exported < itemIDs.Length)
            {
                EwsMailItemId[] pageItemIDs = new EwsMailItemId[Math.Min(batchSize, itemIDs.Length - exported)];
                Array.Copy(itemIDs, exported, pageItemIDs, 0, pageItemIDs.Length);
                exported += pageItemIDs.Length;

                foreach (var item in ReadMailItemsBatch(pageItemIDs)) {
                    yield return item;
                }
            }
        }


        public EwsMailItemId[] EnumerateItems(EwsMailFolderInfo folderID)
        {
            ItemView view = new ItemView(PageSize);
            view.PropertySet = new PropertySet(BasePropertySet.IdOnly);

            List<EwsMailItemId> itemIDs = new List<EwsMailItemId>();

            while (true)
            {
                // Only SourceID is used. With 230 items the requests use offsets 0, 100 and 200,
                // and the loop stops when MoreAvailable is false.
                FindItemsResults<Item> foundItems = service.FindItems(folderID.SourceID, view);

                foreach (Item item in foundItems.Items)
                {
                    // EwsMailItemId base64-decodes the UniqueId.
                    itemIDs.Add(new EwsMailItemId(item.Id.UniqueId));
                }

                if (foundItems.MoreAvailable == false)
                    break;

                view.Offset += PageSize;
            }

            return itemIDs.ToArray();
        }


        public EwsMailFolderInfo[] EnumerateFolders()
        {

            FolderView view = new FolderView(PageSize, 0);
            view.PropertySet = new PropertySet(BasePropertySet.IdOnly
                , FolderSchema.ParentFolderId, FolderSchema.DisplayName, FolderSchema.FolderClass);
            // Deep traversal returns every descendant of the Inbox but not the Inbox itself, so
            // the root is added to the list separately.
            view.Traversal = FolderTraversal.Deep;

            view.Offset = 0;

            Folder root = Folder.Bind(service, WellKnownFolderName.Inbox);
            // Loading the view's property set makes the root's ParentFolderId and DisplayName
            // available.
            root.Load(view.PropertySet);

            List<EwsMailFolderInfo> allFolders = new List<EwsMailFolderInfo>();
            allFolders.Add(new EwsMailFolderInfo(root.Id, root.ParentFolderId, root.DisplayName));

            while (true)
            {
                FindFoldersResults foundFolders = root.FindFolders(view);

                foreach (Folder folder in foundFolders.Folders)
                {
                    EwsMailFolderInfo folderInfo = new EwsMailFolderInfo(folder.Id, folder.ParentFolderId, folder.DisplayName);
                    allFolders.Add(folderInfo);
                }


                if (foundFolders.MoreAvailable == false)
                    break;

                view.Offset += PageSize;
            }

            // Parents are linked only after every page has been collected, so a child finds its
            // parent whatever page order the two arrived in. The Inbox's own parent is not in the
            // list, so the root keeps a null Parent. ToDictionary throws if two entries share an
            // id.
            var foldersDictionary = allFolders.ToDictionary(t => t.SourceID);
            foreach (var folderInfo in allFolders)
            {
                EwsMailFolderInfo parent;
                if (folderInfo.SourceParentID != null
                    && foldersDictionary.TryGetValue(folderInfo.SourceParentID, out parent))
                {
                    folderInfo.Parent = parent;
                }
            }

            return allFolders.ToArray();
        }
    }
}
