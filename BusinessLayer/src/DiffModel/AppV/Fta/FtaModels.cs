using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppV.Fta
{
    /// <summary>
    /// A file type association of a virtual package: the extension (".txt") and the ProgID it
    /// opens with. Only ProgIDName is stored; ProgID is linked again after loading.
    /// </summary>
    [XmlRoot("fta")]
    [XmlType("AppvFileTypeAssociation")]
    public class FileTypeAssociation
    {
        public FileTypeAssociation()
        {
            IsIncluded = true;
        }

        [XmlAttribute("extension")]
        public string Extension { get; set; }

        [XmlAttribute("progId")]
        public string ProgIDName { get; set; }

        [XmlIgnore]
        public ProgIDModel ProgID { get; set; }

        [XmlElement("contentType")]
        public string ContentType { get; set; }

        [XmlElement("perceivedType")]
        public string PerceivedType { get; set; }

        [XmlAttribute("isIncluded")]
        public bool IsIncluded { get; set; }
    }

    /// <summary>
    /// A URL protocol handler (a class key with a "URL Protocol" value): a ProgID with the
    /// protocol's own settings.
    /// </summary>
    [XmlRoot("urlProtocol")]
    public class UrlProtocol : ProgIDModel
    {
        [XmlElement("explorerFlags")]
        public uint? ExplorerFlags { get; set; }

        [XmlElement("useOriginalUrlEncoding")]
        public bool? UseOriginalUrlEncoding { get; set; }

        [XmlElement("shellFolder")]
        public Guid? ShellFolder { get; set; }

        [XmlElement("sourceFilter")]
        public Guid? SourceFilter { get; set; }

        [XmlElement("webNavigableClassId")]
        public Guid? WebNavigableClassId { get; set; }

        [XmlElement("asyncPluggableProtocol")]
        public UrlAsyncPluggableProtocolModel AsyncPluggableProtocol { get; set; }
    }

    /// <summary>
    /// The handler registered under PROTOCOLS\Handler\&lt;name&gt;.
    /// </summary>
    public class UrlAsyncPluggableProtocolModel
    {
        [XmlElement("description")]
        public string Description { get; set; }

        [XmlElement("classId")]
        public Guid ClassId { get; set; }
    }

    /// <summary>
    /// The OLE 1 "protocol\StdFileEditing" settings of a ProgID: its server and verbs.
    /// </summary>
    public class ComStdFileEditingProtocolModel
    {
        public ComStdFileEditingProtocolModel()
        {
            Verbs = new List<OleVerbModel>();
        }

        [XmlElement("serverPath")]
        public string ServerPath { get; set; }

        [XmlArray("verbs"), XmlArrayItem("verb")]
        public List<OleVerbModel> Verbs { get; set; }
    }

    public class OleVerbModel
    {
        public OleVerbModel()
        {
        }

        public OleVerbModel(long index, string value)
        {
            Index = index;
            Value = value;
        }

        [XmlAttribute("index")]
        public long Index { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// The DDE settings of a shell command (ddeexec).
    /// </summary>
    public class DdeCommandModel
    {
        [XmlElement("application")]
        public string Application { get; set; }

        [XmlElement("command")]
        public string Command { get; set; }

        [XmlElement("ifExec")]
        public string IfExec { get; set; }

        [XmlElement("topic")]
        public string Topic { get; set; }
    }
}
