using BusinessLayer.Tables.Interfaces;

namespace BusinessLayer.Tables.Registry.RemoveRegistry.ParseStrategies {
    /// <summary>
    /// Fills the RemoveRegistry table from a diff document.
    /// </summary>
    public interface IRemoveRegistryParseStrategy : IParseStrategy {
    }
}
