using BusinessLayer.Tables.Interfaces;

namespace BusinessLayer.Tables.FileSystem {
    /// <summary>
    /// Fills the RemoveFile table from a diff document.
    /// </summary>
    public interface IRemoveFileParseStrategy : IParseStrategy {
    }
}
