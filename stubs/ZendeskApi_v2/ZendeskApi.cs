// Stand-in for ZendeskApi_v2 (ZendeskApi, its Tickets and Attachments requests): the support-ticket service
// can't be had here, so tickets and attachments are kept in a local folder, set by the appSettings key
// "zendeskStoreFolder" (relative to the program's folder; default: %LOCALAPPDATA%\ZendeskStore), and answered with the ids this store assigns.
using System;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;
using ZendeskApi_v2.Models.Shared;
using ZendeskApi_v2.Models.Tickets;

namespace ZendeskApi_v2
{
    public class ZendeskApi
    {
        public ZendeskApi(string url, string user, string password, string apiToken)
        {
            var folder = ConfigurationManager.AppSettings["zendeskStoreFolder"];
            if (String.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZendeskStore");
            }

            folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
            Attachments = new Attachments(Path.Combine(folder, "attachments"));
            Tickets = new Tickets(Path.Combine(folder, "tickets"));
        }

        public Attachments Attachments { get; }

        public Tickets Tickets { get; }
    }

    public class Attachments
    {
        private readonly string folder;

        internal Attachments(string folder)
        {
            this.folder = folder;
        }

        /// <summary>Keeps the file under a new token, which a comment's Uploads then names.</summary>
        public Upload UploadAttachment(ZenFile file)
        {
            var token = Guid.NewGuid().ToString("N");
            var dir = Directory.CreateDirectory(Path.Combine(folder, token)).FullName;
            File.WriteAllBytes(Path.Combine(dir, Path.GetFileName(file.FileName)), file.FileData);
            return new Upload { Token = token };
        }
    }

    public class Tickets
    {
        private readonly string folder;

        internal Tickets(string folder)
        {
            this.folder = folder;
        }

        /// <summary>Writes the ticket as &lt;id&gt;.xml, the id being one more than the tickets kept so far.</summary>
        public Ticket CreateTicket(Ticket ticket)
        {
            Directory.CreateDirectory(folder);
            ticket.Id = Directory.GetFiles(folder, "*.xml").Length + 1;
            using (var stream = File.Create(Path.Combine(folder, ticket.Id + ".xml")))
            {
                new XmlSerializer(typeof(Ticket)).Serialize(stream, ticket);
            }

            return ticket;
        }
    }
}
