/*
 * Holds the App-V parameter enums: a long-backed bit-flag set of target operating systems, and the
 * list of App-V package format versions. The XmlEnum text on each member is what XML stores. The
 * XmlIgnore aliases add more names that share the value of an existing member, without adding a
 * serialized name.
 */
using BusinessLayer.Utils.Interfaces;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace BusinessLayer.DiffModel.AppV {
    /// <summary>
    /// Each operating system is its own bit, so targets combine with bitwise OR. For example,
    /// Windows7_64bit | Windows10_64bit is 2 | 1024 = 1026. The member with no bits set, 0, is
    /// named All.
    /// </summary>
    [Flags]
    public enum OperatingSystemVersionEnum : long {
        [XmlEnum("All")]
        All = 0,
        [XmlEnum("Windows7_32bit")]
        Windows7_32bit = 1,
        [XmlEnum("Windows7_64bit")]
        Windows7_64bit = 2,
        [XmlEnum("WindowsServer2008R2_64bit")]
        WindowsServer2008R2_64bit = 4,
        [XmlEnum("Windows8_32bit")]
        Windows8_32bit = 8,
        [XmlEnum("Windows8_64bit")]
        Windows8_64bit = 16,
        [XmlEnum("WindowsServer2012_64bit")]
        WindowsServer2012_64bit = 32,
        [XmlEnum("Windows8_1_32bit")]
        Windows8_1_32bit = 64,
        [XmlEnum("Windows8_1_64bit")]
        Windows8_1_64bit = 128,
        [XmlEnum("WindowsServer2012R2_64bit")]
        WindowsServer2012R2_64bit = 256,
        [XmlEnum("Windows10_32bit")]
        Windows10_32bit = 512,
        [XmlEnum("Windows10_64bit")]
        Windows10_64bit = 1024,
        /// <summary>
        /// Any is an alias of All with value 0, and XmlIgnore keeps it out of the serialized names.
        /// </summary>
        [XmlIgnore]
        Any = All
    }

    /// <summary>
    /// The members have no explicit values, so they are numbered from 0 in declaration order:
    /// Version51 is 0, Version1607 is 5 and Unknown is 6. Reordering the members changes their
    /// numbers.
    /// </summary>
    public enum AppVPackageVersion {

        [Description("App-V 5.1 package format version")]
        Version51,

        [Description("App-V 5.0 SP3 package format version")]
        Version50Sp3,

        [Description("App-V 5.0 SP2 Hotfix 4+ package format version")]
        Version50Sp2Hf4,

        [Description("App-V 5.0 RTM / SP1 package format version")]
        Version50,

        [Description("App-V 5.0 SP2 package format version")]
        Version50Sp2,

        [Description("App-V 5.2 (1607) package format version")]
        Version1607,

        Unknown,

        /// <summary>
        /// Each alias takes the numeric value of the member it is set to. For example, Appv4_2
        /// equals Version50Sp3, which is 1.
        /// </summary>
        [XmlIgnore] Appv5_1 = Version51, [XmlIgnore] Appv4_2 = Version50Sp3, [XmlIgnore] Appv4_6 = Version50Sp2Hf4,
        [XmlIgnore] Appv5 = Version50, [XmlIgnore] Appv5_0_1407 = Version50Sp2, [XmlIgnore] Appv5_0_1511 = Version1607
    }

    #pragma warning restore 1591
}
