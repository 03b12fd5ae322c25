/*
 * Byte-backed enums for import and export. Encoded serializes as 0 or 1. RegistryAppendType names
 * how a registry value was changed: text appended at the beginning or end, or a DWORD incremented
 * or decremented.
 */
using BusinessLayer.Utils;
using VALVINEX.Common.MsiDllWrapper;
using System.Xml.Serialization;

namespace BusinessLayer.TreeProcessing.ImportExport {
    public enum Encoded : byte {
        [XmlEnum("0")]
        False = 0,
        [XmlEnum("1")]
        True = 1,
    }

    public enum RegistryAppendType : byte {
        None = 0,
        StringAppendedToBegin = 1,
        StringAppendedToEnd = 2,
        DwordIncremented = 3,
        DwordDecremented = 4,
    }
}
