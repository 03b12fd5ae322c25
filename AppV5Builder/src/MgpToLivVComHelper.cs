/*
 * Copies COM registration data from a tree of registry keys into the COM subsystem of an App-V
 * package. It covers type libraries, interfaces and classes. Interfaces and classes find their
 * type library by searching the subsystem, so those links resolve only if InitComTypeLibs has
 * already run for the same package. InitClsIds first builds every class under its root key and
 * only afterwards resolves the AutoConvertTo, AutoTreatAs and TreatAs links, so classes can refer
 * to classes that appear later in the same tree. The static Value, KeyValue and KeyKeyValue
 * helpers read a named value zero, one or two subkeys deep, match names ignoring case, and return
 * null as soon as any step is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BusinessLayer.TreeProcessing.ImportExport;
using BusinessLayer.Utils;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.IntegrationSubsystems;

namespace AppV5Builder
{
    /// <summary>
    /// Holds no fields; every method works only on its arguments and the package passed in.
    /// </summary>
    class MgpToLivVComHelper
    {
        /// <summary>
        /// Expects one child key per type library, named by its GUID, with one child per version
        /// and one numeric child per LCID under each version; a null root adds nothing.
        /// </summary>
        public void InitComTypeLibs(TRegKey rootKey, AppVPackage package)
        {
            if (rootKey == null)
            {
                return;
            }

            var comSubSystem = package.IntegrationSubsystems.ComSubsystem.Internal;
            foreach (var typeLib in rootKey.SubKeys)
            {
                // The GUID's string form is compared to the key name ignoring case, and a library
                // that is already present is skipped whole: none of its versions or paths from
                // this key are merged in.
                var typeLibInfo = comSubSystem.TypeLibraries.FirstOrDefault(t => t.Id.ToString().Equals(typeLib.Name, StringComparison.OrdinalIgnoreCase));
                if (typeLibInfo == null)
                {
                    var newTypeLibInfo = new ComTypeLibrary(package)
                    {
                        Id = new ComGuid(typeLib.Name)
                    };

                    foreach (var version in typeLib.SubKeys)
                    {
                        var newVersion = new ComTypeLibraryVersion(package)
                        {
                            Name = Value(version, "@"),
                            HelpDirectory = { Unencoded = KeyValue(version, "HELPDIR", "@")},
                            Version = version.Name
                        };

                        // A FLAGS text such as "4" is cast to TypeLibraryFlags value 4; a missing
                        // or non-numeric text leaves Flags as the constructor left it.
                        int newFlags = 0;
                        if (int.TryParse(KeyValue(version, "FLAGS", "@"), out newFlags))
                        {
                            newVersion.Flags = (TypeLibraryFlags)newFlags;
                        }

                        foreach (var libPath in version.SubKeys)
                        {
                            // Only children whose names parse as a decimal ushort (0 to 65535)
                            // become paths, so siblings such as FLAGS and HELPDIR are passed over;
                            // a child named "409" gives Lcid 409.
                            ushort lcidValue;
                            if (ushort.TryParse(libPath.Name, out lcidValue))
                            {
                                var newLibPath = new ComTypeLibraryPath(package)
                                {
                                    Lcid = lcidValue,
                                    Path32 = { Unencoded = KeyValue(libPath, "win32", "@")},
                                    Path64 = { Unencoded = KeyValue(libPath, "win64", "@" )}
                                };
                                newVersion.LibraryPaths.Add(newLibPath);
                            }
                        }
                        newTypeLibInfo.Versions.Add(newVersion);
                    }

                    // The library is added only after all of its versions are built, so the
                    // subsystem never sees it half filled.
                    comSubSystem.Add(newTypeLibInfo);
                }
            }
        }

        /// <summary>
        /// Expects one child key per interface, named by its GUID; an interface already in the
        /// subsystem is skipped, and a null root adds nothing.
        /// </summary>
        public void InitComInterfaces(TRegKey rootKey, AppVPackage package)
        {
            if (rootKey == null)
            {
                return;
            }

            var comSubSystem = package.IntegrationSubsystems.ComSubsystem.Internal;
            foreach (var interfaceKey in rootKey.SubKeys)
            {
                var comInterface = comSubSystem.Interfaces.FirstOrDefault(t => interfaceKey.Name.Equals(t.Id.ToString(), StringComparison.OrdinalIgnoreCase));
                if (comInterface == null)
                {
                    var newInterface = new ComInterface(package)
                    {
                        Id = new ComGuid(interfaceKey.Name),
                        Description = Value(interfaceKey, "@"),
                        ProxyStubClassId = new ComGuid(KeyValue(interfaceKey, "ProxyStubClsid32", "@")),
                        TypeLibraryVersionNumber = KeyValue(interfaceKey, "TypeLib", "Version")
                    };

                    uint numMethods;
                    // uint.TryParse rejects negative or non-numeric text, leaving NumMethods unset
                    // in that case.
                    if (uint.TryParse(KeyValue(interfaceKey, "NumMethods", "@"), out numMethods))
                    {
                        newInterface.NumMethods = numMethods;
                    }

                    string typeLib = KeyValue(interfaceKey, "TypeLib", "@");

                    // When no TypeLib subkey exists, typeLib is null, Equals returns false for
                    // every library, and the link stays null.
                    newInterface.TypeLibrary = comSubSystem.TypeLibraries.FirstOrDefault(t => t.Id.ToString().Equals(typeLib, StringComparison.OrdinalIgnoreCase));

                    comSubSystem.Add(newInterface);
                }
            }
        }

        /// <summary>
        /// Turns each CLSID key under the root into a ComClass tagged with the given bitness.
        /// ProgIDs come only from progIds, and only those that a class names are added to the
        /// subsystem.
        /// </summary>
        public void InitClsIds(TRegKey rootKey, AppVPackage package, ComPlatform bitness, IEnumerable<ProgrammaticIdentifier> progIds)
        {
            // Each list pairs the target CLSID text with the class that names it; lists rather
            // than dictionaries keep duplicate targets, and all three are resolved after every
            // class has been added.
            List<KeyValuePair<string, ComClass>> oldClasses2NewClass = new List<KeyValuePair<string, ComClass>>();
            List<KeyValuePair<string, ComClass>> newClasses2OldClass = new List<KeyValuePair<string, ComClass>>();
            List<KeyValuePair<string, ComClass>> treatAsHistory = new List<KeyValuePair<string, ComClass>>();
            if (rootKey == null)
            {
                return;
            }

            var comSubSystem = package.IntegrationSubsystems.ComSubsystem.Internal;
            foreach (var comClassKey in rootKey.SubKeys)
            {
                var comClass = new ComClass(package);
                {
                    // An AppID that matches an existing AppId reuses it; otherwise a new AppId is
                    // created with the GUID text as its name and linked to the class without being
                    // added to the subsystem here.
                    string appId = Value(comClassKey, "AppID");
                    if (appId != null)
                    {
                        var app = comSubSystem.AppIds.FirstOrDefault(t => t.Id.ToString().Equals(appId, StringComparison.OrdinalIgnoreCase));
                        if (app != null)
                        {
                            comClass.AppId = app;
                        }
                        else
                        {
                            comClass.AppId = new AppId(package)
                            {
                                Id = new ComGuid(appId),
                                Name = appId
                            };
                        }

                    }
                }

                {
                    // Only recorded for now; an empty default value records nothing.
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("AutoConvertTo", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null && !string.IsNullOrEmpty(Value(keyNode, "@")))
                    {
                        oldClasses2NewClass.Add(new KeyValuePair<string, ComClass>(Value(keyNode, "@"), comClass));
                    }
                }

                {
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("AutoTreatAs", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null && !string.IsNullOrEmpty(Value(keyNode, "@")))
                    {
                        newClasses2OldClass.Add(new KeyValuePair<string, ComClass>(Value(keyNode, "@"), comClass));
                    }
                }

                // Reads the default values of AuxUserType\2 and AuxUserType\3.
                comClass.ShortDisplayName = KeyKeyValue(comClassKey, "AuxUserType", "2", "@");
                comClass.ApplicationName = KeyKeyValue(comClassKey, "AuxUserType", "3", "@");

                // The mere presence of a Control subkey sets the flag; its contents are not read.
                if (comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("Control", StringComparison.OrdinalIgnoreCase)) != null)
                {
                    comClass.IsActiveXControl = true;
                }

                {
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("Conversion", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null)
                    {
                        var conversion = new ComConversionInformation(package);
                        // Readable\Main is split on commas with no trimming and empty parts kept,
                        // so "a, b" gives "a" and " b", and "a,,b" gives three entries.
                        string readables = KeyKeyValue(keyNode, "Readable", "Main", "@");
                        if (readables != null)
                        {
                            foreach (string readable in readables.Split(new char[] { ',' }))
                            {
                                conversion.Readable.Add(readable);
                            }
                        }

                        string readableWritables = KeyKeyValue(keyNode, "Readwritable", "Main", "@");
                        if (readableWritables != null)
                        {
                            foreach (string readableWritable in readableWritables.Split(new char[] { ',' }))
                            {
                                conversion.ReadAndWritable.Add(readableWritable);
                            }
                        }

                        comClass.Conversion = conversion;
                    }
                }

                {
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("DataFormats", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null)
                    {
                        var dataFormat = new ComDataFormatInformation(package)
                        {
                            Default = KeyValue(keyNode, "DefaultFile", "@")
                        };

                        var getSetNode = keyNode.SubKeys.FirstOrDefault(t => t.Name.Equals("GetSet", StringComparison.OrdinalIgnoreCase));
                        if (getSetNode != null)
                        {
                            foreach (var format in getSetNode.SubKeys)
                            {
                                // Each GetSet child name must be an integer; a non-numeric name
                                // makes int.Parse throw, which ends the whole InitClsIds call with
                                // no later classes added.
                                dataFormat.Formats.Add(int.Parse(format.Name), Value(format, "@"));
                            }
                        }
                        comClass.DataFormats = dataFormat;
                    }
                }

                // These are assigned even when the subkey is missing, in which case the text is
                // null.
                comClass.DefaultIcon.Unencoded = KeyValue(comClassKey, "DefaultIcon", "@");
                comClass.InprocHandler.Unencoded = KeyValue(comClassKey, "InprocHandler32", "@");

                {
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("InProcServer32", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null)
                    {
                        ComThreadingMode threadingModel;
                        // ThreadingModel is optional in COM. It is parsed ignoring case, as the
                        // library's own reader does; a missing or unrecognized value leaves it
                        // unset and the in-process server is still recorded with its library path.
                        comClass.InprocServer = new ComInprocServer(package)
                        {
                            Library = { Unencoded = Value(keyNode, "@") },
                            ThreadingModel = Enum.TryParse(Value(keyNode, "ThreadingModel"), true, out threadingModel) ? threadingModel : (ComThreadingMode?)null
                        };
                    }
                }

                if (comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("Insertable", StringComparison.OrdinalIgnoreCase)) != null)
                {
                    comClass.IsInsertable = true;
                }

                // Checked after Insertable, so a key holding both subkeys ends with IsInsertable
                // false; with neither, the property keeps its initial value.
                if (comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("NotInsertable", StringComparison.OrdinalIgnoreCase)) != null)
                {
                    comClass.IsInsertable = false;
                }

                {
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("Interface", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null)
                    {
                        foreach (var ifaceKey in keyNode.SubKeys)
                        {
                            // The child key's name becomes the interface name, and its default
                            // value gives the interface GUID.
                            comClass.SupportedInterfaces.Add(new ComClassInterface(package)
                            {
                                Name = ifaceKey.Name,
                                InterfaceId = new ComGuid(Value(ifaceKey, "@"))
                            });
                        }
                    }
                }

                {
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("LocalServer32", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null)
                    {
                        comClass.LocalServer = new ComLocalServer(package)
                        {
                            Command = { Unencoded = Value(keyNode, "@") },
                            ServerExecutable = { Unencoded = Value(keyNode, "ServerExecutable") }
                        };
                    }
                }

                {
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("MiscStatus", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null)
                    {
                        var miscStatus = new ComOleMiscStatus(package);

                        int defaultValue;
                        // The default value becomes the general status; each numeric child named
                        // by an aspect, such as "1" holding "17", adds Aspects[(ComDvAspect)1] =
                        // 17, and a child with either part non-numeric is skipped.
                        if (int.TryParse(Value(keyNode, "@"), out defaultValue))
                        {
                            miscStatus.Default = (ComOleMiscCharacteristics)defaultValue;
                        }

                        foreach (var aspectNode in keyNode.SubKeys)
                        {
                            int aspectId;
                            int aspectValue;
                            if (int.TryParse(aspectNode.Name, out aspectId) && int.TryParse(Value(aspectNode, "@"), out aspectValue))
                            {
                                miscStatus.Aspects.Add((ComDvAspect)aspectId, (ComOleMiscCharacteristics)aspectValue);
                            }
                        }

                        comClass.MiscStatus = miscStatus;
                    }
                }

                {
                    // The ProgID text is read again for each candidate; with no ProgID subkey it
                    // is null and nothing matches. An unmatched name is dropped, and a matched one
                    // is added to the subsystem before being linked.
                    var progId = progIds.FirstOrDefault(t => t.Name.Equals(KeyValue(comClassKey, "ProgID", "@"), StringComparison.OrdinalIgnoreCase));
                    if (progId != null)
                    {
                        comSubSystem.Add(progId);
                        comClass.ProgId = progId;
                    }
                }

                comClass.ToolboxBitmap.Unencoded = KeyValue(comClassKey, "ToolboxBitmap32", "@");

                {
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("TreatAs", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null && !string.IsNullOrEmpty(Value(keyNode, "@")))
                    {
                        treatAsHistory.Add(new KeyValuePair<string, ComClass>(Value(keyNode, "@"), comClass));
                    }
                }

                {
                    // Each verb child name must be an integer; a non-numeric name makes int.Parse
                    // throw, ending the whole call.
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("verb", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null)
                    {
                        foreach (var verbNode in keyNode.SubKeys)
                        {
                            comClass.Verbs.Add(new OleVerb(package)
                            {
                                Index = int.Parse(verbNode.Name),
                                Value = Value(verbNode, "@")
                            });
                        }
                    }
                }

                comClass.Version = KeyValue(comClassKey, "Version", "@");
                {
                    var viProgId = KeyValue(comClassKey, "VersionIndependentProgID", "@");
                    if (!string.IsNullOrWhiteSpace(viProgId))
                    {
                        // Matches on either the ProgID's name or its friendly type name; unlike
                        // the ProgID above, a match is only linked, not added to the subsystem.
                        var progId = progIds.FirstOrDefault(t => viProgId.Equals(t.Name, StringComparison.OrdinalIgnoreCase) || viProgId.Equals(t.FriendlyTypeName.Unencoded, StringComparison.OrdinalIgnoreCase));
                        if (progId != null)
                        {
                            comClass.VersionIndependentProgId = progId;
                        }
                    }
                }

                // The class GUID comes from the key name itself, and the class name from its
                // default value.
                comClass.Id = new ComGuid(comClassKey.Name);
                comClass.Bitness = bitness;
                comClass.Name = Value(comClassKey, "@");
                comClass.DisplayName.Unencoded = Value(comClassKey, "DisplayName");

                string typeLib = KeyValue(comClassKey, "TypeLib", "@");
                // Resolves only against libraries already in the subsystem; a missing TypeLib
                // subkey leaves the link null.
                comClass.TypeLibrary = comSubSystem.TypeLibraries.FirstOrDefault(t => t.Id.ToString().Equals(typeLib, StringComparison.OrdinalIgnoreCase));

                // Any value named DisableLowILProcessIsolation with non-null text sets the flag,
                // whatever that text is.
                if (Value(comClassKey, "DisableLowILProcessIsolation") != null)
                {
                    comClass.DisableRunningInLowIntegrityLevel = true;
                }

                {
                    var keyNode = comClassKey.SubKeys.FirstOrDefault(t => t.Name.Equals("Implemented Categories", StringComparison.OrdinalIgnoreCase));
                    if (keyNode != null)
                    {
                        foreach (var catNode in keyNode.SubKeys)
                        {
                            // Each child key is named by a category GUID and its default value
                            // gives the category name.
                            comClass.ImplementedCategories.Add(new ComComponentCategory(package)
                            {
                                Class = new ComGuid(catNode.Name),
                                Name = Value(catNode, "@")
                            });
                        }
                    }
                }

                // Add returns the instance the subsystem keeps, which may differ from comClass.
                // Entries this iteration made in the three lists are switched to it, found by
                // reference, so the later resolution sets links on the stored class.
                var addedClass = comSubSystem.Add(comClass);
                foreach (var list in new[] { oldClasses2NewClass, newClasses2OldClass, treatAsHistory })
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (ReferenceEquals(list[i].Value, comClass))
                        {
                            list[i] = new KeyValuePair<string, ComClass>(list[i].Key, addedClass);
                        }
                    }
                }

                comClass = addedClass;
                // Bitness is set again because the returned instance may be one that was not built
                // in this iteration.
                comClass.Bitness = bitness;
            }

            // Runs only after every class key has been added, so a target CLSID defined later in
            // the same root key is found by InitComClassProperty.
            foreach (var oldClassNewClassInfo in oldClasses2NewClass)
            {
                oldClassNewClassInfo.Value.AutoConvertTo = InitComClassProperty(comSubSystem, package, oldClassNewClassInfo.Key, oldClassNewClassInfo.Value);
            }

            foreach (var newClassOldClassInfo in newClasses2OldClass)
            {
                newClassOldClassInfo.Value.AutoTreatAs = InitComClassProperty(comSubSystem, package, newClassOldClassInfo.Key, newClassOldClassInfo.Value);
            }

            foreach (var treatAsHistoryInfo in treatAsHistory)
            {
                treatAsHistoryInfo.Value.TreatAs = InitComClassProperty(comSubSystem, package, treatAsHistoryInfo.Key, treatAsHistoryInfo.Value);
            }
        }

        /// <summary>
        /// Returns the subsystem class whose GUID string matches key, ignoring case. If there is
        /// none, it marks the referring class as external to the package and returns a new ComClass
        /// carrying only that GUID. That new class is not added to the subsystem, so two classes
        /// naming the same missing target get separate instances.
        /// </summary>
        private ComClass InitComClassProperty(ComSubsystem comSubSystem, AppVPackage package, string key, ComClass referringClass)
        {
            var existingClass = comSubSystem.Classes.FirstOrDefault(t => key.Equals(t.Id.ToString(), StringComparison.OrdinalIgnoreCase));
            if (existingClass != null)
            {
                return existingClass;
            }
            else
            {
                referringClass.IsExternalToAppVPackage = true;
                return new ComClass(package) { Id = new ComGuid(key) };
            }
        }

        /// <summary>
        /// Returns null for a null key or an empty value name. A name match ignoring case is tried
        /// first; for "@" a value with the exact empty name is tried next, so a value literally
        /// named "@" takes precedence over it.
        /// </summary>
        public static string Value(TRegKey regKey, string value)
        {
            if (regKey != null)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    var keyValue = regKey.Values.FirstOrDefault(t => t.Name.Equals(value, StringComparison.OrdinalIgnoreCase));
                    if (keyValue != null)
                    {
                        return keyValue.Text;
                    }
                    else
                    {
                        if (value == "@")
                        {
                            keyValue = regKey.Values.FirstOrDefault(t => t.Name.Equals(""));
                            if (keyValue != null)
                            {
                                return keyValue.Text;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A missing subkey is passed on as null, and Value then returns null, so callers get null
        /// for any absent step without a separate check.
        /// </summary>
        public static string KeyValue(TRegKey regKey, string subKey1, string value)
        {
            if (regKey != null)
            {
                if (!string.IsNullOrEmpty(subKey1))
                {
                    var subKey = regKey.SubKeys.FirstOrDefault(t => t.Name.Equals(subKey1, StringComparison.OrdinalIgnoreCase));
                    return Value(subKey, value);
                }
            }
            return null;
        }

        /// <summary>
        /// For example, (key, "AuxUserType", "2", "@") returns the default value of
        /// key\AuxUserType\2, or null if either subkey or the value is missing.
        /// </summary>
        public static string KeyKeyValue(TRegKey regKey, string subKey1, string subKey2, string value)
        {
            if (regKey != null)
            {
                if (!string.IsNullOrEmpty(subKey1))
                {
                    var subKey = regKey.SubKeys.FirstOrDefault(t => t.Name.Equals(subKey1, StringComparison.OrdinalIgnoreCase));
                    return KeyValue(subKey, subKey2, value);
                }
            }
            return null;
        }
    }
}
