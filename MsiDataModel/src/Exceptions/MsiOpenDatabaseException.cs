/*
 * Defines a subtype of MsiException for failures to open an MSI database, so callers can catch
 * open errors apart from other MSI errors.
 */
using System;

namespace MsiDataModel.Exceptions
{
    public class MsiOpenDatabaseException : MsiException
    {
        public MsiOpenDatabaseException()
            : base()
        {
        }

        public MsiOpenDatabaseException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// MsiReader.OpenMsi uses this constructor to wrap any failure while opening.
        /// </summary>
        public MsiOpenDatabaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
