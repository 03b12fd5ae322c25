using BusinessLayer.MsiParser;
using BusinessLayer.Tables;
using BusinessLayer.TreeProcessing.ImportExport;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Utils.Interfaces {
    /// <summary>
    /// A single no-argument hook, PostDeserialized, for work on an object after it has been
    /// deserialized.
    /// </summary>
    public interface IPostDeserialize {
        void PostDeserialized();
    }
}
