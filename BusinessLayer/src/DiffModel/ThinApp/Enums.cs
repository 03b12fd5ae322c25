/*
 * ThinApp enums for compression and isolation mode. The XmlIgnore aliases No and Yes share the
 * values of None (0) and Fast (1).
 */
using MSILayer.ColumnDataTypes;
using System.ComponentModel;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.ThinApp {

    public enum CompressionState : int {
        None,
        Fast,
        [XmlIgnore] No = None,
        [XmlIgnore] Yes = Fast
    }

    /// <summary>
    /// The DefaultValue on the type names Merged. Merged is also member 0, so it is the value of
    /// any uninitialized field.
    /// </summary>
    [DefaultValue(IsolationMode.Merged)]
    public enum IsolationMode : int {
        [Language(LanguageResourceKey = "ThinAppIsolationMode_Merged")]
        Merged,

        [Language(LanguageResourceKey = "ThinAppIsolationMode_WriteCopy")]
        WriteCopy
    }
}
