namespace VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity
{
    /// <summary>
    /// A registry key: an entity that holds values.
    /// </summary>
    public interface IRegistryEntityKey : IRegistryEntity
    {
        string KeyValue { get; }
    }
}
