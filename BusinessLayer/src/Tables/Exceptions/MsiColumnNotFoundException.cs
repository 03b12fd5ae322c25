/*
 * Carries the MSI path, table and column name of a failed column lookup next to the usual message.
 * Every constructor that takes arguments routes those three values through SetProperties. The
 * two-argument form records an empty column name, and the parameterless form leaves all three
 * null.
 */
using System;

namespace BusinessLayer.Tables.Exceptions
{
	/// <summary>
	/// Exception for the situation, which may happen in the case of bad diff file.
	/// </summary>
	public class MsiColumnNotFoundException : Exception
	{
		public MsiColumnNotFoundException()
		{
		}

		public MsiColumnNotFoundException(string msiPath, string table, string column, string message)
			:base(message)
		{
			SetProperties(msiPath, table, column);
		}

		public MsiColumnNotFoundException(string msiPath, string table)
		{
			SetProperties(msiPath, table, string.Empty);
		}

		public MsiColumnNotFoundException(string msiPath, string table, string column)
		{
			SetProperties(msiPath, table, column);
		}

		public MsiColumnNotFoundException(string msiPath, string table, string column, string message, Exception innerException)
			: base(message, innerException)
		{
			SetProperties(msiPath, table, column);
		}

		public string MsiPath { get; set; }
		public string Table { get; set; }
		public string Column { get; set; }

		/// <summary>
		/// Shared by the constructors so that the three properties are always assigned together.
		/// </summary>
		private void SetProperties(string msiPath, string table, string column)
		{
			MsiPath = msiPath;
			Table = table;
			Column = column;
		}
	}
}
