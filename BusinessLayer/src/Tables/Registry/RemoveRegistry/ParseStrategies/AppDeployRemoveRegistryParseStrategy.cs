/*
 * Turns the RegistrySystem/DeletedItems section of a snapshot XML into RemoveRegistry rows, one
 * per listed value, each with a new identifier and the root and key split from its key entry's
 * first attribute. All rows share one RemoveRegistry component. The first value creates that
 * component, with a key-path registry row under HKEY_LOCAL_MACHINE that is reused if already
 * present. The root and key fields are reset and filled per key entry and read when each of its
 * values is stored.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using BusinessLayer.Common.Events;
using VALVINEX.Common.MsiDllWrapper;
using GalaSoft.MvvmLight.Messaging;
using System.Linq;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies
{
    internal class AppDeployRemoveRegistryParseStrategy : RemoveRegistryBase,
        IRemoveRegistryParseStrategy
    {
        /// <summary>
        /// Set by the parameterless RegistryRootSet; after Parse they still hold the last entry's
        /// values.
        /// </summary>
        private string key;
        private RegistryRoots root;

        public void Parse(XDocument document)
        {
            string rem = "";
            if (document.Root != null)
            {
                // Any exception stops the walk. Rows stored so far remain, and only an information
                // message naming the failing key is sent, with no log-file entry.
                try
                {
                    // Removed Keys
                    foreach (
                        XElement delKeys in document.Root.XPathSelectElements("./RegistrySystem/DeletedItems"))
                    {
                       
                        foreach (XNode todel in delKeys.Nodes())
                        {
                            if (todel.NodeType == XmlNodeType.Element)
                                foreach (XNode del in ((XElement) todel).Nodes())
                                {
                                  
                                    // The entry's key text goes through RegistryStringValue before
                                    // the root is split off.
                                    rem = RegistryStringValue(((XElement)del).FirstAttribute.Value);
                                    // Resetting first means an entry with an unrecognised root
                                    // gets Unknown and an empty key instead of the previous
                                    // entry's values.
                                    root = RegistryRoots.Unknown;
                                    key = "";
                                    RegistryRootSet(rem);

                                    if (del.NodeType == XmlNodeType.Element)
                                    {
                                        
                                        foreach (XNode delval in ((XElement)del).Nodes())
                                        {
                                            
                                            string name = "";

                                            // Keys
                                            if (((XElement)delval).FirstAttribute.Name.LocalName.CompareTo("Name") == 0)
                                            {
                                                name = ((XElement) delval).FirstAttribute.Value;
                                            }

                                            // Name
                                            if (name.CompareTo("@") == 0)
                                            {
                                                name = string.Empty;
                                            }
                                            else
                                            {
                                                name = name.Replace("\"", "");
                                            }
                                            // The row id is taken for every value.
                                            Identifier id = NewUniqueKey(DefaultRegistry);

                                            Identifier cmpId = new Identifier("RemoveRegistry");
                                            // The RemoveRegistry component is created on the
                                            // first value; every deleted value adds a row to it.
                                            if (!DB.Component.ContainsKey(cmpId))
                                            {
                                                // An existing HKEY_LOCAL_MACHINE row at this path is
                                                // reused as the component's key path. Only when none
                                                // is found is a new row added, named RemoveRegistry
                                                // with data Virtual and owned by the RemoveRegistry
                                                // component.
                                                RegPath sw = new RegPath(@"Software\[Manufacturer]\[ProductName]\RemoveRegistry");
                                                Identifier regId = null;
                                                bool found = false;
                                                foreach (RegistryRecord rec in DB.Registry.Values.Where(record => record.Root == RegistryRoots.LocalMachine && record.Key == sw))
                                                {
                                                    regId = rec.Registry;
                                                    found = true;
                                                    break;
                                                }
                                                if (!found)
                                                {
                                                    regId = DB.Registry.AddRecord(RegistryRoots.LocalMachine, "Software\\[Manufacturer]\\[ProductName]\\RemoveRegistry", "RemoveRegistry", "Virtual", cmpId);
                                                }
                                                if (!DB.Component.ContainsKey(cmpId))
                                                {
                                                    // AddRecord's return value replaces cmpId, and the
                                                    // component is placed under TARGETDIR with the
                                                    // registry row as its key path and 32-bit
                                                    // attributes.
                                                    cmpId = DB.Component.AddRecord("RemoveRegistry", new Identifier("TARGETDIR"), regId);
                                                    DB.Component[cmpId].Attributes = ComponentAttributes.Bitness_32;
                                                }
                                            }

                                            // Every row is linked to the shared component, whether
                                            // it was created for this value or earlier.
                                            this[id] = new RemoveRegistryRecord(id, root, new RegPath(key), new Formatted(name), cmpId);
                                        }
                                    }
                                }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Information,
                                                     string.Format("{0}\n {1}\n", ex.Message, rem),
                                                     ""));
                }
            }
        }

        /// <summary>
        /// Matches only HKEY_CLASSES_ROOT, HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER, and the match
        /// is case-sensitive; HKEY_USERS and anything else leave root and key as Parse reset them.
        /// Replace removes every occurrence of the prefix plus backslash, so
        /// HKEY_LOCAL_MACHINE\Software\Foo gives LocalMachine and Software\Foo. A bare
        /// HKEY_LOCAL_MACHINE with no backslash keeps that text as the key.
        /// </summary>
        private void RegistryRootSet(string value)
        {
            if (value.StartsWith("HKEY_CLASSES_ROOT"))
            {
                root = RegistryRoots.ClassesRoot;
                key = value.Replace(@"HKEY_CLASSES_ROOT\", "");
            }
            else if (value.StartsWith("HKEY_LOCAL_MACHINE"))
            {
                root = RegistryRoots.LocalMachine;
                key = value.Replace(@"HKEY_LOCAL_MACHINE\", "");
            }
            else if (value.StartsWith("HKEY_CURRENT_USER"))
            {
                root = RegistryRoots.CurrentUser;
                key = value.Replace(@"HKEY_CURRENT_USER\", "");
            }
        }
    }
}
