/*
 * Builds and maintains the MSI ServiceInstall table for Windows services. AddRecord creates one
 * row per captured service. It picks the row's component by matching the service image path
 * against the File table, then falls back to ImagePathRecord's component, then to a
 * ServiceControl_ component. It then flags that service's captured HKLM registry rows for removal.
 * The static fields KeyRecords, ImagePathRecord and FromName are read by the static properties and
 * must be assigned by the caller before those properties are used; AddRecord and
 * MarkRegistryToRemove overwrite ServiceRegistryKey. Fill writes edited service settings back into
 * existing registry records, and Parse loads ServiceInstall rows from an already built MSI.
 */
using DataLayer;
using MSILayer.ColumnDataTypes;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Tables.Registry;
using BusinessLayer.Utils;
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ZetaLongPaths;

namespace BusinessLayer.Tables.Services
{
	#region Class ServiceInstall
	/// <summary>
	///   Captures information about a service that should be installed.
	///   Windows Installer uses the information in the ServiceInstall
	///   table and the InstallServices standard action to install a service
	///   on the user's system. The information supplied here is not used
	///   to start the service, that is done by the ServiceControl table.
	///   The service is installed when its component goes local.
	/// </summary>
	internal class ServiceInstallBase : IdentifierTable<ServiceInstallRecord>, IFillable, IParseMsiStrategy
	{
		// ReSharper disable StaticFieldInGenericType
		public static readonly Regex ArgsRe = new Regex("(?<path>(?:^\".+\"|^[^\" ]+))\\s*(?<args>.*$)");
		/// <summary>
		/// Registry values of the current service, searched by value name in Dependency,
		/// ErrorControl, StartType, ServiceType and FirstOrDefault; if it is null, those LINQ calls
		/// throw ArgumentNullException.
		/// </summary>
		public static IEnumerable<RegistryRecord> KeyRecords;
		/// <summary>
		/// Captured ImagePath registry value; when set, AddRecord takes its component and flags it
		/// for removal, and Arguments splits its value into path and arguments.
		/// </summary>
		public static RegistryRecord ImagePathRecord;
		/// <summary>
		/// Service name used to build property names in Arguments and GetServiceArguments and in
		/// ServiceType's exception messages.
		/// </summary>
		public static string FromName;
		/// <summary>
		/// Lowercased service key path; ServiceType lowercases each record key before comparing
		/// with it, so the match ignores case.
		/// </summary>
		public static string ServiceRegistryKey;
		// ReSharper restore StaticFieldInGenericType

		public override string TableName
		{
			get { return "ServiceInstall"; }
		}

        /// <summary>
		///   Adds a new record to the ServiceInstall table.
		///   It needs to determine the component_ for the service.
		///   The filename of the ImagePath is searched in the File table,
		///   which determines the component_. If it can't be found in the File table,
		///   then the RegistryRecord controlling the service's ImagePath
		///   contains the component_.
		/// </summary>
		public Identifier AddRecord(string fromName, string displayName, int serviceType, int startType,
			int errorControl, string startName, string descr, string imagePath, Formatted arg, string dependencies)
		{
            // The row key is derived from the service name through NewUniqueKey.
            var uniqueKey = NewUniqueKey(fromName);
            // Example: fromName "MySvc" gives "system\currentcontrolset\services\mysvc".
            ServiceRegistryKey = ("SYSTEM\\CurrentControlSet\\Services\\" + fromName).ToLower();
            
            // Group and dependency default to empty and comp stays NULL until one of the sources
            // below supplies a value.
            var loadOrderGroup = new Formatted(string.Empty);
            var startGroup = new Formatted(string.Empty);
			Identifier comp = Identifier.NULL;
			// Every quote becomes a space and the ends are trimmed, so "\"C:\svc\a.exe\"" becomes
			// C:\svc\a.exe before it is used as a file path.
			if (imagePath.Contains('"'))
			{
				imagePath = imagePath.Replace('"', ' ').Trim();
			}

			if (!string.IsNullOrEmpty(imagePath))
			{
				// The registry-derived group, dependencies and component are taken first; the file
				// search below can still replace comp with a different component.
				if (ImagePathRecord != null)
				{
					loadOrderGroup = FirstOrDefault("Group");
					startGroup = Dependency;
					comp = ImagePathRecord.Component_;
					//Do not create registry rows for the service
					ImagePathRecord.ToRemove = true;
				}

				#region find component for given ImagePath value

				// Any exception from building or probing the path is swallowed, leaving comp as
				// whatever was found so far.
				try
				{
				    var imageFile = new ZlpFileInfo(imagePath);

					if (imageFile.Exists)
					{
						string fileFolder = imageFile.DirectoryName.ToLower();
						string fileName = imageFile.Name.ToLower();

						// Walks Directory rows whose path equals the image folder ignoring case,
						// then the components in that directory, then their files, matching the
						// file name against either the short or the long name.
						foreach (var dir in DB.Directory.Values
							.Where(dir => dir.Path.ToLower().CompareTo(fileFolder) == 0))
						{
							foreach (var component in DB.Component.Values
								.Where(component => component.Directory == dir.DirectoryId))
							{
								foreach (var file in DB.File.Values
									.Where(file => file.Component_ == component.Component))
								{
									string shortName = file.FileName.Short ?? string.Empty;
									string longName = file.FileName.Long ?? string.Empty;

									if (shortName.ToLower().CompareTo(fileName) == 0 || longName.ToLower().CompareTo(fileName) == 0)
									{
										comp = file.Component_;
										// This break leaves only the file loop; the checks below
										// decide whether the outer loops stop too.
										break;
									}
								}

								// The search stops once the match differs from ImagePathRecord's
								// component; a match equal to it lets the search go on, and a
								// later match overwrites comp.
								if ((comp != Identifier.NULL) &&
								    ((ImagePathRecord == null) || ((ImagePathRecord != null) && comp != ImagePathRecord.Component_)))
								{
									break;
								}
							}

							if ((comp != Identifier.NULL) &&
							    ((ImagePathRecord == null) || ((ImagePathRecord != null) && comp != ImagePathRecord.Component_)))
							{
								break;
							}
						}
					}
				}
				catch
				{ }

				#endregion
			}
			else
			{
				// With an empty image path the registry ImagePath record is the only source of
				// group, dependencies and component.
				if (ImagePathRecord != null)
				{
					loadOrderGroup = FirstOrDefault("Group");
					startGroup = Dependency;
					comp = ImagePathRecord.Component_;
					//Do not create registry rows for the service
					ImagePathRecord.ToRemove = true;
				}
			}

			// Fallback: reuse a component keyed "ServiceControl_" + service name if one exists,
			// otherwise create a dummy component keyed by a registry path under HKLM.
			if (comp == Identifier.NULL)
			{
				var cmpKey = new Identifier("ServiceControl_" + fromName, false);
				if (!DB.Component.ContainsKey(cmpKey))
				{
					comp = DB.Component.CreateDummyKeyPath("ServiceControl_", fromName,
						RegistryRoots.HKLM, "Software\\[Manufacturer]\\[ProductName]\\ServiceControl");
				}
				else
				{
					comp = DB.Component[cmpKey].Component;
				}
			}

			// An explicit dependencies string wins over the registry-derived one, an empty arg
			// falls back to the Arguments property, and Password is always empty.
			var rec = new ServiceInstallRecord
			{
				ServiceInstall = uniqueKey,
				Name = new Formatted(fromName),
				DisplayName = new Formatted(displayName),
                ServiceType = serviceType,
                StartType = startType,
                ErrorControl = errorControl,
                LoadOrderGroup = loadOrderGroup,
				Dependencies =
					string.IsNullOrEmpty(dependencies) ? startGroup : new Formatted(dependencies),
				StartName = new Formatted(startName),
				Password = new Formatted(string.Empty),
				Arguments = arg == new Formatted(string.Empty) ? Arguments : arg,
				Component = comp,
				Description = new Formatted(descr)
			};

			this[uniqueKey] = rec;
			// Removes the service's own registry rows, because the ServiceInstall row now carries
			// that data.
			MarkRegistryToRemove(fromName);
			return uniqueKey;
		}

		/// <summary>
		/// Yields arguments only under the "AppDeploy" strategy with an ImagePathRecord; every
		/// other case, including a failed regex match, returns empty.
		/// </summary>
		public static Formatted Arguments
		{
			get
			{
				if (TablesManager.StrategyType.CompareTo("AppDeploy") == 0 && ImagePathRecord != null)
				{
					string val = ImagePathRecord.Value.ToString();
					// ArgsRe splits the value at the first quoted string or first unquoted token:
					// "\"[#svc]\" -k [#cfg]" gives args "-k [#cfg]".
					var match = ArgsRe.Match(val);
					if (match.Success)
					{
						var args = match.Groups["args"].Value;
						if (args.Contains("[#"))
						{
                            bool inSameComp = false;
							var argsAux = args;
						    // Steps through each [#id] reference in turn; the flag becomes true as
						    // soon as a referenced file lies in a component other than the
						    // ImagePath record's.
						    do
						    {
						        argsAux = argsAux.Substring(argsAux.IndexOf("[#") + 2);
                                var id = argsAux.Substring(0, argsAux.IndexOf("]"));
                                var file = DB.File[new Identifier(id, false)];
                                
                                if(file != null && file.Component_ != ImagePathRecord.Component_)
                                {
                                    inSameComp = true;
                                    break;
                                }
                            } while ( argsAux.Contains("[#"));

                            if (inSameComp)
							{
								// Arguments that point at another component's files are moved into
								// a property named prefix + ProductName + "_" + FromName + "_SC",
								// uppercased.
								var propName = string.Format("{0}{1}_{2}_{3}", 
                                    ProfileConfiguration.CurrentProfile.AppSettingsPrefix, 
                                    DB.Property["ProductName"].Value, FromName, "SC")
                                    .ToUpper();

								// Names of 71 or 72 characters are kept; a 73-character name is
								// cut to its first 70.
								if (propName.Length > 72)
								{
									propName = propName.Substring(0, 70);
								}

								var nameId = new Identifier(propName, false);
								DB.Property.AddRecord(nameId, args);

								// The row then refers to the property, for example
								// "[PREFIXAPP_MYSVC_SC]".
								args = "[" + nameId + "]";
							}
							else
							{
								// Otherwise each file reference is wrapped in quotes, e.g. [#f1]
								// becomes "[#f1]".
								args = args.Replace("[#", "\"[#");
								// The previous line inserts only the opening quote; this regex
								// appends the closing quote after the first "]" of each reference.
								args = Regex.Replace(args, "(\"\\[#[^\\]]*\\])", "$1\"");
							}
						}

						return new Formatted(args);
					}
				}

				return new Formatted("");
			}
		}

		/// <summary>
		/// Builds an MSI multi-string of dependencies from the DependOnService and DependOnGroup
		/// registry values, with [~] as the separator.
		/// </summary>
		public static Formatted Dependency
		{
			get
			{
				var sb = new StringBuilder("");
				Formatted dependency = new Formatted("");
				var dependOnService =
					KeyRecords.FirstOrDefault(rec => rec.Name.ToString() == "DependOnService");

				if (dependOnService != null)
				{
					if (!string.IsNullOrEmpty(dependOnService.RealValue))
					{
						// Splits on CR and LF separately and keeps empty pieces, so "A\r\nB"
						// yields "A[~][~]B[~]".
						var split = new List<string>(dependOnService.RealValue.Split(new char[] {'\r', '\n'}));
						split.ForEach(
							s => { sb.AppendFormat("{0}{1}", s, "[~]"); });
					}

					// A DependOnService record with an empty value still sets dependency, to an
					// empty string.
					dependency = new Formatted(sb.ToString());
				}

				var dependOnGroup =
					KeyRecords.FirstOrDefault(rec => rec.Name.ToString() == "DependOnGroup");

				if (dependOnGroup != null)
				{
					sb = new StringBuilder("");
					if (!string.IsNullOrEmpty(dependOnGroup.RealValue))
					{
						// Captured multi-strings separate their entries with [~]; each group gets its +.
						var split = new List<string>(dependOnGroup.RealValue.Split(new[] {"\r", "\n", "[~]"}, StringSplitOptions.RemoveEmptyEntries));
						// Each group gets a "+" prefix; "G1[~]G2" becomes "+G1[~]+G2[~]", and the
						// concat below adds one more [~].
						split.ForEach(
							s => { sb.AppendFormat("{0}{1}{2}", sb.Length > 0 ? "[~]" : "", "+", s); });
						sb.Append("[~]");
					}

					// Example: service "A" and group "G1" give "A[~]+G1[~][~]".
					dependency = new Formatted(string.Concat(dependency, sb, "[~]"));
				}

				return dependency;
			}
		}

		/// <summary>
		/// First throws InvalidOperationException when no ErrorControl value exists; Enum.Parse
		/// accepts the numeric text, so "1" becomes the member with value 1.
		/// </summary>
		public static ErrorControlActions ErrorControl
		{
			get
			{
				var errorControl =
					KeyRecords.First(rec => rec.Name.ToString() == "ErrorControl");

				return
					(ErrorControlActions)
						Enum.Parse(typeof (ErrorControlActions), errorControl.RealValue);
			}
		}

		/// <summary>
		/// Same lookup as ErrorControl, but for the "Start" value; a missing record also throws.
		/// </summary>
		public static StartTypes StartType
		{
			get
			{
				var startType = KeyRecords.First(rec => rec.Name.ToString() == "Start");

				return (StartTypes) Enum.Parse(typeof (StartTypes), startType.RealValue);
			}
		}

		/// <summary>
		/// Unlike the other lookups, this one also requires the record to sit exactly under
		/// ServiceRegistryKey, so a Type value in a subkey is ignored.
		/// </summary>
		public static ServiceTypes ServiceType
		{
			get
			{
				var type =
					KeyRecords.FirstOrDefault(
						rec =>
							rec.Name.ToString() == "Type" && rec.Key.ToString().ToLower() == ServiceRegistryKey);

			    if (type == null)
			    {
			        // A missing or empty Type raises NotSupportedException with a localized
			        // message naming FromName.
			        throw new NotSupportedException(string.Format(Messages.GetText("EXCEPTION_SERVICENOTYPE"), FromName));
			    }

			    if (string.IsNullOrEmpty(type.Value.ToString()))
			    {
			        throw new NotSupportedException(string.Format(Messages.GetText("EXCEPTION_SERVICEEMPTYTYPE"), FromName));
			    }

                return (ServiceTypes)Enum.Parse(typeof(ServiceTypes), type.RealValue);
			}
		}

		/// <summary>
		/// Returns the Value of the first record with that name, or an empty Formatted when none
		/// exists.
		/// </summary>
		public static Formatted FirstOrDefault(string name)
		{
			var foundRecord = KeyRecords.FirstOrDefault(rec => rec.Name.ToString() == name);

			if (foundRecord == null)
				return new Formatted("");

			return foundRecord.Value;
		}

		/// <summary>
		/// Resets ServiceRegistryKey and flags only HKLM records; for service "svc" it flags
		/// "...\services\svc\Parameters" but not "...\services\svc2".
		/// </summary>
		public static void MarkRegistryToRemove(string fromName)
		{
			ServiceRegistryKey = ("SYSTEM\\CurrentControlSet\\Services\\" + fromName).ToLower();
			// Marks the service's key and its subkeys, not another service's key that merely
			// starts with the same text.
			foreach (RegistryRecord rec in DB.Registry.Values.Where(
				rec => rec.Root == RegistryRoots.HKLM &&
				       (rec.Key.ToString().ToLower() + "\\").StartsWith(ServiceRegistryKey + "\\")))
                   {
                       rec.ToRemove = true; 
                   }
        }

        /// <summary>
		///   Fills the ServiceInstall table with the records.
		/// </summary>	
		public void Fill()
		{
			// The stopwatch times the loop only; its start and completion tags go to the debug
			// log.
			var sw = new Stopwatch();

			Logger.Log(LogLevel.Debug,
					   PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));

			Messenger.Default.Send(
				new CreateMsiLogEvent(BasicLogEvent.LogType.DEBUG,
									  "Processing data for the " + TableName + " table"));

			sw.Start();

			// Takes included services; when the profile's IsFillService is set, it skips services
			// already present in the ServiceInstall table.
			foreach (var service in GeneralConfiguration.DiffFileModel.Services.Where(serv => serv.IsIncluded).Where(service => !ProfileConfiguration.CurrentProfile.IsFillService || !DB.ServiceInstall.ContainsKey(new Identifier(service.Name, false))))
			{
			    string serviceRegKey = @"SYSTEM\CurrentControlSet\services\" + service.Name;

                // Only records directly on the service key match (case-insensitive); subkeys such
                // as Parameters are not included.
                var serviceRegistries = DB.Registry.Values
				.Where(record => record.Root == RegistryRoots.HKLM &&
				record.Key.ToString().Equals(serviceRegKey, StringComparison.InvariantCultureIgnoreCase)).ToList();

                var displayName = serviceRegistries.FirstOrDefault(record => record.Name.ToString() == "DisplayName");

			    // Each value is rewritten only when its record exists and differs from the model;
			    // a missing value is never created.
			    if (displayName != null && displayName.RealValue != service.DisplayName)
			    {
			        displayName.Value = new Formatted(service.DisplayName);
			        displayName.MarkRecordAsChanged();
			    }

			    var description = serviceRegistries.FirstOrDefault(record => record.Name.ToString() == "Description");

			    if (description != null && description.RealValue != service.Description)
			    {
			        description.Value = new Formatted(service.Description);
                    description.MarkRecordAsChanged();
			    }

                var path = serviceRegistries.FirstOrDefault(record => record.Name.ToString() == "ImagePath");

			    if (path != null && path.RealValue != service.Path)
			    {
                    // The "#%" prefix marks the value as an expandable string in the MSI Registry
                    // table.
                    path.Value = new Formatted(@"#%" + service.Path);
			        path.MarkRecordAsChanged();
			    }

			    var startMode = serviceRegistries.FirstOrDefault(record => record.Name.ToString() == "Start");
                string startVal = ((int)service.StartMode).ToString(CultureInfo.InvariantCulture);

                if (startMode != null && startMode.RealValue != startVal)
                {
                    // The "#" prefix stores a DWORD; StartMode 2 is written as "#2", formatted
                    // with invariant culture.
                    startMode.Value = new Formatted("#" + startVal);
                    startMode.MarkRecordAsChanged();
                }

                var errorControl = serviceRegistries.FirstOrDefault(record => record.Name.ToString() == "ErrorControl");
                string errorControlVal = ((int)service.ErrorControl).ToString(CultureInfo.InvariantCulture);

                if (errorControl != null && errorControl.RealValue != errorControlVal)
                {
                    errorControl.Value = new Formatted("#" + errorControlVal);
                    errorControl.MarkRecordAsChanged();
                }

                var startName = serviceRegistries.FirstOrDefault(record => record.Name.ToString() == "ObjectName");

                if (startName != null && startName.RealValue != service.StartName)
                {
                    startName.Value = new Formatted(service.StartName);
                    startName.MarkRecordAsChanged();
                }

                var dependencies = serviceRegistries.FirstOrDefault(record => record.Name.ToString() == "DependOnService");

                // An empty model dependency list leaves the registry value as it is, so clearing
                // dependencies in the model does not clear them here.
                if (dependencies != null && !string.IsNullOrEmpty(service.Dependencies) && dependencies.RealValue != service.Dependencies)
                {
                    dependencies.Value = new Formatted(service.Dependencies);
                    dependencies.MarkRecordAsChanged();
                }
            }

			sw.Stop();

			Logger.Log(LogLevel.Debug,
					   PerfomanceTag.GetCompletedTag("[FillTable]", sw.Elapsed, "Table: " + TableName));
		}

		/// <summary>
		/// The Arguments property wins whenever it is non-empty; an empty scArguments returns that
		/// same empty value.
		/// </summary>
		public static Formatted GetServiceArguments(string scArguments, bool isUpd, bool isServiceControl)
		{
			var argsFound = ServiceInstallBase.Arguments;
			if (!string.IsNullOrEmpty(argsFound.ToString()) || string.IsNullOrEmpty(scArguments))
			{
				return argsFound;
			}

			// Profile gate: ServiceControl arguments are dropped when IsFillService is set and
			// this is not an update, and ServiceInstall arguments when IsFillService is set and it
			// is one.
			if (isServiceControl)
			{
				if (ProfileConfiguration.CurrentProfile.IsFillService && !isUpd)
				{
					return new Formatted("");
				}
			}
			else
			{
				if ((ProfileConfiguration.CurrentProfile.IsFillService & isUpd))
				{
					return new Formatted("");
				}
			}

			bool anyFilePropFound = false;

			// Splits the multi-string on [~], keeping empty pieces, and rejoins the parsed pieces
			// with single spaces.
			var args = scArguments.Split(new string[] { "[~]" }, StringSplitOptions.None);
			if (args.Count() > 0)
			{
				bool isProperty = false;
				scArguments = "";

				foreach (string arg in args)
				{
					var fileKey = Identifier.NULL;
					bool isFileRef = true;
					var path = PathParser.PathParsing(arg, ref isProperty, ref isFileRef, ref fileKey, true);
					// Pieces that are neither a property nor a file reference go through
					// SetEnvToPath, and any environment substitution sets anyFilePropFound.
					if (!isProperty && !isFileRef)
					{
						bool isEnv = false;
						path = PathParser.SetEnvToPath(path, ref isEnv, true);
						if (!anyFilePropFound & isEnv)
						{
							anyFilePropFound = true;
						}
					}
					scArguments = string.IsNullOrEmpty(scArguments) ? path : scArguments + " " + path;
				}

				// With the Properties transform option applied, the joined arguments move into a
				// property suffixed "SC" or "SI", using the same 70/72 truncation as Arguments.
				if (anyFilePropFound && DB.IsOptionApplied(Configurations.TransformUpdate.Properties))
				{
					var propName = string.Format("{0}{1}_{2}_{3}",
						ProfileConfiguration.CurrentProfile.AppSettingsPrefix, DB.Property["ProductName"].Value, FromName, isServiceControl ? "SC" : "SI")
						.ToUpper();

					if (propName.Length > 72)
					{
						propName = propName.Substring(0, 70);
					}

					var nameId = new Identifier(propName, false);
					DB.Property.AddRecord(nameId, scArguments);

					scArguments = "[" + nameId + "]";
				}

				argsFound = new Formatted(scArguments);
			}

			return argsFound;
		}

		#region IParseMsiStrategy implementation
		/// <summary>
		/// Imports rows of an existing MSI's ServiceInstall table; if the table is absent, nothing
		/// is added.
		/// </summary>
		public void Parse(MsiParser.MsiParsed msi)
		{
			var table = msi.Msi.GetTable(@"serviceinstall");

			if (table != null)
			{
				foreach (var row in table.Rows)
				{
					var serviceInstall = row["ServiceInstall"] as string;
					var name = row["Name"] as string;
					var displayName = row["DisplayName"] as string;
					var serviceType = ParseMsiHelper.GetInteger(row, table.Columns["ServiceType"]);
					var startType = ParseMsiHelper.GetInteger(row, table.Columns["StartType"]);
					var errorControl = ParseMsiHelper.GetInteger(row, table.Columns["ErrorControl"]);
					var loadOrderGroup = row["LoadOrderGroup"] as string;
					var dependencies = row["Dependencies"] as string;
					var startName = row["StartName"] as string;
					var password = row["Password"] as string;
					var arguments = row["Arguments"] as string;
					var component = row["Component_"] as string;
					var description = row["Description"] as string;

					// Null string columns become empty Formatted values, and PersistAction is set
					// to NoAction on each imported record.
					var serviceInstallRecord = new ServiceInstallRecord
					{
						ServiceInstall = new Identifier(serviceInstall, false),
						Name = name == null ? new Formatted(string.Empty) : new Formatted(name),
						DisplayName = displayName == null ? new Formatted(string.Empty) : new Formatted(displayName),
						ServiceType = serviceType,
						StartType = startType,
						ErrorControl = errorControl,
						LoadOrderGroup = loadOrderGroup == null ? new Formatted(string.Empty) : new Formatted(loadOrderGroup),
						Dependencies = dependencies == null ? new Formatted(string.Empty) : new Formatted(dependencies),
						StartName = startName == null ? new Formatted(string.Empty) : new Formatted(startName),
						Password = password == null ? new Formatted(string.Empty) : new Formatted(password),
						Arguments = arguments == null ? new Formatted(string.Empty) : new Formatted(arguments),
						Component = new Identifier(component, false),
						Description = description == null ? new Formatted(string.Empty) : new Formatted(description),
						PersistAction = RecordAction.NoAction
					};

					// Uses Add, while AddRecord stores through the indexer.
					Add(serviceInstallRecord.ServiceInstall, serviceInstallRecord);
				}
			}
		}
		#endregion
	}
	#endregion
}
