using BusinessLayer.Tables.Interfaces;

namespace BusinessLayer.Tables.Core.Directory.ParseStrategies {
    /// <summary>
    /// Fills the Directory table from a diff document.
    /// </summary>
    public interface IDirectoryParseStrategy : IParseStrategy {
    }
}
