using System.Collections.Generic;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace BusinessLayer.DiffModel.AppSettings {

    /// <summary>
    /// Only ParamIDsString is persisted, as app_param_id. Implementers must keep it in step with
    /// ParamIDs, whose set form drops duplicate IDs.
    /// </summary>
    public interface ICanHaveAppSettings {

        /// <summary>
        /// String to save and load the parameters
        /// </summary>
        [XmlAttribute("app_param_id")]
        string ParamIDsString { get; set; }

        /// <summary>
        /// Identifiers of the parameters. Only for storage, not for serialization.
        /// </summary>
        [XmlIgnore]
        HashSet<string> ParamIDs { get; set; }
    }

    #pragma warning restore 1591
}
