using BusinessLayer.Tables.Registry;

namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for Registry ClassTable
	/// </summary>
	class ClassIdentifierFactory : IFactory<ClassKey>
	{
		/// <summary>
		/// Wraps the string as a class table key.
		/// </summary>
		public ClassKey CreateKey(string key)
		{
			return new ClassKey(key);
		}
	}
}
