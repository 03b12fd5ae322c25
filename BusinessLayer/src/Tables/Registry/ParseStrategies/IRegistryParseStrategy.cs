using BusinessLayer.Tables.Interfaces;

namespace BusinessLayer.Tables.Registry.ParseStrategies {
    /// <summary>
    /// Fills the Registry table from a diff document.
    /// </summary>
    public interface IRegistryParseStrategy : IParseStrategy {
    }
}
