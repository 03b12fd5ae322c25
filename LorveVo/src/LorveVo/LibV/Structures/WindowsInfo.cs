using System;
using Lorvevo.LibV;

namespace LorveVo.LibV.Structures
{
	/// <summary>
	/// Provides information about the host operating system.
	/// </summary>
	public class WindowsInfo
	{
		/// <summary>
		/// Holds the host operating system details recorded with a history entry; setters are
		/// internal so callers see a read-only view.
		/// </summary>
		private uint _major;
		private uint _minor;
		private uint _build;
		private uint _platformId;
		private UInt16 _servicePackMajor;
		private UInt16 _servicePackMinor;
		private NtSuiteMasks _suiteMasks;
		private NtSystemType _systemType;
		private uint _pageSize;
		private uint _minimumAddress;
		private uint _maximumAddress;
		private uint _processorMask;
		/// <summary>
		/// The flag fields are stored as raw integers; the public bool properties derive from them,
		/// and the internal properties carry the raw value.
		/// </summary>
		private int _lastBootNormal;
		private int _remoteControl;
		private int _terminalServices;
		private int _dbcsUser32;
		private int _debugUserExe;
		/// <summary>
		/// The directory fields are internal so the reader can assign them directly as well as
		/// through the properties.
		/// </summary>
		internal string systemDirectory;
		internal string windowsDirectory;
		internal string userWindowsDirectory;
		private bool _isVista;

		/// <summary>
		/// Internal so that only the reader creates instances.
		/// </summary>
		internal WindowsInfo()
		{

		}

		/// <summary>
		/// Gets the operating system major version.
		/// </summary>
		public uint Major
		{
			get { return this._major; }
			internal set { this._major = value; }
		}

		/// <summary>
		/// Gets the operating system minor version.
		/// </summary>
		public uint Minor
		{
			get { return this._minor; }
			internal set { this._minor = value; }
		}

		/// <summary>
		/// Gets the operating system build.
		/// </summary>
		public uint Build
		{
			get { return this._build; }
			internal set { this._build = value; }
		}

		/// <summary>
		/// Gets the operating system platform id.
		/// </summary>
		public uint PlatformId
		{
			get { return this._platformId; }
			internal set { this._platformId = value; }
		}

		/// <summary>
		/// Gets the operating system version.
		/// </summary>
		public string Version
		{
			// Leaves out the service pack and platform id, for example major 5, minor 1 and build
			// 2600 give "5.1.2600".
			get { return this._major + "." + this._minor + "." + this._build; }
		}

		/// <summary>
		/// Gets the operating system service pack major version.
		/// </summary>
		public UInt16 ServicePackMajor
		{
			get { return this._servicePackMajor; }
			internal set { this._servicePackMajor = value; }
		}

		/// <summary>
		/// Gets the operating system service pack minor version.
		/// </summary>
		public UInt16 ServicePackMinor
		{
			get { return this._servicePackMinor; }
			internal set { this._servicePackMinor = value; }
		}

		/// <summary>
		/// Gets the operating system suite masks.
		/// </summary>
		public NtSuiteMasks Suite
		{
			get { return this._suiteMasks; }
			internal set { this._suiteMasks = value; }
		}

		/// <summary>
		/// Gets the system type.
		/// </summary>
		public NtSystemType SystemType
		{
			get { return this._systemType; }
			internal set { this._systemType = value; }
		}

		/// <summary>
		/// Gets the operating system page size.
		/// </summary>
		public uint PageSize
		{
			get { return this._pageSize; }
			internal set { this._pageSize = value; }
		}

		/// <summary>
		/// Gets the operating system minimum available memory address.
		/// </summary>
		public uint MinimumMemoryAddress
		{
			get { return this._minimumAddress; }
			internal set { this._minimumAddress = value; }
		}

		/// <summary>
		/// Gets the operating system maximum available memory address.
		/// </summary>
		public uint MaximumMemoryAddress
		{
			get { return this._maximumAddress; }
			internal set { this._maximumAddress = value; }
		}

		/// <summary>
		/// Gets the active processor masks.
		/// </summary>
		public uint ProcessorMask
		{
			get { return this._processorMask; }
			internal set { this._processorMask = value; }
		}

		/// <summary>
		/// Gets a value indicating whether the last boot was normal or failed.
		/// </summary>
		public bool LastBootNormal
		{
			// The sense is reversed compared with the other flags: a raw value of 0 means the last
			// boot was normal, and any other value means it was not.
			get { return this._lastBootNormal == 0 ? true : false; }
		}

		/// <summary>
		/// Raw stored value behind LastBootNormal; 0 reads as a normal boot.
		/// </summary>
		internal int NormalBootKeyVar
		{
			get { return this._lastBootNormal; }
			set { this._lastBootNormal = value; }
		}

		/// <summary>
		/// Gets a value indicating whether remote control is enabled.
		/// </summary>
		public bool RemoteControl
		{
			// Any non-zero raw value counts as enabled, not only 1.
			get { return this._remoteControl == 0 ? false : true; }
		}

		/// <summary>
		/// Raw stored value behind RemoteControl; 0 reads as disabled.
		/// </summary>
		internal int RemoteControlStatus
		{
			get { return this._remoteControl; }
			set { this._remoteControl = value; }
		}

		/// <summary>
		/// Gets a value indicating whether the operating system is running in terminal services mode.
		/// </summary>
		public bool TerminalServices
		{
			// Any non-zero raw value counts as terminal services mode.
			get { return this._terminalServices == 0 ? false : true; }
		}

		/// <summary>
		/// Raw stored value behind TerminalServices; 0 reads as off.
		/// </summary>
		internal int TerminalServicesStatus
		{
			get { return this._terminalServices; }
			set { this._terminalServices = value; }
		}

		/// <summary>
		/// Gets a value indicating whether DBCSUser32 is active. 
		/// </summary>
		public bool DBCSUser32
		{
			// Any non-zero raw value counts as active.
			get { return this._dbcsUser32 == 0 ? false : true; }
		}

		/// <summary>
		/// Raw stored value behind DBCSUser32; 0 reads as inactive.
		/// </summary>
		internal int DbcsUser32Status
		{
			get { return this._dbcsUser32; }
			set { this._dbcsUser32 = value; }
		}

		/// <summary>
		/// Gets a value indicating whether the user configured debugging.
		/// </summary>
		public bool DebugUserExe
		{
			// Any non-zero raw value counts as configured.
			get { return this._debugUserExe == 0 ? false : true; }
		}

		/// <summary>
		/// Raw stored value behind DebugUserExe; 0 reads as not configured.
		/// </summary>
		internal int DebugUserExeStatus
		{
			get { return this._debugUserExe; }
			set { this._debugUserExe = value; }
		}

		/// <summary>
		/// Gets the system32 directory.
		/// </summary>
		public string SystemDirectory
		{
			// May be null when the reader did not assign it.
			get { return this.systemDirectory; }
			internal set { this.systemDirectory = value; }
		}

		/// <summary>
		/// Gets the Windows directory.
		/// </summary>
		public string WindowsDirectory
		{
			get { return this.windowsDirectory; }
			internal set { this.windowsDirectory = value; }
		}

		/// <summary>
		/// Gets the user Windows directory.
		/// </summary>
		public string UserWindowsDirectory
		{
			get { return this.userWindowsDirectory; }
			internal set { this.userWindowsDirectory = value; }
		}

		/// <summary>
		/// Private and not read by any shown member of this class.
		/// </summary>
		bool IsVista
		{
			get { return this._isVista; }
			set { this._isVista = value; }
		}
	}
}
