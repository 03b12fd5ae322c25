using BusinessLayer.Tables.Interfaces;

namespace BusinessLayer.Tables.FileSystem.IniFile.ParseStrategies {
    /// <summary>
    /// Fills the IniFile table from a diff document.
    /// </summary>
    public interface IIniFileParseStrategy : IParseStrategy {
    }
}
