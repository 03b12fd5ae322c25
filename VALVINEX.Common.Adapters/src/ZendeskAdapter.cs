/*
 * Collects ticket details in CreateTicket and sends them to Zendesk through ZendeskApi_v2 in
 * PostTicket. CreateTicket validates its input and stores it in instance fields. PostTicket reads
 * those fields, uploads the attachment if there is one, builds the ticket through
 * CreateTicketWithComments and submits it. CreateTicket must be called before PostTicket. Each
 * CreateTicket call replaces what the last one stored, so an instance holds one pending ticket at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZendeskApi_v2;
using ZendeskApi_v2.Models.Shared;
using ZendeskApi_v2.Models.Tickets;

namespace VALVINEX.Common.Adapters
{
    public class ZendeskAdapter : IZendeskAdapter
    {
        /// <summary>
        /// Built once in the constructor and reused for every upload and ticket.
        /// </summary>
        private readonly ZendeskApi zendeskApi;

        /// <summary>
        /// These fields are set by CreateTicket and read by PostTicket; they stay null until
        /// CreateTicket succeeds.
        /// </summary>
        private string name;
        private string email;
        private string subject;
        private string attachmentPath;
        private string message;

        public ZendeskAdapter(ZendeskCredentials credentials)
        {
            if (String.IsNullOrEmpty(credentials.Url))
            {
                throw new ArgumentNullException(credentials.Url);
            }

            if (String.IsNullOrEmpty(credentials.Login))
            {
                throw new ArgumentNullException(credentials.Login);
            }

            // Either a password or a security token is enough; the adapter fails only when both
            // are empty.
            if (String.IsNullOrEmpty(credentials.Password) && String.IsNullOrEmpty(credentials.SecurityToken))
            {
                throw new ArgumentNullException(credentials.SecurityToken, "Password and Security token are empty");
            }

            zendeskApi = new ZendeskApi(credentials.Url, credentials.Login, credentials.Password,
                                        credentials.SecurityToken);
        }

        public void CreateTicket(string userName, string userEmail, string ticketSubject, string ticketMessage, string ticketAttachmentPath)
        {
            if (String.IsNullOrEmpty(userEmail))
            {
                throw new ArgumentNullException(userEmail);
            }

            if (String.IsNullOrEmpty(ticketSubject))
            {
                throw new ArgumentNullException(ticketSubject);
            }

            // An empty path means no attachment. A non-empty path must exist now, but the file is
            // only read later, at post time.
            if (!String.IsNullOrEmpty(ticketAttachmentPath) && !File.Exists(ticketAttachmentPath))
            {
                throw new FileNotFoundException(ticketAttachmentPath);
            }

            email = userEmail;
            name = (String.IsNullOrEmpty(userName)) ? email : userName;
            subject = ticketSubject;
            message = ticketMessage;
            attachmentPath = ticketAttachmentPath;
        }

        public void PostTicket()
        {
            try
            {
                var comment = new Comment
                {
                    Body = message,
                    Public = true
                };

                // The file is uploaded first, as application/zip, so that its upload token can be
                // attached to the comment.
                if (!String.IsNullOrEmpty(attachmentPath))
                {
                    var upload = zendeskApi.Attachments.UploadAttachment(
                                                                         new ZenFile
                                                                         {
                                                                             ContentType = "application/zip",
                                                                             FileName = Path.GetFileName(attachmentPath),
                                                                             FileData = File.ReadAllBytes(attachmentPath)
                                                                         });

                    comment.Uploads = new List<string> { upload.Token };
                }

                Ticket ticket = CreateTicketWithComments(email, subject, comment);
                zendeskApi.Tickets.CreateTicket(ticket);
            }
            catch (Exception exception)
            {
                // Any failure is wrapped with the original as the inner exception, whether it
                // comes from reading the file, the upload or ticket creation.
                throw new FailedCreateTicketException($"Failed to create ticket for {email}", exception);
            }
        }

        /// <summary>
        /// Builds a normal-priority ticket whose requester takes the email argument and the stored
        /// name field, with locale id 1.
        /// </summary>
        private Ticket CreateTicketWithComments(string email, string subject, Comment comment)
        {
            return
                new Ticket
                {
                    Subject = subject,
                    Priority = "normal",
                    Comment = comment,
                    Requester = new Requester
                    {
                        Name = name,
                        Email = email,
                        LocaleId = 1
                    }
                };
        }
    }
}
