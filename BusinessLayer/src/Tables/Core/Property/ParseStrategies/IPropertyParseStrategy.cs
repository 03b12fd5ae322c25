using BusinessLayer.Tables.Interfaces;

namespace BusinessLayer.Tables.Core.Property.ParseStrategies {
    /// <summary>
    /// Fills the Property table from a diff document.
    /// </summary>
    public interface IPropertyParseStrategy : IParseStrategy {
    }
}
