/*
 * Turns the INI entries recorded in a snapshot XML document into rows of the IniFile table, which
 * this class holds, and of the RemoveIniFile table, which it reaches through DB. Parse first walks
 * each included, non-silent file element that matches the ini pattern. It sorts that element's
 * values into added-or-changed entries and removed entries, grouped per file. Only then does it
 * write both groups, creating directories, app-setting properties and components as needed.
 * CreateOrCheckComponent and CreateComponent share the per-user and per-machine component fields,
 * so a component chosen once is reused by every later entry in that scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Configurations;
using BusinessLayer.Utils;
using DataLayer;
using MSILayer.ColumnDataTypes;
using MsiGenerator.Configuration.Enums;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;
using BusinessLayer.Tables.Core;

namespace BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies
{
	internal class MsiGeneratorIniFileParseStrategy : IniFileBase, IIniFileParseStrategy
	{
		/// <summary>
		/// Base names for the two components that hold ini rows; once a component is found or
		/// created, these fields hold its actual key.
		/// </summary>
		private Identifier iniFileComponentPerUser = new Identifier("IniFile_Component_PerUser", false);
		private Identifier iniFileComponentPerMachine = new Identifier("IniFile_Component_PerMachine", false);
		/// <summary>
		/// Set once the matching field holds a real component, so the search or creation runs at
		/// most once per scope for the life of this object.
		/// </summary>
		private bool isSetIniFileComponentPerUser;
		private bool isSetIniFileComponentPerMachine;

		#region Get Path


		private string GetFullIniPathFromXElement(XElement node)
		{
			if (node.Name.ToString().ToLower() == "file")
			{
				return (GetFullIniPathFromXElement(node.Parent) + "\\" + node.Attribute("name").Value);
			}
			else if (node.Name.ToString().ToLower() == "dir")
			{
				if (node.Parent.Name.ToString().ToLower() == "dir")
				{
					return (GetFullIniPathFromXElement(node.Parent) + "\\" + node.Attribute("path").Value);
				}
				else
				{
					return (node.Attribute("path").Value);
				}
			}
			else
			{
				return (string.Empty);
			}
		}

		#endregion


		#region Parse


		public void Parse(XDocument document)
		{
			if (document.Root == null)
			{
				return;
			}
			// In Remove mode this strategy adds, changes and removes no ini entries at all.
			if (ProfileConfiguration.CurrentProfile.IniFileMode == IniFileMode.Remove)
			{
				return;
			}
			// Entries are only written after the whole document has been read, and one file can
			// appear in both lists.
			var iniWithAddedChangeEnties = new List<IniFileInfo>();
			var iniWithRemovedEnties = new List<IniFileInfo>();

			var helper = new FormattedHelper(document.Root);

			// Only files marked incl="1" that carry an si attribute other than "1" are considered;
			// a missing si attribute excludes the file.
			foreach (XElement element in document.Root.Descendants("file").Where(element =>
			{
				var silent = element.Attribute("si");
				var include = element.Attribute("incl");
				return include != null && include.Value == "1" && silent != null && silent.Value != "1";
			}))
			{
				var fileName = element.Attribute("name").Value;
				// The name is split at its last dot, so "a.b.ini" is checked as "a.b" plus ".ini";
				// a name with no dot is skipped.
				var index = fileName.LastIndexOf(".", StringComparison.Ordinal);
				if (index >= 0 && SnapshotConfiguration.CheckFileRegExp("ini", fileName.Substring(0, index), fileName.Substring(index)))
				{
					if (element.HasElements)
					{
						// Files whose parsed attribute is "0" are skipped only in Parse mode; in
						// any other mode every matching file is read.
						if (element.Attribute("parsed").Value.Equals("0") == false || ProfileConfiguration.CurrentProfile.IniFileMode != IniFileMode.Parse)
						{
							var hasValuesMessages = false;
							var hasValuesRemoved = false;

							var sectionInfosAddAndChange = new List<SectionInfo>();
							var sectionInfosRemoved = new List<SectionInfo>();

							// Each values child describes one key and goes to exactly one of the
							// two lists.
							foreach (XElement childElements in element.Elements("values"))
							{
								var action = childElements.Attribute("action").Value;
								var appParamId = childElements.Attribute("app_param_id") != null ? childElements.Attribute("app_param_id").Value : string.Empty;
								var actionTypeAttribute = childElements.Attribute("actionType");

								//Second condition because when a key with incomplete value is removed it fires a key change instead of deletion because the key is partially there.
								if (action.Equals(ValuesAction.deleted.ToString(), StringComparison.InvariantCultureIgnoreCase)
								    || (action.Equals(ValuesAction.changed.ToString(), StringComparison.InvariantCultureIgnoreCase) && actionTypeAttribute != null && actionTypeAttribute.Value.Equals(ValuesActionType.subtracted.ToString(), StringComparison.InvariantCultureIgnoreCase)))
								{
									//If the element action is deleted or it is changed as subtracted then its removed ini.

									hasValuesRemoved = true;

									string value;
									// A subtracted change takes its text from newValue and becomes
									// RemoveTag; a plain deletion takes value and becomes
									// RemoveLine.
									if (action.Equals(ValuesAction.changed.ToString(), StringComparison.InvariantCultureIgnoreCase))
									{
										value = childElements.Attribute("newValue").Value;
									}
									else
									{
										value = childElements.Attribute("value").Value;
									}

									var sectionInfo = new SectionInfo
									{
										Name = new Formatted(childElements.Attribute("section").Value),
										Key = new Formatted(childElements.Attribute("key").Value),
										Value = new Formatted(helper.ParseString(value, appParamId)),
										Action = action.Equals(ValuesAction.deleted.ToString(), StringComparison.InvariantCultureIgnoreCase) ? IniFileActions.RemoveLine : IniFileActions.RemoveTag
									};

									sectionInfosRemoved.Add(sectionInfo);
								}
								else
								{
									hasValuesMessages = true;

									IniFileActions iniFileAction = IniFileActions.AddLine;
									// Unlike the removal test above, this comparison is
									// case-sensitive. An appended change then overrides both the
									// text, using difference, and the action, using AddTag.
									var value = action.CompareTo(ValuesAction.changed.ToString()) == 0 ? childElements.Attribute("newValue").Value : childElements.Attribute("value").Value;

									if (actionTypeAttribute != null && actionTypeAttribute.Value.CompareTo(ValuesActionType.appended.ToString()) == 0)
									{
										iniFileAction = IniFileActions.AddTag;
										value = childElements.Attribute("difference").Value;
									}

									Formatted formattedValue;
									if (string.IsNullOrEmpty(value))
									{
										// An empty value is stored as the placeholder text
										// [EMPTY_PROPERTY] and is not passed to ParseString.
										formattedValue = new Formatted("[EMPTY_PROPERTY]");
									}
									else
									{
										formattedValue = new Formatted(helper.ParseString(value, appParamId));
									}

									// The flag is also true for the empty placeholder, and flagged
									// entries never receive an app-setting property below.
									var sectionInfo = new SectionInfo
									{
										Name = new Formatted(childElements.Attribute("section").Value),
										Key = new Formatted(childElements.Attribute("key").Value),
										Value = formattedValue,
										Action = iniFileAction,
										IsHardcodeReplaced = formattedValue.ToString() != value // This is the flag to indicate that replacement of value with hardcoded value
									};

									sectionInfosAddAndChange.Add(sectionInfo);
								}
							}

							// Both IniFileInfo objects take the same directory path from the
							// file's parent element.
							if (hasValuesMessages)
							{
								var iniFileInfo = new IniFileInfo
								{
									Path = GetFullIniPathFromXElement(element.Parent),
									FileName = element.Attribute("name").Value,
									Sections = sectionInfosAddAndChange
								};
								iniWithAddedChangeEnties.Add(iniFileInfo);
							}

							if (hasValuesRemoved)
							{
								var iniFileInfo = new IniFileInfo
								{
									Path = GetFullIniPathFromXElement(element.Parent),
									FileName = element.Attribute("name").Value,
									Sections = sectionInfosRemoved
								};
								iniWithRemovedEnties.Add(iniFileInfo);
							}

						}
					}
				}
			}

			Logger.Log(LogLevel.Verbose, "Setting IniFiles table.");
			foreach (var ini in iniWithAddedChangeEnties)
			{
				// A file with the name checked here, compared ignoring case, is left out; the
				// removal loop makes the same check through ToLower.
				if (ini.FileName.Equals("appdeployrepackager.ini", StringComparison.InvariantCultureIgnoreCase) == false)
				{
					var iniShortKeyStringList = new Identifier(string.Empty, false);
					var fileIsNotInDirectory = false;
					var iniDir = ini.Path.ToLower();

					// An unknown directory is created only when new files may be added; otherwise
					// the whole file is skipped. Rows for a newly created directory are always
					// added as new rows.
					var directoryRecord = DB.Directory.GetDirectoryByPath(iniDir);
					Identifier directoryId;

					if (directoryRecord != null)
					{
						directoryId = directoryRecord.DirectoryId;
					}
					else
					{
						if (DB.IsOptionApplied(TransformUpdate.AddFiles) == false)
						{
							continue;
						}

						directoryId = DB.Directory.AddRecord(ini.Path);
						fileIsNotInDirectory = true;
					}

					var fileName = ShortNamesHelper.GetComplexFileName(ini.FileName, directoryId);

					foreach (var section in ini.Sections)
					{
						var sectionKey = section.Key;
						var value = section.Value;

						// An entry counts as an app setting when its key matches the Key pattern.
						// Failing that, when the value is not empty, it counts if the value
						// matches the Value pattern.
						var appSetting = SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.Key, sectionKey.ToString());
						if (appSetting == false && string.IsNullOrEmpty(value.ToString()) == false)
						{
							appSetting = SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.Value, value.ToString());
						}

						var iniFileDirs = DB.Directory.GetDirectoriesByPath(ini.Path).Select(dir => dir.DirectoryId).ToList();

						// Looks for an existing row of this table in any directory with the same
						// path. The row must have the same long file name and section ignoring
						// case, the same key after reserved symbols are removed, and PersistAction
						// Drop.
						var iniFileInMsi = Values.FirstOrDefault(row => iniFileDirs.Any(identifier => identifier.Equals(row.DirProperty)) && row.FileName.Long.Equals(fileName.Long, StringComparison.InvariantCultureIgnoreCase) && row.Section.ToString().Equals(section.Name.ToString(), StringComparison.InvariantCultureIgnoreCase) && row.Key.ToString() == RemoveReservedSymbols(sectionKey.ToString()).ToString() && row.PersistAction == RecordAction.Drop);
						if (appSetting && string.IsNullOrEmpty(value.ToString()) == false && DB.IsOptionApplied(TransformUpdate.Properties) && section.IsHardcodeReplaced == false)
						{
							//Create new Key Value in Propertys table
							string appSettingKey = $"{ProfileConfiguration.CurrentProfile.AppSettingsPrefix}{DB.Property[new Identifier("ProductName")].Value}_{section.Name}_{section.Key}".ToUpper();
							if (appSettingKey.Length > 72)
							{
								appSettingKey = appSettingKey.Substring(0, 70);
							}

							var nameKey = DB.Property.NewUniqueKey(appSettingKey);
							DB.Property.AddRecord(nameKey, value.ToString());
							value = new Formatted($"[{nameKey}]");
						}

						if (fileIsNotInDirectory == false && iniFileInMsi != null) //if file already exists and has right field it's need to update them
						{
							if (DB.IsOptionApplied(TransformUpdate.UpdateFiles))
							{
								// The existing row is updated with the value, which holds the
								// property reference when one was built above.
								UpdateIniFileRecord(iniFileInMsi, value, section.Action);
							}
						}
						else
						{
							if (DB.IsOptionApplied(TransformUpdate.AddFiles)) //if we add new files then we need new component
							{
								if (iniShortKeyStringList.ToString().Equals("id"))
								{
									iniShortKeyStringList = CreateOrCheckComponent(ini, directoryId);
								}

								// The row key is made unique from the file name. The value goes
								// through StringParsing, then PathParser.CorrectsKeys with the
								// component, then reserved-symbol removal, and the indexer stores
								// the row in this table.
								var iniFile = new IniFileRecord(NewUniqueKey(ini.FileName), fileName, directoryId, section.Name, RemoveReservedSymbols(sectionKey.ToString()), RemoveReservedSymbols(PathParser.CorrectsKeys(StringParsing(value.ToString()), iniShortKeyStringList)), section.Action, iniShortKeyStringList);
								this[iniFile.IniFile] = iniFile;
							}
						}
					}
				}
			}

			Logger.Log(LogLevel.Verbose, "Setting RemoveIniFiles table");
			foreach (var ini in iniWithRemovedEnties)
			{
				if (ini.FileName.ToLower() != "appdeployrepackager.ini")
				{
					var hasDir = false;
					var rIniShortKeyStringList = new Identifier(string.Empty, false);

					var iniDir = ini.Path.ToLower();
					// A directory matches when it is a SubDir whose path equals the ini directory,
					// or a non-SubDir whose path is a prefix of it, both in lower case. The first
					// match is used; with no match a new directory is added.
					var iniRemove = DB.Directory.Values.Where(dir => dir.SubDir && DB.Directory.GetPath(dir.DirectoryId).ToLower().CompareTo(iniDir) == 0 || !dir.SubDir && iniDir.StartsWith(DB.Directory.GetPath(dir.DirectoryId).ToLower()));
					Identifier directory;

					if (iniRemove.Any())
					{
						directory = iniRemove.FirstOrDefault().DirectoryId;
					}
					else
					{
						directory = DB.Directory.AddRecord(ini.Path);
						hasDir = true;
					}

					var fileName = ShortNamesHelper.GetComplexFileName(ini.FileName, directory);

					foreach (var section in ini.Sections)
					{
						var sectionKey = section.Key;
						var value = section.Value;

						var appSetting = SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.Key, sectionKey.ToString());
						if (appSetting == false && string.IsNullOrEmpty(value.ToString()) == false)
						{
							appSetting = SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.Value, value.ToString());
						}
						// Uses the same property naming and the same 72-to-70 cut as the add loop,
						// but does not test IsHardcodeReplaced.
						if (appSetting && string.IsNullOrEmpty(value.ToString()) == false && DB.IsOptionApplied(TransformUpdate.Properties))
						{
							string keyString = $"{ProfileConfiguration.CurrentProfile.AppSettingsPrefix}{DB.Property[new Identifier("ProductName")].Value}_{section.Name}_{section.Key}".ToUpper();
							if (keyString.Length > 72)
							{
								keyString = keyString.Substring(0, 70);
							}

							var nameKey = DB.Property.NewUniqueKey(keyString);
							DB.Property.AddRecord(nameKey, value.ToString());
							value = new Formatted($"[{nameKey}]");
						}


						// Only a directory that already existed can hold a row to mark; entries
						// for a new directory go straight on to the RemoveIniFile step.
						if (hasDir == false && DB.IsOptionApplied(TransformUpdate.UpdateFiles))
						{
							// existing entry already there, marks record for removal
							var iniMsiFile = DB.IniFile.FirstOrDefault(row => DB.Directory.GetPath(row.Value.DirProperty).Equals(ini.Path, StringComparison.InvariantCultureIgnoreCase) && row.Value.FileName.Long.Equals(fileName.Long) && row.Value.Section.ToString() == section.Name.ToString() && row.Value.Key.ToString() == RemoveReservedSymbols(sectionKey.ToString()).ToString() && row.Value.PersistAction == RecordAction.Drop);
							if (iniMsiFile.Value != null)
							{
								// A matched row is marked for deletion in place of adding a
								// RemoveIniFile row, and the loop then moves to the next section
								// whether or not the component is deleted.
								iniMsiFile.Value.PersistAction = RecordAction.Delete;
								if (DB.GetReferencesToComponent(iniMsiFile.Value.Component).Any()) //if component has any references from any other tables, then we can't remove it
								{
									continue;
								}

								DB.Component[iniMsiFile.Value.Component].PersistAction = RecordAction.Delete;
								continue;
							}
							// if the file was not found in the MSI file it needs to be added
						}


						//Needed for mst packages
						if (DB.PackageType != PackageType.Mst)
						{
							if (rIniShortKeyStringList.ToString().Equals("id"))
							{
								rIniShortKeyStringList = CreateOrCheckComponent(ini, directory);
							}
							// Unlike the add loop, the value skips StringParsing and
							// PathParser.CorrectsKeys before it is stored.
							DB.RemoveIniFile.AddRecord(ini.FileName, fileName, directory, section.Name, RemoveReservedSymbols(sectionKey.ToString()), RemoveReservedSymbols(value.ToString()), section.Action, rIniShortKeyStringList);
						}
					}
				}
			}
		}


		#endregion


		#region Component methods


		/// <summary>
		/// Picks the per-user component for a per-user directory and the per-machine one otherwise.
		/// The first call for each scope adopts an already added component whose key path is a
		/// registry row under the matching root, or creates one. Later calls return the cached key
		/// without searching.
		/// </summary>
		private Identifier CreateOrCheckComponent(IniFileInfo ini, Identifier directoryId)
		{
			var fileName = new Identifier(ini.FileName, false);
			Identifier component;

			if (DB.Directory.IsPerUser(directoryId)) // PerUser types
			{
				component = this.iniFileComponentPerUser;

				if (this.isSetIniFileComponentPerUser == false)
				{
					var componentIdentifier = DB.Component.Values
						.Where(comp => comp.Attributes == ComponentAttributes.RegistryKeyPath
									   && DB.Registry[comp.KeyPath].Root == RegistryRoots.HklmHkcu
									   && comp.PersistAction == RecordAction.Add)
						.FirstOrDefault();

					if (componentIdentifier != null)
					{
						this.iniFileComponentPerUser = componentIdentifier.Component;
						component = this.iniFileComponentPerUser;

						this.isSetIniFileComponentPerUser = true;
					}
					else
					{
						this.CreateComponent(true);
						component = this.iniFileComponentPerUser;

						this.isSetIniFileComponentPerUser = true;
					}
				}
			}
			else // PerMachine type
			{
				component = this.iniFileComponentPerMachine;

				if (this.isSetIniFileComponentPerMachine == false)
				{
					var componentIdentifier = DB.Component.Values
						.Where(comp => comp.Attributes == ComponentAttributes.RegistryKeyPath
									   && string.IsNullOrEmpty(comp.KeyPath) == false
									   && DB.Registry[comp.KeyPath].Root == RegistryRoots.HkrmHkmu
									   && comp.PersistAction == RecordAction.Add)
						.FirstOrDefault();

					if (componentIdentifier != null)
					{
						this.iniFileComponentPerMachine = componentIdentifier.Component;
						component = this.iniFileComponentPerMachine;

						this.isSetIniFileComponentPerMachine = true;
					}
					else
					{
						this.CreateComponent(false);
						component = this.iniFileComponentPerMachine;

						this.isSetIniFileComponentPerMachine = true;
					}
				}
			}

			return component;
		}

		/// <summary>
		/// Makes the scope's component key unique from its current value. It then adds a registry
		/// row under the scope's root with a dummy key and the value "1", and a component that uses
		/// that row as its key path. The registry row must exist first, so it starts with an empty
		/// component, and the last line fills in its Component_.
		/// </summary>
		private void CreateComponent(bool isPerUser)
		{
			var keyPath = new Identifier(string.Empty, false);
			Identifier component;

			if (isPerUser)
			{
				this.iniFileComponentPerUser = NewUniqueKey((string)this.iniFileComponentPerUser);
				component = this.iniFileComponentPerUser;
			}
			else
			{
				this.iniFileComponentPerMachine = NewUniqueKey((string)this.iniFileComponentPerMachine);
				component = this.iniFileComponentPerMachine;
			}

			keyPath = DB.Registry.AddRecord(
				isPerUser ? RegistryRoots.HklmHkcu : RegistryRoots.HkrmHkmu, // Per-user or per-machine root
				DummyKey, // Key
				Identifier.TARGETDIR, // Nm
				"1", // Value
				keyPath); // Component_

			var cId = DB.Component.AddRecord((string)component, Identifier.TARGETDIR, keyPath, ComponentAttributes.RegistryKeyPath, true);
			DB.Registry[keyPath].Component_ = cId;
		}


		#endregion


		#region Update


		/// <summary>
		/// Marks the row Replace when either its value text or its action differs, and returns
		/// whether anything changed.
		/// </summary>
		private bool UpdateIniFileRecord(IniFileRecord iniFileInMsi, Formatted value, IniFileActions action)
		{
			var isChanged = false;

			if (iniFileInMsi.Value.ToString() != value.ToString())
			{
				iniFileInMsi.Value = value;
				iniFileInMsi.PersistAction = RecordAction.Replace;
				isChanged = true;
			}
			if (iniFileInMsi.Action != action)
			{
				iniFileInMsi.Action = action;
				iniFileInMsi.PersistAction = RecordAction.Replace;
				isChanged = true;
			}

			return isChanged;
		}


		#endregion
	}
}
