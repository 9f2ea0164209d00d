// Stand-in for the EWS Managed API: only the members this project calls. Requests are real EWS
// SOAP messages posted to Url; an error response message throws ServiceResponseException.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Only Exchange2013 is defined in this stub, while the EWS Managed API offers a value for each
    /// server version; the value is sent in the RequestServerVersion header.
    /// </summary>
    public enum ExchangeVersion
    {
        Exchange2013,
    }

    public enum ConnectingIdType
    {
        SmtpAddress,
    }

    /// <summary>
    /// The mailbox every request acts as, sent in the ExchangeImpersonation header.
    /// </summary>
    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            this.IdType = idType;
            this.Id = id;
        }

        public ConnectingIdType IdType { get; set; }

        public string Id { get; set; }
    }

    /// <summary>
    /// Credentials for the web requests; a NetworkCredential converts to it implicitly.
    /// </summary>
    public class ExchangeCredentials
    {
        private ExchangeCredentials(NetworkCredential credentials)
        {
            this.NetworkCredential = credentials;
        }

        internal NetworkCredential NetworkCredential { get; private set; }

        public static implicit operator ExchangeCredentials(NetworkCredential credentials)
        {
            return new ExchangeCredentials(credentials);
        }
    }

    /// <summary>
    /// Thrown when the server answers with ResponseClass Error.
    /// </summary>
    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string errorCode, string message)
            : base(message)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// The server's ResponseCode, e.g. ErrorNonExistentMailbox.
        /// </summary>
        public string ErrorCode { get; private set; }
    }

    /// <summary>
    /// Binding to one EWS endpoint as one (optionally impersonated) user.
    /// </summary>
    public class ExchangeService
    {
        internal static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        internal static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        internal static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";

        private readonly ExchangeVersion requestedServerVersion;

        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
            this.requestedServerVersion = requestedServerVersion;
        }

        public Uri Url { get; set; }

        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public bool UseDefaultCredentials { get; set; }

        public ExchangeCredentials Credentials { get; set; }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view)
        {
            XElement rootFolder = this.Send(new XElement(M + "FindItem",
                new XAttribute("Traversal", "Shallow"),
                view.PropertySet.ToXml("ItemShape"),
                view.ToXml("IndexedPageItemView"),
                new XElement(M + "ParentFolderIds", parentFolderId.ToXml()))).Element(M + "RootFolder");

            FindItemsResults<Item> results = new FindItemsResults<Item>();
            results.MoreAvailable = !(bool)rootFolder.Attribute("IncludesLastItemInRange");
            foreach (XElement item in rootFolder.Element(T + "Items").Elements())
            {
                // Only the item id is kept from each returned item; the EWS Managed API also fills
                // the other properties that the view's property set asks for, such as Subject.
                results.Items.Add(new Item(new ItemId((string)item.Element(T + "ItemId").Attribute("Id"))));
            }
            return results;
        }

        internal FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            XElement rootFolder = this.Send(new XElement(M + "FindFolder",
                new XAttribute("Traversal", view.Traversal.ToString()),
                view.PropertySet.ToXml("FolderShape"),
                view.ToXml("IndexedPageFolderView"),
                new XElement(M + "ParentFolderIds", parentFolderId.ToXml()))).Element(M + "RootFolder");

            FindFoldersResults results = new FindFoldersResults();
            results.MoreAvailable = !(bool)rootFolder.Attribute("IncludesLastItemInRange");
            foreach (XElement folder in rootFolder.Element(T + "Folders").Elements())
            {
                results.Folders.Add(new Folder(this, folder));
            }
            return results;
        }

        internal Folder GetFolder(XElement folderId, PropertySet propertySet)
        {
            XElement response = this.Send(new XElement(M + "GetFolder",
                propertySet.ToXml("FolderShape"),
                new XElement(M + "FolderIds", folderId)));
            return new Folder(this, response.Element(M + "Folders").Elements().First());
        }

        /// <summary>
        /// Posts one operation and returns its first response message; throws on ResponseClass Error.
        /// </summary>
        private XElement Send(XElement operation)
        {
            XElement impersonation = null;
            if (this.ImpersonatedUserId != null)
            {
                impersonation = new XElement(T + "ExchangeImpersonation",
                    new XElement(T + "ConnectingSID",
                        new XElement(T + this.ImpersonatedUserId.IdType.ToString(), this.ImpersonatedUserId.Id)));
            }
            XDocument envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "t", T),
                new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(Soap + "Header",
                    new XElement(T + "RequestServerVersion", new XAttribute("Version", this.requestedServerVersion.ToString())),
                    impersonation),
                new XElement(Soap + "Body", operation)));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // Mono 6.8 can abort at process exit while a kept-alive connection is idle.
            request.KeepAlive = false;
            request.UseDefaultCredentials = this.UseDefaultCredentials;
            if (this.Credentials != null)
            {
                request.Credentials = this.Credentials.NetworkCredential;
            }
            using (Stream stream = request.GetRequestStream())
            {
                envelope.Save(stream);
            }

            XElement message;
            // An HTTP failure such as 401 escapes here as the WebException from GetResponse,
            // whereas the EWS Managed API wraps it in ServiceRequestException.
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                message = XDocument.Load(stream).Root.Element(Soap + "Body").Elements().First()
                    .Element(M + "ResponseMessages").Elements().First();
            }
            if ((string)message.Attribute("ResponseClass") == "Error")
            {
                // ErrorCode stays the raw ResponseCode string here; in the EWS Managed API it is
                // the ServiceError enum.
                throw new ServiceResponseException((string)message.Element(M + "ResponseCode"),
                    (string)message.Element(M + "MessageText"));
            }
            return message;
        }
    }
}
