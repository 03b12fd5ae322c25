/*
 * Drives ZendeskAdapter against a file store in the test output folder. A posted ticket is found
 * there by its subject, and its attachment is found by its upload token. The other tests check how
 * credentials are refused and how a missing attachment is reported. CreateTicket only records the
 * ticket; PostTicket does the sending, so it must come second.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace VALVINEX.Common.Adapters.Tests
{
    public class ZendeskAdapterTests
    {
        // App.config points the ZendeskApi_v2 stand-in at this folder beside the tests.
        private static readonly string Store = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zendesk-store");

        /// <summary>
        /// The credentials carry a password and a null token, which is accepted.
        /// </summary>
        private static ZendeskAdapter NewAdapter() =>
            new ZendeskAdapter(new ZendeskCredentials("http://localhost/api/v2", "agent@localhost", "pwd", null));

        [Fact]
        public void PostedTicketReachesTheStoreWithItsAttachment()
        {
            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            File.WriteAllBytes(zip, new byte[] { 0x50, 0x4B, 5, 6 });
            // A random subject lets the ticket be picked out of a store that may hold tickets from
            // earlier runs.
            var subject = "Feedback " + Guid.NewGuid().ToString("N");

            var adapter = NewAdapter();
            adapter.CreateTicket("Jane", "jane@localhost", subject, "It stopped.", zip);
            adapter.PostTicket();

            // Each posted ticket is an XML file in the tickets folder, matched here by its Subject
            // element.
            var ticket = Directory.GetFiles(Path.Combine(Store, "tickets"), "*.xml").Select(XDocument.Load)
                                  .Single(x => x.Descendants("Subject").Single().Value == subject);
            Assert.Equal("Jane", ticket.Descendants("Requester").Single().Element("Name").Value);
            Assert.Equal("It stopped.", ticket.Descendants("Body").Single().Value);
            var token = ticket.Descendants("Uploads").Single().Elements().Single().Value;
            // The upload token names the attachment folder, and the file keeps its original name
            // and bytes.
            Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(Path.Combine(Store, "attachments", token, Path.GetFileName(zip))));
        }

        [Fact]
        public void CredentialsWithoutPasswordOrTokenAreRefused()
        {
            // An empty password with no token is refused with ArgumentNullException, as is a
            // default credentials value.
            Assert.Throws<ArgumentNullException>(() => new ZendeskAdapter(new ZendeskCredentials("http://localhost/api/v2", "agent@localhost", "", null)));
            Assert.Throws<ArgumentNullException>(() => new ZendeskAdapter(default(ZendeskCredentials)));
        }

        [Fact]
        public void AttachmentGoneBeforePostingFailsAsFailedCreateTicket()
        {
            var zip = Path.GetTempFileName();
            var adapter = NewAdapter();
            adapter.CreateTicket(null, "jane@localhost", "Crash", "msg", zip);
            // Deleting the file after CreateTicket shows that the attachment is read only at
            // PostTicket.
            File.Delete(zip);

            var error = Assert.Throws<FailedCreateTicketException>(() => adapter.PostTicket());
            // The FileNotFoundException is wrapped in FailedCreateTicketException rather than
            // thrown bare.
            Assert.IsType<FileNotFoundException>(error.InnerException);
        }
    }
}
