using System;
using System.Diagnostics.CodeAnalysis;

namespace LorveVo.LibV.Structures
{
	/// <summary>
	/// Defines a history entry containing information about the an application installation.
	/// </summary>
	[SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")]
	public class HistoryEntry
	{
        /// <summary>
        /// Fixed byte sizes of the static part of an entry for the two entry formats; the 4.5
        /// layout is 12 bytes longer than the 4.0 layout.
        /// </summary>
        protected const int __entry40StaticSize = 145;
        protected const int __entry45StaticSize = 157;

		/// <summary>
		/// Protected so that HistoryEntry45.CreateCopy can copy these fields directly.
		/// </summary>
		protected uint _version;
		protected Guid _versionId;
		protected SequencerVersion _sequencer;
		protected WindowsInfo _windows;
		protected ProcessorInfo _processor;
		protected DateTime _saved;
		protected bool _upgraded;
		protected PackageSaveMode _saveMode;
		protected string _userAccount;
		protected string _hostName;
		protected int _slowPc;

		/// <summary>
		/// Internal so that only the reader creates entries.
		/// </summary>
		internal HistoryEntry()
		{
		}

		/// <summary>
		/// Gets the history entry version.
		/// </summary>
		public uint Version
		{
			get { return this._version; }
			internal set { this._version = value; }
		}

		/// <summary>
		/// Gets the history entry version id.
		/// </summary>
		public Guid VersionId
		{
			get { return this._versionId; }
			internal set { this._versionId = value; }
		}

		/// <summary>
		/// Gets a <see cref="SequencerVersion"/> structure containing information about the version of the sequencer used to sequence a package.
		/// </summary>
		public SequencerVersion Sequencer
		{
			// May be null; Duplicate checks it before cloning.
			get { return this._sequencer; }
			internal set { this._sequencer = value; }
		}

		/// <summary>
		/// Gets the host Windows properties.
		/// </summary>
		public WindowsInfo OperatingSystem
		{
			get { return this._windows; }
			internal set { this._windows = value; }
		}

		/// <summary>
		/// Gets the host processor properties.
		/// </summary>
		public ProcessorInfo Processor
		{
			get { return this._processor; }
			internal set { this._processor = value; }
		}

		/// <summary>
		/// Gets the timestamp of when an application installation occured.
		/// </summary>
		public DateTime Timestamp
		{
			get { return this._saved; }
			internal set { this._saved = value; }
		}

		/// <summary>
		/// Gets a value indicating whether the installation was an upgrade.
		/// </summary>
		public bool Upgraded
		{
			get { return this._upgraded; }
			internal set { this._upgraded = value; }
		}

		/// <summary>
		/// Gets the save mode of the installed application.
		/// </summary>
		public PackageSaveMode SaveMode
		{
			get { return this._saveMode; }
			internal set { this._saveMode = value; }
		}

		/// <summary>
		/// Gets the Windows user account under which the application installation was performed.
		/// </summary>
		public string Account
		{
			get { return this._userAccount; }
			internal set { this._userAccount = value; }
		}

		/// <summary>
		/// Gets the host machine name on which the application installation was performed.
		/// </summary>
		public string Hostname
		{
			get { return this._hostName; }
			internal set { this._hostName = value; }
		}

		/// <summary>
		/// Raw stored value behind SlowMachine.
		/// </summary>
		internal int SlowPc
		{
			get { return this._slowPc; }
			set { this._slowPc = value; }
		}

		/// <summary>
		/// Gets a value indicating whether the application installation was performed on an inferior machine.
		/// </summary>
		public bool SlowMachine
		{
			// Any non-zero raw value marks the machine as slow.
			get { return this._slowPc == 0 ? false : true; }
		}

		/// <summary>
		/// Makes a copy of this entry: value fields and strings are assigned directly, and the
		/// sequencer, processor and Windows objects are cloned.
		/// </summary>
		internal HistoryEntry Duplicate()
		{
			// Always creates a base HistoryEntry, so calling this on a HistoryEntry45 drops the
			// component versions; use CreateCopy for those.
			HistoryEntry overallClone = new HistoryEntry();
			
			overallClone._hostName = this._hostName;
			
			// The nested objects can be null on a partially read entry; null stays null in the
			// copy instead of throwing.
			if (this._processor != null)
				overallClone._processor = this._processor.Clone();
			
			overallClone._saved = this._saved;
			overallClone._saveMode = this._saveMode;

			if (this._sequencer != null)
				overallClone._sequencer = this._sequencer.Clone();

			overallClone._slowPc = this._slowPc;
			overallClone._upgraded = this._upgraded;
			overallClone._userAccount = this._userAccount;
			overallClone._version = this._version;
			overallClone._versionId = this._versionId;

			if (this._windows != null)
				overallClone._windows = this._windows.Clone();

			return overallClone;
		}
	}
}
