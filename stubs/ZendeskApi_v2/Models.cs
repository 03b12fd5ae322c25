// Stand-in for the ZendeskApi_v2 models the support-ticket adapter fills (Ticket, Comment, Requester, ZenFile, Upload).
using System.Collections.Generic;

namespace ZendeskApi_v2.Models.Shared
{
    public class ZenFile
    {
        public string ContentType { get; set; }
        public string FileName { get; set; }
        public byte[] FileData { get; set; }
    }

    public class Upload
    {
        public string Token { get; set; }
    }
}

namespace ZendeskApi_v2.Models.Tickets
{
    /// <summary>
    /// The library's Ticket has many more fields, such as status and tags; this stub keeps five.
    /// </summary>
    public class Ticket
    {
        public long? Id { get; set; }
        public string Subject { get; set; }
        public string Priority { get; set; }
        public Comment Comment { get; set; }
        public Requester Requester { get; set; }
    }

    public class Comment
    {
        public string Body { get; set; }
        public bool Public { get; set; }
        public List<string> Uploads { get; set; }
    }

    public class Requester
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public int? LocaleId { get; set; }
    }
}
