using System.Collections.Generic;

namespace VALVINEX.Common.ThinAppBuilder.Helpers.Constants
{
    /// <summary>
    /// The default folder lists of IsolationModeConfig, as folder macros of RelativePathRepository.
    /// </summary>
    public static class StandardDirectoryCollections
    {
        /// <summary>
        /// Folders that keep the package's own isolation mode (no ##Attributes.ini).
        /// </summary>
        public static readonly IEnumerable<string> DefaultIsolationModeDirectories = new[]
        {
            "%AppData%", "%Local AppData%", "%Common AppData%", "%ProgramFilesDir%", "%ProgramFilesDir(x64)%",
            "%Program Files Common%", "%Programs%", "%Common Programs%", "%StartMenu%", "%Common StartMenu%",
            "%Profile%", "%Profiles%", "%TEMP%"
        };

        /// <summary>
        /// System folders that stay WriteCopy in a Merged package, so the package never writes to them.
        /// </summary>
        public static readonly IEnumerable<string> ForcedWriteCopyDirectories = new[]
        {
            "%drive_C%", "%SystemRoot%", "%SystemSystem%", "%SystemSystem(x64)%", "%Fonts%", "%Resources%"
        };

        /// <summary>
        /// The user's document folders and the print spool, Merged in a WriteCopy package so the
        /// user's files land on the real disk.
        /// </summary>
        public static readonly IEnumerable<string> ForcedMergedDirectories = new[]
        {
            "%Personal%", "%Desktop%", "%Common Desktop%", "%Common Documents%", "%Favorites%", "%Recent%",
            "%NetHood%", "%PrintHood%", @"%SystemSystem%\spool", @"%SystemSystem(x64)%\spool"
        };
    }
}
