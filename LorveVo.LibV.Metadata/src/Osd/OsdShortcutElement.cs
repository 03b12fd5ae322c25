/*
 * Converts a shortcut description to and from a SHORTCUT XML element. Its LOCATION, FILENAME,
 * OVERRIDDEN, WORKINGDIR, PARAMETERS, DISPLAY and ICON attributes map one-to-one onto the
 * properties. Unlike the shell command types, it reads and writes no child elements of its own and
 * has no forAdvInfoFile variant of ToXml. DeserializeFromXml uses the seven-argument constructor
 * and then reports every attribute to the base class between BeginElementParsing and
 * EndElementParsing.
 */
using System.Xml;
using System;


namespace LorveVo.LibV.Metadata.Osd
{
  /// <summary>
  /// Describes a shortcut and its attributes.
  /// </summary>
  public class OsdShortcutElement : OsdElementBase
  {
    /// <summary>
    /// Leaves WorkingDirectory and Parameters null, so ToXml omits WORKINGDIR and PARAMETERS for
    /// objects built this way unless those properties are set later.
    /// </summary>
    public OsdShortcutElement(
        string location, string linkFilename, bool? overridden,
        string displayName, string iconFilename)
    {
      Location = location;
      Filename = linkFilename;
      Overridden = overridden;
      Display = displayName;
      Icon = iconFilename;
    }


    /// <summary>
    /// Used by DeserializeFromXml; any argument may be null, and its attribute is then not written
    /// back.
    /// </summary>
    public OsdShortcutElement(
        string location, string linkFilename, bool? overridden,
        string displayName, string iconFilename, string workingDir, string parameters)
    {
      Location = location;
      Filename = linkFilename;
      Overridden = overridden;
      Display = displayName;
      Icon = iconFilename;
      WorkingDirectory = workingDir;
      Parameters = parameters;
    }


    #region Fields

    /// <summary>
    /// Gets or sets the location.
    /// </summary>
    public string Location {get;set;}

    /// <summary>
    /// Gets or sets the filename.
    /// </summary>
    public string Filename {get;set;}

    /// <summary>
    /// Gets or sets the overridden.
    /// </summary>
    public bool? Overridden {get;set;}

    /// <summary>
    /// Gets or sets the display.
    /// </summary>
    public string Display {get;set;}

    /// <summary>
    /// Gets or sets the icon.
    /// </summary>
    public string Icon {get;set;}

    /// <summary>
    /// Gets or sets the working directory.
    /// </summary>
    public string WorkingDirectory {get;set;}

    /// <summary>
    /// Gets or sets the parameters.
    /// </summary>
    public string Parameters {get;set;}

    #endregion Fields

    #region Methods

    /// <summary>
    /// Into the XML.
    /// </summary>
    internal XmlElement ToXml( XmlDocument doc )
    {
      // Attributes are appended in a fixed order that differs from the constructor's parameter
      // order: WORKINGDIR and PARAMETERS come before DISPLAY and ICON.
      XmlElement element = doc.CreateElement("SHORTCUT");

      if (this.Location != null)
      {
        XmlAttribute attrLocation =
              doc.CreateAttribute("LOCATION");
        attrLocation.InnerText = this.Location;
        element.Attributes.Append(attrLocation);
      }

      if (this.Filename != null)
      {
        XmlAttribute attrLinkFilename =
              doc.CreateAttribute("FILENAME");
        attrLinkFilename.InnerText = this.Filename;
        element.Attributes.Append(attrLinkFilename);
      }

      // Written as "TRUE" or "FALSE"; unlike in OsdShellCmdElement, no flag suppresses this
      // attribute.
      if (this.Overridden != null)
      {
        XmlAttribute attr;
        attr = doc.CreateAttribute("OVERRIDDEN");
        attr.InnerText = this.Overridden.Value.ToString().ToUpper();
        element.Attributes.Append(attr);
      }

     if (this.WorkingDirectory != null)
      {
        XmlAttribute attr =
              doc.CreateAttribute("WORKINGDIR");
        attr.InnerText = WorkingDirectory;
        element.Attributes.Append(attr);
      }


      // The attribute name here is PARAMETERS, whereas OsdShellCmdElement writes its parameters as
      // PARAMS; DeserializeFromXml reads back the same PARAMETERS name.
      if (this.Parameters != null)
      {
        XmlAttribute attr =
              doc.CreateAttribute("PARAMETERS");
        attr.InnerText = Parameters;
        element.Attributes.Append(attr);
      }

      if (this.Display != null)
      {
        XmlAttribute attrDisplay =
              doc.CreateAttribute("DISPLAY");
        attrDisplay.InnerText = this.Display;
        element.Attributes.Append(attrDisplay);
      }

      if (this.Icon != null)
      {
        XmlAttribute attr =
              doc.CreateAttribute("ICON");
        attr.InnerText = this.Icon;
        element.Attributes.Append(attr);
      }


      // Called last, after all known attributes; this type adds no child elements before it.
      this.AddUnrecognizedElementsBack(element);
      return element;
    }


    /// <summary>
    /// Deserializes from XML.
    /// </summary>
    internal static OsdShortcutElement DeserializeFromXml( XmlNode node )
    {
      if (node == null)
      {
        return null;
      }

      XmlAttribute locationAttr = node.Attributes["LOCATION"];
      XmlAttribute linkFilenameAttr = node.Attributes["FILENAME"];
      XmlAttribute overriddenAttr = node.Attributes["OVERRIDDEN"];
      XmlAttribute displayAttr = node.Attributes["DISPLAY"];
      XmlAttribute iconAttr = node.Attributes["ICON"];
      XmlAttribute workingDirAttr = node.Attributes["WORKINGDIR"];
      // Each lookup yields null when the attribute is absent, which becomes a null property, while
      // a present but empty attribute becomes an empty string.
      XmlAttribute paramsAttr = node.Attributes["PARAMETERS"];

      string location = (locationAttr == null ? null : locationAttr.InnerText);
      string linkFilename = (linkFilenameAttr == null ? null : linkFilenameAttr.InnerText);

      bool? overridden = null;

      // A present value that bool.TryParse rejects, for example "1", yields false rather than
      // null; "TRUE" and "true" both read as true.
      if (overriddenAttr != null)
      {
        bool overriddenValue = false;
        bool.TryParse(overriddenAttr.InnerText, out overriddenValue );
        overridden = overriddenValue;
      }

      string displayName = (displayAttr == null ? null : displayAttr.InnerText);
      string iconFilename = (iconAttr == null ? null : iconAttr.InnerText);
      string workingDir = (workingDirAttr == null ? null : workingDirAttr.InnerText);
      string parameters = (paramsAttr == null ? null : paramsAttr.InnerText);

      OsdShortcutElement shortcut =
            new OsdShortcutElement( location, linkFilename,
            overridden, displayName, iconFilename, workingDir, parameters);
      // ProcessedAttribute is called for all seven lookups, including those that returned null; no
      // child nodes are reported through ProcessedElement.
      shortcut.BeginElementParsing(node);
      shortcut.ProcessedAttribute(locationAttr);
      shortcut.ProcessedAttribute(linkFilenameAttr);
      shortcut.ProcessedAttribute(overriddenAttr);
      shortcut.ProcessedAttribute(displayAttr);
      shortcut.ProcessedAttribute(iconAttr);
      shortcut.ProcessedAttribute(workingDirAttr);
      shortcut.ProcessedAttribute(paramsAttr);

      shortcut.EndElementParsing();
      return shortcut;
    }

    #endregion Methods
  }
}
