using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for Typelib table key
	/// </summary>
	class TypeLibIdentifierFactory : IFactory<TypeLibKey>
	{
		/// <summary>
		/// Wraps the string as a type library key.
		/// </summary>
		public TypeLibKey CreateKey(string key)
		{
			return new TypeLibKey(key);
		}
	}
}
