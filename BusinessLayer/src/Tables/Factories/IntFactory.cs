namespace BusinessLayer.Tables.Factories
{
	/// <summary>
	/// Factory for int keys
	/// </summary>
	internal class IntFactory : IFactory<int>
	{
		public int CreateKey(string key)
		{
			// Throws on text that is not a valid integer or is out of the int range, and throws on
			// null.
			return int.Parse(key);
		}
	}
}
