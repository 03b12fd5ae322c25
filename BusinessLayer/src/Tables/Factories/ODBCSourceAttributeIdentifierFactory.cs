using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for ODBCSourceAttribute table key
	/// </summary>
	internal class ODBCSourceAttributeIdentifierFactory : IFactory<ODBCSourceAttributeKey>
	{
		/// <summary>
		/// Wraps the string as an ODBC source attribute key.
		/// </summary>
		public ODBCSourceAttributeKey CreateKey(string key)
		{
			return new ODBCSourceAttributeKey(key);
		}
	}
}
