// Stand-in for the EWS Managed API: only the members this project calls.
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BasePropertySet
    {
        IdOnly,
        FirstClassProperties,
    }

    public enum FolderTraversal
    {
        Shallow,
        Deep,
    }

    /// <summary>
    /// A property named by its EWS field URI.
    /// </summary>
    public class PropertyDefinition
    {
        internal PropertyDefinition(string fieldUri)
        {
            this.FieldUri = fieldUri;
        }

        internal string FieldUri { get; private set; }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition("folder:ParentFolderId");
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("folder:DisplayName");
        public static readonly PropertyDefinition FolderClass = new PropertyDefinition("folder:FolderClass");
    }

    /// <summary>
    /// The properties to return: a base shape plus additional properties.
    /// </summary>
    public class PropertySet
    {
        public static readonly PropertySet IdOnly = new PropertySet(BasePropertySet.IdOnly);

        private readonly BasePropertySet basePropertySet;
        private readonly PropertyDefinition[] additionalProperties;

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] additionalProperties)
        {
            this.basePropertySet = basePropertySet;
            this.additionalProperties = additionalProperties;
        }

        internal XElement ToXml(string shapeName)
        {
            XElement additional = null;
            if (this.additionalProperties.Length > 0)
            {
                additional = new XElement(ExchangeService.T + "AdditionalProperties",
                    this.additionalProperties.Select(p => new XElement(ExchangeService.T + "FieldURI", new XAttribute("FieldURI", p.FieldUri))));
            }
            return new XElement(ExchangeService.M + shapeName,
                new XElement(ExchangeService.T + "BaseShape", this.basePropertySet == BasePropertySet.IdOnly ? "IdOnly" : "AllProperties"),
                additional);
        }
    }

    /// <summary>
    /// Offset paging shared by item and folder views.
    /// </summary>
    public abstract class PagedView
    {
        protected PagedView(int pageSize, int offset)
        {
            this.PageSize = pageSize;
            this.Offset = offset;
            this.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties);
        }

        public int PageSize { get; set; }

        public int Offset { get; set; }

        public PropertySet PropertySet { get; set; }

        internal XElement ToXml(string viewName)
        {
            // BasePoint is always Beginning in this stub; the EWS Managed API lets OffsetBasePoint
            // on the view choose End instead.
            return new XElement(ExchangeService.M + viewName,
                new XAttribute("MaxEntriesReturned", this.PageSize),
                new XAttribute("Offset", this.Offset),
                new XAttribute("BasePoint", "Beginning"));
        }
    }

    public class ItemView : PagedView
    {
        public ItemView(int pageSize)
            : base(pageSize, 0)
        {
        }
    }

    public class FolderView : PagedView
    {
        public FolderView(int pageSize, int offset)
            : base(pageSize, offset)
        {
        }

        public FolderTraversal Traversal { get; set; }
    }
}
