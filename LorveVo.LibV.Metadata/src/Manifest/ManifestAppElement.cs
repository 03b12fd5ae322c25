using System;
using System.Collections.Generic;
using LorveVo.LibV.Metadata.Osd;
using LorveVo.LibV.Metadata.Structures;
using System.IO;
using LorveVo.LibV.Core.Common;

namespace LorveVo.LibV.Metadata.Manifest
{
  /// <summary>
  /// The application information in a manfiest reader/writer.
  /// </summary>
  public class ManifestAppElement
  {
    /// <summary>
    /// The application name (as known by SoftGrid).
    /// </summary>
    public string Name
    {
      get { return name; }
      set { name = value; }
    }
    private string name;

    /// <summary>
    /// The version of the application.
    /// </summary>
    public string Version
    {
      get { return version; }
      set { version = value; }
    }
    private string version;

    /// <summary>
    /// The relative URL to the OSD file.
    /// </summary>
    public string OsdPath
    {
      get { return osdPath; }
      set { osdPath = value; }
    }
    private string osdPath;

    /// <summary>
    /// The relative URL to the OSD file's application icon.
    /// </summary>
    public string IconPath
    {
      get { return iconPath; }
      set { iconPath = value; }
    }
    private string iconPath;

    /// <summary>
    /// The shortcuts to be installed with the application.  Can be null or empty.
    /// </summary>
    public IList<OsdShortcutElement> Shortcuts
    {
      get { return shortcuts; }
      set { shortcuts = value; }
    }
    private IList<OsdShortcutElement> shortcuts;

    /// <summary>
    /// The file extensions to register with the application when installed.
    /// </summary>
    public IList<ManifestFileTypeElement> FileTypes
    {
      get { return fileTypes; }
      set { fileTypes = value; }
    }
    private IList<ManifestFileTypeElement> fileTypes;

    /// <summary>
    /// Instantiates a new instance of this class.
    /// </summary>
    public ManifestAppElement()
    {
      this.Shortcuts = new List<OsdShortcutElement>();
      this.FileTypes = new List<ManifestFileTypeElement>();
    }

    /// <summary>
    /// Instantiates a new instance of this class using the specified OSD file.
    /// </summary>
    /// <param name="osdFile">The OSD file to get data from.</param>
    /// <param name="osdFilename">Filename of the OSD file.</param>
    /// <param name="iconSubdirectoryName">Name of the icon subdirectory.  Can be null or empty if icons do not need to be relocated.</param>
    public ManifestAppElement(OsdFile osdFile, string osdFilename, string iconSubdirectoryName)
      : this(osdFile, osdFilename, iconSubdirectoryName, Path.GetFileNameWithoutExtension(osdFilename) + ".ico")
    { }

    /// <summary>
    /// Instantiates a new instance of this class using the specified OSD file.
    /// </summary>
    /// <param name="osdFile">The OSD file to get data from.</param>
    /// <param name="osdFilename">Filename of the OSD file.</param>
    /// <param name="iconSubdirectoryName">Name of the icon subdirectory.  Can be null or empty if icons do not need to be relocated.</param>
    /// <param name="osdApplicationIconFilename">The application icon filename for the associated OSD file.</param>
    public ManifestAppElement(OsdFile osdFile, string osdFilename, string iconSubdirectoryName, string osdApplicationIconFilename)
    {
      // A null OSD file returns early, leaving every property null, including Shortcuts and
      // FileTypes, unlike the parameterless constructor, which gives empty lists.
      if (osdFile == null)
      {
        return;
      }

      this.Name = osdFile.ApplicationName;
      this.Version = osdFile.ApplicationVersion;
      // Both paths start from the same source variable, so the OSD path and icon path resolve
      // against the same base folder at install time.
      this.OsdPath = "%SFT_MIME_SOURCE%/";
      this.IconPath = "%SFT_MIME_SOURCE%/";
      this.OsdPath += osdFilename;
      // An empty icon filename clears IconPath to null rather than leaving the bare
      // "%SFT_MIME_SOURCE%/" prefix, which would point at a folder.
      if (!string.IsNullOrEmpty(osdApplicationIconFilename))
      {
        // With subdirectory "icons" and icon "app.ico", IconPath becomes
        // "%SFT_MIME_SOURCE%/icons/app.ico"; without one it is "%SFT_MIME_SOURCE%/app.ico".
        if (!string.IsNullOrEmpty(iconSubdirectoryName))
        {
          this.IconPath += iconSubdirectoryName + "/";
        }
        this.IconPath += osdApplicationIconFilename;
      }
      else
      {
        this.IconPath = null;
      }

      if (osdFile.Shortcuts != null)
      {
        this.Shortcuts = new List<OsdShortcutElement>(osdFile.Shortcuts.Count);
        foreach (OsdShortcutElement shortcut in osdFile.Shortcuts)
        {
          // Each shortcut is rebuilt as a new element with an empty last argument, so edits to the
          // manifest copy are kept apart from the OSD's own shortcut objects.
          OsdShortcutElement newShortcut = new OsdShortcutElement(shortcut.Location, shortcut.Filename, shortcut.Overridden, shortcut.Display, shortcut.Icon, shortcut.WorkingDirectory, "");
          this.Shortcuts.Add(newShortcut);
        }
      }
      else
      {
        this.Shortcuts = new List<OsdShortcutElement>(0);
      }

      // File types are copied only when both the association block and its extension list exist;
      // otherwise an empty list is kept so callers can enumerate without a null check.
      if (osdFile.FileAssociations != null && osdFile.FileAssociations.FileExtensions != null)
      {
        this.FileTypes = new List<ManifestFileTypeElement>(osdFile.FileAssociations.FileExtensions.Count);
        foreach (OsdFileExtensionElement extension in osdFile.FileAssociations.FileExtensions)
        {
          ManifestFileTypeElement newExtension = new ManifestFileTypeElement(extension.Extension, extension.ProgId, extension.PerceivedType, extension.ContentType, extension.Overridden);
          this.FileTypes.Add(newExtension);
        }
      }
      else
      {
        this.FileTypes = new List<ManifestFileTypeElement>(0);
      }
    }
  }
}
