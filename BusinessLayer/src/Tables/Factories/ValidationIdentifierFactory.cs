using BusinessLayer.Tables.Core;

namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for Validation table key
	/// </summary>
	class ValidationIdentifierFactory : IFactory<ValidationKey>
	{
		/// <summary>
		/// Wraps the string as a validation table key.
		/// </summary>
		public ValidationKey CreateKey(string key)
		{
			return new ValidationKey(key);
		}
	}
}
