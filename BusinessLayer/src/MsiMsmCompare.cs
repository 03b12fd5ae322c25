/*
 * Matches a diff XML document against a merge module pool and produces MSI items for what both
 * contain. CoincidencedFileListFromDiffFile pairs included file elements with same-named pool
 * files when the pooled version is at least the version on disk and the languages match.
 * FindMsmItemsFromDiff builds on those pairs to collect the distinct modules owning the matched
 * files. FindRegistriesInDiff turns each pool registry key or value into an XPath query over the
 * diff's registry element and keeps those found included. Both lookups first try to read
 * targetconfig; only the registry lookup returns an empty list when it is missing.
 */
using BusinessLayer.MsiParser;
using BusinessLayer.MsiParser.Interfaces;
using BusinessLayer.MsmPool.Interfaces;
using BusinessLayer.Utils;
using BusinessLayer.Utils.MachineConfiguration;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using ZetaLongPaths;

namespace BusinessLayer
{
    public class MsiMsmCompare
    {
        public List<KeyValuePair<IFileItem, IMsiFileItem>> CoincidencedFileListFromDiffFile(MsmPool.MsmPoolCollection msmPool, XContainer diff)
        {
            try
            {
                //load deserialized object from diff.xml
                var serializer = new TSerializer<MachineConfiguration>();
                // First throws InvalidOperationException when the diff has no targetconfig
                // element; the catch lets file matching go on anyway.
                serializer.GetObjModel(diff.Descendants("targetconfig").First());
            }
            catch (InvalidOperationException)
            {
                //that is because we dont have a targetconfig in our diff.xml, BAD!
            }

            var diffFileCoincidences = new List<KeyValuePair<IFileItem, IMsiFileItem>>();
            // Only file elements whose incl attribute is "1" are matched, and names compare
            // case-insensitively by lowering both sides.
            foreach (var file in diff.Descendants("file").Where(el => el.Attribute("incl").Value == "1"))
            {
                var effectiveFileCoincidence = msmPool.FindFiles(item => item.Name.ToLower() == file.Attribute("name").Value.ToLower());

                // Each same-named pool file is checked on its own, so one diff file can yield
                // several pairs.
                if (effectiveFileCoincidence != null)
                    foreach (var pooledFile in effectiveFileCoincidence)
                    {
                        string path = String.Empty;
                        var sourcePathAttribute = file.Attribute("cp");
                        if (sourcePathAttribute != null)
                            path = sourcePathAttribute.Value;
                        // A cp value starting with a dot is relative to the diff file: the dot is
                        // replaced by the directory of the configured diff file location, so
                        // ".\bin\a.dll" becomes that directory followed by "\bin\a.dll".
                        if (path.StartsWith("."))
                        {
                            path = ZlpPathHelper.GetDirectoryPathNameFromFilePath(Configurations.GeneralConfiguration.DiffFileLocation) + path.Substring(1);
                        }

                        var fileInfo = new ZlpFileInfo(path);
                        var fileVersion = new MSILayer.ColumnDataTypes.Version(
                            MSILayer.ColumnDataTypes.FileInfoWinAPI.GetFileVersion(fileInfo.FullName));
                        // The language is the disk file's LCID string, or empty when none is
                        // returned, and must equal the pooled language exactly.
                        var fileLanguage = MSILayer.ColumnDataTypes.FileInfoWinAPI.GetFileLanguageLCIDString(fileInfo.FullName) ?? String.Empty;
                        if (pooledFile.Version >= new MsiFileVersion(fileVersion.ToString()) && pooledFile.Language == fileLanguage)
                        {
                            // The path comes from the dir/file nesting in the XML rather than from
                            // cp, while size, version and language come from the file on disk.
                            var msiFileItem = new MsiFileItem(GetFullPathFromXElement(file), (UInt32) fileInfo.Length, fileVersion.ToString(),
                                                              fileLanguage);
                            diffFileCoincidences.Add(new KeyValuePair<IFileItem, IMsiFileItem>(pooledFile, msiFileItem));
                        }
                    }
            }

            return diffFileCoincidences;
        }

        /// <summary>
        /// Each GUID in a matched pooled file's Msms list is looked up by PackageCode, and Contains
        /// keeps a module that is shared by several files to a single entry.
        /// </summary>
        public List<IMsmItem> FindMsmItemsFromDiff(MsmPool.MsmPoolCollection msmPool, XContainer diff)
        {
            var msms = new List<IMsmItem>();
            foreach (var coincidenceFiles in CoincidencedFileListFromDiffFile(msmPool, diff))
            {
                foreach (var msmGuid in coincidenceFiles.Key.Msms)
                {
                    var msm = msmPool.Msms.Find(item => item.PackageCode == msmGuid);
                    if (!msms.Contains(msm))
                        msms.Add(msm);
                }
            }
            return msms;
        }

        public List<IMsiRegistryItem> FindRegistriesInDiff(List<MsmPool.Interfaces.IRegistryItem> msmPoolRegs, XContainer diff)
        {
            var registryItemFromDiff = new List<IMsiRegistryItem>();
            XElement registry;

            //this serialize just to load the original object model
            try
            {
                //load deserialized object from diff.xml
                var serializer = new TSerializer<MachineConfiguration>();
                // If targetconfig is missing, First throws InvalidOperationException, which is
                // logged, and an empty list is returned.
                serializer.GetObjModel(diff.Descendants("targetconfig").First());

            }
            catch (InvalidOperationException e)
            {
                Logger.Log(LogLevel.Error, e, e.Message);
                return registryItemFromDiff; //no registries at all because we have a BAD diff.xml
            }


            // Only the first registry element is searched.
            registry = diff.Descendants("registry").FirstOrDefault();
            if (registry == null)
            {
                //there are no registries in msi
                return registryItemFromDiff;
            }

            //this is the way to search into diff.xml
            var stream = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(stream);
            registry.WriteTo(writer);
            // The element is written to memory and read back as an XPathDocument so XPath can
            // query it; the writer must be flushed and the stream rewound to 0, or the reader
            // would see missing bytes or start at the end.
            writer.Flush();
            stream.Flush();
            stream.Position = 0;
            var xpath = new System.Xml.XPath.XPathDocument(stream);
            System.Xml.XPath.XPathNavigator nav = xpath.CreateNavigator();
            //End of search pattern implementation


            foreach (var msmRegistry in msmPoolRegs)
            {
                // For FullPath "HKLM\Software\Foo", the segments are HKLM, Software and Foo, path
                // becomes "Software\Foo", and the query becomes registry/key[@incl=1]/key[@incl=1
                // and @id='software']/key[@incl=1 and @id='foo'].
                var pathSegments = msmRegistry.FullPath.Split('\\');
                string xpathexpr = "registry"; //xpath expersion to search in diff.xml for a msmPoolRegItem
                // The root stays -1 when the first segment is none of hkcu, hklm, hku or hkcr.
                RegistryRoots root = (RegistryRoots)(-1);
                string regValue = String.Empty;
                string path = String.Empty;
                string regId = String.Empty;

                var pos = msmRegistry.FullPath.IndexOf('\\');
                if (pos != -1)
                    path = msmRegistry.FullPath.Substring(pos + 1);




                if (pathSegments[0].Equals("hkcu", StringComparison.InvariantCultureIgnoreCase))
                    root = RegistryRoots.msidbRegistryRootCurrentUser;
                else if (pathSegments[0].Equals("hklm", StringComparison.InvariantCultureIgnoreCase))
                    root = RegistryRoots.msidbRegistryRootLocalMachine;
                else if (pathSegments[0].Equals("hku", StringComparison.InvariantCultureIgnoreCase))
                    root = RegistryRoots.msidbRegistryRootUsers;
                else if (pathSegments[0].Equals("hkcr", StringComparison.InvariantCultureIgnoreCase))
                    root = RegistryRoots.msidbRegistryRootClassesRoot;



                xpathexpr += "/key[@incl=1]";//the first key is allways included because it is the hive

                // Segments are lowered before the query, so only lower-case id attributes in the
                // diff can match.
                for (int i = 1; i < pathSegments.Length; i++)
                {
                    xpathexpr += "/key[@incl=1 and @id=" + ToXPathLiteral(pathSegments[i].ToLowerInvariant()) + "]";//each key is included and it has the id
                }

                // A value item adds a value step keyed by its lowered Name and supplies the value
                // text; a key item uses its Id and an empty value.
                if (msmRegistry is MsmPool.Interfaces.IRegistryValueItem)
                {
                    regValue = (msmRegistry as MsmPool.Interfaces.IRegistryValueItem).Value;//need this to construct the MsiParser.MsiRegistryItem
                    regId = (msmRegistry as MsmPool.Interfaces.IRegistryValueItem).Name;
                    xpathexpr +=
                        "/value[@incl=1 and @id=" + ToXPathLiteral(regId.ToLowerInvariant()) + "]";
                }
                else
                {
                    regId = (msmRegistry as MsmPool.Interfaces.IRegistryKeyItem).Id;
                }



                // A match means every key on the path, and the value if there is one, has incl=1;
                // the item is named after the last path segment.
                if (nav.SelectSingleNode(xpathexpr) != null)
                {
                    var registryItem = new MsiRegistryItem(pathSegments[pathSegments.Length - 1], root, path, regId,
                                                  regValue, String.Empty);
                    registryItemFromDiff.Add(registryItem);
                }

            }

            return registryItemFromDiff;
        }

        /// <summary>
        /// Quotes a string as an XPath literal: with no apostrophe it uses single quotes, with no
        /// double quote it uses double quotes, and with both it builds a concat, so a'b"c becomes
        /// concat('a',"'",'b"c'). Null is treated as empty.
        /// </summary>
        private static string ToXPathLiteral(string value)
        {
            if (value == null)
                value = String.Empty;
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }

        /// <summary>
        /// Walks up the XML: a file appends its name to its parent's path, and a dir appends its
        /// path to its parent dir's path, stopping at a dir whose parent is not a dir. Dir C:\A,
        /// dir B and file x.dll give C:\A\B\x.dll; any other element gives an empty string.
        /// </summary>
        private string GetFullPathFromXElement(XElement node)
        {
            if (node.Name.ToString().ToLower() == "file")
            {
                return GetFullPathFromXElement(node.Parent) + "\\"
                    + node.Attribute("name").Value;
            }

            if (node.Name.ToString().ToLower() == "dir")
            {
                if (node.Parent.Name.ToString().ToLower() == "dir")
                {
                    return GetFullPathFromXElement(node.Parent) + "\\"
                        + node.Attribute("path").Value;
                }
                else
                    return node.Attribute("path").Value;
            }

            return String.Empty;
        }
    }
}
