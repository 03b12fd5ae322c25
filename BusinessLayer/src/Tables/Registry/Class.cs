/*
 * Turns COM class registrations found among pending HKCR registry rows into Class table records,
 * and loads existing Class rows from a parsed MSI. Fill first lets UpdateClasses fold registry
 * rows into classes that already exist. It then creates new classes from CLSID keys and from
 * server subkeys. The public AddRecord collects a class's server, ProgId, AppId and description
 * rows and builds the record through the private AddRecord. Each registry row that a class absorbs
 * is flagged ToRemove, so the Registry table and this table share that state.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Provider;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BusinessLayer.Common;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Configurations;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Core;
using BusinessLayer.Tables.Exceptions;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.FileSystem;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.Utils;
using DataLayer;
using GalaSoft.MvvmLight.Messaging;
using MSILayer.ColumnDataTypes;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MsiDllWrapper;

namespace BusinessLayer.Tables.Registry
{
	internal class Class : TableBase<ClassKey, ClassRecord, ClassIdentifierFactory>, IFillable, IParseMsiStrategy
	{
		/// <summary>
		/// Takes the first token, either a double-quoted run or a run of non-whitespace, then
		/// whitespace, and captures the rest as args. For example "\"srv.exe\" /automation" gives
		/// "/automation", while a value with no whitespace does not match.
		/// </summary>
		private static readonly Regex rxArguments = new Regex("^(\"[^\"]+\"|\\S+)\\s+(?<args>.+)$");

		public override string TableName => "Class";

		public void Fill()
		{
			Stopwatch stopwatch = new Stopwatch();
			Logger.Log(LogLevel.Debug, PerfomanceTag.GetStartTag("[FillTable]", "Table: " + TableName));
			Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Verbose, "Processing data for the " + TableName + " table"));
			stopwatch.Start();
			// When the profile turns class filling off, the method returns here, before the
			// stopwatch is stopped and before the completion tag is logged.
			if (!ProfileConfiguration.CurrentProfile.IsFillClass)
			{
				return;
			}
			// Updates run before additions, so registry rows that existing classes absorb are
			// already flagged ToRemove and the passes below skip them.
			if (DB.IsOptionApplied(TransformUpdate.UpdateRegistry))
			{
				UpdateClasses();
			}
			if (!DB.IsOptionApplied(TransformUpdate.AddRegistry))
			{
				return;
			}
			// The first pass takes default-value rows whose key is clsid\ followed by a GUID. Rows
			// whose component's attributes equal RegistryKeyPath, alone or with Permanent, are
			// left in the Registry table.
			foreach (RegistryRecord registryRecord in from record in DB.Registry.Values
				where record.PersistAction == RecordAction.Add && !record.ToRemove && record.Root == RegistryRoots.HKCR && string.IsNullOrEmpty(record.Name.ToString()) && record.Key.ToString().ToLower().StartsWith("clsid\\") && RegistryBase.TestGuid.Match(record.Key.ToString().ToLower().Replace("clsid\\", string.Empty)).Success && DB.Component[record.Component_].Attributes != ComponentAttributes.RegistryKeyPath && DB.Component[record.Component_].Attributes != (ComponentAttributes.Permanent | ComponentAttributes.RegistryKeyPath)
				select record)
			{
				// Substring(6) drops the six-character "clsid\" prefix and leaves the braced GUID.
				string classGuid = registryRecord.Key.ToString().Substring(6);
				if (AddRecord(classGuid.ToLower(), registryRecord.Component_))
				{
					// The CLSID row itself is flagged only when AddRecord found a server subkey
					// and built a record.
					DB.Registry[registryRecord.Registry].ToRemove = true;
				}
			}
			// The second pass takes server subkey rows such as clsid\{guid}\LocalServer32. The
			// long literal is used only for its length, 45 characters: the six-character "clsid\",
			// a 38-character braced GUID and a backslash.
			foreach (RegistryRecord serverRecord in from record in DB.Registry.Values
				where record.PersistAction == RecordAction.Add && !record.ToRemove && record.Root == RegistryRoots.HKCR && string.IsNullOrEmpty(record.Name.ToString()) && (record.Key.ToString().ToLower().StartsWith("clsid\\{") && record.Key.ToString().ToLower().Length > "clsid\\{0bb68867-c992-44f3-846d-a47e834443ab}\\".Length) && (record.Key.ToString().ToLower().Substring("clsid\\{0bb68867-c992-44f3-846d-a47e834443ab}\\".Length).StartsWith("localserver") || record.Key.ToString().ToLower().Substring("clsid\\{0bb68867-c992-44f3-846d-a47e834443ab}\\".Length).StartsWith("inprocserver")) && DB.Component[record.Component_].Attributes != ComponentAttributes.RegistryKeyPath && DB.Component[record.Component_].Attributes != (ComponentAttributes.Permanent | ComponentAttributes.RegistryKeyPath)
				select record)
			{
				string classGuid = serverRecord.Key.ToString().Substring(6);
				// Cuts the key down to the GUID part, so "{guid}\InprocServer32" becomes "{guid}".
				if (classGuid.IndexOf("\\", StringComparison.InvariantCultureIgnoreCase) > 0)
				{
					classGuid = classGuid.Substring(0, classGuid.IndexOf("\\", StringComparison.InvariantCultureIgnoreCase));
				}
				if (RegistryBase.TestGuid.Match(classGuid).Success)
				{
					Identifier cls = new Identifier(classGuid.ToUpper(), false);
					// Classes the first pass already built are skipped. The server value's
					// arguments are passed in, so the public AddRecord does not parse them again.
					if (!this.Any((KeyValuePair<ClassKey, ClassRecord> item) => item.Value.__CLSID == cls) && AddRecord(classGuid.ToLower(), serverRecord.Component_, GetArgumentsString(serverRecord.Value.ToString())))
					{
						DB.Registry[serverRecord.Registry].ToRemove = true;
					}
				}
			}
			stopwatch.Stop();
			Logger.Log(LogLevel.Debug, PerfomanceTag.GetCompletedTag("[FillTable]", stopwatch.Elapsed, "Table: " + TableName));
		}

		/// <summary>
		/// Returns true only when a record was built. That needs a default-valued LocalServer,
		/// LocalServer32, InprocServer or InprocServer32 row under the CLSID, and callers flag
		/// their own registry row only in that case. classGuid must be lowercase, because the
		/// StartsWith checks compare it against lowercased keys.
		/// </summary>
		public bool AddRecord(string classGuid, Identifier component, string argumentsString = null)
		{
			bool result = false;
			bool serverFound = false;
			string contextType = string.Empty;
			string appId = string.Empty;
			string progIdDefault = string.Empty;
			string verIndProgIdDefault = string.Empty;
			string description = string.Empty;
			string defInprocHandler = string.Empty;
			string attributes = string.Empty;
			string iconIndex = string.Empty;
			try
			{
				// Only the first matching server row is used, because of the break. Its subkey
				// decides the class Context.
				foreach (RegistryRecord registryRecord in from @record in DB.Registry.Values
					where @record.PersistAction == RecordAction.Add && @record.Root == RegistryRoots.HKCR && (@record.Key.ToString().ToLower().Equals("clsid\\" + classGuid + "\\localserver", StringComparison.OrdinalIgnoreCase) || @record.Key.ToString().ToLower().Equals("clsid\\" + classGuid + "\\localserver32", StringComparison.OrdinalIgnoreCase) || @record.Key.ToString().ToLower().Equals("clsid\\" + classGuid + "\\inprocserver", StringComparison.OrdinalIgnoreCase) || @record.Key.ToString().ToLower().Equals("clsid\\" + classGuid + "\\inprocserver32", StringComparison.OrdinalIgnoreCase)) && string.IsNullOrEmpty(@record.Name.ToString()) && !string.IsNullOrEmpty(@record.Value.ToString())
					select @record)
				{
					contextType = GetContextType(classGuid, registryRecord);
					serverFound = true;
					// A local server value may carry command-line arguments after the executable.
					if (argumentsString == null && contextType.StartsWith("LocalServer", StringComparison.OrdinalIgnoreCase))
					{
						argumentsString = GetArgumentsString(registryRecord.Value.ToString());
					}
					DB.Registry[registryRecord.Registry].ToRemove = true;
					// An HKLM component recorded on the server row takes the place of the
					// component the caller passed in.
					component = ((registryRecord.HKLM_component == null) ? registryRecord.Component_ : registryRecord.HKLM_component);
					break;
				}
				if (serverFound)
				{
					// This prefix match also catches the server row, and rows of any other CLSID
					// that begins with the same text. The branches below pick out only ProgID,
					// VersionIndependentProgID, AppID and default-description rows.
					foreach (RegistryRecord guidKeyRecord in from @record in DB.Registry.Values
						where @record.PersistAction == RecordAction.Add && @record.Root == RegistryRoots.HKCR && @record.Key.ToString().ToLower().StartsWith("clsid\\" + classGuid)
						select @record)
					{
						string key = guidKeyRecord.Key.ToString().ToLower();
						string name = guidKeyRecord.Name.ToString();
						string value = guidKeyRecord.Value.ToString();
						if (key.StartsWith("clsid\\" + classGuid + "\\progid") && string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
						{
							progIdDefault = value;
							DB.Registry[guidKeyRecord.Registry].ToRemove = true;
						}
						else if (key.StartsWith("clsid\\" + classGuid + "\\versionindependentprogid") && string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
						{
							verIndProgIdDefault = value;
							DB.Registry[guidKeyRecord.Registry].ToRemove = true;
						}
						else if (key.Equals(("clsid\\" + classGuid).ToLower(), StringComparison.OrdinalIgnoreCase))
						{
							// An AppID is taken from a named value on the CLSID key itself, and
							// only when the value matches the GUID pattern. It is stored in
							// uppercase.
							if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value) && name.ToLower().StartsWith("appid") && RegistryBase.TestGuid.Match(value.ToUpper()).Success)
							{
								appId = value.ToUpper();
								DB.Registry[guidKeyRecord.Registry].ToRemove = true;
							}
							else if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
							{
								description = value;
								DB.Registry[guidKeyRecord.Registry].ToRemove = true;
							}
						}
					}
					// For local servers these two columns are written as null instead of empty
					// strings.
					if (contextType.Equals("LocalServer", StringComparison.OrdinalIgnoreCase) || contextType.Equals("LocalServer32", StringComparison.OrdinalIgnoreCase))
					{
						defInprocHandler = null;
						attributes = null;
					}
					// A ProgID default takes priority, and the version-independent ProgID is the
					// fallback when no ProgID row was found.
					string progId = (!string.IsNullOrEmpty(progIdDefault) && progIdDefault.Length > 0) ? progIdDefault : verIndProgIdDefault;
					Identifier feature_ = this.FeatureIdentifier(component);
					Identifier icon = IconIdentifier(component, ref iconIndex);
					Identifier context = new Identifier(contextType, false);
					// The record is built from the feature that holds the component and the icon
					// of the component's first shortcut. FileTypeMask is always null here.
					AddRecord(classGuid, context, component, progId, description, appId, null, icon, iconIndex, defInprocHandler, argumentsString, feature_, attributes);
					result = true;
				}
			}
			catch (Exception ex)
			{
				// Any failure is logged with the GUID, AppId and component, and the method returns
				// false. Server rows already flagged ToRemove above keep that flag.
				Messenger.Default.Send(new CreateMsiLogEvent(BasicLogEvent.LogType.Error, string.Format("{0}\n{1} {2} {3}\n{4}\n", new object[]
				{
					ex.Message,
					classGuid,
					appId,
					component,
					ex.StackTrace
				})));
			}
			return result;
		}

		/// <summary>
		/// Returns the feature of the first FeatureComponent row that holds this component. If no
		/// row does, it returns an identifier with an empty value.
		/// </summary>
		public Identifier FeatureIdentifier(Identifier component)
		{
			Identifier result = new Identifier(string.Empty, false);
			foreach (KeyValuePair<FeatureComponentKey, FeatureComponentRecord> keyValuePair in DB.FeatureComponent)
			{
				if (!(keyValuePair.Value.Component != component))
				{
					result = keyValuePair.Value.Feature;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Takes the icon and index from the first Shortcut row of this component. With no shortcut
		/// it returns null and leaves iconIndex as the caller set it.
		/// </summary>
		public Identifier IconIdentifier(Identifier component, ref string iconIndex)
		{
			Identifier result = null;
			foreach (KeyValuePair<Identifier, ShortcutRecord> keyValuePair in DB.Shortcut)
			{
				if (!(keyValuePair.Value.Component != component))
				{
					result = keyValuePair.Value.Icon;
					iconIndex = keyValuePair.Value.IconIndex.ToString();
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Reads every row of the MSI's class table into records marked VerifyInsert. A missing
		/// table adds nothing.
		/// </summary>
		public void Parse(MsiParsed msi)
		{
			MsiDataModel.MsiTable msiTable = msi.Msi.GetTable("class");
			if (msiTable == null)
			{
				return;
			}
			foreach (MsiDataModel.MsiRow msiRow in msiTable.Rows)
			{
				string clsid;
				string context;
				string component;
				string progIdDefault;
				string description;
				string appId;
				string fileTypeMask;
				string icon;
				short? iconIndex;
				string defInprocHandler;
				string argument;
				string feature;
				short? attributes;
				try
				{
					clsid = msiRow["CLSID"] as string;
					context = msiRow["Context"] as string;
					component = msiRow["Component_"] as string;
					progIdDefault = msiRow["ProgId_Default"] as string;
					description = msiRow["Description"] as string;
					appId = msiRow["AppId_"] as string;
					fileTypeMask = msiRow["FileTypeMask"] as string;
					icon = msiRow["Icon_"] as string;
					iconIndex = msiRow["IconIndex"] as short?;
					defInprocHandler = msiRow["DefInprocHandler"] as string;
					argument = msiRow["Argument"] as string;
					feature = msiRow["Feature_"] as string;
					attributes = msiRow["Attributes"] as short?;
				}
				catch (KeyNotFoundException ex)
				{
					// A row without one of the thirteen expected columns stops the whole parse,
					// and the lookup failure is wrapped with the MSI file name.
					throw new MsiColumnNotFoundException(msi.Msi.FileName, "Class", string.Empty, "Table Class does not contains all necessary columns.", ex);
				}
				// Nullable short columns are turned into invariant-culture strings, and a null
				// stays null.
				AddRecord(clsid, new Identifier(context, false), new Identifier(component, false), progIdDefault, description, appId, fileTypeMask, new Identifier(icon, false), (iconIndex != null) ? iconIndex.Value.ToString(CultureInfo.InvariantCulture) : null, defInprocHandler, argument, new Identifier(feature, false), (attributes != null) ? attributes.Value.ToString(CultureInfo.InvariantCulture) : null).PersistAction = RecordAction.VerifyInsert;
			}
		}

		/// <summary>
		/// Returns the text after the executable path, or null when the value is just one token.
		/// </summary>
		private string GetArgumentsString(string fullPathWithArgs)
		{
			Match match = rxArguments.Match(fullPathWithArgs);
			if (match.Success)
			{
				return match.Groups["args"].Value;
			}
			return null;
		}

		private bool UpdateClassRecord(ClassRecord classRecord, RegistryRecord registryRecord)
		{
			// The || short-circuits, so only the first updater that recognises the row runs, in
			// the order component, description, context, ProgID, AppId. A server row that resolves
			// to a file is therefore never used to check the context.
			return UpdateClassComponent(classRecord, registryRecord) || UpdateClassDescription(classRecord, registryRecord) || UpdateClassContext(classRecord, registryRecord) || UpdateClassProgIdDefault(classRecord, registryRecord) || UpdateClassAppId(classRecord, registryRecord);
		}

		private bool UpdateClassDescription(ClassRecord classRecord, RegistryRecord registryRecord)
		{
			// The match is on a default value of exactly clsid\CLSID. Returning true also absorbs
			// a row whose value already equals the description.
			if (registryRecord.Key.ToString().Equals("clsid\\" + classRecord.CLSID, StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(registryRecord.Name.ToString()))
			{
				if (!registryRecord.Value.ToString().Equals(classRecord.Description))
				{
					classRecord.PersistAction = RecordAction.Update;
					classRecord.Description = registryRecord.Value.ToString();
				}
				return true;
			}
			return false;
		}

		private bool UpdateClassContext(ClassRecord classRecord, RegistryRecord registryRecord)
		{
			string contextType = GetContextType(classRecord.CLSID, registryRecord);
			if (!string.IsNullOrEmpty(contextType) && registryRecord.Key.ToString().Equals("clsid\\" + classRecord.CLSID + "\\" + contextType, StringComparison.InvariantCultureIgnoreCase))
			{
				// Context is part of ClassKey, so a changed context needs a new record. The old
				// record stays in the table, marked Delete.
				if (!contextType.Equals(classRecord.Context.ToString()))
				{
					classRecord.PersistAction = RecordAction.Delete;
					AddRecord(classRecord.CLSID, new Identifier(contextType, false), classRecord.Component_, classRecord.ProgId_Default, classRecord.Description, classRecord.AppId_, classRecord.FileTypeMask, classRecord.Icon_, classRecord.IconIndex, classRecord.DefInprocHandler, classRecord.Argument.ToString(), classRecord.Feature_, classRecord.Attributes);
				}
				return true;
			}
			return false;
		}

		private bool UpdateClassProgIdDefault(ClassRecord classRecord, RegistryRecord registryRecord)
		{
			if (registryRecord.Key.ToString().Equals("clsid\\" + classRecord.CLSID + "\\progid", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(registryRecord.Name.ToString()))
			{
				if (!registryRecord.Value.ToString().Equals(classRecord.ProgId_Default))
				{
					classRecord.PersistAction = RecordAction.Update;
					classRecord.ProgId_Default = registryRecord.Value.ToString();
				}
				return true;
			}
			// A VersionIndependentProgID default row counts as handled and gets absorbed, but it
			// changes nothing on the record.
			return registryRecord.Key.ToString().Equals("clsid\\" + classRecord.CLSID + "\\versionindependentprogid", StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(registryRecord.Name.ToString());
		}

		private bool UpdateClassAppId(ClassRecord classRecord, RegistryRecord registryRecord)
		{
			string name = registryRecord.Name.ToString();
			string value = registryRecord.Value.ToString();
			if (registryRecord.Key.ToString().Equals("clsid\\" + classRecord.CLSID, StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(name) && name.StartsWith("appid", StringComparison.InvariantCultureIgnoreCase) && RegistryBase.TestGuid.Match(value.ToUpper()).Success)
			{
				// The AppId is compared ignoring case, so "{ABC...}" and "{abc...}" do not cause
				// an Update.
				if (!registryRecord.Value.ToString().Equals(classRecord.AppId_, StringComparison.InvariantCultureIgnoreCase))
				{
					classRecord.PersistAction = RecordAction.Update;
					classRecord.AppId_ = registryRecord.Value.ToString();
				}
				return true;
			}
			return false;
		}

		private bool UpdateClassComponent(ClassRecord classRecord, RegistryRecord registryRecord)
		{
			string contextType = GetContextType(classRecord.CLSID, registryRecord);
			if (!string.IsNullOrEmpty(contextType) && registryRecord.Key.ToString().Equals("clsid\\" + classRecord.CLSID + "\\" + contextType, StringComparison.InvariantCultureIgnoreCase) && string.IsNullOrEmpty(registryRecord.Name.ToString()))
			{
				// Trims '[', '#' and ']' from both ends, so "[#srv.exe]" becomes "srv.exe". The
				// result is matched against a File key or a set path.
				string value = registryRecord.Value.ToString().Trim("[#]".ToCharArray());
				// Only files whose PersistAction is None are considered. When no file matches,
				// false is returned and the remaining updaters get the row.
				FileRecord fileRecord = DB.File.Values.FirstOrDefault((FileRecord item) => item.PersistAction == RecordAction.None && (item.SetPath.Equals(value, StringComparison.InvariantCultureIgnoreCase) || item.File.ToString().Equals(value, StringComparison.InvariantCultureIgnoreCase)));
				if (fileRecord == null)
				{
					return false;
				}
				Identifier component_ = fileRecord.Component_;
				if (!component_.Equals(classRecord.Component_))
				{
					// The component is part of ClassKey, so a different component means the old
					// record is marked Delete and a copy is added under the file's component.
					classRecord.PersistAction = RecordAction.Delete;
					AddRecord(classRecord.CLSID, classRecord.Context, component_, classRecord.ProgId_Default, classRecord.Description, classRecord.AppId_, classRecord.FileTypeMask, classRecord.Icon_, classRecord.IconIndex, classRecord.DefInprocHandler, classRecord.Argument.ToString(), classRecord.Feature_, classRecord.Attributes);
				}
				return true;
			}
			return false;
		}

		private void UpdateClasses()
		{
			foreach (RegistryRecord registryRecord in from @record in DB.Registry.Values
				where @record.PersistAction == RecordAction.Add && @record.Root == RegistryRoots.HKCR && (@record.Key.ToString().ToLower().StartsWith("clsid\\") && RegistryBase.TestGuid.Match(@record.Key.ToString().ToLower().Replace("clsid\\", string.Empty)).Success)
				select @record)
			{
				// Takes the 38-character braced GUID that follows "clsid\". The key must be at
				// least 44 characters long for this to succeed.
				string classGuid = registryRecord.Key.ToString().Substring(6, 38);
				// Matches existing, non-deleted classes ignoring case. Registry rows with no such
				// class are left for the add passes in Fill.
				ClassRecord classRecord = DB.Class.Values.FirstOrDefault((ClassRecord item) => item.PersistAction != RecordAction.Delete && item.CLSID.Equals(classGuid, StringComparison.InvariantCultureIgnoreCase));
				if (classRecord != null && UpdateClassRecord(classRecord, registryRecord))
				{
					DB.Registry[registryRecord.Registry].ToRemove = true;
				}
			}
		}

		private string GetContextType(string classGuid, RegistryRecord row)
		{
			string key = row.Key.ToString().ToLower();
			classGuid = classGuid.ToLower();
			// The 32-bit names are tested first because "localserver" is also a prefix of
			// "localserver32". Any key under the CLSID that is not a server key gives null.
			if (key.StartsWith("clsid\\" + classGuid + "\\localserver32"))
			{
				return "LocalServer32";
			}
			if (key.StartsWith("clsid\\" + classGuid + "\\localserver"))
			{
				return "LocalServer";
			}
			if (key.StartsWith("clsid\\" + classGuid + "\\inprocserver32"))
			{
				return "InprocServer32";
			}
			if (!key.StartsWith("clsid\\" + classGuid + "\\inprocserver"))
			{
				return null;
			}
			return "InprocServer";
		}

		private ClassRecord AddRecord(string classGuid, Identifier contextId, Identifier component, string progIdDefault, string description, string appGuid, string fileTypeMask, Identifier iconId, string iconIndex, string defInprocHandler, string argument, Identifier featureId, string attributes)
		{
			// The key uses the uppercased GUID together with the context and the component.
			// Assigning through the indexer replaces any record that already has the same three
			// values.
			ClassKey key = new ClassKey(classGuid.ToUpper(), contextId, component);
			ClassRecord classRecord = new ClassRecord(new Identifier(classGuid.ToUpper(), false), classGuid.ToUpper(), contextId, component, progIdDefault, description, appGuid, fileTypeMask, iconId, iconIndex, defInprocHandler, new Formatted(argument), featureId, attributes);
			base[key] = classRecord;
			return classRecord;
		}
	}
}
