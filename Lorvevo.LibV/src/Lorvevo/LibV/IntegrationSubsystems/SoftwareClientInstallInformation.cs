/*
 * Holds a software client's install overrides: icon visibility, three commands kept as parseable
 * strings in the virtual filesystem context, and two optional OEM flags.
 */
using Lorvevo.LibV.Data;

namespace Lorvevo.LibV.IntegrationSubsystems
{
	/// <summary>
	/// Represents install information - software client setting overrides that are normally disallowed for client operation.
	/// </summary>
	public class SoftwareClientInstallInformation : AppVPackageObjectBase
	{
		public bool IconsVisible { get; set;}
		public ParseableString ReinstallCommand { get; private set; }
		public ParseableString HideIconsCommand { get; private set; }
		public ParseableString ShowIconsCommand { get; private set; }
		/// <summary>
		/// These two flags are nullable, so null stays distinct from an explicit false.
		/// </summary>
		public bool? OemDefaultClient { get; set;}
		public bool? OemShowIcons { get; set;}

		internal SoftwareClientInstallInformation(AppVPackage package)
		{
			// The package is attached first, and the three command strings are then built against
			// it, so each property is a non-null object right after construction.
			SetPackage(package);
			ReinstallCommand = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
			HideIconsCommand = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
			ShowIconsCommand = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
		}
	}
}
