/*
 * Loads the package's _Validation table into typed records. Each row's column values are read as
 * strings and grouped into a ValidationInfo. The info is wrapped with its table and column names
 * in a ValidationRecord, which is added under a ValidationKey built from that record.
 */
using System;
using BusinessLayer.Tables.Factories;
using BusinessLayer.Tables.Interfaces;
using BusinessLayer.MsiParser;
using BusinessLayer.Tables.Schema;
using DataLayer;

namespace BusinessLayer.Tables.Core
{
	/// <summary>
	/// The _Validation configuration table stores descriptions and schema limits 
	/// for each column in each database table.  The _Validation table is a required 
	/// configuration table.
	/// </summary>
	internal class Validation : TableBase<ValidationKey, ValidationRecord, ValidationIdentifierFactory>, IParseMsiStrategy
	{
		public override string TableName
		{
			get
			{
				return "_Validation";
			}
		}

		public void Parse(MsiParsed msi)
		{
			// When the parsed package has no such table, nothing is added and no error is raised.
			var validationTable = msi.Msi.GetTable("_validation");
			if (validationTable != null)
			{
				// Parse the table and generate new ValidationRecords
				foreach (var row in validationTable.Rows)
				{
					// The `as string` casts give null for any value that isn't a string, so a
					// record can carry nulls in any field instead of failing the parse.
					string table = row["Table"] as string;
					string column = row["Column"] as string;
					string nullable = row["Nullable"] as string;
					string minValue = row["MinValue"] as string;
					string maxValue = row["MaxValue"] as string;
					string keyTable = row["KeyTable"] as string;
					string keyColumn = row["KeyColumn"] as string;
					string category = row["Category"] as string;
					string set = row["Set"] as string;
					string description = row["Description"] as string;

				    var validationInfo = new ValidationInfo{
				       Category = category,
                        Description = description, KeyColumn = keyColumn, KeyTable = keyTable, MaxValue = maxValue, MinValue = minValue, Nullable = nullable, Set = set
				    };

                    // Each record is flagged RecordAction.Add, so it is persisted as a new row
                    // rather than left as NoChange.
                    ValidationRecord record = new ValidationRecord(table, column, validationInfo) { PersistAction = RecordAction.Add };
					Add(new ValidationKey(record), record);
				}
			}
		}
	}
}
