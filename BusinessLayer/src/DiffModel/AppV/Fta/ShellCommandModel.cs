/*
 * Models one shell command from ProgIDModel.ShellCommands for XML serialization. Optional values
 * follow the same scheme as ProgIDModel. A nullable XmlIgnore property is paired with a
 * non-nullable Serializable twin that XmlSerializer reads and writes. A ShouldSerialize method
 * drops the entry when the nullable is null, so an absent entry reads back as null rather than 0
 * or Guid.Empty.
 */
using System;
using System.Xml.Serialization;

#pragma warning disable 1591

namespace BusinessLayer.DiffModel.AppV.Fta {

    [XmlRoot("shellCommand")]
    public class ShellCommandModel {

        [XmlElement("name")]
        public string Name { get; set; }

        [XmlElement("applicationPath")]
        public string ApplicationPath { get; set; }

        [XmlElement("command")]
        public string Command { get; set; }

        [XmlElement("ddeCommand")]
        public DdeCommandModel DdeCommand { get; set; }

        [XmlIgnore]
        public Guid? DropTargetClassId { get; set; }

        [XmlElement("dropTargetClassId")]
        public Guid DropTargetClassIdSerializable {
            get {
                return DropTargetClassId ?? Guid.Empty;
            }

            set {
                DropTargetClassId = value;
            }
        }

        public bool ShouldSerializeDropTargetClassIdSerializable() {
            return DropTargetClassId.HasValue;
        }

        [XmlElement("friendlyName")]
        public string FriendlyName { get; set; }

        /// <summary>
        /// These plain bools have no ShouldSerialize method, so both attributes are always written,
        /// even when false. A missing attribute reads as false.
        /// </summary>
        [XmlAttribute("hideInContextMenu")]
        public bool HideInContextMenu { get; set; }

        [XmlAttribute("isExtended")]
        public bool IsExtended { get; set; }

        [XmlIgnore]
        public uint? SuppressionPolicy { get; set; }

        /// <summary>
        /// Unlike the other uint flags, this is an element rather than an attribute. An unset
        /// SuppressionPolicy omits the element, and an absent element leaves the property null.
        /// </summary>
        [XmlElement("suppressionPolicy")]
        public uint SuppressionPolicySerializable {
            get {
                return SuppressionPolicy ?? 0;
            }

            set {
                SuppressionPolicy = value;
            }
        }

        public bool ShouldSerializeSuppressionPolicySerializable() {
            return SuppressionPolicy.HasValue;
        }

        [XmlIgnore]
        public uint? ExplorerFlags { get; set; }

        [XmlAttribute("explorerFlags")]
        public uint ExplorerFlagsSerializable {
            get {
                return ExplorerFlags ?? 0;
            }

            set {
                ExplorerFlags = value;
            }
        }

        public bool ShouldSerializeExplorerFlagsSerializable() {
            return ExplorerFlags.HasValue;
        }
    }

    #pragma warning restore 1591
}
