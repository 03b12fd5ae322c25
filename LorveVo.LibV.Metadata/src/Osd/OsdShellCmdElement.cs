/*
 * Converts a shell command entry to and from a SHELLCOMMAND XML element. The element has NAME,
 * FRIENDLYNAME, PARAMS and OVERRIDDEN attributes and an optional DDEEXEC child. DeserializeFromXml
 * builds the object from those attributes, then reports each attribute and the DDEEXEC node to the
 * base class between BeginElementParsing and EndElementParsing. ToXml writes only non-null values
 * and calls AddUnrecognizedElementsBack last. Its forAdvInfoFile flag drops OVERRIDDEN and always
 * emits a DDEEXEC child.
 */
using System.Xml;
using System;


namespace LorveVo.LibV.Metadata.Osd
{
  /// <summary>
  /// Describes a shell command line launch with information about how to format the command.
  /// </summary>
  public class OsdShellCmdElement : OsdElementBase
  {
    /// <summary>
    /// The constructor leaves DdeExecInfo unset; DeserializeFromXml assigns it afterwards when a
    /// DDEEXEC child exists.
    /// </summary>
    public OsdShellCmdElement( string name, string friendlyName,
        string commandParams, bool? overridden )
    {
      Name = name;
      FriendlyName = friendlyName;
      Parameters = commandParams;
      Overridden = overridden;
    }

    #region Fields

    /// <summary>
    /// Gets or sets the name that uniquely identifies the command. May be null.
    /// </summary>
    public string Name {get;set;}


    /// <summary>
    /// Gets or sets the name (e.g, 'Web Console') that may be displayed to users as this command is
    /// referenced in OsdInfoElement.Actions.
    /// </summary>
    public string FriendlyName {get;set;}


    /// <summary>
    /// Gets or sets the parameters to be passed to this command.
    /// </summary>
    public string Parameters {get;set;}


    /// <summary>
    /// Gets or sets if this command word overrides a built-in defintion.
    /// </summary>
    public bool? Overridden {get;set;}


    /// <summary>
    /// Written as the DDEEXEC child; when null, no child is written unless ToXml is called with
    /// forAdvInfoFile set.
    /// </summary>
    public OsdDdeExecElement DdeExecInfo {get;set;}


    #endregion Fields

    #region Methods

    internal XmlElement ToXml( XmlDocument doc )
    {
      return this.ToXml(doc, false);
    }

    internal XmlElement ToXml( XmlDocument doc, bool forAdvInfoFile )
    {
      XmlElement element = doc.CreateElement("SHELLCOMMAND");

      XmlAttribute attr;

      // An attribute is added only when its property is non-null, so an empty string still yields
      // an attribute with empty text and stays distinct from null on a round trip.
      if (this.Name != null)
      {
        attr = doc.CreateAttribute("NAME");
        attr.InnerText = this.Name;
        element.Attributes.Append(attr);
      }

      if (this.FriendlyName != null)
      {
        attr = doc.CreateAttribute("FRIENDLYNAME");
        attr.InnerText = this.FriendlyName;
        element.Attributes.Append(attr);
      }

      if (this.Parameters != null)
      {
        attr = doc.CreateAttribute("PARAMS");
        attr.InnerText = this.Parameters;
        element.Attributes.Append(attr);
      }

      // bool.ToString gives "True" or "False", upper-cased here to "TRUE" or "FALSE"; in the
      // forAdvInfoFile form the attribute is left out entirely.
      if (this.Overridden != null && !forAdvInfoFile)
      {
        attr = doc.CreateAttribute("OVERRIDDEN");
        attr.InnerText = this.Overridden.Value.ToString().ToUpper();
        element.Attributes.Append(attr);
      }

      if (this.DdeExecInfo != null)
      {
        XmlElement xmlDdeExecInfo =
            this.DdeExecInfo.ToXml(doc);
        element.AppendChild(xmlDdeExecInfo);
      }
      else if (forAdvInfoFile)
      {
        // In the forAdvInfoFile form a DDEEXEC child is always present: when none is set, one is
        // built from an OsdDdeExecElement constructed with two empty strings and two nulls.
        OsdDdeExecElement ddeExecElement =
            new OsdDdeExecElement(
                "", "", null, null);
        XmlElement xmlDdeExecInfo =
            ddeExecElement.ToXml(doc);
        element.AppendChild(xmlDdeExecInfo);
      }

      this.AddUnrecognizedElementsBack(element);
      return element;
    }



    internal static OsdShellCmdElement DeserializeFromXml( XmlNode node )
    {
      if (node == null)
      {
        return null;
      }

      XmlAttribute nameAttr = node.Attributes["NAME"];
        XmlAttribute friendlyNameAttr = node.Attributes["FRIENDLYNAME"];
        XmlAttribute overriddenAttr = node.Attributes["OVERRIDDEN"];
        XmlAttribute commandParamsAttr = node.Attributes["PARAMS"];
      string name = (nameAttr == null ? null : nameAttr.InnerText);
      string friendlyName = (friendlyNameAttr == null ? null : friendlyNameAttr.InnerText);
      string commandParams = (commandParamsAttr == null ? null : commandParamsAttr.InnerText);

      bool? overridden = null;

      // A present value that bool.TryParse rejects, such as "yes", leaves overriddenValue false,
      // so it becomes false rather than null; TryParse ignores case, so the "TRUE" written by
      // ToXml reads back as true.
      if (overriddenAttr != null)
      {
        bool overriddenValue = false;
        bool.TryParse(overriddenAttr.InnerText, out overriddenValue );
        overridden = overriddenValue;
      }

      OsdShellCmdElement shellCmd =
          new OsdShellCmdElement( name, friendlyName, commandParams, overridden );
      // ProcessedAttribute is also called with null for attributes that were absent.
      shellCmd.BeginElementParsing(node);
      shellCmd.ProcessedAttribute(nameAttr);
      shellCmd.ProcessedAttribute(friendlyNameAttr);
      shellCmd.ProcessedAttribute(overriddenAttr);
      shellCmd.ProcessedAttribute(commandParamsAttr);

      // A bare name in SelectSingleNode matches only the first direct DDEEXEC child, so only that
      // one is parsed and reported.
      XmlNode ddeExecInfoNode =
          node.SelectSingleNode("DDEEXEC");

      if (ddeExecInfoNode != null)
      {
        OsdDdeExecElement ddeExecElement = OsdDdeExecElement.DeserializeFromXml(ddeExecInfoNode);
        shellCmd.DdeExecInfo = ddeExecElement;
        shellCmd.ProcessedElement(ddeExecInfoNode);
      }

      shellCmd.EndElementParsing();
      return shellCmd;
    }



    #endregion Methods
  }
}
