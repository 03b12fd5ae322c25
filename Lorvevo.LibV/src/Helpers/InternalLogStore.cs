using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Lorvevo.LibV.Exceptions.Logging;

namespace Helpers
{
    /// <summary>
    /// An internal lib log, that stores internal exceptions
    /// for sometime after they happened without user even noticing them
    /// </summary>
    internal static class InternalLogStore
    {
        #region Fields

        /// <summary>
        /// This is the maximum number of entries kept. Older entries are dropped first.
        /// </summary>
        internal static int Capacity = 100;

        private static readonly List<ExceptionItem> LogItems = new List<ExceptionItem>();

        internal static bool Enabled = false;

        #endregion

        #region Methods

        public static IList<ExceptionItem> GetItems()
        {
            return new ReadOnlyCollection<ExceptionItem>(LogItems);
        }

        public static void Record(Exception exception)
        {
            // When logging is disabled, Record returns at once and the exception is never
            // captured.
            if (!Enabled)
                return;

            lock (LogItems)
            {
                // add the logged exception
                LogItems.Add(new ExceptionItem(exception));

                // keep the log at desired size
                if (LogItems.Count > Capacity)
                {
                    // This trims from the front so only the newest Capacity items remain. For
                    // example, with 101 items and a capacity of 100, one item is removed.
                    LogItems.RemoveRange(0, LogItems.Count - Capacity);
                }
            }
        }

        #endregion
    }
}
