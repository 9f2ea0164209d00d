// Stand-in for an Exchange server: an HttpListener answering the EWS SOAP operations GetFolder,
// FindFolder, FindItem, ExportItems and UploadItems for mailboxes loaded from a JSON file. The
// mailbox is the one the ExchangeImpersonation header names; uploads are kept in memory only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace EwsServer
{
    /// <summary>
    /// Serves the mailboxes of a JSON file at a URL such as http://127.0.0.1:8080/EWS/Exchange.asmx.
    /// The file maps each SMTP address to its Inbox: { displayName, items: [base64...], folders: [...] }.
    /// </summary>
    public class MailboxServer
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";

        private readonly Dictionary<string, Mailbox> mailboxes = new Dictionary<string, Mailbox>(StringComparer.OrdinalIgnoreCase);
        private readonly HttpListener listener = new HttpListener();

        public MailboxServer(string jsonPath, string url)
        {
            foreach (JProperty mailbox in JObject.Parse(File.ReadAllText(jsonPath)).Properties())
            {
                this.mailboxes.Add(mailbox.Name, new Mailbox((JObject)mailbox.Value));
            }
            // Listens on the URL's folder, so the endpoint's own path (Exchange.asmx) is served.
            this.listener.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
        }

        public static void Main(string[] args)
        {
            new MailboxServer(args[0], args[1]).Start();
            Console.WriteLine("EWS stand-in listening on " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            this.listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    XDocument request = XDocument.Load(context.Request.InputStream);
                    XElement impersonated = request.Descendants(T + "ConnectingSID").Elements().FirstOrDefault();
                    Mailbox mailbox;
                    // This stub takes the mailbox from whatever element sits under ConnectingSID
                    // and checks no sign-in or impersonation right; Exchange authenticates the
                    // caller and needs impersonation rights on the target mailbox.
                    this.mailboxes.TryGetValue(impersonated == null ? "" : impersonated.Value, out mailbox);
                    XElement operation = request.Root.Element(Soap + "Body").Elements().First();

                    XDocument response = new XDocument(new XElement(Soap + "Envelope",
                        new XAttribute(XNamespace.Xmlns + "s", Soap),
                        new XAttribute(XNamespace.Xmlns + "t", T),
                        new XAttribute(XNamespace.Xmlns + "m", M),
                        new XElement(Soap + "Body", Answer(operation, mailbox))));
                    context.Response.ContentType = "text/xml; charset=utf-8";
                    response.Save(context.Response.OutputStream);
                }
                catch (Exception e)
                {
                    // A request this stand-in cannot read gets a bare HTTP 500.
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        /// <summary>
        /// One response message per requested folder, item or upload, each Success or Error.
        /// </summary>
        private static XElement Answer(XElement operation, Mailbox mailbox)
        {
            string name = operation.Name.LocalName;
            string listName = name == "ExportItems" ? "ItemIds" : name == "UploadItems" ? "Items" : name == "GetFolder" ? "FolderIds" : "ParentFolderIds";
            XElement messages = new XElement(M + "ResponseMessages");
            foreach (XElement target in operation.Element(M + listName).Elements())
            {
                XElement message = new XElement(M + name + "ResponseMessage");
                try
                {
                    if (mailbox == null)
                    {
                        throw new EwsError("ErrorNonExistentMailbox", "The SMTP address has no mailbox associated with it.");
                    }
                    object content = Answer(operation, target, mailbox);
                    message.Add(new XAttribute("ResponseClass", "Success"), new XElement(M + "ResponseCode", "NoError"), content);
                }
                catch (EwsError error)
                {
                    message.Add(new XAttribute("ResponseClass", "Error"),
                        new XElement(M + "MessageText", error.Message),
                        new XElement(M + "ResponseCode", error.Code),
                        new XElement(M + "DescriptiveLinkKey", 0));
                }
                messages.Add(message);
            }
            return new XElement(M + name + "Response", messages);
        }

        private static object Answer(XElement operation, XElement target, Mailbox mailbox)
        {
            switch (operation.Name.LocalName)
            {
                case "GetFolder":
                    return new XElement(M + "Folders", mailbox.Resolve(target).ToXml());
                case "FindFolder":
                    Folder parent = mailbox.Resolve(target);
                    List<Folder> folders = (string)operation.Attribute("Traversal") == "Deep" ? parent.Descendants().ToList() : parent.Children;
                    return Page(folders, operation.Element(M + "IndexedPageFolderView"), "Folders", f => f.ToXml());
                case "FindItem":
                    return Page(mailbox.Resolve(target).Items, operation.Element(M + "IndexedPageItemView"), "Items",
                        i => new XElement(T + "Message", i.ToXml(T)));
                case "ExportItems":
                    Item item = mailbox.FindItem((string)target.Attribute("Id"));
                    return new object[] { item.ToXml(M), new XElement(M + "Data", item.Data) };
                case "UploadItems":
                    // The CreateAction and ChangeKey of the upload are ignored here, so every
                    // upload creates a new item; Exchange also offers Update and UpdateOrCreate.
                    Folder folder = mailbox.Resolve(target.Element(T + "ParentFolderId"));
                    Item uploaded = new Item(target.Element(T + "Data").Value);
                    folder.Items.Add(uploaded);
                    return uploaded.ToXml(M);
                default:
                    throw new EwsError("ErrorInvalidRequest", "The operation " + operation.Name.LocalName + " is not served.");
            }
        }

        private static XElement Page<TEntry>(List<TEntry> all, XElement view, string listName, Func<TEntry, XElement> toXml)
        {
            // Only Offset is used; this stub ignores BasePoint, which Exchange honours, for
            // example paging back from the end of the list.
            int offset = (int?)view.Attribute("Offset") ?? 0;
            List<TEntry> page = all.Skip(offset).Take((int?)view.Attribute("MaxEntriesReturned") ?? all.Count).ToList();
            return new XElement(M + "RootFolder",
                new XAttribute("IndexedPagingOffset", offset + page.Count),
                new XAttribute("TotalItemsInView", all.Count),
                new XAttribute("IncludesLastItemInRange", offset + page.Count >= all.Count),
                new XElement(T + listName, page.Select(toXml)));
        }

        private static string NewId()
        {
            return Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        }

        private class EwsError : Exception
        {
            public EwsError(string code, string message)
                : base(message)
            {
                this.Code = code;
            }

            public string Code { get; private set; }
        }

        private class Mailbox
        {
            private readonly Dictionary<string, Folder> folders;

            public Mailbox(JObject inbox)
            {
                // The Inbox's parent is the mailbox root, which is not served.
                this.Inbox = new Folder(inbox, NewId());
                this.folders = new[] { this.Inbox }.Concat(this.Inbox.Descendants()).ToDictionary(f => f.Id);
            }

            public Folder Inbox { get; private set; }

            public Folder Resolve(XElement folderId)
            {
                Folder folder;
                // Only the inbox distinguished id is known here, so others such as msgfolderroot
                // or sentitems give ErrorFolderNotFound, whereas Exchange resolves them.
                if (folderId.Name == T + "DistinguishedFolderId" && (string)folderId.Attribute("Id") == "inbox")
                {
                    return this.Inbox;
                }
                if (folderId.Name != T + "DistinguishedFolderId" && this.folders.TryGetValue((string)folderId.Attribute("Id"), out folder))
                {
                    return folder;
                }
                throw new EwsError("ErrorFolderNotFound", "The specified folder could not be found in the store.");
            }

            public Item FindItem(string id)
            {
                Item item = this.folders.Values.SelectMany(f => f.Items).FirstOrDefault(i => i.Id == id);
                if (item == null)
                {
                    throw new EwsError("ErrorItemNotFound", "The specified object was not found in the store.");
                }
                return item;
            }
        }

        private class Folder
        {
            public Folder(JObject json, string parentId)
            {
                this.Id = NewId();
                this.ParentId = parentId;
                this.DisplayName = (string)json["displayName"];
                this.Items = (json["items"] ?? new JArray()).Select(data => new Item((string)data)).ToList();
                this.Children = (json["folders"] ?? new JArray()).Select(child => new Folder((JObject)child, this.Id)).ToList();
            }

            public string Id { get; private set; }

            public string ParentId { get; private set; }

            public string DisplayName { get; private set; }

            public List<Item> Items { get; private set; }

            public List<Folder> Children { get; private set; }

            /// <summary>
            /// Every folder below this one, depth first.
            /// </summary>
            public IEnumerable<Folder> Descendants()
            {
                return this.Children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
            }

            public XElement ToXml()
            {
                return new XElement(T + "Folder",
                    new XElement(T + "FolderId", new XAttribute("Id", this.Id), new XAttribute("ChangeKey", "AQAAAA==")),
                    new XElement(T + "ParentFolderId", new XAttribute("Id", this.ParentId), new XAttribute("ChangeKey", "AQAAAA==")),
                    new XElement(T + "FolderClass", "IPF.Note"),
                    new XElement(T + "DisplayName", this.DisplayName));
            }
        }

        private class Item
        {
            public Item(string data)
            {
                this.Id = NewId();
                this.Data = data;
            }

            public string Id { get; private set; }

            public string Data { get; private set; }

            public XElement ToXml(XNamespace ns)
            {
                return new XElement(ns + "ItemId", new XAttribute("Id", this.Id), new XAttribute("ChangeKey", "CQAAAA=="));
            }
        }
    }
}
