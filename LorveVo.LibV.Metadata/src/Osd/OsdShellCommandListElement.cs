/*
 * Converts a list of shell commands to and from a SHELLCOMMANDLIST XML element. Its optional
 * DEFAULT attribute names the default command, and OsdShellCmdElement handles each SHELLCOMMAND
 * child. Reading and writing follow the same base-class call sequence as the single commands, and
 * ToXml passes the forAdvInfoFile flag unchanged to every child.
 */
using System.Xml;
using System;
using System.Collections.Generic;


namespace LorveVo.LibV.Metadata.Osd
{
  /// <summary>
  /// Describes the list of shell commands and which one is the default.
  /// </summary>
  public class OsdShellCommandListElement : OsdElementBase
  {
    /// <summary>
    /// ShellCommands stays null after construction; DeserializeFromXml sets it only when at least
    /// one SHELLCOMMAND child is found.
    /// </summary>
    public OsdShellCommandListElement( string defaultCommand)
    {
      this.Default = defaultCommand;
    }


    #region Fields

    /// <summary>
    /// Gets or sets the shell commands available to launch.
    /// </summary>
    public IList<OsdShellCmdElement> ShellCommands {get;set;}


    /// <summary>
    /// Gets or sets the default shell command. May be null.
    /// </summary>
    public string Default {get;set;}



    #endregion Fields

    #region Methods

    internal XmlElement ToXml( XmlDocument doc )
    {
      return this.ToXml(doc, false);
    }


    internal XmlElement ToXml( XmlDocument doc, bool forAdvInfoFile )
    {
      XmlElement element = doc.CreateElement("SHELLCOMMANDLIST");

      if (this.Default != null)
      {
        XmlAttribute attr = doc.CreateAttribute("DEFAULT");
        attr.InnerText = this.Default;
        element.Attributes.Append(attr);
      }

      // A null list writes no children, and so does an empty list, so an empty list comes back as
      // null after a round trip.
      if (this.ShellCommands != null)
      {
        foreach (OsdShellCmdElement queueableChild in this.ShellCommands)
        {
          XmlElement xmlChild = queueableChild.ToXml(doc, forAdvInfoFile);
          element.AppendChild(xmlChild);
        }
      }

      this.AddUnrecognizedElementsBack(element);
      return element;
    }



    internal static OsdShellCommandListElement DeserializeFromXml( XmlNode node )
    {
      if (node == null)
      {
        return null;
      }

      XmlAttribute defaultAttr = node.Attributes["DEFAULT"];
      string defaultCommand = (defaultAttr == null ? null : defaultAttr.InnerText);

      OsdShellCommandListElement shellCmdList =
          new OsdShellCommandListElement(defaultCommand);
      shellCmdList.BeginElementParsing(node);
      shellCmdList.ProcessedAttribute(defaultAttr);

      // Children are selected by name, so other child elements are not reported through
      // ProcessedElement here; each SHELLCOMMAND node is reported right after it is parsed.
      XmlNodeList shellCmdNodeList = node.SelectNodes("SHELLCOMMAND");

      if (shellCmdNodeList != null && shellCmdNodeList.Count > 0)
      {
        // The list is sized to the match count; for example, three SHELLCOMMAND children give a
        // list of capacity three that holds them in document order.
        shellCmdList.ShellCommands = new List<OsdShellCmdElement>(shellCmdNodeList.Count);

        foreach (XmlNode shellCmdNode in shellCmdNodeList)
        {
          shellCmdList.ShellCommands.Add(OsdShellCmdElement.DeserializeFromXml(shellCmdNode));
          shellCmdList.ProcessedElement(shellCmdNode);
        }
      }

      shellCmdList.EndElementParsing();
      return shellCmdList;
    }



    #endregion Methods
  }
}
