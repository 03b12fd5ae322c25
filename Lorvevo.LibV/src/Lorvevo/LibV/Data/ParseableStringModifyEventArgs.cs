/*
 * Carries the encoded and unencoded values of a ParseableString from before and after a change.
 * ParseableString builds it in its Encoded and Unencoded setters before it assigns the new value,
 * so the old pair holds the prior state. It then passes the arguments to its modify handler.
 */
using System;


namespace Lorvevo.LibV.Data
{
    public class ParseableStringModifyEventArgs : EventArgs
    {
        private string oldEncodedData;
        private string oldUnencodedData;
        private string newEncodedData;
        private string newUnencodedData;
        /// <summary>
        /// Values are set only here; the private setters keep them fixed afterwards.
        /// </summary>
        internal ParseableStringModifyEventArgs(string oldEncodedData, string oldUnencodedData,
            string newEncodedData, string newUnencodedData)
        {
            this.OldEncodedData = oldEncodedData;
            this.OldUnencodedData = oldUnencodedData;
            this.NewEncodedData = newEncodedData;
            this.NewUnencodedData = newUnencodedData;
        }

        public string OldEncodedData
        {
            get { return this.oldEncodedData; }
            private set { this.oldEncodedData = value; }
        }

        public string OldUnencodedData
        {
            get { return this.oldUnencodedData; }
            private set { this.oldUnencodedData = value; }
        }

        public string NewEncodedData
        {
            get { return this.newEncodedData; }
            private set { this.newEncodedData = value; }
        }

        public string NewUnencodedData
        {
            get { return this.newUnencodedData; }
            private set { this.newUnencodedData = value; }
        }

    }
}
