/*
 * Describes one mailbox folder by its id, its parent's id and its display name. Parent starts
 * unset and is linked later by code that holds the whole folder list; FullDisplayName reads it.
 */
using Microsoft.Exchange.WebServices.Data;

namespace Cyverex.Migrator.Ews
{
    public class EwsMailFolderInfo
    {

        public EwsMailFolderInfo(FolderId sourceID, FolderId sourceParentID, string displayName)
        {
            this.SourceID = sourceID;
            this.SourceParentID = sourceParentID;
            this.DisplayName = displayName;
        }

        public FolderId SourceID { get; private set; }
        public FolderId SourceParentID { get; private set; }
        public EwsMailFolderInfo Parent { get; set; }
        public string DisplayName { get; private set; }

        public string FullDisplayName
        {
            get
            {
                // Only the immediate parent's own name is prefixed: parent "Inbox" and folder
                // "Projects" give "Inbox\Projects", whatever lies above the parent.
                if (this.Parent != null)
                    return this.Parent.DisplayName + "\\" + this.DisplayName;
                return this.DisplayName;
            }
        }
    }
}
