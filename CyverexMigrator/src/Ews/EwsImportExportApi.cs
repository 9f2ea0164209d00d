/*
 * Builds EWS SOAP requests by hand with LINQ to XML and posts them over HttpWebRequest, moving
 * mail items out of one mailbox as raw base64 data and into another. ExportMailboxItems and
 * ImportMailboxItems each build one operation element listing every item and hand it to Send. Send
 * wraps it in an envelope whose header carries the server version and the impersonated mailbox,
 * posts it with the connection's credentials and returns the response messages. Both callers pair
 * those messages with their inputs by position, so they rely on the server answering with one
 * message per entry, in request order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Cyverex.Migrator.Ews
{
    /// <summary>
    /// The ExportItems and UploadItems SOAP calls, posted directly to the EWS endpoint as the
    /// impersonated user.
    /// </summary>
    public static class EwsImportExportApi
    {
        /// <summary>
        /// The SOAP 1.1 envelope namespace and the two EWS schema namespaces; requests are built
        /// and responses are parsed with these same names, so an element in another namespace is
        /// simply not found.
        /// </summary>
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        /// <summary>
        /// Returns one item per exported id, in request order; an id the server fails on is traced
        /// as a warning and left out.
        /// </summary>
        public static EwsMailItem[] ExportMailboxItems(EwsMailboxConnectionInfo connectionInfo, EwsMailItemId[] itemIDs)
        {
            // One ItemId per requested id, in array order, because the loop below matches
            // responses to ids by index.
            XElement[] responses = Send(connectionInfo, new XElement(Messages + "ExportItems",
                new XElement(Messages + "ItemIds",
                    itemIDs.Select(id => new XElement(Types + "ItemId", new XAttribute("Id", id.ToString()))))));

            List<EwsMailItem> items = new List<EwsMailItem>();
            // Response i is taken to answer itemIDs[i]; if the server returned fewer messages than
            // ids, the ids past the end are neither exported nor traced.
            for (int i = 0; i < responses.Length; i++)
            {
                XElement data = responses[i].Element(Messages + "Data");
                // A message marked Success that lacks a Data element is also skipped, so the
                // result can be shorter than the request without any Error reply.
                if ((string)responses[i].Attribute("ResponseClass") == "Error" || data == null)
                {
                    Trace.TraceWarning("Export of item {0} failed: {1} {2}", itemIDs[i],
                        (string)responses[i].Element(Messages + "ResponseCode"), (string)responses[i].Element(Messages + "MessageText"));
                    continue;
                }
                // Data holds the exported item as base64, decoded here into the bytes that
                // ImportMailboxItems later re-encodes unchanged.
                items.Add(new EwsMailItem(itemIDs[i]) { MapiData = Convert.FromBase64String(data.Value) });
            }
            return items.ToArray();
        }

        /// <summary>
        /// Uploads the items as new items into the folder; returns one status per item, in order.
        /// </summary>
        public static EwsMailItemImportStatus[] ImportMailboxItems(EwsMailboxConnectionInfo connectionInfo, string folderId, string changeKey, EwsMailItem[] items)
        {
            // CreateNew makes a new item on every upload, so sending the same item twice leaves
            // two copies in the folder.
            XElement[] responses = Send(connectionInfo, new XElement(Messages + "UploadItems",
                new XElement(Messages + "Items", items.Select(item => new XElement(Types + "Item",
                    new XAttribute("CreateAction", "CreateNew"),
                    new XElement(Types + "ParentFolderId", new XAttribute("Id", folderId), new XAttribute("ChangeKey", changeKey)),
                    new XElement(Types + "Data", Convert.ToBase64String(item.MapiData)))))));

            // The statuses are built from the input items, not the responses; response i is read
            // for item i, and a message without ResponseCode gives a null code.
            return items.Select((item, i) => new EwsMailItemImportStatus
            {
                ItemID = item.ID,
                ResponseClass = (string)responses[i].Attribute("ResponseClass"),
                ResponseCode = (string)responses[i].Element(Messages + "ResponseCode"),
            }).ToArray();
        }

        /// <summary>
        /// Posts one operation and returns its response messages.
        /// </summary>
        private static XElement[] Send(EwsMailboxConnectionInfo connectionInfo, XElement operation)
        {
            XDocument envelope = new XDocument(new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XAttribute(XNamespace.Xmlns + "t", Types),
                new XAttribute(XNamespace.Xmlns + "m", Messages),
                new XElement(Soap + "Header",
                    new XElement(Types + "RequestServerVersion", new XAttribute("Version", "Exchange2013")),
                    new XElement(Types + "ExchangeImpersonation",
                        new XElement(Types + "ConnectingSID",
                            new XElement(Types + connectionInfo.ImpersonatedUser.IdType.ToString(), connectionInfo.ImpersonatedUser.Id)))),
                new XElement(Soap + "Body", operation)));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(connectionInfo.EwsUri);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            // Mono 6.8 can abort at process exit while a kept-alive connection is idle.
            request.KeepAlive = false;
            // The comparison is by reference: only the exact DefaultNetworkCredentials object, or
            // null, switches to the process's own identity.
            if (connectionInfo.Credentials == null
                || connectionInfo.Credentials == CredentialCache.DefaultNetworkCredentials)
            {
                request.UseDefaultCredentials = true;
            }
            else
            {
                request.Credentials = connectionInfo.Credentials;
            }
            using (Stream stream = request.GetRequestStream())
            {
                envelope.Save(stream);
            }

            // GetResponse throws a WebException on an HTTP error status, such as a 500 SOAP fault,
            // so such a failure reaches the caller as an exception rather than as response
            // messages.
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                // The first element of the Body is the operation's response; a body without
                // ResponseMessages makes this line throw NullReferenceException.
                return XDocument.Load(stream).Root.Element(Soap + "Body").Elements().First()
                    .Element(Messages + "ResponseMessages").Elements().ToArray();
            }
        }
    }
}
