using System;
using System.Linq;

namespace Lorvevo.LibV.Exceptions.Logging
{
    /// <summary>
    /// An object that holds information about logged exception.
    /// </summary>
    public class ExceptionItem
    {
        /// <summary>
        /// Returns the time when the exception item was recorded.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Returns the stack trace of the original exception item.
        /// </summary>
        public string StackTrace { get; set; }

        /// <summary>
        /// Returns the message of the original exception item.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Returns the inner exception of the original exception item.
        /// </summary>
        public ExceptionItem InnerException { get; set; }

        internal ExceptionItem()
        {
        }

        /// <summary>
        /// A null exception gives an empty item with no timestamp.
        /// </summary>
        internal ExceptionItem(Exception exception)
        {
            if (exception == null)
                return;

            // set properties of itself from the current exception
            Exception current = exception;
            ExceptionItem currentItem = this;
            currentItem.Message = current.Message;
            currentItem.StackTrace = current.StackTrace;
            // Only the top item gets a timestamp; the inner items in the chain leave it at its
            // default.
            currentItem.Timestamp = DateTime.Now;

            try
            {
                // append inner exceptions as new ExceptionItems
                while(current.InnerException != null)
                {
                    current = current.InnerException;
                    ExceptionItem innerException = new ExceptionItem();
                    currentItem.InnerException = innerException;
                    currentItem = innerException;
                    currentItem.Message = current.Message;
                    currentItem.StackTrace = current.StackTrace;
                }
            }
            catch(Exception)
            {
                // ignore
            }
        }
    }
}
