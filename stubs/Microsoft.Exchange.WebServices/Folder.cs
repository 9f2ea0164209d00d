// Stand-in for the EWS Managed API: only the members this project calls.
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Only Inbox is defined in this stub, unlike the many well-known folders of the EWS Managed
    /// API.
    /// </summary>
    public enum WellKnownFolderName
    {
        Inbox,
    }

    /// <summary>
    /// A folder's id and change key; two ids are equal when their unique ids are.
    /// </summary>
    public class FolderId
    {
        internal FolderId(XElement xml)
        {
            this.UniqueId = (string)xml.Attribute("Id");
            this.ChangeKey = (string)xml.Attribute("ChangeKey");
        }

        public string UniqueId { get; private set; }

        public string ChangeKey { get; private set; }

        public override bool Equals(object obj)
        {
            FolderId other = obj as FolderId;
            return other != null && other.UniqueId == this.UniqueId;
        }

        public override int GetHashCode()
        {
            return this.UniqueId.GetHashCode();
        }

        internal XElement ToXml()
        {
            return new XElement(ExchangeService.T + "FolderId",
                new XAttribute("Id", this.UniqueId), new XAttribute("ChangeKey", this.ChangeKey));
        }
    }

    /// <summary>
    /// A mailbox folder as the server returned it.
    /// </summary>
    public class Folder
    {
        private readonly ExchangeService service;

        internal Folder(ExchangeService service, XElement xml)
        {
            this.service = service;
            this.Id = new FolderId(xml.Element(ExchangeService.T + "FolderId"));
            XElement parent = xml.Element(ExchangeService.T + "ParentFolderId");
            this.ParentFolderId = parent == null ? null : new FolderId(parent);
            // A property that the requested shape did not return reads as null here, and Load
            // overwrites it with that null; the EWS Managed API throws
            // ServiceObjectPropertyException when an unloaded property is read.
            this.DisplayName = (string)xml.Element(ExchangeService.T + "DisplayName");
        }

        public FolderId Id { get; private set; }

        public FolderId ParentFolderId { get; private set; }

        public string DisplayName { get; private set; }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name)
        {
            return Bind(service, name, new PropertySet(BasePropertySet.FirstClassProperties));
        }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name, PropertySet propertySet)
        {
            return service.GetFolder(new XElement(ExchangeService.T + "DistinguishedFolderId",
                new XAttribute("Id", name.ToString().ToLowerInvariant())), propertySet);
        }

        /// <summary>
        /// Reads the folder again with the given properties.
        /// </summary>
        public void Load(PropertySet propertySet)
        {
            Folder loaded = this.service.GetFolder(this.Id.ToXml(), propertySet);
            this.Id = loaded.Id;
            this.ParentFolderId = loaded.ParentFolderId;
            this.DisplayName = loaded.DisplayName;
        }

        public FindFoldersResults FindFolders(FolderView view)
        {
            return this.service.FindFolders(this.Id, view);
        }
    }

    public class ItemId
    {
        internal ItemId(string uniqueId)
        {
            this.UniqueId = uniqueId;
        }

        public string UniqueId { get; private set; }
    }

    public class Item
    {
        internal Item(ItemId id)
        {
            this.Id = id;
        }

        public ItemId Id { get; private set; }
    }

    /// <summary>
    /// One page of a FindItem answer.
    /// </summary>
    public class FindItemsResults<TItem>
        where TItem : Item
    {
        public Collection<TItem> Items { get; } = new Collection<TItem>();

        public bool MoreAvailable { get; internal set; }
    }

    /// <summary>
    /// One page of a FindFolder answer.
    /// </summary>
    public class FindFoldersResults
    {
        public Collection<Folder> Folders { get; } = new Collection<Folder>();

        public bool MoreAvailable { get; internal set; }
    }
}
