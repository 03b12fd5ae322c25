using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using VALVINEX.Common.MsiDllWrapper;

namespace MSILayer
{
	/// <summary>
	/// This class works as wrapper for various raw methods from msi.dll.
	/// </summary>
	public class Facade : System.IDisposable
	{
		/// <summary>
		/// Defines whenever the package was opened in read-only mode or not.
		/// </summary>
		private readonly bool readOnlyFlag;

		/// <summary>
		/// Private construcgor which initializes new instance of the <see cref="MSILayer.Facade"/> class.
		/// </summary>
		/// <param name="file">File with path to MSI package</param>
		private Facade(string file)
			: this(file, false)
		{

		}

		/// <summary>
		/// Private construcgor which initializes new instance of the <see cref="MSILayer.Facade"/> class.
		/// </summary>
		/// <param name="file">File with path to MSI package</param>
		/// <param name="readOnly">Defines whenever the package will be opened in read-only mode</param>
		private Facade(string file, bool readOnly)
		{
			// Paths over 250 characters are turned into their short form. The \\?\ prefix lets
			// that lookup accept paths longer than MAX_PATH (260).
			if (file.Length > 250)
			{
				file = VALVINEX.Common.Utils.Win32ApiHelpers.FileSystem.GetShortPathName("\\\\?\\" + file);
			}

			IntPtr hDatabase;
			// Transact mode keeps edits pending until Commit or Dispose.
			if (MSIAPI.MsiOpenDatabase(file, readOnly ? MSIDBOPEN.MSIDBOPEN_READONLY : MSIDBOPEN.MSIDBOPEN_TRANSACT, out hDatabase) != MSIERROR.Success)
			{
				// CreateFacade catches this and returns null instead.
				throw new FileLoadException();
			}

			Handle = hDatabase;
			this.readOnlyFlag = readOnly;
		}

		/// <summary>
		/// Private construcgor which initializes new instance of the <see cref="MSILayer.Facade"/> class.
		/// </summary>
		/// <param name="hDatabase">In memory MSI database</param>
		private Facade(IntPtr hDatabase)
		{
			// No read-only flag is set for a handle passed in, so Dispose commits it and closes
			// it. The caller hands ownership of the handle to this instance.
			this.Handle = hDatabase;
		}

		/// <summary>
		/// Gets the package handle.
		/// </summary>
		/// <value>
		/// The package handle.
		/// </value>
		public IntPtr Handle { get; private set; }

		#region Static methods

		#region CreateFacade

		/// <summary>
		/// Returns an instance of the <see cref="MSILayer.Facade"/> class.
		/// </summary>
		/// <param name="file">File with path to MSI package</param>
		/// <returns>
		/// New instance of the <see cref="MSILayer.Facade"/> class. May return <c>null</c> if MSI Database cannot be opened with given path.
		/// </returns>
		public static Facade CreateFacade(string file)
		{
			try
			{
				return new Facade(file);
			}
			catch (FileLoadException)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns an instance of the <see cref="MSILayer.Facade"/> class.
		/// </summary>
		/// <param name="file">File with path to MSI package</param>
		/// <param name="readOnly">Defines whenever the package will be opened in read-only mode</param>
		/// <returns>
		/// New instance of the <see cref="MSILayer.Facade"/> class. May return <c>null</c> if MSI Database cannot be opened with given path.
		/// </returns>
		public static Facade CreateFacade(string file, bool readOnly)
		{
			try
			{
				return new Facade(file, readOnly);
			}
			catch (FileLoadException)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns an instance of the <see cref="MSILayer.Facade"/> class.
		/// </summary>
		/// <param name="hDatabase">In memory MSI database</param>
		/// <returns>
		/// New instance of the <see cref="MSILayer.Facade"/> class.
		/// </returns>
		public static Facade CreateFacade(IntPtr hDatabase)
		{
			// The handle constructor does not open anything, so this normally returns a new
			// instance.
			try
			{
				return new Facade(hDatabase);
			}
			catch (FileLoadException)
			{
				return null;
			}
		}

		#endregion

		#endregion

		#region IDisposable members

		/// <summary>
		/// Releases unmanaged resources and performs other cleanup operations before the
		/// <see cref="MSILayer.Facade"/> is reclaimed by garbage collection.
		/// </summary>
		public void Dispose()
		{
			// Changes made in transact mode stay pending until committed. A read-only handle has
			// nothing to commit, so it is only closed.
			if (!this.readOnlyFlag)
			{
				MSIAPI.MsiDatabaseCommit(this.Handle);
			}

			MSIAPI.MsiCloseHandle(this.Handle);
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Gets a cabinets from the Media table.
		/// </summary>
		/// <returns>
		/// The list of cabinets.
		/// </returns>
		public List<string> GetMediaCabinets()
		{
			List<string> cabinets = new List<string>();

			IntPtr hView;
			if (MSIAPI.MsiDatabaseOpenView(this.Handle, "SELECT `Cabinet` FROM `Media`", out hView) != MSIERROR.Success)
			{
				return cabinets;
			}

			if (MSIAPI.MsiViewExecute(hView, IntPtr.Zero) != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hView);
				return cabinets;
			}

			IntPtr hRecord = IntPtr.Zero;
			// The loop ends at the first non-success result, which includes running out of rows.
			while (MSIAPI.MsiViewFetch(hView, ref hRecord) == MSIERROR.Success &&
				hRecord != IntPtr.Zero)
			{
				string cabinet = ReadString(hRecord, 1);
				// Each fetch gives a new record handle, so this one is closed once it is read.
				MSIAPI.MsiCloseHandle(hRecord);
				// Rows with no cabinet name are skipped.
				if (!string.IsNullOrEmpty(cabinet))
				{
					cabinets.Add(cabinet);
				}
			}

			MSIAPI.MsiViewClose(hView);
			MSIAPI.MsiCloseHandle(hView);

			return cabinets;
		}

		/// <summary>
		/// Gets the property value from the Property table.
		/// </summary>
		/// <param name="propertyName">
		/// Name of the property.
		/// </param>
		/// <returns>
		/// The property value.
		/// </returns>
		public string GetProperty(string propertyName)
		{
			IntPtr hView;
			// The property name is bound to the ? marker through a parameter record, so it is
			// never placed in the query text.
			if (MSIAPI.MsiDatabaseOpenView(this.Handle, "SELECT `Value` FROM `Property` WHERE `Property`= ?", out hView) != MSIERROR.Success)
			{
				return null;
			}

			IntPtr hParams = MSIAPI.MsiCreateRecord(1);
			MSIAPI.MsiRecordSetString(hParams, 1, propertyName);
			MSIERROR executeResult = MSIAPI.MsiViewExecute(hView, hParams);
			// Once the view has executed, the parameter record is no longer needed.
			MSIAPI.MsiCloseHandle(hParams);
			if (executeResult != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hView);
				return null;
			}

			IntPtr hRecord = IntPtr.Zero;
			// No matching row returns null, the same as a failure.
			if (MSIAPI.MsiViewFetch(hView, ref hRecord) != MSIERROR.Success)
			{
				MSIAPI.MsiViewClose(hView);
				MSIAPI.MsiCloseHandle(hView);
				return null;
			}

			// A first call with a null buffer reports the length without the terminator. For
			// "1033" it reports 4, so 5 characters are allocated.
			uint size = 0;
			if (MSIAPI.MsiRecordGetString(hRecord, 1, null, ref size) != MSIERROR.Success)
			{
				MSIAPI.MsiViewClose(hView);
				MSIAPI.MsiCloseHandle(hRecord);
				MSIAPI.MsiCloseHandle(hView);
				return null;
			}

			size += 1;

			StringBuilder sbValue = new StringBuilder((int)size);
			if (MSIAPI.MsiRecordGetString(hRecord, 1, sbValue, ref size) != MSIERROR.Success)
			{
				MSIAPI.MsiViewClose(hView);
				MSIAPI.MsiCloseHandle(hRecord);
				MSIAPI.MsiCloseHandle(hView);
				return null;
			}

			MSIAPI.MsiViewClose(hView);
			MSIAPI.MsiCloseHandle(hRecord);
			MSIAPI.MsiCloseHandle(hView);

			return sbValue.ToString();
		}

		/// <summary>
		/// Gets the all properties from the Property table.
		/// </summary>
		/// <returns>
		/// The properties as a dictionary.
		/// </returns>
		public Dictionary<string, string> GetAllProperties()
		{
			Dictionary<string, string> properties = new Dictionary<string, string>();

			IntPtr hView;
			if (MSIAPI.MsiDatabaseOpenView(this.Handle, "SELECT * FROM `Property`", out hView) != MSIERROR.Success)
			{
				return properties;
			}

			if (MSIAPI.MsiViewExecute(hView, IntPtr.Zero) != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hView);
				return properties;
			}

			IntPtr hRecord = IntPtr.Zero;
			while (MSIAPI.MsiViewFetch(hView, ref hRecord) == MSIERROR.Success &&
				hRecord != IntPtr.Zero)
			{
				string name = ReadString(hRecord, 1);
				string value = ReadString(hRecord, 2);
				// Each fetch gives a new record handle, so this one is closed once it is read.
				MSIAPI.MsiCloseHandle(hRecord);

				// Reading stops at the first row whose name or value is null or empty. Later rows
				// are not read.
				if (string.IsNullOrEmpty(name) ||
					string.IsNullOrEmpty(value))
				{
					break;
				}

				// If a name appears more than once, the last fetched value is kept.
				if (properties.ContainsKey(name))
				{
					properties.Remove(name);
				}

				properties[name] = value;
			}

			MSIAPI.MsiViewClose(hView);
			MSIAPI.MsiCloseHandle(hView);

			return properties;
		}

		/// <summary>
		/// Gets the all directories Identifier from the Directory table.
		/// </summary>
		/// <returns>
		/// The directory identifiers as a list.
		/// </returns>
		public List<string> GetAllDirectoriesId()
		{
			List<string> directories = new List<string>();

			IntPtr hView;
			if (MSIAPI.MsiDatabaseOpenView(this.Handle, "SELECT * FROM `Directory`", out hView) != MSIERROR.Success)
			{
				return directories;
			}

			if (MSIAPI.MsiViewExecute(hView, IntPtr.Zero) != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hView);
				return directories;
			}

			IntPtr hRecord = IntPtr.Zero;
			while (MSIAPI.MsiViewFetch(hView, ref hRecord) == MSIERROR.Success &&
				hRecord != IntPtr.Zero)
			{
				string directory = ReadString(hRecord, 1);
				// Each fetch gives a new record handle, so this one is closed once it is read.
				MSIAPI.MsiCloseHandle(hRecord);

				// Reading stops at the first row with an empty identifier.
				if (string.IsNullOrEmpty(directory))
				{
					break;
				}

				directories.Add(directory);
			}

			MSIAPI.MsiViewClose(hView);
			MSIAPI.MsiCloseHandle(hView);

			return directories;
		}

		/// <summary>
		/// Determines whether persistent table is created.
		/// </summary>
		/// <param name="table">The table name.</param>
		/// <returns>
		/// 	<c>true</c> if table is persistent; otherwise, <c>false</c>.
		/// </returns>
		public bool TablePersistent(string table)
		{
			// Only True counts. False (temporary table), None (no such table) and Error all give
			// false.
			return MSICONDITION.MSICONDITION_TRUE == MSIAPI.MsiDatabaseIsTablePersistent(Handle, table);
		}

		/// <summary>
		/// Sets the summary info.
		/// </summary>
		/// <param name="summaryInfo">The summary info.</param>
		/// <returns>
		/// An MSI Error value.
		/// </returns>
		public MSIERROR SetSummaryInfo(SummaryInfo summaryInfo)
		{
			IntPtr hSummaryInfo;
			// The 20 is the update count: the most properties this handle may write. Sixteen are
			// set below, so raise it before adding more than four.
			MSIERROR result = MSIAPI.MsiGetSummaryInformation(this.Handle, null, 20, out hSummaryInfo);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			// Every failure closes the summary handle and returns at once. Nothing is stored
			// unless MsiSummaryInfoPersist is reached.
			result = SetSummaryInfoInt(hSummaryInfo, StandardSummaryProperty.PID_CODEPAGE, summaryInfo.Codepage);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = SetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_TITLE, summaryInfo.Title);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = SetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_SUBJECT, summaryInfo.Subject);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = SetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_AUTHOR, summaryInfo.Author);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = SetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_KEYWORDS, summaryInfo.Keywords);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = SetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_COMMENTS, summaryInfo.Comments);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = SetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_LASTAUTHOR, summaryInfo.LastSavedBy);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = SetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_REVNUMBER, summaryInfo.PackageCode);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			FILETIME fileTime = new FILETIME(summaryInfo.LastPrinted);
			result = SetSummaryInfoFileTime(hSummaryInfo, StandardSummaryProperty.PID_LASTPRINTED, ref fileTime);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			fileTime = new FILETIME(summaryInfo.CreateTime);
			result = SetSummaryInfoFileTime(hSummaryInfo, StandardSummaryProperty.PID_CREATE_DTM, ref fileTime);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			fileTime = new FILETIME(summaryInfo.LastSaved);
			result = SetSummaryInfoFileTime(hSummaryInfo, StandardSummaryProperty.PID_LASTSAVE_DTM, ref fileTime);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			// In an installer package, the page-count slot holds the schema version.
			result = SetSummaryInfoInt(hSummaryInfo, StandardSummaryProperty.PID_PAGECOUNT, summaryInfo.Schema);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = SetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_APPNAME, summaryInfo.CreatingApplication);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = SetSummaryInfoInt(hSummaryInfo, StandardSummaryProperty.PID_SECURITY, (int)summaryInfo.Security);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			// These are bit flags: 1 short file names, 2 compressed, 4 administrative image. For
			// example, compressed with long names gives 2, and short names plus an admin image
			// gives 5.
			int wordCount = 0 |
					  (summaryInfo.ShortFilenames ? 1 : 0) |
					  (summaryInfo.Compressed ? 2 : 0) |
					  (summaryInfo.AdminImage ? 4 : 0);
			result = SetSummaryInfoInt(hSummaryInfo, StandardSummaryProperty.PID_WORDCOUNT, wordCount);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			// The Template property holds the platform and languages separated by ';', for example
			// "x64;1033".
			result = SetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_TEMPLATE, summaryInfo.Platform + ";" + summaryInfo.LanguagesString);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			// Values set above are not written to the database until they are persisted.
			result = MSIAPI.MsiSummaryInfoPersist(hSummaryInfo);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hSummaryInfo);
				return result;
			}

			result = MSIAPI.MsiCloseHandle(hSummaryInfo);

			return result;
		}

		/// <summary>
		/// Gets the summary information.
		/// </summary>
		/// <param name="summaryInfo">The summary information.</param>
		/// <returns>An MSI Error value.</returns>
		public MSIERROR GetSummaryInfo(out SummaryInfo summaryInfo)
		{
			IntPtr hSummaryInfo;
			SummaryInfo si = new SummaryInfo();
			// An update count of 0 opens the summary information for reading only.
			MSIERROR result = MSIAPI.MsiGetSummaryInformation(this.Handle, null, 0, out hSummaryInfo);
			if (result != MSIERROR.Success)
			{
				summaryInfo = new SummaryInfo();
				return result;
			}

			// The codepage is stored as a 16-bit value, which is why it is cast to short here.
			si.Codepage = (short)GetSummaryInfoInt(hSummaryInfo, StandardSummaryProperty.PID_CODEPAGE);
			si.Title = GetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_TITLE);
			si.Subject = GetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_SUBJECT);
			si.Author = GetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_AUTHOR);
			si.Keywords = GetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_KEYWORDS);
			si.Comments = GetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_COMMENTS);
			si.LastSavedBy = GetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_LASTAUTHOR);
			si.PackageCode = GetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_REVNUMBER);
			si.LastPrinted = GetSummaryInfoDate(hSummaryInfo, StandardSummaryProperty.PID_LASTPRINTED);
			si.CreateTime = GetSummaryInfoDate(hSummaryInfo, StandardSummaryProperty.PID_CREATE_DTM);
			si.LastSaved = GetSummaryInfoDate(hSummaryInfo, StandardSummaryProperty.PID_LASTSAVE_DTM);
			si.Schema = GetSummaryInfoInt(hSummaryInfo, StandardSummaryProperty.PID_PAGECOUNT);
			si.CreatingApplication = GetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_APPNAME);
			si.Security = (SummuryInfoSecurity)GetSummaryInfoInt(hSummaryInfo, StandardSummaryProperty.PID_SECURITY);
			int wordCount = GetSummaryInfoInt(hSummaryInfo, StandardSummaryProperty.PID_WORDCOUNT);
			si.ShortFilenames = (wordCount & 1) == 1;
			si.Compressed = (wordCount & 2) == 2;
			si.AdminImage = (wordCount & 4) == 4;

			string templateSummaryInfo = GetSummaryInfoString(hSummaryInfo, StandardSummaryProperty.PID_TEMPLATE);
			// Without ';' the platform and languages are empty. Only the part after the first ';'
			// is read as languages, and entries that are not integers are dropped. For example,
			// "Intel;1033,1031" gives Platform "Intel" and Languages [1033, 1031], while "Intel;"
			// gives no languages.
			if (templateSummaryInfo.Contains(";"))
			{
				string[] info = templateSummaryInfo.Split(';');
				List<int> languages = new List<int>();
				si.Platform = info[0];

				foreach (string s in info[1].Split(','))
				{
					int i;
					if (int.TryParse(s, out i))
					{
						languages.Add(i);
					}
				}
				si.Languages = languages.ToArray();
			}
			else
			{
				si.Platform = string.Empty;
				si.Languages = new int[0];
			}

			// The values read so far are returned even if closing the handle fails.
			result = MSIAPI.MsiCloseHandle(hSummaryInfo);
			if (result != MSIERROR.Success)
			{
				summaryInfo = si;
				return result;
			}
			summaryInfo = si;
			return MSIERROR.Success;
		}

		/// <summary>
		/// Commits the changes to memory MSI package.
		/// </summary>
		/// <returns>An MSI Error value.</returns>
		public MSIERROR Commit()
		{
			// This writes pending changes without closing the handle, so editing can continue
			// afterwards.
			return MSIAPI.MsiDatabaseCommit(this.Handle);
		}

		/// <summary>
		/// Gets the primary keys.
		/// </summary>
		/// <param name="tableName">Name of the table.</param>
		/// <returns>List of primary keys.</returns>
		public HashSet<string> GetPrimaryKeys(string tableName)
		{
			HashSet<string> keys = new HashSet<string>();
			IntPtr hRec = IntPtr.Zero;

			if (MSIAPI.MsiDatabaseGetPrimaryKeys(this.Handle, tableName, ref hRec) != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hRec);
				return keys;
			}

			uint count = MSIAPI.MsiRecordGetFieldCount(hRec);
			// MsiRecordGetFieldCount returns -1 for an invalid handle, which becomes uint.MaxValue
			// here.
			if (count >= uint.MaxValue)
			{
				MSIAPI.MsiCloseHandle(hRec);
				return keys;
			}

			// In the primary key record, field 0 holds the table name and fields 1 to count hold
			// the key columns.
			for (uint i = 1; i <= count; i++)
			{
				keys.Add(ReadString(hRec, i));
			}

			MSIAPI.MsiCloseHandle(hRec);
			return keys;
		}

		/// <summary>
		/// Gets the table field names.
		/// </summary>
		/// <param name="table">
		/// Name of table.
		/// </param>
		/// <returns>
		/// The dictionary of the table field names in the key and value types.
		/// Key - name of the column.
		/// Value - type as a <see cref="MSIColumnInfo"/>.
		/// </returns>
		public Dictionary<string, MSIColumnInfo> GetTableFields(string table)
		{
			IntPtr hView;

			// The table name is inserted into the query text exactly as given.
			if (MSIAPI.MsiDatabaseOpenView(this.Handle, "SELECT * FROM " + table, out hView) != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hView);
				return null;
			}

			var fields = GetFields(hView, this.GetPrimaryKeys(table));
			MSIAPI.MsiCloseHandle(hView);
			return fields;
		}

		/// <summary>
		/// Updates the table field in current MSI database.
		/// </summary>
		/// <param name="table">The table.</param>
		/// <param name="record">The record.</param>
		/// <param name="updateFields">The update fields.  Fields must be key if not sent all none key fields will be updated.</param>
		/// <returns>An MSI Error value.</returns>
		public MSIERROR Update(string table, MSIRecord record, IEnumerable<string> updateFields = null)
		{
			// Field positions come from the order of record.Keys. Because the view is SELECT *,
			// that order must match the table's column order, or values land in the wrong columns.
			var fields = record.Keys.ToList();
			var query = "SELECT * FROM " + table + " WHERE ";
			// Every primary key in the record becomes an equality test with its value in single
			// quotes. For example, keys Property and Value give "Property='X' AND Value='Y'".
			var wheres = fields.Where(field => record[field].ColumnInfo.IsKey).Select(field => field + "='" + record[field] + "'").ToList();
			query += string.Join(" AND ", wheres);

			// With no explicit list, every non-key field of the record is written.
			var fieldsToUpdate = updateFields ?? fields.Where(field => !record[field].ColumnInfo.IsKey);

			IntPtr hView;
			MSIERROR result = MSIAPI.MsiDatabaseOpenView(this.Handle, query, out hView);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hView);
				return result;
			}

			result = MSIAPI.MsiViewExecute(hView, IntPtr.Zero);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hView);
				return result;
			}

			IntPtr hRecord = IntPtr.Zero;
			// Only the first matching row is modified. No match returns the fetch result without
			// changing anything.
			result = MSIAPI.MsiViewFetch(hView, ref hRecord);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hRecord);
				MSIAPI.MsiViewClose(hView);
				MSIAPI.MsiCloseHandle(hView);
				return result;
			}

			foreach (string field in fieldsToUpdate)
			{
				// Columns of any other type are left unchanged.
				switch (record[field].ColumnInfo.Type)
				{
					case MSIColumnInfo.ColumnType.StringLocalizable:
					case MSIColumnInfo.ColumnType.String:
						MSIAPI.MsiRecordSetString(hRecord, (uint)(fields.IndexOf(field) + 1), record[field].StringData);
						break;
					case MSIColumnInfo.ColumnType.Integer:
						// A null integer is written as int.MinValue, which Windows Installer
						// stores as a null integer field.
						result = MSIAPI.MsiRecordSetInteger(hRecord, (uint)(fields.IndexOf(field) + 1), record[field].IntegerData ?? int.MinValue);
						if (result != MSIERROR.Success)
						{
							MSIAPI.MsiCloseHandle(hRecord);
							MSIAPI.MsiViewClose(hView);
							MSIAPI.MsiCloseHandle(hView);
							return result;
						}
						break;
				}
			}

			// This call returns a database error code, so any failure is reported as
			// FunctionFailed.
			if (MSIAPI.MsiViewModify(hView, MSIMODIFY.MSIMODIFY_UPDATE, hRecord) != MSIDBERROR.MSIDBERROR_NOERROR)
			{
				MSIAPI.MsiCloseHandle(hRecord);
				MSIAPI.MsiViewClose(hView);
				MSIAPI.MsiCloseHandle(hView);
				return MSIERROR.FunctionFailed;
			}

			MSIAPI.MsiCloseHandle(hRecord);
			MSIAPI.MsiViewClose(hView);
			MSIAPI.MsiCloseHandle(hView);
			return MSIERROR.Success;
		}

		/// <summary>
		/// Selects the specified table record(s) in current MSI database.
		/// </summary>
		/// <param name="table">The table to search.</param>
		/// <param name="where">The where clause.</param>
		/// <returns>
		/// The table records; each record maps the name of the column
		/// to the value of the column as a <see cref="IMSIValue"/>.
		/// </returns>
		public IEnumerable<MSIRecord> Select(string table, string where = null)
		{
			// Being an iterator, nothing runs until enumeration starts. Tables without primary
			// keys yield no records.
			HashSet<string> keys = this.GetPrimaryKeys(table);
			if (keys == null || keys.Count == 0)
			{
				yield break;
			}

			string query = "SELECT * FROM " + table;

			if (!string.IsNullOrEmpty(where))
			{
				// The where clause is appended to the query exactly as given.
				query += " WHERE " + where;
			}

			IntPtr hView;
			MSIERROR result = MSIAPI.MsiDatabaseOpenView(this.Handle, query, out hView);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hView);
				yield break;
			}

			var fields = GetFields(hView, keys);

			result = MSIAPI.MsiViewExecute(hView, IntPtr.Zero);
			if (result != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hView);
				yield break;
			}

			IntPtr hRecord = IntPtr.Zero;
			try
			{
				while ((result = MSIAPI.MsiViewFetch(hView, ref hRecord)) == MSIERROR.Success)
				{
					// The record handle is closed when the next item is requested, so an MSIRecord
					// cannot keep using it after that.
					yield return new MSIRecord(hRecord, fields);
					MSIAPI.MsiCloseHandle(hRecord);
				}
			}
			finally
			{
				MSIAPI.MsiCloseHandle(hRecord);
				MSIAPI.MsiViewClose(hView);
				MSIAPI.MsiCloseHandle(hView);
			}
		}
		#endregion

		/// <summary>
		/// Reads an msi string
		/// </summary>
		/// <param name="recordHandler">The record handler.</param>
		/// <param name="field">The field index.</param>
		/// <returns>The value or <c>null</c> on failure.</returns>
		internal static string ReadString(IntPtr recordHandler, uint field)
		{
			// A null field is returned as null, not as an empty string.
			if (MSIAPI.MsiRecordIsNull(recordHandler, field))
			{
				return null;
			}

			uint size = 0;
			if (MSIAPI.MsiRecordGetString(recordHandler, field, null, ref size) != MSIERROR.Success)
			{
				return null;
			}

			// One extra character is added for the null terminator that MsiRecordGetString writes.
			size += 1;
			StringBuilder sb = new StringBuilder((int)size);

			if (MSIAPI.MsiRecordGetString(recordHandler, field, sb, ref size) != MSIERROR.Success)
			{
				return null;
			}

			return sb.ToString();
		}

		/// <summary>
		/// Gets the fields.
		/// </summary>
		/// <param name="hView">The view handler.</param>
		/// <param name="keys">The list of view keys.</param>
		/// <returns>The dictionary of view fields.</returns>
		private static Dictionary<string, MSIColumnInfo> GetFields(IntPtr hView, ICollection<string> keys)
		{
			IntPtr hRec = IntPtr.Zero;
			Dictionary<string, MSIColumnInfo> fields = new Dictionary<string, MSIColumnInfo>();

			if (MSIAPI.MsiViewGetColumnInfo(hView, MSICOLINFO.MSICOLINFO_NAMES, ref hRec) != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hRec);
				return fields;
			}

			uint count = MSIAPI.MsiRecordGetFieldCount(hRec);
			if (count >= uint.MaxValue)
			{
				MSIAPI.MsiCloseHandle(hRec);
				return fields;
			}
			string[] columnNames = new string[count];

			for (uint i = 0; i < count; i++)
			{
				columnNames[i] = ReadString(hRec, i + 1);
			}
			MSIAPI.MsiCloseHandle(hRec);

			hRec = IntPtr.Zero;

			if (MSIAPI.MsiViewGetColumnInfo(hView, MSICOLINFO.MSICOLINFO_TYPES, ref hRec) != MSIERROR.Success)
			{
				MSIAPI.MsiCloseHandle(hRec);
				return fields;
			}

			// The name and type records must have the same number of fields; otherwise an empty
			// dictionary is returned.
			if (count != MSIAPI.MsiRecordGetFieldCount(hRec))
			{
				MSIAPI.MsiCloseHandle(hRec);
				return fields;
			}

			for (uint i = 0; i < count; i++)
			{
				// Each type string comes from the column type record. The key flag is set only for
				// columns listed in keys.
				fields[columnNames[i]] = new MSIColumnInfo(ReadString(hRec, i + 1), keys.Contains(columnNames[i]));
			}

			MSIAPI.MsiCloseHandle(hRec);
			return fields;
		}

		#region Summary info

		/// <summary>
		/// Gets the integer value of the summary info property.
		/// </summary>
		/// <param name="hSummaryInfo">The summary info handler.</param>
		/// <param name="property">The summary info property.</param>
		/// <returns>Integer property value.</returns>
		private int GetSummaryInfoInt(IntPtr hSummaryInfo, StandardSummaryProperty property)
		{
			PropertyDataTypes type;
			int value;
			FILETIME fileTime = new FILETIME();
			uint len = 0;

			if (MSIAPI.MsiSummaryInfoGetProperty(hSummaryInfo, property, out type, out value, ref fileTime, null, ref len) != MSIERROR.Success)
			{
				// A missing or unreadable integer property reads as 0.
				return 0;
			}
			return value;
		}

		/// <summary>
		/// Sets the integer value of the summary info property.
		/// </summary>
		/// <param name="hSummaryInfo">The summary info handler.</param>
		/// <param name="property">The summary info property.</param>
		/// <param name="value">The value.</param>
		/// <returns>An MSI Error value.</returns>
		private MSIERROR SetSummaryInfoInt(IntPtr hSummaryInfo, StandardSummaryProperty property, int value)
		{
			FILETIME fileTime = new FILETIME();
			// The codepage must be a 2-byte integer. All other integer properties are 4-byte.
			return MSIAPI.MsiSummaryInfoSetProperty(hSummaryInfo, property,
				property == StandardSummaryProperty.PID_CODEPAGE ? PropertyDataTypes.VT_I2 : PropertyDataTypes.VT_I4, 
				value, ref fileTime, string.Empty);
		}

		/// <summary>
		/// Sets the string value of the summary info property.
		/// </summary>
		/// <param name="hSummaryInfo">The summary info handler.</param>
		/// <param name="property">The summary info property.</param>
		/// <param name="value">The value.</param>
		/// <returns>An MSI Error value.</returns>
		private MSIERROR SetSummaryInfoString(IntPtr hSummaryInfo, StandardSummaryProperty property, string value)
		{
			FILETIME fileTime = new FILETIME();
			return MSIAPI.MsiSummaryInfoSetProperty(hSummaryInfo, property, PropertyDataTypes.VT_LPSTR, 0, ref fileTime, value);
		}

		/// <summary>
		/// Sets the FileTime value of the summary info property.
		/// </summary>
		/// <param name="hSummaryInfo">The summary info handler.</param>
		/// <param name="property">The summary info property.</param>
		/// <param name="value">The value.</param>
		/// <returns>An MSI Error value.</returns>
		private MSIERROR SetSummaryInfoFileTime(IntPtr hSummaryInfo, StandardSummaryProperty property, ref FILETIME value)
		{
			return MSIAPI.MsiSummaryInfoSetProperty(hSummaryInfo, property, PropertyDataTypes.VT_FILETIME, 0, ref value, string.Empty);
		}

		/// <summary>
		/// Gets the string value of the summary info property.
		/// </summary>
		/// <param name="hSummaryInfo">The summary info handler.</param>
		/// <param name="property">The summary info property.</param>
		/// <returns>String property value.</returns>
		private string GetSummaryInfoString(IntPtr hSummaryInfo, StandardSummaryProperty property)
		{
			PropertyDataTypes type;
			int value;
			FILETIME fileTime = new FILETIME();
			uint len = 0;
			StringBuilder strValue = new StringBuilder();

			MSIERROR result = MSIAPI.MsiSummaryInfoGetProperty(hSummaryInfo, property, out type, out value, ref fileTime, strValue, ref len);
			// The first call uses an empty buffer to learn the length, which excludes the
			// terminator. For example, a title "Setup" reports 5, so the buffer gets 6.
			if (result == MSIERROR.MoreData)
			{
				len = len + 1;
				strValue.Clear();
				strValue.Capacity = (int)len;

				result = MSIAPI.MsiSummaryInfoGetProperty(hSummaryInfo, property, out type, out value, ref fileTime, strValue, ref len);
			}

			if (result != MSIERROR.Success)
			{
				// Failure gives an empty string rather than null, so callers such as the Template
				// parsing can use the result directly.
				return string.Empty;
			}

			return strValue.ToString();
		}

		/// <summary>
		/// Gets the data value of the summary info property.
		/// </summary>
		/// <param name="hSummaryInfo">The summary info handler.</param>
		/// <param name="property">The summary info property.</param>
		/// <returns>Date Time property value.</returns>
		private DateTime GetSummaryInfoDate(IntPtr hSummaryInfo, StandardSummaryProperty property)
		{
			PropertyDataTypes type;
			int value;
			FILETIME fileTime = new FILETIME();
			uint len = 0;
			StringBuilder strValue = new StringBuilder();

			if (MSIAPI.MsiSummaryInfoGetProperty(hSummaryInfo, property, out type, out value, ref fileTime, strValue, ref len) != MSIERROR.Success)
			{
				// A missing or unreadable date yields DateTime.MinValue.
				return DateTime.MinValue;
			}

			// The stored time is taken as UTC.
			return fileTime.DateTimeUtc;
		}

		#endregion
	}
}
