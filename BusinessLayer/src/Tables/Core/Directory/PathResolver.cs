/*
 * Turns a path relative to an installer directory into a path on this machine by adding the real
 * location of that directory in front. GetSpecDirPath first looks the directory identifier up in
 * DictionaryHolder.SpecialFolders and uses Environment.GetFolderPath for a match. Otherwise it
 * starts from the record's DefaultDir path and lets a fixed set of standard folder names replace
 * that prefix with locations under the Windows folder, the all-users profile, the user profile or
 * TMP.
 */
using System;
using ZetaLongPaths;
using BusinessLayer.Utils;

namespace BusinessLayer.Tables.Core.Directory
{
  /// <summary>
  /// мапит общие для виды папок на настоящие пути
  /// </summary>
  internal static class PathResolver
  {
    /// <summary>
    /// Both profile variables are read once, when the class is first used, so later changes to the
    /// process environment are not seen; TMP, by contrast, is read on each call.
    /// </summary>
    private static readonly string _allUsersProfile = Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
    private static readonly string _userProfilePath = Environment.GetEnvironmentVariable("USERPROFILE");
    public static string UserProfilePath { get { return _userProfilePath; } }
    
    /// <summary>
    /// Mapping Folders &amp; Special Folders
    /// </summary>
    /// <param name="fullPath">start path</param>
    /// <param name="dir">the installer directory</param>
    /// <returns>True path</returns>
    public static string GetSpecDirPath(string fullPath, DirectoryRecord dir)
    {
      String dirName = dir.DirectoryId.ToString();

      // Special Folders
      if (DictionaryHolder.SpecialFolders.ContainsKey(dirName))
      {
        fullPath = ZlpPathHelper.Combine(Environment.GetFolderPath(DictionaryHolder.SpecialFolders[dirName]), fullPath);
      }
      else
      {
        // Directories listed in DictionaryHolder.MsiDirs start from an empty prefix unless a case
        // below sets one.
        String pre_path = !DictionaryHolder.MsiDirs.ContainsKey(dirName) ? dir.DefaultDir.Dir.PathName : "";

        // Folders
        switch (dirName)
        {
            case "WindowsFolder":
              pre_path = ShellFoldersResolver.WinDir;
              break;
            case "TemplateFolder":
              pre_path = ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "ShellNew");
              break;
            case "WinSxS":
              pre_path = ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "WinSxS");
              break;
            case "System16Folder":
              pre_path = ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "System");
              break;
            case "FontsFolder":
              fullPath = ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "Fonts");
              break;
            case "GAC":
              pre_path = ZlpPathHelper.Combine(ZlpPathHelper.Combine(ShellFoldersResolver.WinDir, "assembly"), "GAC");
              // The form with the trailing separator is removed first, so "Global Assembly
              // Cache\Foo" becomes "Foo" rather than "\Foo".
              fullPath = fullPath.Replace("Global Assembly Cache\\", "");
              fullPath = fullPath.Replace("Global Assembly Cache", "");
              break;
        }

        switch (dirName)
        {
            case "AllUsersProfile":
              pre_path = _allUsersProfile;
              break;
            case "AdminToolsFolder":
              pre_path = ZlpPathHelper.Combine(_allUsersProfile, @"Start Menu\Programs\Administrative Tools");
              break;
        }

        switch (dirName)
        {
            case "TempFolder":
              pre_path = Environment.GetEnvironmentVariable("TMP");
              break;
            case "ProfilesFolder":
              pre_path = UserProfilePath;
              break;
            case "PrintHoodFolder":
              pre_path = ZlpPathHelper.Combine(UserProfilePath, "PrintHood");
              break;
            case "NetHoodFolder":
              pre_path = ZlpPathHelper.Combine(UserProfilePath, "NetHood");
              break;
            case "RecentFolder":
              pre_path = ZlpPathHelper.Combine(UserProfilePath, "Recent");
              break;
            // Example: if SendToFolder is not a SpecialFolders key, input "App" ends as the user
            // profile joined with "SendTo" and then "App".
            case "SendToFolder":
              pre_path = ZlpPathHelper.Combine(UserProfilePath, "SendTo");
              break;
        }

        // A prefix left null, as when TMP or a profile variable is unset, is treated as empty.
        fullPath = ZlpPathHelper.Combine((pre_path ?? String.Empty), fullPath);
      }
      return fullPath;
    }
  }

}
