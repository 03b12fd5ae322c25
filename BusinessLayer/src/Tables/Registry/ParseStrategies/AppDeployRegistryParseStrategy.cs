/*
 * Builds registry rows from a snapshot XML whose RegistrySystem/AddedItems and ModifiedItems
 * sections list key paths and value names, reading each value's data and kind from the registry of
 * the machine the code runs on. Parse runs two passes. ParseIt stores values under keys left as
 * written; ParseDouble then takes the class-root and service-account user keys that ParseIt
 * skipped, remaps them to HKEY_CLASSES_ROOT or HKEY_CURRENT_USER, and drops any whose record hash
 * was already seen. The _regs hash set carries state between the passes and exists only while
 * Parse runs, and values that hold drive paths are routed through ComponentIdentifier to pick a
 * component and rewrite the path.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using GalaSoft.MvvmLight.Messaging;
using BusinessLayer.Common.Events;
using Microsoft.Win32;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using System.Collections.Generic;

namespace BusinessLayer.Tables.Registry.ParseStrategies
{
    internal class AppDeployRegistryParseStrategy : RegistryBase,
        IRegistryParseStrategy
    {
        /// <summary>
        /// Holds hashes of the stored records, used by ParseDouble to skip a remapped value that
        /// matches one already present. Parse fills it after the first pass and sets it back to
        /// null at the end, so ParseDouble needs it filled before it is called.
        /// </summary>
        protected HashSet<int> _regs;
        
        public void Parse(XDocument document)
        {
            // A document with no root element adds nothing and also skips ActiveSetup and
            // SetComponents.
            if (document.Root != null)
            {
                // TestGuid is rebuilt on each Parse call with IgnorePatternWhitespace, so
                // whitespace inside the ValidGuid pattern is not matched literally.
                TestGuid = new Regex(ValidGuid, RegexOptions.IgnorePatternWhitespace);
                // AddedItems is read before ModifiedItems in both passes, and ModifiedItems rows
                // are stamped with Never_Overwrite_File instead of Bitness_32.
                ParseIt(document, "./RegistrySystem/AddedItems");
                ParseIt(document, "./RegistrySystem/ModifiedItems");
                // The hash set is built only after both first-pass calls, so it covers every
                // record in Values at that point, including those ParseIt just stored.
                _regs = new HashSet<int>();
                foreach (var rec in Values)
                {
                    _regs.Add(rec.HashCode);
                }
                // The second pass must follow the hash collection. It only adds remapped values
                // whose hash is new and records each new hash, so HKLM\SOFTWARE\CLASSES\.txt and
                // HKCU\SOFTWARE\CLASSES\.txt, which both become HKEY_CLASSES_ROOT\.txt, are stored
                // once when their hashes agree.
                ParseDouble(document, "./RegistrySystem/AddedItems");
                ParseDouble(document, "./RegistrySystem/ModifiedItems");

                // ActiveSetup and component assignment run once both passes have filled the table,
                // and _regs is released only after them.
                ActiveSetup();
                RegistryParsing.SetComponents();
                _regs = null;
            }
        }

        ///<summary>
        /// Parses the registry
        ///</summary>
        ///<param name="document"></param>
        ///<param name="path"></param>
        public void ParseIt(XDocument document, string path)
        {
            // rem holds the current key path so the catch block can log which key failed. remName
            // holds the last Name attribute read and carries over to later values that have none.
            string rem = "";
            string remName = "";
            // regDataType is declared once per call and is only changed by RegistryValueSet when a
            // value is found in the live registry, so a value missing there keeps the kind of the
            // last value that was found.
            RegistryValueKind regDataType = RegistryValueKind.String;
            ComponentAttributes bitness = ComponentAttributes.Bitness_32;
            
            // Any exception ends the whole pass over this path: rows stored so far stay, the
            // remaining entries are not read, and the error is reported in the catch block.
            try
            {
                if (path.EndsWith("/ModifiedItems"))
                {
                    bitness = ComponentAttributes.Never_Overwrite_File;
                }
                // Keys
                foreach (
                    XElement keys in document.Root.XPathSelectElements(path))
                {
                    // Keys
                    foreach (XNode key in keys.Nodes())
                    {
                        // The walk goes path element, then group elements, then one element per
                        // registry key whose first attribute holds the key path, then one element
                        // per value carrying Name and Type attributes; non-element nodes at the
                        // group level are skipped.
                        if (key.NodeType == XmlNodeType.Element)
                        {
                            // Original key value names
                            foreach (XNode keyvalue in ((XElement) key).Nodes())
                            {
                                // Keys
                                rem = RegistryKeyValue(((XElement) keyvalue).FirstAttribute.Value);
                                RegistryRoots root = RegistryRoots.Unknown;
                                string regpath = "";
                                // Prefix checks run on an upper-cased copy so they ignore case,
                                // while rem keeps the original spelling for later use.
                                string regKeyValue = rem.ToUpper();
                                
                                // The OR reduces to its second side, because a key that does not
                                // start with HKEY_USERS also fails every HKEY_USERS\... test. A
                                // key is therefore parsed here unless it starts with
                                // HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES\,
                                // HKEY_CURRENT_USER\SOFTWARE\CLASSES\, or HKEY_USERS\ followed by
                                // .DEFAULT, S-1-5-18, S-1-5-19 or S-1-5-20; those are exactly the
                                // keys ParseDouble remaps. Other HKEY_USERS keys, such as one
                                // under a user SID, pass through unchanged.
                                if(
                                    // all HKEY_USERS\S-1-5-18, etc should be HKEY_USERS
                                    (!regKeyValue.StartsWith("HKEY_USERS")
                                    // HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES should be HKEY_CLASSES_ROOT
                                    && !regKeyValue.StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\CLASSES\\")
                                    // HKEY_CURRENT_USER\SOFTWARE\CLASSES should be HKEY_CLASSES_ROOT
                                    && !regKeyValue.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\CLASSES\\"))
                                    || (// skip already remapped ones
                                    !regKeyValue.StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\CLASSES\\")
                                    && !regKeyValue.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\CLASSES\\")
                                    && !regKeyValue.StartsWith("HKEY_USERS\\.DEFAULT\\")
                                    && !regKeyValue.StartsWith("HKEY_USERS\\S-1-5-18\\")
                                    && !regKeyValue.StartsWith("HKEY_USERS\\S-1-5-19\\")
                                    && !regKeyValue.StartsWith("HKEY_USERS\\S-1-5-20\\"))
                                    )
                                {
                                    // RegistryRootSet splits rem into a root and a path. The
                                    // exclusion test then runs on the full key text and skips
                                    // every value under an excluded key.
                                    RegistryRootSet(rem, ref regpath, ref root);
                                    if (IsRegKeyExcluded(rem))
                                    {
                                        continue;
                                    }

                                    // Original values
                                    //
                                    if (keyvalue.NodeType == XmlNodeType.Element)
                                    {
                                        foreach (XNode keyval in ((XElement)keyvalue).Nodes())
                                        {

                                            string name = "";
                                            string value_type = "";

                                            // Keys
                                            if (((XElement)keyval).FirstAttribute.Name.LocalName.CompareTo("Name") == 0)
                                            {
                                                // Name
                                                name = ((XElement)keyval).FirstAttribute.Value;
                                                // remName is only updated when the first attribute
                                                // is Name. It keeps the raw spelling, such as @ or a
                                                // quoted name, while name is normalised by
                                                // RegistryValueSet.
                                                remName = name;
                                            }
                                            // Values
                                            if (((XElement)keyval).Attribute("Type") != null)
                                            {
                                                // Type
                                                value_type = ((XElement)keyval).Attribute("Type").Value;

                                            }

                                            string realValue = "";
                                            // RegistryValueSet reads the value from the local
                                            // registry. It hands name back normalised (@ becomes
                                            // empty, quotes removed), puts the raw data in
                                            // realValue and sets regDataType to the value's kind.
                                            string value = RegistryValueSet(rem, ref name, value_type, regpath, root, ref realValue, ref regDataType);
                                            // Values that IsDarwinDescriptor flags are skipped
                                            // without a row.
                                            if (IsDarwinDescriptor(regpath, root, name, regDataType, value))
                                            {
                                                continue;
                                            }
                                            string formattedRealValue = RegistryStringValue(realValue);

                                            // The tests use verbatim strings, so :\\ means a colon
                                            // followed by two backslashes; C:\\Program Files\\App
                                            // becomes C:\Program Files\App.
                                            if (value.Contains(@":\\") && value.Contains(@"\\"))
                                            {
                                                value = value.Replace(@"\\", @"\");
                                            }

                                            // Each value gets its own new row identifier, which is
                                            // also passed to every ComponentIdentifier call for
                                            // that value.
                                            Identifier id = NewUniqueKey(DefaultRegistry);
                                            // shcut stays null unless a ComponentIdentifier call
                                            // sets it through its ref parameter.
                                            Identifier shcut = null;
                                            Identifier cmpId;

                                            // if the real value contains a file and the value doesn't we use the right one;
                                            if (formattedRealValue.Contains(@":\") && formattedRealValue.IndexOf(@":\") == 1)
                                            {
                                                // several files separated by [~] or ;
                                                if(formattedRealValue.Contains(@"[~]") || formattedRealValue.Contains(@";"))
                                                {
                                                    string fi = "";
                                                    bool done = false;
                                                    // cmpId starts at the default and takes each
                                                    // non-default component found, so the last segment
                                                    // that yields one decides the row's component.
                                                    cmpId = DefaultComponentId;
                                                    string uci = formattedRealValue;
                                                    // Splits the real value on [~] first, then on ;.
                                                    // Traced for C:\a.dll[~]D:\b.dll: pass one sets fi
                                                    // to C:\a.dll, leaves D:\b.dll in uci, sets done,
                                                    // and at the end fi takes uci. Pass two finds no
                                                    // separator, sees done, empties uci and still
                                                    // handles fi = D:\b.dll, after which the loop ends.
                                                    while (uci.Contains(@":\"))
                                                    {
                                                        if (uci.Contains(@"[~]"))
                                                        {
                                                            fi = uci.Substring(0, uci.IndexOf(@"[~]"));
                                                            uci = uci.Substring(fi.Length + 3);
                                                            if (!uci.Contains(@"[~]"))
                                                            {
                                                                done = true;
                                                            }
                                                        }
                                                        else if (uci.Contains(@";"))
                                                        {
                                                            fi = uci.Substring(0, uci.IndexOf(@";"));
                                                            uci = uci.Substring(fi.Length + 1);
                                                            if (!uci.Contains(@";"))
                                                            {
                                                                done = true;
                                                            }
                                                        }
                                                        else if(done)
                                                        {
                                                            uci = "";
                                                        }

                                                        if(fi.Contains(@":\"))
                                                        {
                                                            string filename = fi;
                                                            Identifier ret = ComponentIdentifier(rem, root, ref filename, fi, id, bitness, ref shcut);
                                                            // The rewritten path replaces the segment's text in
                                                            // value. Segments come from the formatted real
                                                            // value, so value is unchanged wherever its spelling
                                                            // differs.
                                                            value = value.Replace(fi, filename);
                                                            if (ret != DefaultComponentId)
                                                            {
                                                                cmpId = ret;
                                                            }
                                                        }
                                                        // Carrying the remainder into fi lets the last
                                                        // segment, which has no separator after it, be
                                                        // handled on the final pass.
                                                        fi = uci;
                                                    }
                                                }
                                                else
                                                {
                                                    // In the single-path case, the first call may
                                                    // rewrite value and sets the row component. The loop
                                                    // then takes the text from the character before each
                                                    // remaining :\ to the end, runs it through
                                                    // ComponentIdentifier and splices the result back.
                                                    // It ends only once the rewrites leave no :\ in
                                                    // value.
                                                    cmpId = ComponentIdentifier(rem, root, ref value, formattedRealValue, id, bitness, ref shcut);
                                                    while (value.Contains(@":\"))
                                                    {
                                                        // workaround - only get first component id. 
                                                        // not optimal but because we use dll to write the regs the KeyPath doesn't really matter
                                                        Identifier sh = null;
                                                        // IndexOf minus one points at the drive letter, so
                                                        // for the value run C:\x.exe, nom is C:\x.exe. A :\
                                                        // at the very start gives an index of -1, and
                                                        // Substring then throws, ending the pass through the
                                                        // catch block.
                                                        string nom = value.Substring(value.IndexOf(@":\") - 1);
                                                        string nnom = nom;
                                                        // Once a non-default component is known, later calls
                                                        // contribute only their rewrite and shortcut; a
                                                        // later call sets cmpId only while it is still the
                                                        // default.
                                                        if(cmpId != DefaultComponentId)
                                                        {
                                                            ComponentIdentifier(rem, root, ref nnom, RegistryStringValue(nnom), id, bitness, ref sh);
                                                        }
                                                        else
                                                        {
                                                            cmpId = ComponentIdentifier(rem, root, ref nnom, RegistryStringValue(nnom), id, bitness, ref sh);
                                                        }
                                                        // The row keeps the first shortcut found in this
                                                        // loop, and later ones are dropped.
                                                        if (sh != null && shcut == null)
                                                        {
                                                            shcut = sh;
                                                        }
                                                        value = value.Replace(nom, nnom);
                                                    }
                                                }
                                            }
                                            // if the value has a file and the real value doesn't we leave it like it is.
                                            else
                                            {
                                                // The real value has no leading drive path, so the
                                                // value name is tested instead. A name such as
                                                // C:\App\a.dll is routed through ComponentIdentifier
                                                // and may be rewritten, while any other row falls
                                                // back to the default component.
                                                if (name.Contains(@":\") && name.IndexOf(@":\") == 1)
                                                {
                                                    cmpId = ComponentIdentifier(rem, root, ref name, name, id, bitness, ref shcut);
                                                }
                                                else
                                                {
                                                    cmpId = DefaultComponentId;
                                                }
                                                // Here RemoveReservedSymbols also runs on
                                                // MultiString values, with the flag true;
                                                // ParseDouble leaves those values as read.
                                                value = RemoveReservedSymbols(value, regDataType == Microsoft.Win32.RegistryValueKind.MultiString);
                                            } 

                                            Formatted val = new Formatted(value);

                                            RegistryRecord n;
                                            // The row is stored under its new id, and its hash is
                                            // cached on the record, where Parse later copies it
                                            // into _regs.
                                            this[id] = n = new RegistryRecord(
                                                id, root, new RegPath(regpath),
                                                new Formatted(name), val,
                                                cmpId, remName, realValue, formattedRealValue, bitness,
                                                shcut);
                                            n.HashCode = n.GetHashCode();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, ex.Message, ""));
                    Logger.Log(LogLevel.Warn,
                               string.Format("{0}\n {1}\n {2}\n*************************************************************************\n",
                               ex.Message, rem, ex.StackTrace));
            }
        }

        ///<summary>
        /// Parses the registry updating duplicated legacy keys
        ///</summary>
        ///<param name="document"></param>
        ///<param name="path"></param>
        public void ParseDouble(XDocument document, string path)
        {
            // Follows ParseIt for the keys it skipped, using the same XML walk, bitness rule,
            // value reading and path handling. It adds a remap step before the value is read and a
            // duplicate check after.
            string rem = "";
            string remName = "";
            RegistryValueKind regDataType = RegistryValueKind.String;
            ComponentAttributes bitness = ComponentAttributes.Bitness_32;

            try
            {
                if (path.EndsWith("/ModifiedItems"))
                {
                    bitness = ComponentAttributes.Never_Overwrite_File;
                }
                // Keys
                foreach (
                    XElement keys in document.Root.XPathSelectElements(path))
                {
                    // Keys
                    foreach (XNode key in keys.Nodes())
                    {
                        if (key.NodeType == XmlNodeType.Element)
                        {
                            // Original key value names
                            foreach (XNode keyvalue in ((XElement)key).Nodes())
                            {
                                // Keys
                                rem = RegistryKeyValue(((XElement)keyvalue).FirstAttribute.Value);
                                RegistryRoots root = RegistryRoots.Unknown;
                                string regpath = "";
                                string regKeyValue = rem.ToUpper();

                                // Keys outside HKEY_USERS and the two SOFTWARE\CLASSES prefixes
                                // were already stored by ParseIt and are skipped here.
                                if (
                                    // all HKEY_USERS\S-1-5-18, etc should be HKEY_USERS
                                    !regKeyValue.StartsWith("HKEY_USERS")
                                    // HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES should be HKEY_CLASSES_ROOT
                                    && !regKeyValue.StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\CLASSES\\")
                                    // HKEY_CURRENT_USER\SOFTWARE\CLASSES should be HKEY_CLASSES_ROOT
                                    && !regKeyValue.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\CLASSES\\")
                                    )
                                {
                                    continue;
                                }
                                // HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES should be HKEY_CLASSES_ROOT
                                else if (regKeyValue.StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\CLASSES\\"))
                                {
                                    // HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES\ is 36 characters, so
                                    // the whole prefix including its last backslash is dropped:
                                    // HKEY_LOCAL_MACHINE\SOFTWARE\CLASSES\.txt becomes
                                    // HKEY_CLASSES_ROOT\.txt. The cut is taken from rem, so the
                                    // rest keeps its original case.
                                    rem = "HKEY_CLASSES_ROOT\\" + rem.Substring(36);
                                }
                                // HKEY_CURRENT_USER\SOFTWARE\CLASSES should be HKEY_CLASSES_ROOT
                                else if (regKeyValue.StartsWith("HKEY_CURRENT_USER\\SOFTWARE\\CLASSES\\"))
                                {
                                    // HKEY_CURRENT_USER\SOFTWARE\CLASSES\ is 35 characters, giving
                                    // the same HKEY_CLASSES_ROOT form for per-user class keys.
                                    rem = "HKEY_CLASSES_ROOT\\" + rem.Substring(35);
                                }
                                else if (regKeyValue.StartsWith("HKEY_USERS\\.DEFAULT\\")
                                    || regKeyValue.StartsWith("HKEY_USERS\\S-1-5-18\\")
                                    || regKeyValue.StartsWith("HKEY_USERS\\S-1-5-19\\")
                                    || regKeyValue.StartsWith("HKEY_USERS\\S-1-5-20\\"))
                                {
                                    // Each of these four prefixes is 20 characters. Cutting at 19
                                    // keeps the backslash, so HKEY_USERS\S-1-5-18\Software\X
                                    // becomes HKEY_CURRENT_USER\Software\X.
                                    rem = "HKEY_CURRENT_USER" + rem.Substring(19);
                                }
                                else
                                {
                                    // Any other HKEY_USERS key, such as one under a user SID, was
                                    // kept as written by ParseIt and is not added again.
                                    continue;
                                }

                                RegistryRootSet(rem, ref regpath, ref root);
                                if (IsRegKeyExcluded(rem))
                                {
                                    continue;
                                }

                                // Original values
                                //
                                if (keyvalue.NodeType == XmlNodeType.Element)
                                {
                                    foreach (XNode keyval in ((XElement)keyvalue).Nodes())
                                    {
                                        string name = "";
                                        string value_type = "";
                                        
                                        // Keys
                                        if (((XElement)keyval).FirstAttribute.Name.LocalName.CompareTo("Name") == 0)
                                        {
                                            // Name
                                            name = ((XElement)keyval).FirstAttribute.Value;
                                            remName = name;
                                        }
                                        // Values
                                        if (((XElement)keyval).Attribute("Type") != null)
                                        {
                                            // Type
                                            value_type = ((XElement)keyval).Attribute("Type").Value;

                                        }

                                        string realValue = "";
                                        string value = RegistryValueSet(rem, ref name, value_type, regpath, root, ref realValue, ref regDataType);
                                        if (IsDarwinDescriptor(regpath, root, name, regDataType, value))
                                        {
                                            continue;
                                        }
                                        // A probe record holding only root, path, the remembered
                                        // name and bitness is hashed. The value is skipped when
                                        // that hash is already in _regs, so whether a match is
                                        // found depends on which fields RegistryRecord.GetHashCode
                                        // uses.
                                        var ret = new RegistryRecord(null, root, new RegPath(regpath),
                                                                     null, null,
                                                                     null, remName, null, null, bitness,
                                                                     null);
                                        if(_regs.Contains(ret.GetHashCode()))
                                        {
                                            continue;
                                        }
                                        string formattedRealValue = RegistryStringValue(realValue);

                                        Identifier id = NewUniqueKey(DefaultRegistry);
                                        Identifier shcut = null;
                                        Identifier cmpId;

                                        // if the real value contains a file and the value doesn't we use the right one;
                                        if (formattedRealValue.Contains(@":\") && formattedRealValue.IndexOf(@":\") == 1)
                                        {
                                            // several files separated by [~] or ;
                                            if (formattedRealValue.Contains(@"[~]") || formattedRealValue.Contains(@";"))
                                            {
                                                string fi = "";
                                                bool done = false;
                                                cmpId = DefaultComponentId;
                                                string uci = formattedRealValue;
                                                while (uci.Contains(@":\"))
                                                {
                                                    if (uci.Contains(@"[~]"))
                                                    {
                                                        fi = uci.Substring(0, uci.IndexOf(@"[~]"));
                                                        uci = uci.Substring(fi.Length + 3);
                                                        if (!uci.Contains(@"[~]"))
                                                        {
                                                            done = true;
                                                        }
                                                    }
                                                    else if (uci.Contains(@";"))
                                                    {
                                                        fi = uci.Substring(0, uci.IndexOf(@";"));
                                                        uci = uci.Substring(fi.Length + 1);
                                                        if (!uci.Contains(@";"))
                                                        {
                                                            done = true;
                                                        }
                                                    }
                                                    else if (done)
                                                    {
                                                        uci = "";
                                                    }

                                                    if (fi.Contains(@":\"))
                                                    {
                                                        string filename = fi;
                                                        Identifier ret2 = ComponentIdentifier(rem, root, ref filename, fi, id, bitness, ref shcut);
                                                        value = value.Replace(fi, filename);
                                                        if (ret2 != DefaultComponentId)
                                                        {
                                                            cmpId = ret2;
                                                        }
                                                    }
                                                    fi = uci;
                                                }
                                            }
                                            else
                                            {
                                                cmpId = ComponentIdentifier(rem, root, ref value, formattedRealValue, id, bitness, ref shcut);
                                                while (value.Contains(@":\"))
                                                {
                                                    // workaround - only get first component id. 
                                                    // not optimal but because we use dll to write the regs the KeyPath doesn't really matter
                                                    Identifier sh = null;
                                                    string nom = value.Substring(value.IndexOf(@":\") - 1);
                                                    string nnom = nom;
                                                    if (cmpId != DefaultComponentId)
                                                    {
                                                        ComponentIdentifier(rem, root, ref nnom, RegistryStringValue(nnom), id, bitness, ref sh);
                                                    }
                                                    else
                                                    {
                                                        cmpId = ComponentIdentifier(rem, root, ref nnom, RegistryStringValue(nnom), id, bitness, ref sh);
                                                    }
                                                    if (sh != null && shcut == null)
                                                    {
                                                        shcut = sh;
                                                    }
                                                    value = value.Replace(nom, nnom);
                                                }
                                            }
                                        }
                                        // if the value has a file and the real value doesn't we leave it like it is.
                                        else
                                        {
                                            if (name.Contains(@":\") && name.IndexOf(@":\") == 1)
                                            {
                                                cmpId = ComponentIdentifier(rem, root, ref name, name, id, bitness, ref shcut);
                                            }
                                            else
                                            {
                                                cmpId = DefaultComponentId;
                                            }
                                            // chop up MultiStrings in the row instead of communicating with a Dll
                                            if (regDataType != RegistryValueKind.MultiString)
                                            {
                                                // The flag passed here is always false, because
                                                // MultiString values never reach this call; their
                                                // [~]-joined text is stored as read.
                                                value = RemoveReservedSymbols(value, regDataType == Microsoft.Win32.RegistryValueKind.MultiString);
                                            }
                                        }

                                        Formatted val = new Formatted(value);

                                        RegistryRecord n;
                                        this[id] = n = new RegistryRecord(
                                            id, root, new RegPath(regpath),
                                            new Formatted(name), val,
                                            cmpId, remName, realValue, formattedRealValue, bitness,
                                            shcut);
                                        n.HashCode = n.GetHashCode();
                                        // Adding the new hash lets this pass skip a second key
                                        // that remaps to the same place, or the same key met again
                                        // in ModifiedItems after AddedItems.
                                        _regs.Add(n.HashCode);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports the failure the same way ParseIt does, naming the key being processed.
                Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Information, ex.Message, ""));
                Logger.Log(LogLevel.Warn,
                           string.Format("{0}\n {1}\n {2}\n*************************************************************************\n",
                           ex.Message, rem, ex.StackTrace));
            }
        }

        ///<summary>
        /// Gets the value of a Windows Registry Key
        ///</summary>
        ///<param name="regkey"></param>
        ///<param name="value_name"></param>
        ///<param name="key"></param>
        ///<param name="value_type"></param>
        ///<param name="root"></param>
        ///<returns></returns>
        public string RegistryValueSet(string regkey, ref string value_name, string value_type, string key, RegistryRoots root, ref string realValue, ref RegistryValueKind val_kind)
        {
            // val stays empty, and realValue and val_kind keep the caller's values, when the root
            // is not one of the four mapped hives, the key does not exist or the value name is
            // absent.
            string val = "";
            // @ stands for the key's default value, which is read under the empty name. Other
            // names lose their double quotes and surrounding spaces, and the caller sees this form
            // through the ref parameter.
            if (value_name.CompareTo("@") == 0)
            {
                value_name = string.Empty;
            }
            else
            {
                value_name = value_name.Replace("\"", "");
                value_name = value_name.Replace('"', ' ');
                value_name = value_name.Trim();
            }

            RegistryKey hWndRegKey;
            // Only these four roots are opened, on the registry of the machine running the code;
            // an Unknown or other root yields no value.
            switch (root)
            {
                case RegistryRoots.ClassesRoot:
                    hWndRegKey = Microsoft.Win32.Registry.ClassesRoot;
                    break;
                case RegistryRoots.CurrentUser:
                    hWndRegKey = Microsoft.Win32.Registry.CurrentUser;
                    break;
                case RegistryRoots.LocalMachine:
                    hWndRegKey = Microsoft.Win32.Registry.LocalMachine;
                    break;
                case RegistryRoots.Users:
                    hWndRegKey = Microsoft.Win32.Registry.Users;
                    break;
                default:
                    hWndRegKey = null;
                    break;
            }
            if (hWndRegKey != null)
            {
                // OpenSubKey opens the key for reading. The name is matched against GetValueNames
                // with case-sensitive string equality, so it must be spelled exactly as stored.
                RegistryKey subKey = hWndRegKey.OpenSubKey(key);

                if (subKey != null && subKey.GetValueNames().Contains(value_name))
                {
                    val_kind = subKey.GetValueKind(value_name);
                    // Each kind is written into val in the Windows Installer Registry-table
                    // notation, while realValue keeps the plain data. A DWORD of 42 gives val #42
                    // and realValue 42, and bytes 0A FF give #x0aff and 0aff. An expandable string
                    // gets #%, and a multi-string {a, b} becomes a[~]b in both.
                    switch (subKey.GetValueKind(value_name))
                    {
                        case RegistryValueKind.Binary:
                            var hex = new System.Text.StringBuilder();
                            var bin = (byte[])subKey.GetValue(value_name);
                            foreach (byte t in bin)
                            {
                                hex.Append(t.ToString("x2"));
                            }

                            val = "#x" + hex;
                            realValue = hex.ToString();
                            break;
                        case RegistryValueKind.DWord:
                            val = "#" + subKey.GetValue(value_name);
                            realValue = ((Int32)subKey.GetValue(value_name)).ToString();
                            break;
                        case RegistryValueKind.QWord:
                            val = "#" + subKey.GetValue(value_name);
                            realValue = ((Int64)subKey.GetValue(value_name)).ToString();
                            break;
                        case RegistryValueKind.ExpandString:
                            val = @"#%" + (string)subKey.GetValue(value_name);
                            realValue = (string)subKey.GetValue(value_name);
                            break;
                        case RegistryValueKind.MultiString:
                            var s = (string[])subKey.GetValue(value_name);
                            for (int i = 0; i < s.Length; i++)
                            {
                                if (i != 0) val += "[~]";
                                val += s[i];
                            }
                            realValue = val;
                            break;
                        default:
                            // Plain strings and any other kind are cast to string and used as both
                            // val and realValue.
                            val = (string)subKey.GetValue(value_name);
                            realValue = val;
                            break;

                    }
                    subKey.Close();
                }
                hWndRegKey.Close();
            }

            // A null from the default branch becomes empty. Anything else is trimmed, so realValue
            // may keep spaces that val loses.
            if (val == null)
            {
                val = string.Empty;
            }
            else
            {
                // Leading and trailing whitespace in the value is trimmed.
                val = val.Trim();
                // Not sure why but there is some reason this is the way it is
                if (realValue.Length > 1 && realValue.StartsWith("#") && val_kind != RegistryValueKind.DWord && val_kind != RegistryValueKind.QWord && val_kind != RegistryValueKind.Binary && !realValue.Substring(1).StartsWith("#") && !val.StartsWith("##"))
                {
                    val = "#" + val;
                }
                
            }
            return val;
        }
    }
}
