/*
 * App-V isolation mode and package type enums, serialized as fixed text. The XmlIgnore aliases
 * share the values of the primary members.
 */
#pragma warning disable 1591

using System.Xml.Serialization;

namespace BusinessLayer.Enums.AppV { 

    /// <summary>
    /// Serialized as the digits 0 to 2, matching the implicit values. The aliases map six more
    /// names onto these three values.
    /// </summary>
    public enum AppVIsolationModeEnum {
        [XmlEnum("0")]
        Default,
        [XmlEnum("1")]
        MergeLocal,
        [XmlEnum("2")]
        OverrideLocal,
        [XmlIgnore] NA = Default, [XmlIgnore] Undefined = Default,
        [XmlIgnore] Merge = MergeLocal, [XmlIgnore] Mixed = MergeLocal, [XmlIgnore] CopyLocal = MergeLocal,
        [XmlIgnore] FullyIsolated = OverrideLocal
    }

    public enum PackageTypes {
        [XmlEnum("StandardApplication")]
        StandardApplication = 0,

        [XmlEnum("AddonOrPlugin")]
        AddonOrPlugin = 1,

        [XmlEnum("Middleware")]
        Middleware = 2
    }
    #pragma warning restore 1591
}
