using System;

namespace LorveVo.LibV.Structures
{
	/// <summary>
	/// indicates the complete version of SoftGrid sequencer used.
	/// </summary>
	public class SequencerVersion
	{
		/// <summary>
		/// Fields are internal so the reader can fill them in place; public access goes only
		/// through the read-only properties.
		/// </summary>
		internal uint major;
		internal uint minor;
		internal uint patch;
		internal uint build;

		/// <summary>
		/// Gets the major version.
		/// </summary>
		public uint Major
		{
			get { return major; }
		}

		/// <summary>
		/// Gets the minor version.
		/// </summary>
		public uint Minor
		{
			get { return minor; }
		}

		/// <summary>
		/// Gets the patch version.
		/// </summary>
		public uint Patch
		{
			get { return patch;}
		}

		/// <summary>
		/// Gets the build number
		/// </summary>
		public uint Build
		{
			get { return build; }
		}

		/// <summary>
		/// Returns a string representing the version number.
		/// </summary>
		public string Version
		{
			get { return major + "." + minor + "." + patch + "." + build; }
		}

		/// <summary>
		/// Overrides <see cref="System.Object.ToString()"/>.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return Version;
		}

		/// <summary>
		/// Internal so that only the reader creates versions; callers cannot build one.
		/// </summary>
		internal SequencerVersion(uint major, uint minor, uint patch, uint build)
		{
			this.major = major;
			this.minor = minor;
			this.patch = patch;
			this.build = build;
		}

		/// <summary>
		/// Returns a new instance with the same four parts, so a copied history entry owns its own
		/// version object.
		/// </summary>
		internal SequencerVersion Clone()
		{
			return new SequencerVersion(major,
						minor,
						patch,
						build);
		}
	}
}
