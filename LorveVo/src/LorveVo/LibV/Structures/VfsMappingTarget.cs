using System;

namespace LorveVo.LibV.Structures
{
	/// <summary>
	/// Represents a destination of a VfsMapping.
	/// </summary>
	public class VfsMappingTarget
	{
		/// <summary>
		/// The path is always kept in raw form, which carries the \??\ prefix whenever it was set
		/// through VirtualPath.
		/// </summary>
		private string fTargetRawVirtualPath;
		private VirtualFilesystemAttributes fTargetVirtualFilesystemAttributes;
		private VirtualFilesystemMappingAttributes fTargetVirtualFilesystemMappingAttributes;

		public string RawVirtualPath
		{
			get
			{
				return fTargetRawVirtualPath;
			}
			internal set 
			{ 
				fTargetRawVirtualPath = value;
			}
		}

		public string VirtualPath
		{
			get
			{
				if (RawVirtualPath == null)
				{
					return null;
				}

				// The 4-character prefix is stripped for display. For example, "\??\C:\App" gives
				// "C:\App".
				if (RawVirtualPath.StartsWith(@"\??\"))
				{
					return RawVirtualPath.Substring(4);
				}
				else
				{
					return RawVirtualPath;
				}
			}
			set
			{
				// Null stays null and gets no prefix.
				if (value == null)
				{
					RawVirtualPath = null;
				}
				else if (value.StartsWith(@"\??\"))
				{
					// A value that already has the prefix is stored unchanged, so the prefix is
					// never doubled.
					RawVirtualPath = value;
				}
				else
				{
					// For example, "C:\App" is stored as "\??\C:\App".
					RawVirtualPath = @"\??\" + value;
				}
			}
		}

		public VirtualFilesystemAttributes Attributes
		{
			get { return fTargetVirtualFilesystemAttributes; }
			set
			{
				fTargetVirtualFilesystemAttributes = value;
			}
		}

		public VirtualFilesystemMappingAttributes MappingAttributes
		{
			get { return fTargetVirtualFilesystemMappingAttributes; }
			set { fTargetVirtualFilesystemMappingAttributes = value; }
		}

		public VfsMappingTarget() { }

		/// <summary>
		/// The defaults are no filesystem attributes and an active mapping.
		/// </summary>
		public VfsMappingTarget(string virtualPath)
			: this(virtualPath, VirtualFilesystemAttributes.None, VirtualFilesystemMappingAttributes.Active)
		{ }

		public VfsMappingTarget(string virtualPath, VirtualFilesystemAttributes attributes, VirtualFilesystemMappingAttributes mappingAttributes)
		{
			// This goes through VirtualPath so that the raw value gets its prefix.
			this.VirtualPath = virtualPath;
			this.Attributes = attributes;
			this.MappingAttributes = mappingAttributes;
		}

		/// <summary>
		/// Gets or sets a value indicating whether this instance is virtual font.
		/// Windows built-in fonts are used as a replacements for that fonts.
		/// </summary>
		/// <value>
		///   true if this instance is virtual font; otherwise, false.
		/// </value>
		public bool IsVirtualFont
		{
			get
			{
				return (Attributes & VirtualFilesystemAttributes.Font) == VirtualFilesystemAttributes.Font;
			}
			set
			{
				if (value == true)
				{
					Attributes = Attributes | VirtualFilesystemAttributes.Font;
				}
				else
				{
					// Setting the bit first and then applying XOR clears the Font flag whatever
					// its earlier state, and leaves the other flags untouched.
					Attributes = Attributes | VirtualFilesystemAttributes.Font;
					Attributes = Attributes ^ VirtualFilesystemAttributes.Font;
				}
			}
		}

		/// <summary>
		/// Creates a copy of the instance.
		/// </summary>
		/// <returns>A copy of the instance</returns>
		internal VfsMappingTarget Clone()
		{
			VfsMappingTarget clone = new VfsMappingTarget();

			clone.Attributes = this.Attributes;
			clone.MappingAttributes = this.MappingAttributes;
			// The raw path is copied directly so the prefix is not processed a second time.
			clone.RawVirtualPath = this.RawVirtualPath;

			return clone;
		}
	}
}
