/*
 * Builds a shared static table that maps absolute Windows folder paths to percent-delimited folder
 * macros such as %AppData% or %drive_C%. CreateDictionary fills the table for one user name and
 * for either 64-bit or 32-bit layouts, replacing any earlier table. Each entry carries its macro
 * text, a Rating and, for some shared folders, an alternative path form. DicFolders exposes the
 * current table to callers.
 */
using System;
using System.Collections.Generic;

namespace VALVINEX.Common.ThinAppBuilder.Helpers.Constants
{
    internal class RelativePathRepository
    {

        private static Dictionary<string, PathValue> dicFolders;

        /// <summary>
        /// Before CreateDictionary has run, this returns an empty table that stays in place until
        /// CreateDictionary replaces it.
        /// </summary>
        public static Dictionary<string, PathValue> DicFolders
        {
            get { return dicFolders ?? (dicFolders = new Dictionary<string, PathValue>()); }
        }

        /// <summary>
        /// Value holds the macro text that stands for the key path.
        /// </summary>
        public class PathValue
        {
            public string Value { get; set; }

            public byte Rating { get; set; }

            /// <summary>
            /// Set only on ProgramData entries, where it gives the same folder written as
            /// %drive_C%\Users\All Users plus the rest of the path.
            /// </summary>
            public string DublicatePath { get; set; }
        }

        public static void CreateDictionary(bool is64bit, string userName)
        {
            // The initializer and the later Add calls throw ArgumentException on a repeated key.
            // The default comparer is case-sensitive, so keys that differ only in letter case are
            // separate entries, and exact case matters when looking a path up.
            dicFolders = new Dictionary<string, PathValue>
            {
                { string.Format(@"c:\users\{0}\appdata\roaming", userName), new PathValue { Value = "%AppData%", Rating = 4 } },
                { string.Format(@"C:\Users\{0}\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Administrative Tools", userName), new PathValue { Value = "%AdminTools%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\appData\roaming\microsoft\windows\cookies", userName), new PathValue { Value = "%Cookies%", Rating = 5 } },
                { @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Administrative Tools", new PathValue { Value = "%Common AdminTools%", Rating = 6, DublicatePath = @"%drive_C%\Users\All Users\Microsoft\Windows\Start Menu\Programs\Administrative Tools" } },
                { @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs", new PathValue { Value = "%Common Programs%", Rating = 5, DublicatePath = @"%drive_C%\Users\All Users\Microsoft\Windows\Start Menu\Programs" } },
                { @"C:\ProgramData\Microsoft\Windows\Start Menu", new PathValue { Value = "%Common StartMenu%", Rating = 5, DublicatePath = @"%drive_C%\Users\All Users\Microsoft\Windows\Start Menu" } },
                { @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Startup", new PathValue { Value = "%Common Startup%", Rating = 6, DublicatePath = @"%drive_C%\Users\All Users\Microsoft\Windows\Start Menu\Programs\Startup" } },
                { @"C:\ProgramData\Microsoft\Windows\Templates", new PathValue { Value = "%Common Templates%", Rating = 5, DublicatePath = @"%drive_C%\Users\All Users\Microsoft\Windows\Templates" } },
                { string.Format(@"c:\users\{0}\Desktop", userName), new PathValue { Value = "%Desktop%", Rating = 3 } },
                { string.Format(@"c:\users\{0}\Favorites", userName), new PathValue { Value = "%Favorites%", Rating = 3 } },
                { string.Format(@"c:\users\{0}\appdata\local", userName), new PathValue { Value = "%Local AppData%", Rating = 4 } },
                { string.Format(@"c:\users\{0}\AppData\Local\Microsoft\Windows\Burn", userName), new PathValue { Value = "%CDBurn Area%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\AppData\Local\Microsoft\Windows\History", userName), new PathValue { Value = "%History%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\appData\locallow", userName), new PathValue { Value = "%Local AppData%Low", Rating = 3 } },
                { string.Format(@"c:\users\{0}\AppData\Local\Microsoft\Windows\Temporary Internet Files", userName), new PathValue { Value = "%Internet Cache%", Rating = 3 } },
                { string.Format(@"c:\users\{0}\documents", userName), new PathValue { Value = "%Personal%", Rating = 3 } },
                { string.Format(@"c:\users\{0}", userName), new PathValue { Value = "%Profile%", Rating = 3 } },
                { @"c:\users", new PathValue { Value = "%Profiles%", Rating = 2 } },
                { string.Format(@"c:\users\{0}\appData\roaming\microsoft\windows\Printer Shortcuts", userName), new PathValue { Value = "%PrintHood%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\AppData\Roaming\Microsoft\Windows\Start Menu\Programs", userName), new PathValue { Value = "%Programs%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\AppData\Roaming\Microsoft\Windows\Recent", userName), new PathValue { Value = "%Recent%", Rating = 5 } },
                { @"C:\Windows\Resources", new PathValue { Value = "%Resources%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\appData\roaming\microsoft\windows\sendto", userName), new PathValue { Value = "%SendTo%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\appData\roaming\microsoft\windows\start menu", userName), new PathValue { Value = "%StartMenu%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup", userName), new PathValue { Value = "%Startup%", Rating = 6 } },
                { string.Format(@"c:\users\{0}\appData\roaming\microsoft\windows\templates", userName), new PathValue { Value = "%Templates%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\AppData\Local\Temp", userName), new PathValue { Value = "%TEMP%", Rating = 5 } },
                { string.Format(@"c:\users\{0}\appData\roaming\microsoft\windows\network shortcuts", userName), new PathValue { Value = "%NetHood%", Rating = 5 } },
                { @"c:\programdata", new PathValue { Value = "%Common AppData%", Rating = 2, DublicatePath = @"%drive_C%\Users\All Users" } },
                { @"c:\users\public\desktop", new PathValue { Value = "%Common Desktop%", Rating = 3 } },
                { @"c:\users\public\documents", new PathValue { Value = "%Common Documents%", Rating = 3 } },
                { @"c:\windows\fonts", new PathValue { Value = "%Fonts%", Rating = 2 } },
                { @"c:\", new PathValue { Value = "%drive_C%", Rating = 1 } },
                { @"c:\windows", new PathValue { Value = "%SystemRoot%", Rating = 2 } },
            };

            // In the 64-bit layout, the x86 folders map to the plain macros and the native folders
            // map to the (x64) macros.
            if (is64bit)
            {
                // SysWOW64 maps to %SystemSystem% and System32 maps to %SystemSystem(x64)%,
                // matching the program-files pairing below.
                dicFolders.Add(@"c:\windows\syswow64", new PathValue { Value = "%SystemSystem%", Rating = 3 });
                dicFolders.Add(@"c:\windows\system32", new PathValue { Value = "%SystemSystem(x64)%", Rating = 3 });
                dicFolders.Add(@"c:\program files (x86)\Common Files", new PathValue { Value = @"%Program Files Common%", Rating = 3 });
                dicFolders.Add(@"c:\program files\Common Files", new PathValue { Value = @"%ProgramFilesDir(x64)%\Common Files", Rating = 3 });
                dicFolders.Add(@"c:\program files (x86)", new PathValue { Value = @"%ProgramFilesDir%", Rating = 2 });
                dicFolders.Add(@"c:\program files", new PathValue { Value = @"%ProgramFilesDir(x64)%", Rating = 2 });
            }
            else
            {
                // In the 32-bit layout, the native folders map to the plain macros.
                dicFolders.Add(@"c:\program files\Common Files", new PathValue { Value = "%Program Files Common%", Rating = 3 });
                dicFolders.Add(@"c:\Windows\System32", new PathValue { Value = "%SystemSystem%", Rating = 3 });                
                dicFolders.Add(@"c:\program files", new PathValue { Value = @"%ProgramFilesDir%", Rating = 2 });
                // The key is a fresh GUID, which no folder path equals. The %ProgramFilesDir(x64)%
                // value is therefore present in the table, but no real path maps to it.
                dicFolders.Add(Guid.NewGuid().ToString(), new PathValue { Value = @"%ProgramFilesDir(x64)%", Rating = 2 });
            }
        }
    }
}
