/*
 * Reads service elements marked incl="1" from an XML document and turns each into ServiceControl
 * and, optionally, ServiceInstall rows. Before the loop, the document's registry is parsed and the
 * source MSI's ServiceControl rows are read. Per service, Parse finds the service's registry key
 * and ImagePath value and splits the image path with PathSplitter. It creates or updates a
 * ServiceControl row unless a live one already exists. When the profile fills services, it then
 * creates or updates a ServiceInstall row. Text attributes become numeric codes through the Get
 * helpers, and used registry values are flagged for removal.
 */
using BusinessLayer.Common;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.DiffModel;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Tables.Registry.ParseStrategies;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.MsiDllWrapper;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BusinessLayer.Tables.Services.ParseStrategies
{
    internal class MsiGeneratorServiceInstallParseStrategy : ServiceInstallBase, IServiceInstallParseStrategy
    {
        /// <summary>
        /// Parse service install table for MsiGenerator strategy.
        /// </summary>
        /// <param name="document"></param>
        public void Parse(XDocument document)
        {
            // A document without a root element produces no rows.
            if (document.Root == null)
            {
                return;
            }
            // The filter is lazy and runs when the foreach below enumerates it. Elements without
            // an incl attribute are skipped.
            var allServiceInstallNeed = document.Root.Descendants("service").Where(element =>
            {
                var includeAttribute = element.Attribute("incl");
                return includeAttribute != null && includeAttribute.Value == "1";
            });
            // The registry is parsed from the same document before the parser is handed to the
            // reader that collects the source MSI ServiceControl rows.
            var regParser = new MsiGeneratorSourceMsiParseStrategy();
            regParser.ParseRegistry(document);
            var reader = new SourceMsiScourceControlTableReader(regParser);
            var srcMsiServiceControl = reader.ReadSourceMsiRecords();
            foreach (var service in allServiceInstallNeed)
            {
                // A null object model skips the element entirely.
                var newElement = new TSerializer<Service>().GetObjModel(service);
                if (newElement != null)
                {
                    // The name and pathName attributes are read without null checks, so each
                    // included service needs both.
                    var name = service.Attribute("name").Value;
                    var isStarted = service.ExtGetAttrBool("started");
                    // si="1" marks a service being installed, and si="3" or "4" sets isServiceAir.
                    var isInstall = (service.Attribute("si") != null && service.Attribute("si").Value == "1");
                    var isServiceAir = (service.Attribute("si") != null && (service.Attribute("si").Value == "3" 
                        || service.Attribute("si").Value == "4") ? 1 : 0) != 0;
                    // The service's key and its subkeys, compared lower-cased, so a service "abc"
                    // does not pick up keys of "abcd"; the sequence is lazy and re-evaluates against
                    // the current registry each time it is enumerated.
                    KeyRecords = DB.Registry.Values.Where(rec => rec.Root == RegistryRoots.Hklm && (rec.Key.ToString().ToLower() + "\\").StartsWith(@"system\currentcontrolset\services\" + name.ToLower() + "\\"));
                    // This is evaluated here against the current registry and is null when the
                    // service has no ImagePath value.
                    ImagePathRecord = KeyRecords.FirstOrDefault((rec) => rec.Name.ToString() == @"ImagePath");
                    var imagePath = !string.IsNullOrEmpty(service.Attribute("pathName").Value) ? service.Attribute("pathName").Value : string.Empty;
                    var arguments = string.Empty;
                    var path = string.Empty;
                    var isPathParsed = false;
                    if (!string.IsNullOrEmpty(imagePath))
                    {
                        // Doubled backslashes are collapsed first, e.g. C:\\svc\\a.exe -k becomes
                        // C:\svc\a.exe -k.
                        if (imagePath.Contains("\\\\"))
                        {
                            imagePath = imagePath.Replace("\\\\", "\\");
                        }
                        // On success imagePath keeps only the executable and arguments holds the
                        // [~]-joined arguments. On failure both are left as they were.
                        isPathParsed = PathSplitter(imagePath, ref path, ref arguments);
                        if (isPathParsed)
                        {
                            imagePath = path;
                        }
                    }
                    // Set for each service before any other ServiceControl call in this iteration.
                    ServiceControl.FromName = name;
                    ServiceControl.IsServiceStarted = isStarted;
                    // Only a source row with the same name whose Event includes the Start flag
                    // supplies arguments and wait.
                    var serviceControl = srcMsiServiceControl.Where(rec => rec.Name.ToString().Equals(name) && (rec.Event & (short)Service.ServiceControlEvent.Start) == (short)Service.ServiceControlEvent.Start)
                                                                        .FirstOrDefault();
                    string argument = null;
                    short? wait = null;
                    if (serviceControl != null)
                    {
                        argument = serviceControl.Arguments.ToString();
                        wait = serviceControl.Wait;
                    }
                    // A row for this service that is neither deleted nor ignored counts as already
                    // handled, so the whole creation block below is skipped.
                    var serviceControlOld = DB.ServiceControl.Values.FirstOrDefault(item => item.ServiceControl.ToString().Equals(name) && item.PersistAction != RecordAction.delete && item.PersistAction != RecordAction.ignore);
                    if (serviceControlOld == null)
                    {
                        short resultEvent;
                        // Without the Auto flag the serialized event is used as-is. With it, si
                        // decides: "1" gives the literal 10, "2" gives DB.ServiceControl.EventNew,
                        // and anything else gives DB.ServiceControl.Event.
                        if (!newElement.Event.HasFlag(Service.ServiceControlEvent.Auto))
                        {
                            resultEvent = (short)newElement.Event;
                        }
                        else
                        {
                            resultEvent = (service.Attribute("si") != null && service.Attribute("si").Value == "1") ? (short)10 :
                                          (service.Attribute("si") != null && service.Attribute("si").Value == "2") ? DB.ServiceControl.EventNew : DB.ServiceControl.Event;
                        }
                        // With no matching source row, wait is 0 and the argument is empty.
                        var waitValue = wait ?? 0;
                        var argumentResult = GetServiceArguments(argument ?? string.Empty, isServiceAir, true);
                        // The ImagePath value is flagged only when the profile fills
                        // ServiceInstall.
                        if (ImagePathRecord != null && ProfileConfiguration.CurrentProfile.IsFillService)
                        {
                            ImagePathRecord.ToRemove = true;
                        }
                        // This lookup matches on Name, ignoring PersistAction.
                        var existedServiceControl = DB.ServiceControl.Values.FirstOrDefault(row => row.Name.ToString().Equals(name));
                        if (existedServiceControl != null)
                        {
                            // Because of the && short-circuit, the record is compared and changed
                            // only when UpdateRegistry is applied.
                            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry) && UpdateServiceControlRecord(existedServiceControl, resultEvent, argumentResult, waitValue))
                            {
                                existedServiceControl.PersistAction = RecordAction.update;
                            }
                        }
                        else if (DB.IsOptionApplied(TransformUpdate.AddRegistry) && resultEvent != 0)
                        {
                            var comp = ServiceControl.GetComponent(ImagePathRecord, imagePath);
                            DB.ServiceControl.AddRecord(name, argumentResult, resultEvent, waitValue, comp);
                        }
                        // For a service being installed, its registry values are flagged. Under
                        // UpdateRegistry, an existing ServiceInstall row of the same name is set
                        // to ignore.
                        if (isInstall)
                        {
                            MarkRegistryToRemove(name);
                            var serviceInstallRecord = Values.FirstOrDefault(item => item.Name.ToString().Equals(name));
                            if (serviceInstallRecord != null && DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
                            {
                                serviceInstallRecord.PersistAction = RecordAction.ignore;
                            }
                        }
                    }
                    // This runs whether or not a ServiceControl row already existed, but never for
                    // si="1".
                    if (ProfileConfiguration.CurrentProfile.IsFillService && !isInstall)
                    {
                        // The image path must contain some file's SetPath, ignoring case.
                        // Otherwise an error is logged and no ServiceInstall row is made.
                        if (!DB.File.Any(x => imagePath.ToLower().Contains(x.Value.SetPath.ToLower())))
                        {
                            Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format(Messages.GetText("serviceparsestrategy.onlyservicecontrol"), name), string.Empty, null));
                            continue;
                        }
                        // An unknown service type, start mode or error control yields -1, which
                        // silently skips the service.
                        var svcType = GetServiceType(service.Attribute("type") != null ? service.Attribute("type").Value : string.Empty);
                        if (svcType == -1)
                        {
                            continue;
                        }
                        var startType = GetStartType(service.Attribute("startMode") != null ? service.Attribute("startMode").Value : string.Empty);
                        if (startType == -1)
                        {
                            continue;
                        }
                        var errorControl = GetErrorControl(service.Attribute("errorControl") != null ? service.Attribute("errorControl").Value : string.Empty);
                        if (errorControl == -1)
                        {
                            continue;
                        }
                        var displayName = service.Attribute("displayName") != null ? service.Attribute("displayName").Value : string.Empty;
                        var startName = service.Attribute("startName") != null ? service.Attribute("startName").Value : string.Empty;
                        var description = service.Attribute("description") != null ? service.Attribute("description").Value : string.Empty;
                        var deps = service.Attribute("dependencies") != null ? service.Attribute("dependencies").Value : string.Empty;
                        // The ?? binds tighter than ?:, so split-off arguments win and the source
                        // MSI argument or empty is the fallback.
                        var serviceArgument = GetServiceArguments(isPathParsed ? arguments : argument ?? string.Empty, isServiceAir, false);
                        var serviceInstallOld = Values.FirstOrDefault(row => row.Name.ToString().Equals(name));
                        if (serviceInstallOld != null)
                        {
                            // The record is compared and changed only when UpdateRegistry is
                            // applied.
                            if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry) && UpdateServiceInstallRecord(serviceInstallOld, displayName, svcType, startType, errorControl, startName, description, deps))
                            {
                                serviceInstallOld.PersistAction = RecordAction.update;
                            }
                        }
                        else if (DB.IsOptionApplied(TransformUpdate.AddRegistry))
                        {
                            AddRecord(name, displayName, svcType, startType, errorControl, startName, description, imagePath, serviceArgument, deps);
                        }
                        // Registry values are flagged even when neither option let a row be added
                        // or updated.
                        MarkRegistryToRemove(name);
                    }
                }
            }
        }

        /// <summary>
        /// Check for parameters equality. Update record if false.
        /// </summary>
        /// <param name="existedServiceInstallRecord"></param>
        /// <param name="displayName"></param>
        /// <param name="serviceType"></param>
        /// <param name="startType"></param>
        /// <param name="errorcontrol"></param>
        /// <param name="startName"></param>
        /// <param name="description"></param>
        /// <param name="dependencies"></param>
        /// <returns>Is record updated</returns>
        private bool UpdateServiceInstallRecord(ServiceInstallRecord existedServiceInstallRecord, string displayName, int serviceType, int startType, int errorcontrol, string startName, string description, string dependencies)
        {
            // Each differing field is overwritten, and the result is true if at least one changed.
            var isModified = false;
            if (!existedServiceInstallRecord.DisplayName.ToString().Equals(displayName))
            {
                existedServiceInstallRecord.DisplayName = new Formatted(displayName);
                isModified = true;
            }
            if (existedServiceInstallRecord.ServiceType != serviceType)
            {
                existedServiceInstallRecord.ServiceType = serviceType;
                isModified = true;
            }
            if (existedServiceInstallRecord.StartType != startType)
            {
                existedServiceInstallRecord.StartType = startType;
                isModified = true;
            }
            if (existedServiceInstallRecord.ErrorControl != errorcontrol )
            {
                existedServiceInstallRecord.ErrorControl = errorcontrol;
                isModified = true;
            }
            if (!existedServiceInstallRecord.StartName.ToString().Equals(startName))
            {
                existedServiceInstallRecord.StartName = new Formatted(startName);
                isModified = true;
            }
            if (!existedServiceInstallRecord.Description.ToString().Equals(description))
            {
                existedServiceInstallRecord.Description = new Formatted(description);
                isModified = true;
            }
            if(!string.Equals(existedServiceInstallRecord.Dependencies.ToString(), dependencies))
            {
                existedServiceInstallRecord.Dependencies = new Formatted(dependencies);
                isModified = true;
            }
            return isModified;
        }

        /// <summary>
        /// Check for parameters equality. Update record if false.
        /// </summary>
        /// <param name="existedServiceControlRecord"></param>
        /// <param name="eventSet"></param>
        /// <param name="arg"></param>
        /// <param name="wait"></param>
        /// <returns>Is record updated</returns>
        private bool UpdateServiceControlRecord(ServiceControlRecord existedServiceControlRecord, short eventSet, Formatted arg, short wait)
        {
            // Arguments are compared by their text, so an equal Formatted value does not count as
            // a change.
            var isModified = false;
            if (existedServiceControlRecord.Event != eventSet)
            {
                existedServiceControlRecord.Event = eventSet;
                isModified = true;
            }

            if (!existedServiceControlRecord.Arguments.ToString().Equals(arg.ToString()))
            {
                existedServiceControlRecord.Arguments = arg;
                isModified = true;
            }

            if (existedServiceControlRecord.Wait != wait)
            {
                existedServiceControlRecord.Wait = wait;
                isModified = true;
            }
            return isModified;
        }

        /// <summary>
        /// Matching is case-sensitive. Any other text, including the empty string for a missing
        /// attribute, returns -1.
        /// </summary>
        private static int GetServiceType(string value)
        {
            switch (value)
            {
                case "Own Process":
                    return (int)ServiceTypes.SERVICE_WIN32_OWN_PROCESS;

                case "Share Process":
                    return (int)ServiceTypes.SERVICE_WIN32_SHARE_PROCESS;

                case "Interactive Process":
                    return (int)ServiceTypes.SERVICE_INTERACTIVE_PROCESS;

                default:
                    return -1;
            }
        }

        /// <summary>
        /// Only Auto, Manual and Disabled are recognised, and anything else returns -1.
        /// </summary>
        private static int GetStartType(string value)
        {
            switch (value)
            {
                case "Auto":
                    return (int)StartTypes.SERVICE_AUTO_START;

                case "Manual":
                    return (int)StartTypes.SERVICE_DEMAND_START;

                case "Disabled":
                    return (int)StartTypes.SERVICE_DISABLED;

                default:
                    return -1;
            }
        }

        /// <summary>
        /// Only Normal, Ignore and Critical are recognised, and anything else returns -1.
        /// </summary>
        private static int GetErrorControl(string value)
        {
            switch (value)
            {
                case "Normal":
                    return (int)ErrorControlActions.SERVICE_ERROR_NORMAL;
                case "Ignore":
                    return (int)ErrorControlActions.SERVICE_ERROR_IGNORE;
                case "Critical":
                    return (int)ErrorControlActions.SERVICE_ERROR_CRITICAL;
                default:
                    return -1;
            }
        }

        /// <summary>
        /// Splits an image path into executable and arguments, joining the arguments with [~]. It
        /// returns true only when a split happened, and the ref outputs stay untouched otherwise.
        /// </summary>
        public static bool PathSplitter(string value, ref string path, ref string arguments)
        {
            var result = false;

            if (value.Contains('"'))
            {
                if (value.StartsWith('"'.ToString()))
                {
                    // Splitting on at most three parts keeps later quotes in the tail. For "C:\A
                    // B\s.exe" -k "x y", path is C:\A B\s.exe and the tail is -k "x y".
                    var split = value.Split(new[] { '"' }, 3);
                    //Check if there are arguments inside the path itself
                    path = split[1];
                    arguments = split[2].Trim();
                    if (arguments.Contains('"'))
                    {
                        // Quoted groups and bare tokens are matched separately and the quotes are
                        // stripped, so -k "x y" becomes -k[~]x y.
                        var r = new Regex("(\".*?\")|(\\S+)");
                        var matches = r.Matches(arguments);
                        arguments = string.Empty;
                        for (var i = 0; i < matches.Count; i++)
                        {
                            var arg = matches[i].Value;
                            if (arg.Contains('"'))
                            {
                                arg = arg.Substring(1);
                                arg = arg.Substring(0, arg.Length - 1);
                            }
                            arguments = string.IsNullOrEmpty(arguments) ? arg : arguments + "[~]" + arg;
                        }
                    }
                    else
                    {
                        // Without quotes every space separates arguments, so -a -b becomes
                        // -a[~]-b.
                        arguments = arguments.Trim().Replace(" ", "[~]");
                    }

                    result = true;
                    return result;
                }
            }
            // Also reached when the value contains a quote that is not its first character.
            if (value.Contains(' '))
            {
                // A space before the first dot is read as part of the path. C:\Program
                // Files\svc.exe -k run gives path C:\Program Files\svc.exe and arguments -k[~]run.
                // The same path with no arguments returns false.
                if (value.Contains('.') && value.IndexOf(' ') < value.IndexOf('.'))
                {
                    var beforeDot = value.Substring(0, value.IndexOf('.'));
                    var fromDot = value.Substring(value.IndexOf('.'));
                    if (fromDot.Contains(' '))
                    {
                        var split = fromDot.Split(new[] { ' ' }, 2);
                        path = beforeDot + split[0];
                        arguments = split[1].Replace(" ", "[~]");
                        result = true;
                    }
                }
                else
                {
                    // With no dot, or a dot before the first space, the first space splits:
                    // C:\svc.exe -k run gives C:\svc.exe and -k[~]run.
                    var split = value.Split(new[] { ' ' }, 2);
                    path = split[0];
                    arguments = split[1].Replace(" ", "[~]");
                    result = true;
                }
            }
            return result;
        }
    }
}
