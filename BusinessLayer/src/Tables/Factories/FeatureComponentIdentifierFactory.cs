using BusinessLayer.Tables.Core;

namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for FeatureComponentTable key
	/// </summary>
	class FeatureComponentIdentifierFactory : IFactory<FeatureComponentKey>
	{
		/// <summary>
		/// Wraps the string as a feature component key.
		/// </summary>
		public FeatureComponentKey CreateKey(string key)
		{
			return new FeatureComponentKey(key);
		}
	}
}
