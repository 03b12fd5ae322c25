/*
 * Converts a DDEEXEC XML element to and from four strings: the APPLICATION and TOPIC attributes
 * and the COMMAND and IFEXEC child elements. GetFromXml reads these values and builds an instance
 * from them. It then reports the nodes it consumed to the base class, after BeginElementParsing
 * and before EndElementParsing. GetXmlNode writes the values back out and then calls
 * AddUnrecognizedElementsBack on the element it built.
 */
using System.Xml;
using LorveVo.LibV.Metadata.Exceptions;


namespace LorveVo.LibV.Metadata.Osd
{
    public class OsdDdeExecElement : OsdElementBase
    {
		private string m_application;
		public string Application
        {
            get { return m_application; }
            set { m_application = value; }
        }

		private string m_topic;
		public string Topic
        {
            get { return m_topic; }
            set { m_topic = value; }
        }

		private string m_ddeCommand;
		public string Command
        {
            get { return m_ddeCommand; }
            set { m_ddeCommand = value; }
        }

		private string m_ifExec;
		public string IfExec
        {
            get { return m_ifExec; }
            set { m_ifExec = value; }
        }

        public OsdDdeExecElement(string application, string topic, string ddeCommand, string ifExec)
        {
            Application = application;
            Topic = topic;
            Command = ddeCommand;
            IfExec = ifExec;
        }

        internal XmlElement GetXmlNode(XmlDocument document)
        {
			XmlElement DDEEXEC = document.CreateElement("DDEEXEC");

            // APPLICATION and TOPIC are skipped only when null, so an empty string still produces
            // an attribute with an empty value, unlike COMMAND and IFEXEC, which test for empty
            // too.
            if(Application != null) {
                XmlAttribute attrApplication = document.CreateAttribute("APPLICATION");
                attrApplication.InnerText = Application;
                DDEEXEC.Attributes.Append(attrApplication);
            }

            if(Topic != null) {
                XmlAttribute attrTopic = document.CreateAttribute("TOPIC");
                attrTopic.InnerText = Topic;
                DDEEXEC.Attributes.Append(attrTopic);
            }

            // COMMAND and IFEXEC are always written, even when their values are empty. A null
            // Command is therefore read back by GetFromXml as "", because an empty element's
            // InnerText is the empty string.
            XmlElement COMMAND = document.CreateElement("COMMAND");
            if(!string.IsNullOrEmpty(Command))
                COMMAND.InnerText = Command;

            XmlElement IFEXEC = document.CreateElement("IFEXEC");
			if(!string.IsNullOrEmpty(IfExec))
                IFEXEC.InnerText = IfExec;
            
            DDEEXEC.AppendChild(COMMAND);
            DDEEXEC.AppendChild(IFEXEC);

			// Runs after COMMAND and IFEXEC are appended, so the known children come first in the
			// output.
			AddUnrecognizedElementsBack(DDEEXEC);
            return DDEEXEC;
        }

        internal static OsdDdeExecElement GetFromXml(XmlNode xmlElement)
        {
			if(xmlElement == null) {
                return null;
            }

            OsdDdeExecElement instance = null;

            XmlAttribute attrApplication = xmlElement.Attributes["APPLICATION"];
            XmlAttribute attrTopic = xmlElement.Attributes["TOPIC"];

            // A missing attribute gives null, while a present but empty attribute gives "".
            string application = (attrApplication == null) ? null : attrApplication.InnerText;
            string topic = (attrTopic == null) ? null : attrTopic.InnerText;

            string command = null;
            string ifExec = null;

            XmlNode commandNode = xmlElement.SelectSingleNode("COMMAND");
            if(commandNode != null) {
                command = commandNode.InnerText;
            }

			XmlNode ifExecNode = xmlElement.SelectSingleNode("IFEXEC");
            if (ifExecNode != null) {
                ifExec = ifExecNode.InnerText;
            }

            // The constructor assigns through the properties without any checks, so any of the
            // four values may be null.
            instance = new OsdDdeExecElement(application, topic, command, ifExec);
            
            // BeginElementParsing must precede the Processed calls, and EndElementParsing comes
            // last.
            instance.BeginElementParsing(xmlElement);
			instance.ProcessedElement(commandNode);
            instance.ProcessedElement(attrApplication);
            instance.ProcessedElement(ifExecNode);
            instance.ProcessedAttribute(attrApplication);
            instance.ProcessedAttribute(attrTopic);
            instance.EndElementParsing();
            return instance;
        }
    }
}
