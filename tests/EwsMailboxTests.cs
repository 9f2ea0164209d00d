/*
 * Exercises EwsMailboxReader and EwsMailboxWriter against a MailboxServer that each test instance
 * starts on a free loopback port and stops in Dispose. Connect impersonates a mailbox by SMTP
 * address. Text decodes an item's MAPI bytes as UTF-8 so contents can be compared as strings. Data
 * flows from folders to item IDs to exported items to import statuses, and the tests check that
 * order and identity are kept along the way.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Cyverex.Migrator.Ews;
using EwsServer;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace Cyverex.Migrator.Tests
{
    /// <summary>
    /// Mailbox reading and writing against the EWS stand-in serving stubs/EwsServer/mailboxes.json.
    /// </summary>
    public sealed class EwsMailboxTests : IDisposable
    {
        private const string Source = "source@example.test";
        private const string Target = "target@example.test";

        private readonly Uri ewsUri = new Uri("http://127.0.0.1:" + TestHosts.FreePort() + "/EWS/Exchange.asmx");
        private readonly MailboxServer server;

        public EwsMailboxTests()
        {
            // The stand-in keeps uploads in memory, so the sample file is not written.
            server = new MailboxServer(Path.Combine(TestHosts.RepoRoot, "stubs", "EwsServer", "mailboxes.json"), ewsUri.ToString());
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        private EwsMailboxConnectionInfo Connect(string address)
        {
            return new EwsMailboxConnectionInfo
            {
                EwsUri = ewsUri,
                ImpersonatedUser = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, address),
            };
        }

        private static string Text(EwsMailItem item)
        {
            return Encoding.UTF8.GetString(item.MapiData);
        }

        [Fact]
        public void ReaderListsInboxTreeAndExportsItems()
        {
            var reader = new EwsMailboxReader(Connect(Source));

            var folders = reader.EnumerateFolders();
            // The list is in depth-first order. FullDisplayName joins only a folder and its direct
            // parent, so the grandchildren read Projects\Alpha rather than the full path.
            Assert.Equal(new[] { "Inbox", "Inbox\\Projects", "Projects\\Alpha", "Projects\\Beta", "Inbox\\Receipts" },
                folders.Select(f => f.FullDisplayName));
            Assert.Null(folders[0].Parent);
            Assert.Same(folders[1], folders[2].Parent);

            var itemIDs = reader.EnumerateItems(folders[2]);
            // A batch size of 1 means one read per item, and the IDs must still come back in input
            // order.
            var items = reader.ReadMailItems(itemIDs, 1).ToArray();
            Assert.Equal(itemIDs, items.Select(i => i.ID));
            Assert.Equal(new[] { "Subject: Alpha plan", "Subject: Alpha budget" }, items.Select(Text));
        }

        [Fact]
        public void WriterImportsEveryItemIntoTargetInbox()
        {
            var reader = new EwsMailboxReader(Connect(Source));
            var itemIDs = reader.EnumerateFolders().SelectMany(reader.EnumerateItems).ToArray();
            var writer = new EwsMailboxWriter(Connect(Target));

            // Reading in batches of 3 and writing in batches of 2 puts the batch boundaries in
            // different places, yet each status must still line up with its source ID.
            var statuses = writer.WriteMailItems(reader.ReadMailItems(itemIDs, 3), 2).ToArray();

            Assert.Equal(itemIDs, statuses.Select(s => s.ItemID));
            Assert.All(statuses, s =>
            {
                Assert.Equal("Success", s.ResponseClass);
                Assert.Equal("NoError", s.ResponseCode);
            });
            var targetReader = new EwsMailboxReader(Connect(Target));
            // Single holds because every item is imported into the target's only folder, its
            // Inbox.
            var inbox = targetReader.EnumerateFolders().Single();
            var copied = targetReader.ReadMailItems(targetReader.EnumerateItems(inbox), 10).Select(Text);
            Assert.Equal(reader.ReadMailItems(itemIDs, 10).Select(Text), copied);
        }

        [Fact]
        public void WriterForUnknownMailboxThrowsServerError()
        {
            // The writer's constructor already contacts the server, so an unknown mailbox fails
            // before anything is written.
            var error = Assert.Throws<ServiceResponseException>(() => new EwsMailboxWriter(Connect("nobody@example.test")));

            Assert.Equal("ErrorNonExistentMailbox", error.ErrorCode);
        }

        [Fact]
        public void ExportLeavesOutUnknownItem()
        {
            var reader = new EwsMailboxReader(Connect(Source));
            var known = reader.EnumerateItems(reader.EnumerateFolders()[0])[0];
            // This ID has the same Base64 form as real ones but matches no item. Placing it first
            // shows that a failed entry is dropped without losing the rest of the batch.
            var unknown = new EwsMailItemId(Convert.ToBase64String(new byte[16]));

            var items = reader.ReadMailItemsBatch(new[] { unknown, known });

            Assert.Equal(new[] { known }, items.Select(i => i.ID));
        }
    }
}
