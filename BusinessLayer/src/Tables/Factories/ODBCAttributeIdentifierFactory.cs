using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for ODBCAttribute table key
	/// </summary>
	class ODBCAttributeIdentifierFactory : IFactory<ODBCAttributeKey>
	{
		/// <summary>
		/// Wraps the string as an ODBC attribute key.
		/// </summary>
		public ODBCAttributeKey CreateKey(string key)
		{
			return new ODBCAttributeKey(key);
		}
	}
}
