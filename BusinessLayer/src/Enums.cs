/*
 * Shared enums for diff items and packages. Where a member carries XmlEnum, XML holds that text
 * rather than the member name, so renaming a member leaves stored XML readable, but changing the
 * text does not. XmlIgnore aliases add extra names for a value that already exists.
 */
using System.Xml.Serialization;

namespace BusinessLayer {
    /// <summary>
    /// TemporaryExclude (2) is a separate value from Exclude (0), so an equality test against
    /// Exclude does not match it.
    /// </summary>
    public enum IncExcl : byte {
        [XmlEnumAttribute("1")]
        Include = 1,
        [XmlEnumAttribute("0")]
        Exclude = 0,
        [XmlEnumAttribute("2")]
        TemporaryExclude = 2,
        [XmlIgnore] Incl = Include, [XmlIgnore] Included = Include, [XmlIgnore] INCLUDED = Include,
        [XmlIgnore] Excl = Exclude, [XmlIgnore] Excluded = Exclude,
    }

    /// <summary>
    /// Values do not follow declaration order: Any is 10 and Total is 11, and 8 and 9 are unused.
    /// The serialized text is the number; for example, Changed is written as 3.
    /// </summary>
    public enum State : byte {
        [XmlEnumAttribute("0")]
        NA = 0,
        [XmlEnumAttribute("1")]
        Removed = 1,
        [XmlEnumAttribute("2")]
        Added = 2,
        [XmlEnumAttribute("3")]
        Changed = 3,
        [XmlEnumAttribute("4")]
        Appended = 4,
		[XmlEnumAttribute("10")]
		Any = 10,
        [XmlEnumAttribute("5")]
        Missing = 5,
        [XmlEnumAttribute("6")]
        Unsifted = 6,
        [XmlEnumAttribute("7")]
        Disabled = 7,
        [XmlEnumAttribute("11")]
        Total = 11,
        /// <summary>
        /// These are aliases only. Since Modified and Changed are both 3, a value set as Modified
        /// is written as 3 and reads back as Changed.
        /// </summary>
        [XmlIgnore] Deleted = Removed, [XmlIgnore] Created = Added, [XmlIgnore] New = Added,
        [XmlIgnore] Modified = Changed, [XmlIgnore] TextChanged = Changed,
        [XmlIgnore] ModifiedAdded = Appended, [XmlIgnore] ModifiedVirtual = Appended, [XmlIgnore] Unmodified = NA,
    }

    public enum ShortcutWindowStyle : byte {
        [XmlEnumAttribute("1")]
        Normal = 1,
        [XmlEnumAttribute("3")]
        Maximized = 3,
        [XmlEnumAttribute("7")]
        MinimizedInactive = 7,
    }

    /// <summary>
    /// Serialized as words (deleted, added, changed). The numbers are the same as State's Removed,
    /// Added and Changed.
    /// </summary>
    public enum IniValueState : byte {
        [XmlEnumAttribute("deleted")]
        Removed = 1,
        [XmlEnumAttribute("added")]
        Added = 2,
        [XmlEnumAttribute("changed")]
        Changed = 3,
    }

    /// <summary>
    /// One byte boolean.
    /// </summary>
    public enum IntBool : byte {
        [XmlEnumAttribute("1")]
        True = 1,
        [XmlEnumAttribute("0")]
        False = 0,
    }

    /// <summary>
    /// There are no explicit values, so File is 0 and Shortcut is 3. XML holds short codes such as
    /// lnk.
    /// </summary>
    public enum FileType {
        [XmlEnumAttribute("file")]
        File,
        [XmlEnumAttribute("ini")]
        Ini,
        [XmlEnumAttribute("app")]
        Appended,
        [XmlEnumAttribute("lnk")]
        Shortcut
    }

    /// <summary>
    /// There is no XmlEnum, so XML holds the member names. Basic, AppV and AppV5 are ignored
    /// aliases of Msi and Appv5.
    /// </summary>
    public enum PackageType : int {
        Msi = 0,
        Wsi,
        Mst,
        Appv5,
        ThinApp,
        AppX,
        [XmlIgnore] Basic = Msi,
        [XmlIgnore] AppV = Appv5,
        [XmlIgnore] AppV5 = Appv5
    }

    public enum MachineArchitecture : int {
        [XmlEnumAttribute("x86")]
        x86,
        [XmlEnumAttribute("x64")]
        x64,
        [XmlEnumAttribute("BitIndependent")]
        BitIndependent
    }

    public enum SnapshotUnpackResult {
        NoErrors,
        FirstSnapshotCorrupted,
        SecondSnapshotCorrupted
    }
}
