using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for Verb table key
	/// </summary>
	class VerbIdentifierFactory : IFactory<VerbKey>
	{
		/// <summary>
		/// Wraps the string as a verb table key.
		/// </summary>
		public VerbKey CreateKey(string key)
		{
			return new VerbKey(key);
		}
	}
}
