/*
 * Resolves percent-wrapped token names such as "%SFT_MNT%" to concrete strings taken from the
 * registry, environment variables, the current Windows identity or shell special folders.
 * LoadNonCsidlMappings sends each token through LoadNonCsidlValue and stores the non-null results
 * in _intermediateValues, keyed by the name without its enclosing percent signs. Drive-qualified
 * results also get a second entry in _msiPathValues with the colon masked. Several lookups are
 * cached in instance fields, so they query the system only while the field is still null.
 * LoadCsidlValue supplies shell folders by ID, swapping three of them for their x86 counterparts
 * on x64, and every failure path returns null instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Principal;
using Microsoft.Win32;

using LorveVo.LibV.Exceptions;
using LorveVo.LibV.Utility;
using LorveVo.LibV.Structures;

namespace LorveVo.LibV
{
    public partial class IntermediateValueManager
    {
        /// <summary>
        /// Always returns true. A token that resolves to null is skipped and leaves no entry in
        /// either collection.
        /// </summary>
        private bool LoadNonCsidlMappings(NonCsidlPair[] nonCsidlMappingList)
        {
            foreach (var item in nonCsidlMappingList)
            {
                var nonCsidlValue = LoadNonCsidlValue(item.Variable);

                if (nonCsidlValue != null)
                {
                    // Substring(1, Length - 2) drops the first and last characters, so "%SFT_MNT%"
                    // becomes the key "SFT_MNT".
                    _intermediateValues.Add(item.Variable.Substring(1, item.Variable.Length - 2), nonCsidlValue);

                    // A value such as "C:\Users\a" has ':' at index 1. Only values shaped like a
                    // drive letter followed by a colon get the masked second entry.
                    if (nonCsidlValue[1].Equals(':'))
                    {
                        // Keeps the drive letter and replaces the colon with '?', so "C:\Users\a"
                        // becomes "C?\Users\a".
                        nonCsidlValue = nonCsidlValue[0] + "?" + nonCsidlValue.Substring(2);

                        // The key gets a "%%?" suffix, so "SFT_MNT" is stored here as
                        // "SFT_MNT%%?".
                        _msiPathValues.Add(item.Variable.Substring(1, item.Variable.Length - 2) + "%%?", nonCsidlValue);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The switch is case-sensitive and matches whole tokens only. Unknown tokens and any
        /// exception raised inside the try both yield null.
        /// </summary>
        private string LoadNonCsidlValue(string nonCsidlValue)
        {
            object value = null;
            WindowsIdentity winIdent = null;
            // Declared outside the try so the finally block can close whichever registry key a
            // branch opened.
            RegistryKey key = null;
            try
            {
                switch (nonCsidlValue)
                {
                    case "%SFT_MNT%":
                        if (_virtualDrive == null)
                        {
                            key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Softricity\SoftGrid Client\CurrentVersion\AppFS");
                            // The three AppFS locations are tried in order, and the first key that
                            // opens is the only one read.
                            if (key == null)
                            {
                                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SoftGrid\4.5\Client\AppFS");
                            }

                            if (key == null)
                            {
                                key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Microsoft\SoftGrid\4.5\Client\AppFS");
                            }

                            if (key != null)
                            {
                                value = key.GetValue("DriveLetter", null);
                            }

                            // Returns without caching when no key opened or it had no DriveLetter,
                            // so a later call tries the registry again.
                            if (value == null)
                            {
                                return null;
                            }

                            // If the stored value is not a string, the cast throws and the catch
                            // turns that into null.
                            _virtualDrive = (string)value;
                        }
                        return _virtualDrive;
                    case "%USERPROFILE%":
                        if (_userProfileDirectory == null)
                        {
                            _userProfileDirectory = LoadCsidlValue(Win32Api.CSIDL.CSIDL_PROFILE);

                            // Falls back to the environment variable when the shell lookup fails
                            // or returns an empty path.
                            if (string.IsNullOrEmpty(_userProfileDirectory))
                            {
                                _userProfileDirectory = Environment.ExpandEnvironmentVariables("%USERPROFILE%");
                            }
                        }
                        return _userProfileDirectory;
                    case "%SFT_SID%":
                        if (_currentSid == null)
                        {
                            winIdent = WindowsIdentity.GetCurrent();
                            if (winIdent != null)
                            {
                                // If no user SID is available, _currentSid stays null, and each
                                // later call asks the identity again.
                                if (winIdent.User != null)
                                {
                                    _currentSid = winIdent.User.ToString();
                                }
                            }
                        }
                        return _currentSid;
                    case "%SFT_ALLUSERS_DIR%":
                        if (AllUsersProfileDirectory == null)
                        {
                            // ExpandEnvironmentVariables leaves an undefined variable unexpanded,
                            // so this cache always ends up with a non-null string.
                            AllUsersProfileDirectory = Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%");
                        }
                        return AllUsersProfileDirectory;
                    case "%SFT_PROFILES_DIR%":
                        if (_profilesDirectory == null)
                        {
                            key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
                            if (key != null)
                            {
                                value = key.GetValue("ProfilesDirectory", null, RegistryValueOptions.None);
                            }

                            if (value == null)
                            {
                                return null;
                            }
                            
                            _profilesDirectory = (string)value;                                    
                        }
                        return _profilesDirectory;
                    case "%COMPUTERNAME%":
                        return Environment.MachineName;
                    case "%CSIDL_USER_WINDOWS%":
                        {
                            // When the profile has no WINDOWS folder, the result is a fixed folder
                            // name on the system drive instead.
                            if (!Directory.Exists(Environment.ExpandEnvironmentVariables("%USERPROFILE%") + "\\WINDOWS"))
                            {
                                return Environment.ExpandEnvironmentVariables("%SystemDrive%") + "\\{d8767da3-ef6d-44d4-ae2d-7bdb4f5c2823}";
                            }

                            return Environment.ExpandEnvironmentVariables("%USERPROFILE%") + "\\WINDOWS";
                        }
                    // These branches are recomputed on every call and are not cached.
                    case "%SFT_PROGRAM_FILES_COMMON_X64%":
                        return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles);
                    case "%SFT_PROGRAM_FILES_X64%":
                        return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    case "%SFT_SYSTEM32_X64%":
                        return Environment.GetFolderPath(Environment.SpecialFolder.System);
                    case "%SFT_SYSTEM32_CATROOT%":
                        return Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\catroot";
                    case "%SFT_SYSTEM32_CATROOT2%":
                        return Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\catroot2";
                    case "%SFT_SYSTEM32_DRIVERS_ETC%":
                        return Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\drivers\etc";
                    case "%SFT_SYSTEM32_LOGFILES%":
                        return Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\LogFiles";
                    case "%SFT_SYSTEM32_SPOOL%":
                        return Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\spool";
                    // These branches return another token instead of a path.
                    // "%SFT_VREG_COMMON_PROGRAM_FILES_X64%" yields "%commonprogramfiles%", which
                    // is itself a case label here that maps to "%CommonProgramFiles(x86)%".
                    case "%SFT_VREG_COMMON_PROGRAM_FILES_X64%":
                        return "%commonprogramfiles%";
                    case "%SFT_VREG_PROGRAM_FILES_X64%":
                        return "%ProgramFiles%";
                    case "%commonprogramfiles%":
                        return "%CommonProgramFiles(x86)%";
                    case "%ProgramFiles%":
                        return "%ProgramFiles(x86)%";
                    default:
                        return null;
                }
            }
            catch
            {
                // Covers registry access errors and the string casts above.
                return null;
            }
            finally
            {
                // key is assigned only in the registry branches, and it is closed here even on the
                // early returns.
                if (key != null)
                {
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Loads a csidl value from the system.
        /// </summary>
        /// <param name="csidlName">The csidlName to load.</param>
        /// <returns>A string containing the csidl value or null if there was an error.</returns>
        private string LoadCsidlValue(Win32Api.CSIDL csidlName)
        {
            //Deal with a special case that the current win32Api.CSIDLs do not deal with.
            if(IsX64)
            {
                // On x64 only the system, program files and common program files IDs are
                // redirected to their x86 forms. Every other ID passes through unchanged.
                if (csidlName == Win32Api.CSIDL.CSIDL_SYSTEM)
                {
                    csidlName = Win32Api.CSIDL.CSIDL_SYSTEMX86;
                }
            }

            if(IsX64)
            {
                if (csidlName == Win32Api.CSIDL.CSIDL_PROGRAM_FILES)
                {
                    csidlName = Win32Api.CSIDL.CSIDL_PROGRAM_FILESX86;
                }
            }

            if (IsX64)
            {
                if (csidlName == Win32Api.CSIDL.CSIDL_PROGRAM_FILES_COMMON)
                {
                    csidlName = Win32Api.CSIDL.CSIDL_PROGRAM_FILES_COMMONX86;
                }
            }

            string csidlValue;

            // The builder gives the folder path room for 1024 characters.
            var sb = new StringBuilder(1024);
            try
            {
                // Any nonzero result counts as failure and gives null instead of a partial path.
                if (Win32Api.SHGetFolderPath(IntPtr.Zero, csidlName, IntPtr.Zero, 0, sb) != 0)
                {                    
                    return null;
                }

                csidlValue = sb.ToString();
            }
            catch
            {
                // An exception from the native call is also reported as null, which matches the
                // error contract in the summary.
                return null;
            }

            return csidlValue;
        }
    }
}
