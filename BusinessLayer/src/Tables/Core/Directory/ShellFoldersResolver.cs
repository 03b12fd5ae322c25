/*
 * Finds where Windows keeps standard shell folders, reading the Explorer "Shell Folders" registry
 * values under HKLM for machine-wide folders and HKCU for the current user. It then turns the
 * result into a portable form by swapping the expanded root back to a placeholder such as
 * %ALLUSERSPROFILE%. Two tables map installer folder names to registry value names, and a name
 * missing from the relevant table yields an empty string without reading the registry. When the
 * registry has no value, or the substitution leaves nothing, an error event goes out through the
 * MvvmLight messenger, and null or an empty string is returned.
 */
using System;
using System.Collections.Generic;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Utils;
using Microsoft.Win32;
using GalaSoft.MvvmLight.Messaging;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Core.Directory
{
  /// <summary>
  /// резолвит значения для стандартных папок оболочки,
  /// всякните AppData, PersonalFolder и тд
  /// </summary>
  class ShellFoldersResolver
  {
    private static readonly Dictionary<string, string> _lmShellFolders = new Dictionary<string, string> 
    {
      {"AdminToolsFolder", "Common Administrative Tools"},
      {"CommonAppDataFolder","Common AppData"},
      {"StartMenuFolder", "Common Start Menu"},
      {"ProgramMenuFolder","Common Programs"},
      {"StartupFolder", @"Common Startup"}
    };

    private static readonly Dictionary<string, string> _cuShellFolders = new Dictionary<string, string> 
    {
      {"DesktopFolder","Desktop"},
      {"FavoritesFolder", "Favorites"},
      {"NetHoodFolder","NetHood"},
      {"PersonalFolder","Personal"},
      {"PrintHoodFolder","PrintHood"},
      {"RecentFolder","Recent"},
      {"SendToFolder","SendTo"},
      {"StartMenuFolder","Start Menu"},
      {"TemplateFolder","Templates"},
      {"ProgramMenuFolder","Programs"},
      {"StartupFolder",@"Startup"},
      {"AppDataFolder","AppData"},
      {"LocalAppDataFolder","Local AppData"},
      {"MyPicturesFolder","My Pictures"},
      {"FontsFolder","Fonts"},
    };

    /// <summary>
    /// Parent of the system folder, so C:\Windows\System32 gives C:\Windows; PathResolver also
    /// builds on it.
    /// </summary>
    private static readonly string _winDir = ZlpPathHelper.GetDirectoryPathNameFromFilePath(Environment.GetFolderPath(Environment.SpecialFolder.System));
    
    public static string WinDir { get { return _winDir; } }

    /// <summary>
    /// для машины
    /// </summary>
    /// <param name="folder"></param>
    /// <returns></returns>
    public static string GetShellPathHKLM(string folder)
    {
      return GetShellPathHKLM("%ALLUSERSPROFILE%", folder);
    }

    /// <summary>
    /// parentDirectory is a %NAME% placeholder. %WINDIR% maps to WinDir, and any other placeholder
    /// has its percent signs stripped and is read from the environment to get the text to replace.
    /// </summary>
    public static string GetShellPathHKLM(string parentDirectory, string folder)
    {
      if (!_lmShellFolders.ContainsKey(folder)) return string.Empty;

      var shellFoldersPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
      string result = (string)Microsoft.Win32.Registry.GetValue(shellFoldersPath, _lmShellFolders[folder], null);

      string prefix = parentDirectory == @"%WINDIR%" ? _winDir : Environment.GetEnvironmentVariable(parentDirectory.Trim(new char[] { '%' }));
      // Example: with ALLUSERSPROFILE set to C:\ProgramData and a stored Common AppData of
      // C:\ProgramData, the result is "%ALLUSERSPROFILE%". The match is case-sensitive, so a root
      // cased differently stays expanded.
      string value = result == null ? null : result.Replace(prefix, parentDirectory);
      if (string.IsNullOrEmpty(value))
        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, String.Format(Messages.GetText("GETSHELLPATHHKLM"), parentDirectory, folder)));
      return value;
    }

    /// <summary>
    /// для юзера
    /// </summary>
    /// <param name="folder"></param>
    /// <returns></returns>
    public static string GetShellPathHKCU(string folder)
    {
      return GetShellPathHKCU("%USERPROFILE%", folder);
    }

    /// <summary>
    /// Same steps as the machine version, but against the current user's key and the larger
    /// per-user table. Names such as StartMenuFolder appear in both tables, so which method the
    /// caller uses decides which location is read.
    /// </summary>
    public static string GetShellPathHKCU(string parentDirectory, string folder)
    {
      if (!_cuShellFolders.ContainsKey(folder)) return string.Empty;

      var shellFoldersPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders";
      string result = (string)Microsoft.Win32.Registry.GetValue(shellFoldersPath, _cuShellFolders[folder], null);

      string prefix = parentDirectory == @"%WINDIR%" ? _winDir : Environment.GetEnvironmentVariable(parentDirectory.Trim(new char[] { '%' }));
      string value = result == null ? null : result.Replace(prefix, parentDirectory);
      if (string.IsNullOrEmpty(value))
        Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.ERROR, String.Format(Messages.GetText("GETSHELLPATHHKCU"), parentDirectory, folder)));
      return value;
    }
  }
}
