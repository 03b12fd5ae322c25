/*
 * Builds the XML tree for a system snapshot from directories and files, registry keys and values,
 * services, network connections, network adapters, printers and printer drivers, and stamps every
 * element with a lower-cased id and the snapshot number in "si". EnumFiles and EnumRegistry walk
 * their trees recursively. Each call builds its own element, lets recursive calls add their
 * children into it, and attaches it to the parent container only after its whole subtree is done.
 * Registry values go through GetRegistryValue, which keeps short strings as text (Base64-encoded
 * by FormatByStringPattern when they hold characters outside an allowed set) and stores binary or
 * overlong data as a CreateCheckSum value. The list-based methods take objects that were already
 * collected, add one element per item and report whether they added anything. Failures are mostly
 * logged rather than thrown, so one usually costs only the element or list being built at that
 * point, not the whole snapshot.
 */
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using static BusinessLayer.DiffModel.Service;
using BusinessLayer.Snapshots.Constants;
using BusinessLayer.Snapshots.Snapshots.Comparers;
using BusinessLayer.Snapshots.Snapshots.ManagmentObjects;
using Microsoft.Win32;
using VALVINEX.Common.Logging;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ZetaLongPaths;

namespace BusinessLayer.Snapshots.Snapshots.Helpers
{
    /// <summary>
    /// Support class to perform enumeration operations
    /// </summary>
    internal class EnumerationHelper
    {
        /// <summary>
        /// Enumerates files and directories in specified directory
        /// </summary>
        /// <param name="parentDir">Directory</param>
        /// <param name="parentElement"></param>
        /// <param name="snapshotId"></param>
        /// <param name="driveLetter">driveLetter</param>
        public static void EnumFiles(string parentDir, XContainer parentElement, int snapshotId, string driveLetter)
        {
            // Any exception not handled per file lands in the outer catch, which skips the final
            // Add, so this directory and all of its already-built subtree are left out of the
            // snapshot. A failure inside a subdirectory is caught by that subdirectory's own call
            // and leaves this directory intact.
            try
            {
                // A directory matching the relative exclusion list (compared through a
                // drive-letter-aware comparer) or the absolute list is dropped together with
                // everything below it.
                if (Exclusions.RelativeExclList.Contains(parentDir, new ExclusionListComparer(driveLetter))
                    || SnapshotHelper.AbsExclList.Contains(parentDir, new ExclusionListComparer(string.Empty)))
                {
                    return;
                }

                // The id is the last path segment, lower-cased. A root such as "C:\" has no last
                // segment, so its whole path lower-cased ("c:\") is used instead. For example,
                // "C:\Data\Logs" gives "logs".
                var id = ZlpPathHelper.GetFileNameFromFilePath(parentDir).ToLower();
                if (string.IsNullOrEmpty(id))
                {
                    id = parentDir.ToLower();
                }

                // The display name follows the same fallback as the id but keeps the original
                // casing, so "C:\Data\Logs" gives "Logs".
                var name = ZlpPathHelper.GetFileNameFromFilePath(parentDir);
                if (string.IsNullOrEmpty(name))
                {
                    name = parentDir;
                }

                var d = new ZlpDirectoryInfo(parentDir);
                // Directories that are reparse points (junctions or symbolic links) are skipped
                // entirely, along with their subtree. Other directories are enumerated normally.
                if (((int)d.Attributes & (int)System.IO.FileAttributes.ReparsePoint) != 0)
                {
                    // Returning here also skips the subdirectory walk below, so nothing behind a
                    // link is enumerated through this path.
                    Logger.Log(LogLevel.Debug, "{0} - ReparsePoint", parentDir);
                    return;
                }

                // The element stays detached until the end of the method, so the parent never
                // holds a partly filled directory.
                XElement curElement = new XElement("dir", new XAttribute("path", name), new XAttribute("id", id),
                    new XAttribute("si", snapshotId));

                // Each file is handled in its own try. Access-denied and not-found errors skip
                // only that file, while any other exception propagates to the outer catch and
                // drops the whole directory.
                foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(parentDir, "*.*"))
                {
                    try
                    {
                        var subFile = new XElement("file", new XAttribute("name", file.Name), new XAttribute("id", file.Name.ToLower()), new XAttribute("si", snapshotId));
                        // If reading the timestamp fails, DateTime.MinValue remains and is
                        // formatted like any other time in "md".
                        var lastWriteTime = DateTime.MinValue;
                        long fileLength;
                        // If reading the length fails, the size is recorded as 0. A zero size also
                        // keeps an appended or ini file below the 16-byte threshold, so no "cp"
                        // attribute is written for it.
                        try
                        {
                            fileLength = file.Length;
                        }
                        catch (Exception ex)
                        {
                            fileLength = 0;
                            Logger.Log(LogLevel.Error, ex, ex.Message);
                        }

                        try
                        {
                            lastWriteTime = file.LastWriteTime;
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(LogLevel.Error, ex, ex.Message);
                        }

                        // Files are classified in a fixed order: the configured "appended" pattern
                        // wins over "ini", and only files matching neither are checked for the
                        // .lnk extension.
                        if (SnapshotConfiguration.CheckFileRegExp("appended", file.Name, file.Extension))
                        {
                            // Files shorter than 16 bytes get no "cp" attribute at all; only their
                            // size, type and time are kept.
                            if (fileLength >= 16)
                            {
                                // Only snapshot 1 copies the file into the temp folder under a
                                // fresh GUID name, and "cp" then holds that GUID rather than a
                                // path. Later snapshots record the live full path.
                                if (snapshotId == 1)
                                {
                                    try
                                    {
                                        var guidFilename = Guid.NewGuid();
                                        ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(SnapshotHelper.TempPath, guidFilename.ToString()), true);
                                        subFile.Add(new XAttribute("cp", guidFilename));
                                    }
                                    catch (Exception ex)
                                    {
                                        // If the copy fails, "cp" falls back to the original full
                                        // path, so "cp" can hold either a GUID or a path in
                                        // snapshot 1.
                                        subFile.Add(new XAttribute("cp", file.FullName));
                                        Logger.Log(LogLevel.Error, ex, ex.Message);
                                    }
                                }
                                else
                                {
                                    subFile.Add(new XAttribute("cp", file.FullName));
                                }
                            }

                            // The "ssmmhhddMMyyyy" format puts seconds first, then minutes, then
                            // the hour on a 12-hour clock ("hh"), day, month and year. For
                            // example, 2 a.m. and 2 p.m. both produce "02" in the hour digits.
                            subFile.Add(new XAttribute("size", fileLength), new XAttribute("type", "app"), new XAttribute("md", lastWriteTime.ToString("ssmmhhddMMyyyy", StringConfig.FormattingCulture)));
                        }
                        else if (SnapshotConfiguration.CheckFileRegExp("ini", file.Name, file.Extension))
                        {
                            if (fileLength >= 16)
                            {
                                if (snapshotId == 1)
                                {
                                    try
                                    {
                                        var guidFilename = Guid.NewGuid();
                                        ZlpIOHelper.CopyFile(file.FullName, ZlpPathHelper.Combine(SnapshotHelper.TempPath, guidFilename.ToString()), true);
                                        subFile.Add(new XAttribute("cp", guidFilename));
                                    }
                                    catch (Exception ex)
                                    {
                                        subFile.Add(new XAttribute("cp", file.FullName));
                                        Logger.Log(LogLevel.Error, ex, ex.Message);
                                    }
                                }
                                else
                                {
                                    subFile.Add(new XAttribute("cp", file.FullName));
                                }
                            }

                            subFile.Add(new XAttribute("size", fileLength), new XAttribute("type", "ini"), new XAttribute("md", lastWriteTime.ToString("ssmmhhddMMyyyy", StringConfig.FormattingCulture)));
                        }
                        else
                        {
                            // The pattern is matched against the extension, which includes the
                            // leading dot. As written the match is case-sensitive, so only a
                            // lower-case ".lnk" is tagged as a shortcut.
                            Regex regex = new Regex(@"\.lnk$");
                            if (regex.Match(file.Extension).Success)
                            {
                                // Shortcuts and plain files always record their live full path in
                                // "cp", regardless of size or snapshot number.
                                subFile.Add(new XAttribute("cp", file.FullName), new XAttribute("type", "lnk"), new XAttribute("size", fileLength), new XAttribute("md", lastWriteTime.ToString("ssmmhhddMMyyyy", StringConfig.FormattingCulture)));
                            }
                            else
                            {
                                subFile.Add(new XAttribute("type", "file"), new XAttribute("size", fileLength), new XAttribute("cp", file.FullName), new XAttribute("md", lastWriteTime.ToString("ssmmhhddMMyyyy", StringConfig.FormattingCulture)));
                            }
                        }

                        // The file element is attached only after every attribute has been added,
                        // so a file that throws midway leaves nothing half-built in the directory.
                        curElement.Add(subFile);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // Access-denied files are logged at Info level and simply missing from the
                        // snapshot.
                        Logger.Log(LogLevel.Info, ex, ex.Message);
                    }
                    catch (FileNotFoundException ex)
                    {
                        Logger.Log(LogLevel.Error, ex, ex.Message);
                    }
                }

                // Files are emitted before subdirectories. Each recursive call appends its own
                // "dir" element into curElement, unless that directory is excluded, a reparse
                // point or fails.
                foreach (ZlpDirectoryInfo subDir in ZlpIOHelper.GetDirectories(parentDir, "*"))
                {
                    EnumFiles(subDir.FullName, curElement, snapshotId, driveLetter);
                }

                // Attaching last means the parent receives a complete subtree or nothing at all.
                parentElement.Add(curElement);
            }
            catch (Exception ex)
            {
                // Errors here are logged and not rethrown, so the caller's walk over sibling
                // directories continues.
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }
        }

        /// <summary>
        /// Creates CheckSum
        /// </summary>
        /// <param name="bytes">array of bytes</param>
        /// <returns>Checksum as hexadecimal string</returns>
        public static string CreateCheckSum(byte[] bytes)
        {
            // XOR-folds every byte into one value. Because each byte is at most 0xFF, the result
            // never exceeds 0xFF. For example, {0x01, 0x03} gives 0x02, which formats as
            // "0000000000000002". An empty array gives sixteen zeros.
            var valueChecksum = 0;
            for (var i = 0; i < bytes.Length; i++)
            {
                valueChecksum = valueChecksum ^ bytes[i];
            }

            // "X16" pads the value to sixteen upper-case hex digits.
            return valueChecksum.ToString("X16");
        }

        /// <summary>
        /// Создает элемент, отображающий значение элемента реестра, на основе параметров RegistryKey и имени элемента.
        /// </summary>
        /// <param name="snapshotId">Snapshot ID</param>
        /// <param name="regKey">RegistryKey</param>
        /// <param name="valueName">Valuename</param>
        /// <returns>XML-Value</returns>
        private static XElement GetRegistryValue(int snapshotId, RegistryKey regKey, string valueName)
        {
            // Both checks run before the try below, so a null argument reaches the caller as an
            // exception instead of being logged.
            if (regKey == null)
            {
                throw new ArgumentNullException("regKey");
            }

            if (valueName == null)
            {
                throw new ArgumentNullException("valueName");
            }

            var isEnc = false;
            // An empty value name (the key's default value) is shown as "@" in "name", while "id"
            // stays empty.
            XElement curValue = new XElement("value", new XAttribute("name", string.IsNullOrEmpty(valueName) ? "@" : valueName), new XAttribute("id", valueName.ToLower()),
                new XAttribute("si", snapshotId));
            var strVal = string.Empty;
            try
            {
                // Each value kind sets a numeric "type" attribute and either fills strVal, which
                // becomes the element text, or adds a "cs" checksum. An exception leaves whatever
                // attributes were already set and still returns the element.
                RegistryValueKind keyKind = regKey.GetValueKind(valueName);
                switch (keyKind)
                {
                    case RegistryValueKind.Binary:
                        curValue.SetAttributeValue("type", 3);
                        // Binary data is never stored as text, only as its XOR checksum.
                        curValue.Add(new XAttribute("cs", CreateCheckSum((byte[])regKey.GetValue(valueName))));
                        break;
                    case RegistryValueKind.DWord:
                        curValue.SetAttributeValue("type", 4);
                        // Numbers are stored as their string form through string.Concat, so a null
                        // value becomes an empty string and no text is written.
                        strVal = string.Concat(regKey.GetValue(valueName));
                        break;
                    case RegistryValueKind.QWord:
                        curValue.SetAttributeValue("type", 11);
                        strVal = string.Concat(regKey.GetValue(valueName));
                        break;
                    case RegistryValueKind.ExpandString:
                        curValue.SetAttributeValue("type", 2);
                        // Asks for the raw, unexpanded text so that environment-variable
                        // references are compared as written rather than as they resolve on this
                        // machine.
                        strVal = (string)regKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                        // Strings longer than the configured maximum keep only a checksum of their
                        // UTF-16 bytes. Shorter strings go through FormatByStringPattern and may
                        // be Base64-encoded.
                        if (strVal.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            curValue.Add(new XAttribute("cs", CreateCheckSum(Encoding.Unicode.GetBytes(strVal))));
                            strVal = string.Empty;
                        }
                        else
                        {
                            strVal = FormatByStringPattern(strVal, out isEnc);
                        }

                        break;
                    case RegistryValueKind.MultiString:
                        curValue.SetAttributeValue("type", 7);
                        // Items are joined into one string with "[~]" between them. The bracket
                        // rewrite below changes every "[" and "]" inside an item, so any "[~]" in
                        // the joined text comes only from a separator.
                        string[] strAr = (string[])regKey.GetValue(valueName);
                        for (int i = 0; i < strAr.Length; i++)
                        {
                            string str = Regex.Replace(strAr[i], @"(?<bracket>[\[\]])", @"[\${bracket}]");
                            if (i != 0)
                            {
                                // No separator goes before the first item, so {"a", "b"} becomes
                                // "a[~]b" and a single item stays unchanged.
                                strVal += "[~]";
                            }

                            strVal += str;
                        }

                        // The length limit applies to the joined and rewritten string, not to any
                        // single item.
                        if (strVal.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            curValue.Add(new XAttribute("cs", CreateCheckSum(Encoding.Unicode.GetBytes(strVal))));
                            strVal = string.Empty;
                        }
                        else
                        {
                            strVal = FormatByStringPattern(strVal, out isEnc);
                        }

                        break;
                    // For kinds the managed API cannot read, the value is read raw through the
                    // Win32 API and only its checksum and the API-reported type are kept.
                    case RegistryValueKind.Unknown:
                        // The key name is split at the first backslash into the hive name and the
                        // path below it. For example, "HKEY_USERS\X\Y" gives hive "HKEY_USERS" and
                        // subkey "X\Y".
                        string subKeyName = regKey.Name.Substring(regKey.Name.IndexOf('\\') + 1);
                        var hiveName = regKey.Name.Substring(0, regKey.Name.IndexOf('\\'));
                        // Hive names other than the three in the switch keep this
                        // HKEY_LOCAL_MACHINE default.
                        UIntPtr hiveHandle = new UIntPtr(RegistryHives.HKEY_LOCAL_MACHINE);
                        switch (hiveName.ToUpper())
                        {
                            case "HKEY_LOCAL_MACHINE": hiveHandle = new UIntPtr(RegistryHives.HKEY_LOCAL_MACHINE); break;
                            case "HKEY_CURRENT_USER": hiveHandle = new UIntPtr(0x80000001); break;
                            case "HKEY_USERS": hiveHandle = new UIntPtr(RegistryHives.HKEY_USERS); break;
                        }

                        UIntPtr hKey;
                        // A return code of 0 means the key opened. Otherwise the element is
                        // returned with neither "type" nor "cs".
                        var rcOpen = Win32Api.RegOpenKeyEx(hiveHandle, subKeyName, 0, 1, out hKey);
                        if (rcOpen == 0)
                        {
                            uint typeRequest;
                            // The buffer holds 4096 bytes. If the query returns non-zero, no
                            // checksum or type is added.
                            uint valueLength = 4096;
                            var valueBuffer = new byte[valueLength];
                            var error = Win32Api.RegQueryValueEx(hKey,
                                valueName, 0, out typeRequest, valueBuffer, ref valueLength);

                            if (error == 0)
                            {
                                // On success valueLength holds the number of bytes actually
                                // written, so the buffer is trimmed before hashing and the unused
                                // zero tail does not enter the checksum.
                                Array.Resize(ref valueBuffer, (int)valueLength);
                                curValue.Add(new XAttribute("cs", CreateCheckSum(valueBuffer)));
                                curValue.SetAttributeValue("type", typeRequest);
                            }

                            // The handle is closed only on the path where it was opened.
                            Win32Api.RegCloseKey(hKey);
                        }

                        break;
                    default:
                        // Every remaining kind, including plain strings, is cast to string and
                        // gets the same length-limit and encoding treatment as expandable strings.
                        curValue.SetAttributeValue("type", 1);
                        strVal = (string)regKey.GetValue(valueName);
                        if (strVal.Length > SnapshotConfiguration.MaxRegStringVal)
                        {
                            curValue.Add(new XAttribute("cs", CreateCheckSum(Encoding.Unicode.GetBytes(strVal))));
                            strVal = string.Empty;
                        }
                        else
                        {
                            strVal = FormatByStringPattern(strVal, out isEnc);
                        }

                        break;
                }

                // An empty result, whether a checksum path, an empty string or a null number,
                // leaves the element without text.
                if (!string.IsNullOrEmpty(strVal))
                {
                    curValue.Value = strVal;
                }

                // "enc" marks text that is Base64 of UTF-16 bytes rather than the raw value.
                if (isEnc)
                {
                    curValue.Add(new XAttribute("enc", 1));
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access-denied values still return the element with name, id and si, plus any
                // type already set.
                Logger.Log(LogLevel.Warning, ex, ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }

            return curValue;
        }

        /// <summary>
        /// Enumerates service items
        /// </summary>
        /// <param name="snapshotId">Snapshot ID</param>
        /// <param name="parentElement">XML-compliant container</param>
        /// <param name="objects">List of service object</param>
        /// <returns>True if service has changed and false if there's no changes</returns>
        public static bool EnumServices(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            // Adds a service only when no "service" element anywhere under parentElement already
            // has the same name, lower-cased id and type. The result is true as soon as one is
            // added.
            var isChanged = false;
            try
            {
                Logger.Log(LogLevel.Info, $"EnumServices started; Objects amount {objects.Count}");
                // An empty or null list returns false without adding anything.
                if (objects == null || !objects.Any())
                {
                    return false;
                }

                foreach (var item in objects)
                {
                    Logger.Log(LogLevel.Info, $"Processing service {item.Name}");
                    var siName = item.Name;
                    // A null service type is compared and stored as an empty string, so the
                    // duplicate check and the written attribute agree.
                    var type = item.ServiceType != null ? item.ServiceType : string.Empty;
                    // Descendants searches the whole subtree of parentElement, including services
                    // added earlier in this same loop, so a duplicate later in the list is
                    // skipped.
                    if (parentElement
                            .Descendants("service")
                            .Where(row =>
                                row.Attribute("name").Value.CompareTo(siName) == 0
                                && row.Attribute("id").Value.CompareTo(siName.ToLower()) == 0
                                && row.Attribute("type").Value.CompareTo(type) == 0).Count()
                        <= 0)
                    {
                        // isChanged is set before the element is built, so it stays true even if
                        // building the element then throws.
                        isChanged = true;

                        XElement serviceElement = new XElement("service",
                            new XAttribute("name", item.Name),
                            new XAttribute("id", item.Name.ToLower()),
                            new XAttribute("type", type),
                            new XAttribute("si", snapshotId));

                        // Null StartMode or ErrorControl fall back to the "Unknown" name. Any
                        // other null property makes the XAttribute constructor throw, which ends
                        // the loop through the outer catch; services added before that point stay
                        // in the tree.
                        serviceElement.Add(
                            new XAttribute("displayName", item.DisplayName),
                            new XAttribute("pathName", item.PathName),
                            new XAttribute("startMode", item.StartMode != null ? item.StartMode : StartModeType.Unknown.ToString()),
                            new XAttribute("startName", item.StartName),
                            new XAttribute("errorControl", item.ErrorControl != null ? item.ErrorControl : StartModeType.Unknown.ToString()),
                            new XAttribute("description", item.Description),
                            new XAttribute("acceptPause", item.AcceptPause),
                            new XAttribute("acceptStop", item.AcceptStop),
                            new XAttribute("caption", item.Caption),
                            new XAttribute("creationClassName", item.CreationClassName),
                            new XAttribute("desktopInteract", item.DesktopInteract),
                            new XAttribute("installDate", item.InstallDate),
                            new XAttribute("started", item.Started),
                            new XAttribute("state", item.State),
                            new XAttribute("tagId", item.TagId));

                        parentElement.Add(serviceElement);
                        Logger.Log(LogLevel.Info,
                            $"Service added {item.Name}");
                    }
                }
                Logger.Log(LogLevel.Info, "EnumServices completed.");
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }

            // If the exception was caught, the result still reflects services added before the
            // failure.
            return isChanged;
        }

        /// <summary>
        /// Enumerates NetworkConnection objects
        /// </summary>
        /// <param name="snapshotId">Snapshot ID</param>
        /// <param name="parentElement">XML-compliant container</param>
        /// <param name="objects">List of NetworkConnection object</param>
        /// <returns>True if NetworkConnection has changed and false if there's no changes</returns>
        public static bool EnumNetworkConnections(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            // Logs the count through a null-safe expression before the null check below runs.
            Logger.Log(LogLevel.Info, $"EnumNetworkConnections started; Objects amount {objects?.Count ?? 0}");
            bool isChanged = false;
            try
            {
                if (objects == null || !objects.Any())
                {
                    return false;
                }

                foreach (var item in objects)
                {
                    Logger.Log(LogLevel.Info, $"Processing NetworkConnection {item.Name}");
                    // There is no duplicate check here, so the result is true for any non-empty
                    // list, even when the first item then fails.
                    isChanged = true;
                    // Connections are keyed by Name, lower-cased for the id.
                    XElement connectionElement = new XElement("netConnection",
                        new XAttribute("name", item.Name),
                        new XAttribute("id", item.Name.ToLower()),
                        new XAttribute("si", snapshotId));

                    // A null value in any of these properties makes the XAttribute constructor
                    // throw, which stops the loop; connections already added remain.
                    connectionElement.Add(
                       new XAttribute("persistent", item.Persistent),
                       new XAttribute("remotePath", item.RemotePath),
                        new XAttribute("resourceType", item.ResourceType));

                    parentElement.Add(connectionElement);
                    Logger.Log(LogLevel.Info,
                        $"NetworkConnection added {item.Name}");
                }

                Logger.Log(LogLevel.Info, "EnumNetworkConnections completed.");
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }

            // Returns false only for a null or empty list.
            return isChanged;
        }


        /// <summary>
        /// Enumerates NetworkAdapter objects
        /// </summary>
        /// <param name="snapshotId">Snapshot ID</param>
        /// <param name="parentElement">XML-compliant container</param>
        /// <param name="objects">List of NetworkConnection object</param>
        /// <returns>True if NetworkAdapter has changed and false if there's no changes</returns>
        public static bool EnumNetworkAdapters(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            Logger.Log(LogLevel.Info,$"EnumNetworkAdapters started; Objects amount {objects?.Count ?? 0}");
            var isChanged = false;
            try
            {
                if (objects == null || !objects.Any())
                {
                    return false;
                }

                foreach (var item in objects)
                {
                    Logger.Log(LogLevel.Info, $"Processing NetworkAdapter {item.Name}");
                    // As with connections, any non-empty list makes the result true, with no
                    // duplicate check.
                    isChanged = true;
                    // Adapters are keyed by DeviceID. The Name property is kept separately in
                    // "nameFull".
                    XElement adapterElement =
                        new XElement("netAdapter", new XAttribute("name", item.DeviceID),
                            new XAttribute("id", item.DeviceID.ToLower()),
                            new XAttribute("si", snapshotId));

                    // GUID, InterfaceIndex and NetConnectionID are each read in their own try, so
                    // a getter that throws leaves that field as an empty string instead of
                    // dropping the adapter.
                    var guid = string.Empty;
                    try
                    {
                        guid = item.GUID;
                    }
                    catch (Exception)
                    { }

                    var intIndex = string.Empty;
                    try
                    {
                        // A null InterfaceIndex is also turned into an empty string.
                        intIndex = item.InterfaceIndex != null ? item.InterfaceIndex : string.Empty;
                    }
                    catch (Exception)
                    { }

                    var netConnectionID = string.Empty;
                    try
                    {
                        netConnectionID = item.NetConnectionID;
                    }
                    catch (Exception)
                    { }

                    // The remaining properties are read without protection, so an exception from
                    // any of them ends the loop through the outer catch.
                    adapterElement.Add(
                       new XAttribute("mac", item.MACAddress),
                       new XAttribute("pnpDeviceId", item.PNPDeviceID),
                       new XAttribute("productName", item.ProductName),
                       new XAttribute("serviceName", item.ServiceName),
                       new XAttribute("GUID", guid),
                       new XAttribute("creationClassName", item.CreationClassName),
                       new XAttribute("index", item.Index),
                       new XAttribute("description", item.Description),
                       new XAttribute("interfaceIndex", intIndex),
                       new XAttribute("nameFull", item.Name),
                       new XAttribute("netConnectionID", netConnectionID));

                    parentElement.Add(adapterElement);
                    Logger.Log(LogLevel.Info, $"NetworkAdapter added {item.Name}");
                }

                Logger.Log(LogLevel.Info, "EnumNetworkAdapters completed.");
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }

            // The result is true whenever the list was non-empty.
            return isChanged;
        }


        /// <summary>
        /// Enumerates Printer objects
        /// </summary>
        /// <param name="snapshotId">Snapshot ID</param>
        /// <param name="parentElement">XML-compliant container</param>
        /// <param name="objects">List of printer object</param>
        /// <returns>True if printer has changed and false if there's no changes</returns>
        public static bool EnumPrinters(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            Logger.Log(LogLevel.Info, $"EnumPrinters started; Objects amount {objects?.Count ?? 0}");
            var isChanged = false;
            try
            {
                if (objects == null || !objects.Any())
                {
                    return false;
                }

                foreach (var item in objects)
                {
                    Logger.Log(LogLevel.Info, $"Processing printer {item.Name}");
                    // Any non-empty list makes the result true; there is no duplicate check
                    // against existing elements.
                    isChanged = true;
                    var printerName = item.Name;
                    XElement printerElement =
                        new XElement("printer", new XAttribute("name", printerName),
                            new XAttribute("id", printerName.ToLower()),
                            new XAttribute("si", snapshotId));

                    // The default-printer flag is looked up through System.Drawing.Printing by
                    // setting the printer name, rather than read from the passed object.
                    PrinterSettings settings = new PrinterSettings();
                    settings.PrinterName = printerName;
                    printerElement.Add(new XAttribute("isDefault", settings.IsDefaultPrinter));

                    // A null value in any of these properties ends the loop through the outer
                    // catch; printers already added stay in the tree.
                    printerElement.Add(
                        new XAttribute("deviceId", item.DeviceID),
                        new XAttribute("driverName", item.DriverName),
                        new XAttribute("pnpDeviceId", item.PNPDeviceID),
                        new XAttribute("portName", item.PortName),
                        new XAttribute("printProcessor", item.PrintProcessor),
                        new XAttribute("serverName", item.ServerName),
                        new XAttribute("shareName", item.ShareName));
                    parentElement.Add(printerElement);
                    Logger.Log(LogLevel.Info,
                        $"Printer added {printerName}");
                }

                Logger.Log(LogLevel.Info, "EnumPrinters completed.");
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }

            // The result is true whenever the list was non-empty.
            return isChanged;
        }


        /// <summary>
        /// Enumerates PrinterDriver objects
        /// </summary>
        /// <param name="snapshotId">Snapshot ID</param>
        /// <param name="parentElement">XML-compliant container</param>
        /// <param name="objects">List of printer driver object</param>
        /// <returns>True if printer has changed and false if there's no changes</returns>
        public static bool EnumPrinterDrivers(int snapshotId, XContainer parentElement, List<CustomManagmentObject> objects)
        {
            Logger.Log(LogLevel.Info, $"EnumPrinterDrivers started; Objects amount {objects?.Count ?? 0}");
            var isChanged = false;
            try
            {
                if (objects == null || !objects.Any())
                {
                    return false;
                }

                foreach (var item in objects)
                {
                    Logger.Log(LogLevel.Info, $"Processing printer {item.Name}");
                    // Any non-empty list makes the result true, as in the other list methods.
                    isChanged = true;
                    var driverName = item.Name;
                    XElement driverElement =
                        new XElement("printer_driver", new XAttribute("name", driverName),
                            new XAttribute("id", driverName.ToLower()),
                            new XAttribute("si", snapshotId));

                    // The dependent files are flattened into one attribute. For example, {"a.dll",
                    // "b.dll"} becomes "a.dll; b.dll", and a null or empty array gives an empty
                    // string.
                    var dependentFiles = string.Empty;

                    if (item.DependentFiles != null && item.DependentFiles.Length > 0)
                    {
                        dependentFiles = string.Join("; ", item.DependentFiles);
                    }

                    // A null in any of these properties makes the XAttribute constructor throw and
                    // ends the loop through the outer catch.
                    driverElement.Add(
                        new XAttribute("configFile", item.ConfigFile),
                        new XAttribute("dataFile", item.DataFile),
                        new XAttribute("defaultDataType", item.DefaultDataType),
                        new XAttribute("driverPath", item.DriverPath),
                        new XAttribute("dependentFiles", dependentFiles),
                        new XAttribute("filePath", item.FilePath),
                        new XAttribute("infName", item.InfName),
                        new XAttribute("monitorName", item.MonitorName),
                        new XAttribute("startMode", item.StartMode));
                    parentElement.Add(driverElement);
                    Logger.Log(LogLevel.Info,
                        $"PrinterDroiver added {item.Name}");
                }

                Logger.Log(LogLevel.Info, "EnumPrinterDrivers completed.");
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, ex.Message);
            }

            // The result is true whenever the list was non-empty.
            return isChanged;
        }

        /// <summary>
        /// Enumerates registry keys and values
        /// </summary>
        /// <param name="snapshotId">Snapshot ID</param>
        /// <param name="key">RegistryKey</param>
        /// <param name="parentElement">XML-compliant container</param>
        /// <param name="subKeyName">SubKeyName</param>
        public static void EnumRegistry(int snapshotId, RegistryKey key, XContainer parentElement, string subKeyName)
        {
            // The key passed in is always closed in the finally block, including a root key the
            // caller passed in, so the caller must not use it afterwards. Each level builds its
            // element and attaches it to the parent only after all values and subkeys are done.
            try
            {
                if (key == null)
                {
                    return;
                }

                // Nested keys use their own subkey name lower-cased as the id. When subKeyName is
                // empty, as at the top call, the full key name lower-cased is used.
                XAttribute id = new XAttribute("id", string.IsNullOrEmpty(subKeyName.ToLower()) ? key.Name.ToLower() : subKeyName.ToLower());
                // "path" holds the text after the last backslash. For example,
                // "HKEY_LOCAL_MACHINE\SOFTWARE\Foo" gives "Foo". A name with no backslash, or one
                // ending in a backslash, keeps the whole name.
                var slashIndex = key.Name.LastIndexOf('\\');
                var curElement = new XElement("key", new XAttribute("path", key.Name.Substring(slashIndex != -1 && (slashIndex + 1) < key.Name.Length ? slashIndex + 1 : 0)), id, new XAttribute("si", snapshotId));
                foreach (var valueName in key.GetValueNames())
                {
                    // The comparison with Registry.Users is by reference, so values are skipped
                    // only when the static HKEY_USERS root object itself is passed in.
                    if (valueName != null && key != Registry.Users)
                    {
                        // GetRegistryValue catches its own read errors, so a failing value still
                        // adds an element carrying at least name, id and si.
                        XElement valueElement = GetRegistryValue(snapshotId, key, valueName);
                        curElement.Add(valueElement);
                    }
                }

                // Distinct removes repeated names so the same subkey is not enumerated twice.
                foreach (var subKey in key.GetSubKeyNames().Distinct())
                {
                    try
                    {
                        using (var subRegKey = key.OpenSubKey(subKey))
                        {
                            // Below any key other than the HKEY_USERS root every subkey is
                            // visited. Directly under that root, only the four names listed here
                            // are descended into, compared case-insensitively through ToUpper.
                            if (key != Registry.Users || key == Registry.Users && (subRegKey.Name.ToUpper().CompareTo(@"HKEY_USERS\.DEFAULT") == 0 || subRegKey.Name.ToUpper().CompareTo(@"HKEY_USERS\S-1-5-18") == 0 || subRegKey.Name.ToUpper().CompareTo(@"HKEY_USERS\S-1-5-19") == 0 || subRegKey.Name.ToUpper().CompareTo(@"HKEY_USERS\S-1-5-20") == 0))
                            {
                                // The recursive call closes subRegKey in its finally block; the
                                // using statement then disposes it again on exit.
                                EnumRegistry(snapshotId, subRegKey, curElement, subKey);
                            }
                        }
                    }
                    catch (System.Security.SecurityException ex)
                    {
                        // A security error on one subkey is logged with its full path and the loop
                        // moves on to the next subkey.
                        string errMessage = key.Name + "\\" + subKey + "\\" + " - " + ex.Message;
                        Logger.Log(LogLevel.Warning, ex, errMessage);
                    }
                }

                // Reached only when all values and subkeys finished without an uncaught exception;
                // otherwise this key's element is dropped.
                parentElement.Add(curElement);
            }
            catch (IOException ex)
            {
                // Only an IOException whose trimmed message starts with "More data" is swallowed
                // and logged. Any other IOException is rethrown to the caller after the finally
                // block closes the key.
                if (!ex.Message.Trim('\n', '\t').StartsWith("More data"))
                {
                    throw;
                }

                // In the swallowed case this key's element is not added to the parent.
                Logger.Log(LogLevel.Error, "{0}: {1}", Messages.GetText("ENUM_FAIL"), key);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access-denied keys are logged with the stack trace and left out of the tree.
                string errMessage = ex.Message + "\\n" + ex.StackTrace;
                Logger.Log(LogLevel.Warning, ex, errMessage);
            }
            finally
            {
                if (key != null)
                {
                    key.Close();
                }
            }
        }

        /// <summary>
        /// Formats and validate a string by search pattern
        /// </summary>
        /// <param name="strFrom">String value</param>
        /// <param name="isEnc">Is Encoded</param>
        /// <returns>Formatted string after validation</returns>
        private static string FormatByStringPattern(string strFrom, out bool isEnc)
        {
            // Returns the input unchanged unless it contains at least one character outside the
            // allowed set.
            var strTo = strFrom;
            isEnc = false;
            // The class allows word characters (Unicode letters, digits and underscore),
            // whitespace and the listed punctuation, including the double quote. Any other
            // character, such as "<", "&" or an apostrophe, triggers encoding.
            Regex regex = new Regex(@"[^\w\s\t\[\]~\.\,\;\:\\\^{}_\-+=`!@#$%*\(\)?/\""|]+");
            if (regex.Match(strFrom).Success)
            {
                // The whole string is encoded, not just the disallowed part. The Base64 of its
                // UTF-16 bytes keeps the XML text safe, and isEnc tells the caller to mark the
                // element with "enc".
                strTo = Convert.ToBase64String(Encoding.Unicode.GetBytes(strFrom));
                isEnc = true;
            }

            return strTo;
        }
    }
}
