using BusinessLayer.Tables.Interfaces;

namespace BusinessLayer.Tables.FileSystem.Shortcut.ParseStrategies {
    /// <summary>
    /// Fills the Shortcut table from a diff document.
    /// </summary>
    public interface IShortcutParseStrategy : IParseStrategy {
    }
}
