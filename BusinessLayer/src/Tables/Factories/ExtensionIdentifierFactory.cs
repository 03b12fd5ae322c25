using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for FileExtensionTable key
	/// </summary>
	class ExtensionIdentifierFactory : IFactory<ExtensionKey>
	{
		/// <summary>
		/// Wraps the string as a file extension key.
		/// </summary>
		public ExtensionKey CreateKey(string key)
		{
			return new ExtensionKey(key);
		}
	}
}
