/*
 * Interface for staging one support ticket and then sending it.
 */
namespace VALVINEX.Common.Adapters
{
    public interface IZendeskAdapter
    {
        void CreateTicket(string userName, string email, string subject, string message, string attachmentPath);
        void PostTicket();
    }
}
