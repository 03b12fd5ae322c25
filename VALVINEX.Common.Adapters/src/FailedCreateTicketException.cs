/*
 * Exception that carries a message and passes the causing exception to the base Exception as its
 * inner exception.
 */
using System;

namespace VALVINEX.Common.Adapters
{
    public class FailedCreateTicketException : Exception
    {
        public FailedCreateTicketException(string message, Exception exception) : base(message, exception) { }
    }
}
