/*
 * Loads one exclusion list XML file into eight observable collections, one per resource kind, for
 * editing, and writes them back. The constructor takes the selected list from the Configuration
 * wrapper, reads the root priority and every item element, fills in absent attributes and files
 * each item into a collection by its resource value. Items whose resource matches none of the
 * eight kinds are dropped. Flush reverses this: it recreates the file, writes the stored priority,
 * then writes the items grouped by kind in a fixed order, so item order across kinds is not kept.
 */
using System;
using System.IO;
using System.Xml;
using BusinessLayer.Common;
using BusinessLayer.Common.Messaging;
using VALVINEX.Common.Logging;
using MSIGeneratorWPF.Collections;
using ZetaLongPaths;
using ZetaLongPaths.Native;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class StandardExclusionFileEditWrapper : BasicWrapper
    {
        private ExcList _selectedExcList;
        public ExcList SelectedExcList
        {
            get { return _selectedExcList; }
            set
            {
                _selectedExcList = value;
                OnPropertyChanged("SelectedExcList");
            }
        }
        public DispatchedObservableCollection<ExcItem> Directories { get; set; }
        public DispatchedObservableCollection<ExcItem> Files { get; set; }
        public DispatchedObservableCollection<ExcItem> Registry { get; set; }
        public DispatchedObservableCollection<ExcItem> EnvVars { get; set; }
        public DispatchedObservableCollection<ExcItem> Drivers { get; set; }
        public DispatchedObservableCollection<ExcItem> NetObjects { get; set; }
        public DispatchedObservableCollection<ExcItem> Services { get; set; }
        public DispatchedObservableCollection<ExcItem> Printers { get; set; }

        /// <summary>
        /// Root priority as read on load; nothing here changes it, and Flush writes it back as it
        /// was.
        /// </summary>
        private string priority;
        public StandardExclusionFileEditWrapper()
        {
            // A missing element throws a NullReferenceException that is only logged. Items read
            // before the failure stay in their collections, so the editor can open with part of
            // the list.
            try
            {
                // The collections are created before anything that can fail, so they are empty
                // rather than null when there is no configuration, no selected list or a failed
                // load.
                Directories = new DispatchedObservableCollection<ExcItem>();
                Files = new DispatchedObservableCollection<ExcItem>();
                Registry = new DispatchedObservableCollection<ExcItem>();
                EnvVars = new DispatchedObservableCollection<ExcItem>();
                Drivers = new DispatchedObservableCollection<ExcItem>();
                NetObjects = new DispatchedObservableCollection<ExcItem>();
                Services = new DispatchedObservableCollection<ExcItem>();
                Printers = new DispatchedObservableCollection<ExcItem>();
                // The as-cast gives null when the pool holds no Configuration wrapper, or one of
                // another type; the collections then stay empty.
                var configuration = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;
                if (configuration != null)
                {
                    // The setter raises a change notification; a null list skips loading and
                    // leaves every collection empty.
                    SelectedExcList = configuration.ConfigModel.SelectedExcList;
                    if (SelectedExcList != null)
                    {
                        var xmlDocument = new XmlDocument();
                        // An unreadable path or malformed XML throws here and ends the load in the
                        // catch before any item is read.
                        xmlDocument.Load(SelectedExcList.Path);
                        // The root "excl_incl" element must exist, or indexing returns null and
                        // the whole load falls into the catch. A missing "priority" stays null and
                        // Flush writes it empty.
                        priority = xmlDocument.GetElementsByTagName("excl_incl")[0].Attributes["priority"]?.Value;
                        // GetElementsByTagName searches the whole document, so item elements are
                        // found at any depth, not only under the items element.
                        var items = xmlDocument.GetElementsByTagName("item");
                        foreach (XmlNode item in items)
                        {
                            // A missing attribute reads as empty, as the capture's filter reads it,
                            // so the item is kept and Flush writes it back with all eight.
                            foreach (var attribute in new[] { "action", "resource", "location", "name", "value", "location_text", "name_text", "value_text" })
                                if (item.Attributes[attribute] == null)
                                    ((XmlElement)item).SetAttribute(attribute, string.Empty);
                            // Only "exclusion", in any letter case, gives Exclusion; anything
                            // else, including an empty action, becomes Inclusion. Example:
                            // "EXCLUSION" gives Exclusion, "include" gives Inclusion.
                            var actionType = item.Attributes["action"].Value.ToLower() =="exclusion"
                                ? ActionType.Exclusion
                                : ActionType.Inclusion;
                            // The lowercased resource value picks the target collection, using the
                            // same strings that ConvertToFileResourceString writes, so "driver"
                            // maps to NetworkDrive and "netobject" to NetworkConnection. An
                            // unknown or empty resource matches no case, and the item is skipped
                            // without a log entry.
                            switch (item.Attributes["resource"].Value.ToLower())
                            {
                                case "directory":
                                    {
                                        // All eight attributes are read from every item, a
                                        // missing one as empty.
                                        var directory = new ExcItem(
                                            actionType,
                                            ResourceType.Directory,
                                            item.Attributes["location"].Value,
                                            item.Attributes["name"].Value,
                                            item.Attributes["value"].Value,
                                            item.Attributes["location_text"].Value,
                                            item.Attributes["name_text"].Value,
                                            item.Attributes["value_text"].Value);
                                        Directories.Add(directory);
                                        break;
                                    }
                                case "file":
                                    {
                                        var file = new ExcItem(
                                            actionType,
                                            ResourceType.File,
                                            item.Attributes["location"].Value,
                                            item.Attributes["name"].Value,
                                            item.Attributes["value"].Value,
                                            item.Attributes["location_text"].Value,
                                            item.Attributes["name_text"].Value,
                                            item.Attributes["value_text"].Value);
                                        Files.Add(file);
                                        break;
                                    }
                                case "registry":
                                    {
                                        var registryItem = new ExcItem(
                                            actionType,
                                            ResourceType.Registry,
                                            item.Attributes["location"].Value,
                                            item.Attributes["name"].Value,
                                            item.Attributes["value"].Value,
                                            item.Attributes["location_text"].Value,
                                            item.Attributes["name_text"].Value,
                                            item.Attributes["value_text"].Value);
                                        Registry.Add(registryItem);
                                        break;
                                    }
                                case "variable":
                                    {
                                        var variable = new ExcItem(
                                            actionType,
                                            ResourceType.Variable,
                                            item.Attributes["location"].Value,
                                            item.Attributes["name"].Value,
                                            item.Attributes["value"].Value,
                                            item.Attributes["location_text"].Value,
                                            item.Attributes["name_text"].Value,
                                            item.Attributes["value_text"].Value);
                                        EnvVars.Add(variable);
                                        break;
                                    }
                                case "driver":
                                    {
                                        var networkDrive = new ExcItem(
                                            actionType,
                                            ResourceType.NetworkDrive,
                                            item.Attributes["location"].Value,
                                            item.Attributes["name"].Value,
                                            item.Attributes["value"].Value,
                                            item.Attributes["location_text"].Value,
                                            item.Attributes["name_text"].Value,
                                            item.Attributes["value_text"].Value);
                                        Drivers.Add(networkDrive);
                                        break;
                                    }
                                case "netobject":
                                    {
                                        var networkConnection = new ExcItem(
                                            actionType,
                                            ResourceType.NetworkConnection,
                                            item.Attributes["location"].Value,
                                            item.Attributes["name"].Value,
                                            item.Attributes["value"].Value,
                                            item.Attributes["location_text"].Value,
                                            item.Attributes["name_text"].Value,
                                            item.Attributes["value_text"].Value);
                                        NetObjects.Add(networkConnection);
                                        break;
                                    }
                                case "service":
                                    {
                                        var service = new ExcItem(
                                            actionType,
                                            ResourceType.Service,
                                            item.Attributes["location"].Value,
                                            item.Attributes["name"].Value,
                                            item.Attributes["value"].Value,
                                            item.Attributes["location_text"].Value,
                                            item.Attributes["name_text"].Value,
                                            item.Attributes["value_text"].Value);
                                        Services.Add(service);
                                        break;
                                    }
                                case "printer":
                                    {
                                        var printer = new ExcItem(
                                            actionType,
                                            ResourceType.Printer,
                                            item.Attributes["location"].Value,
                                            item.Attributes["name"].Value,
                                            item.Attributes["value"].Value,
                                            item.Attributes["location_text"].Value,
                                            item.Attributes["name_text"].Value,
                                            item.Attributes["value_text"].Value);
                                        Printers.Add(printer);
                                        break;
                                    }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception type ends here, parse errors included. Only the message and stack
                // trace are logged, and the constructor still returns a usable wrapper.
                VALVINEX.Common.Logging.Logger.Log(LogLevel.Error, Messages.GetText("EXCEPTION_FORMATED"), Environment.NewLine, ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Inverse of the loader's switch: each ResourceType maps to the string that puts it back
        /// into the same collection on the next load. An unlisted value gives an empty string,
        /// which the loader then skips.
        /// </summary>
        private static string ConvertToFileResourceString(ResourceType resourceType)
        {
            switch (resourceType)
            {
                case ResourceType.Directory:
                    return "directory";
                case ResourceType.File:
                    return "file";
                case ResourceType.Registry:
                    return "registry";
                case ResourceType.Variable:
                    return "variable";
                case ResourceType.NetworkDrive:
                    return "driver";
                case ResourceType.NetworkConnection:
                    return "netobject";
                case ResourceType.Service:
                    return "service";
                case ResourceType.Printer:
                    return "printer";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Overwrites the selected list file with the current contents of the eight collections.
        /// SelectedExcList must be set, because its Path is read first. Unlike the constructor,
        /// this method catches nothing, so any failure reaches the caller.
        /// </summary>
        public void Flush()
        {
            // The handle comes from the long-path helper. CreateAlways creates the file or
            // truncates an existing one. The share mode lets other processes read the file while
            // it is open, but not write it.
            var handle = ZlpIOHelper.CreateFileHandle(
                SelectedExcList.Path,
                CreationDisposition.CreateAlways,
                ZetaLongPaths.Native.FileAccess.GenericRead | ZetaLongPaths.Native.FileAccess.GenericWrite,
                ZetaLongPaths.Native.FileShare.Read);

            // The FileStream takes over the handle; disposing it at the end of the using block
            // closes the file.
            using (var fs = new FileStream(handle, System.IO.FileAccess.ReadWrite))
            {
                // Indented formatting puts each item element on its own line.
                var writer = new XmlTextWriter(fs, System.Text.Encoding.UTF8);
                writer.Formatting = Formatting.Indented;

                // Items are gathered in a fixed order: directories, files, registry, variables,
                // drivers, net objects, services, printers. Example: a file that listed a printer
                // before a directory reloads with the directory first.
                var itemsList = new System.Collections.Generic.List<ExcItem>();
                itemsList.AddRange(Directories);
                itemsList.AddRange(Files);
                itemsList.AddRange(Registry);
                itemsList.AddRange(EnvVars);
                itemsList.AddRange(Drivers);
                itemsList.AddRange(NetObjects);
                itemsList.AddRange(Services);
                itemsList.AddRange(Printers);

                // Writes the XML declaration with standalone set to yes.
                writer.WriteStartDocument(true);
                writer.WriteStartElement("excl_incl");
                writer.WriteStartAttribute("priority");
                // A priority that was missing on load is written as an empty attribute, so the
                // saved file always has a priority attribute.
                writer.WriteString(priority);
                writer.WriteEndAttribute();
                writer.WriteStartElement("items");

                // Each item is written with the same eight attributes the loader reads, so the
                // output loads again as it was.
                foreach (var item in itemsList)
                {
                    writer.WriteStartElement("item");
                    writer.WriteStartAttribute("action");
                    // Writes the enum name, such as "Exclusion" or "Inclusion". The loader
                    // compares case-insensitively, so both read back as the same action.
                    writer.WriteString(item.Action.ToString());
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("resource");
                    // Uses the same resource strings the loader switches on, so each item returns
                    // to its own collection on reload.
                    writer.WriteString(ConvertToFileResourceString(item.Resource));
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("location");
                    writer.WriteString(item.Location);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("name");
                    writer.WriteString(item.Name);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("value");
                    writer.WriteString(item.Value);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("location_text");
                    writer.WriteString(item.LocationText);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("name_text");
                    writer.WriteString(item.NameText);
                    writer.WriteEndAttribute();
                    writer.WriteStartAttribute("value_text");
                    writer.WriteString(item.ValueText);
                    writer.WriteEndAttribute();
                    writer.WriteEndElement();
                }

                // Closes items here, then excl_incl on the next line.
                writer.WriteEndElement();
                writer.WriteEndElement();
                // Close the main XML element
                writer.WriteEndDocument();
                // Only the temporary list is cleared; the eight collections keep their items.
                itemsList.Clear();
                // Write the XML to file
                writer.Flush();
                // Closing the writer also closes the stream it wraps, before the using block
                // disposes it.
                writer.Close();
            }
        }
    }
}
