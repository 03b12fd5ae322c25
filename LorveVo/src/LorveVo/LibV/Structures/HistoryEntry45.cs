namespace LorveVo.LibV.Structures
{
    /// <summary>
    /// Defines a SoftGrid 4.5 history entry containing information about the an application installation.
    /// </summary>
    public class HistoryEntry45 : HistoryEntry
    {
        /// <summary>
        /// Component version strings that exist only in 4.5 entries; any of them may be null.
        /// </summary>
        internal string dotNetVersion;
        internal string ieVersion;
        internal string mediaPlayerVersion;

        /// <summary>
        /// Internal so that only the reader creates entries.
        /// </summary>
        internal HistoryEntry45()
        {
        }

        /// <summary>
        /// Copies the same fields as HistoryEntry.Duplicate and adds the three component version
        /// strings, so the result is still a HistoryEntry45.
        /// </summary>
        internal HistoryEntry45 CreateCopy()
        {
            HistoryEntry45 copy;

            copy = new HistoryEntry45();

            copy._hostName = this._hostName;

            // Null nested objects stay null in the copy instead of causing an exception.
            if (this._processor != null)
                copy._processor = this._processor.Clone();

            copy._saved = this._saved;
            copy._saveMode = this._saveMode;

            if (this._sequencer != null)
                copy._sequencer = this._sequencer.Clone();

            copy._slowPc = this._slowPc;
            copy._upgraded = this._upgraded;
            copy._userAccount = this._userAccount;
            copy._version = this._version;
            copy._versionId = this._versionId;

            if (this._windows != null)
                copy._windows = this._windows.Clone();

            // Strings are assigned by reference; they cannot be changed, so the copy cannot affect
            // the original.
            copy.ieVersion = ieVersion;
            copy.mediaPlayerVersion = mediaPlayerVersion;
            copy.dotNetVersion = this.dotNetVersion;

            return copy;
        }

        /// <summary>
        /// Gets the .net 4.5 version installed on the host.
        /// </summary>
        public string DotNetVersion
        {
            get { return this.dotNetVersion; }
            internal set { this.dotNetVersion = value; }
        }

        /// <summary>
        /// Gets the internet explorer v9 version installed on the host.
        /// </summary>
        public string IEVersion
        {
            get { return this.ieVersion; }
            internal set { this.ieVersion = value; }
        }

        /// <summary>
        /// Gets the Media Player v12 version installed on the host.
        /// </summary>
        public string MediaPlayerVersion
        {
            get { return this.mediaPlayerVersion; }
            internal set { this.mediaPlayerVersion = value; }
        }
    }
}
