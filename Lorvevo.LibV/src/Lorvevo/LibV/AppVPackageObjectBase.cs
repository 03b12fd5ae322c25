/*
 * Gives package objects three plain storage slots: a public caller tag plus internal package and
 * attached-data references, each stored and returned unchanged.
 */
namespace Lorvevo.LibV
{
	using Microsoft.Win32;

	public abstract class AppVPackageObjectBase
	{
		private object tag;
		private AppVPackage package;
		private object attachedData;

		public object Tag
		{
			get
			{
				return tag;
			}
			set
			{
				tag = value;
			}
		}

		internal AppVPackage GetPackage()
		{
			return package;
		}

		/// <summary>
		/// Accepts null and replaces any earlier package without checks.
		/// </summary>
		internal void SetPackage(AppVPackage value)
		{
			package = value;
		}

		internal object GetAttachedData()
		{
			return attachedData;
		}

		internal void SetAttachedData(object value)
		{
			attachedData = value;
		}
	}
}
