namespace LorveVo.LibV.Structures
{
	/// <summary>
	/// Provides information about the host processor.
	/// </summary>
	public class ProcessorInfo
	{
		/// <summary>
		/// Holds the host processor details recorded with a history entry; instances are created
		/// and filled only inside this library.
		/// </summary>
		private ProcessorFamily _processorFamily;
		private uint _processorCount;
		private uint _processorLevel;
		private uint _processorRevision;
		private uint _processorMask;
		
		/// <summary>
		/// Internal so that only the reader can build one; callers get instances through a history
		/// entry.
		/// </summary>
		internal ProcessorInfo()
		{

		}

		/// <summary>
		/// Gets the processor family.
		/// </summary>
		public ProcessorFamily Family
		{
			get { return this._processorFamily; }
			internal set { this._processorFamily = value; }
		}

		/// <summary>
		/// Gets the amount of processors on the host.
		/// </summary>
		public uint Count
		{
			get { return this._processorCount; }
			internal set { this._processorCount = value; }
		}

		/// <summary>
		/// Gets the host processor level.
		/// </summary>
		public uint Level
		{
			get { return this._processorLevel; }
			internal set { this._processorLevel = value; }
		}

		/// <summary>
		/// Gets the host processor revision.
		/// </summary>
		public uint Revision
		{
			get { return this._processorRevision; }
			internal set { this._processorRevision = value; }
		}

		/// <summary>
		/// Internal-only value that is stored in _processorMask; it is not exposed to callers.
		/// </summary>
		internal uint Model
		{
			get { return this._processorMask; }
			set { this._processorMask = value; }
		}

		/// <summary>
		/// Copies family, count, level and revision into a new instance so a duplicated history
		/// entry does not share this object.
		/// </summary>
		internal ProcessorInfo Clone()
		{
			return new ProcessorInfo()
			                       	{
			                       		_processorFamily = this._processorFamily,
			                       		_processorCount = this._processorCount,
			                       		_processorLevel = this._processorLevel,
			                       		_processorRevision = this._processorRevision						
			                       	};
		}
	}
}
