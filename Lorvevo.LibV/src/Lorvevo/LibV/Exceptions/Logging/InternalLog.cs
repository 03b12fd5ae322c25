using System.Collections.Generic;
using Helpers;

namespace Lorvevo.LibV.Exceptions.Logging
{
    /// <summary>
    /// An internal lib log, that stores internal exceptions
    /// for sometime after they happened without user even noticing them.
    /// <para>Could be used for debugging.</para>
    /// </summary>
    public static class InternalLog
    {
        /// <summary>
        /// Returns the list of the logged exceptions.
        /// </summary>
        public static IList<ExceptionItem> Items
        {
            get
            {
                // The lock is on the type object, not on the list that Record locks. The returned
                // wrapper is a live read-only view, not a snapshot.
                lock (typeof(InternalLogStore))
                {
                    return InternalLogStore.GetItems();
                }
            }
        }

        /// <summary>
        /// Enables logging of the caught exceptions.
        /// This is disabled by default.
        /// </summary>
        public static void Enable()
        {
            // Nothing turns logging back off, so once enabled it stays on for the life of the
            // process.
            InternalLogStore.Enabled = true;
        }
    }
}
