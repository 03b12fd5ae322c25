/*
 * Holds one packaged application's manifest settings for XML serialization: id, entry point,
 * executable, inclusion flag, visual elements, extensions and per-scale logo settings. Setting Id
 * or Logos writes the current id into every logo entry, so the entries stay in step with the
 * application. The display name, description, short name and show-name flags are XML-ignored views
 * over VisualElements. Each show-name flag is stored as an entry in the default tile's
 * ShowNameOnTiles array. InitAppLogos fills an assets subfolder named after Id with template
 * images and, when the executable can be found, with an image generated from its icon; CleanupLogo
 * later deletes the package logo copied there.
 */
using BusinessLayer.Common.AppX.Manifest;
using BusinessLayer.Common.Utils;
using BusinessLayer.Configurations;
using ZetaLongPaths;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppX
{
  public class AppxApplication
  {
    private List<Extension> allExtensions;
    private List<AppxApplicationLogoSettings> logos;
    private string id;

    public AppxApplication()
    {
      // New applications start included, with a transparent tile background and a full-trust entry
      // point; the parameterless constructor is also the one XmlSerializer needs.
      this.IsIncluded = true;
      this.VisualElements = new VisualElements()
      {
        BackgroundColor = "transparent"
      };
      this.EntryPoint = "Windows.FullTrustApplication";
    }

    public AppxApplication(string appName)
      : this()
    {
      // Logos is still null here, so the SetLogosId call inside the Id setter changes nothing.
      this.Id = appName;
    }

    public bool SaveApplicationLogos()
    {
      bool allSaved = true;
      foreach (AppxApplicationLogoSettings applicationLogoSettings in this.Logos)
        allSaved &= applicationLogoSettings.SaveApplicationLogos();
      return allSaved;
    }

    [XmlArray("Logos")]
    [XmlArrayItem("Scale")]
    public List<AppxApplicationLogoSettings> Logos
    {
      get
      {
        return this.logos;
      }
      set
      {
        this.logos = value;
        // Entries in the assigned list take this application's id, replacing whatever id they
        // carried.
        this.SetLogosId();
      }
    }

    [XmlAttribute("EntryPoint")]
    public string EntryPoint { get; set; }

    public VisualElements VisualElements { get; set; }

    [XmlAttribute("Id")]
    public string Id
    {
      get
      {
        return this.id;
      }
      set
      {
        this.id = value;
        this.SetLogosId();
      }
    }

    private void SetLogosId()
    {
      // Logos can be null, for example after construction before any logo settings exist.
      if (this.Logos == null)
        return;
      foreach (AppxApplicationLogoSettings applicationLogoSettings in this.Logos)
        applicationLogoSettings.Id = this.id;
    }

    [XmlAttribute("IsIncluded")]
    public bool IsIncluded { get; set; }

    [XmlIgnore]
    public string DisplayName
    {
      get
      {
        return this.VisualElements.DisplayName;
      }
      set
      {
        this.VisualElements.DisplayName = value;
      }
    }

    [XmlIgnore]
    public string Description
    {
      get
      {
        return this.VisualElements.Description;
      }
      set
      {
        this.VisualElements.Description = value;
      }
    }

    [XmlIgnore]
    public string ShortName
    {
      get
      {
        // A missing default tile reads as null; the setter creates the tile on demand.
        return this.VisualElements.DefaultTile?.ShortName;
      }
      set
      {
        if (this.VisualElements.DefaultTile == null)
          this.VisualElements.DefaultTile = new DefaultTile();
        this.VisualElements.DefaultTile.ShortName = value;
      }
    }

    [XmlIgnore]
    public bool ShowNameOnMediumLogo
    {
      get
      {
        // Reading a flag has side effects: it creates VisualElements, a default tile and an empty
        // ShowNameOnTiles array if they are missing.
        this.InitialiseTiles();
        // The medium-logo flag is stored as the ShowNameSize.Small entry, and the wide-logo flag
        // as the Medium entry.
        return this.VisualElements.DefaultTile.ShowNameOnTiles.FirstOrDefault<DefaultTileShowOn>(tileToCheck => tileToCheck.Tile == ShowNameSize.Small) != null;
      }
      set
      {
        this.SetTitle(ShowNameSize.Small, value);
      }
    }

    [XmlIgnore]
    public bool ShowNameOnWideLogo
    {
      get
      {
        this.InitialiseTiles();
        return this.VisualElements.DefaultTile.ShowNameOnTiles.FirstOrDefault<DefaultTileShowOn>(tileToCheck => tileToCheck.Tile == ShowNameSize.Medium) != null;
      }
      set
      {
        this.SetTitle(ShowNameSize.Medium, value);
      }
    }

    [XmlIgnore]
    public bool ShowNameOnLargeLogo
    {
      get
      {
        this.InitialiseTiles();
        return this.VisualElements.DefaultTile.ShowNameOnTiles.FirstOrDefault<DefaultTileShowOn>(tileToCheck => tileToCheck.Tile == ShowNameSize.Large) != null;
      }
      set
      {
        this.SetTitle(ShowNameSize.Large, value);
      }
    }

    private void SetTitle(ShowNameSize size, bool targetValue)
    {
      this.InitialiseTiles();
      DefaultTileShowOn defaultTileShowOn = this.VisualElements.DefaultTile.ShowNameOnTiles.FirstOrDefault<DefaultTileShowOn>(tileToCheck => tileToCheck.Tile == size);
      if (targetValue)
      {
        // An existing entry means the flag is already on, so no duplicate is added.
        if (defaultTileShowOn != null)
          return;
        // The array is rebuilt through a list because arrays have a fixed size.
        List<DefaultTileShowOn> list = this.VisualElements.DefaultTile.ShowNameOnTiles.ToList<DefaultTileShowOn>();
        list.Add(new DefaultTileShowOn()
        {
          Tile = size
        });
        this.VisualElements.DefaultTile.ShowNameOnTiles = list.ToArray();
      }
      else
      {
        if (defaultTileShowOn == null)
          return;
        List<DefaultTileShowOn> list = this.VisualElements.DefaultTile.ShowNameOnTiles.ToList<DefaultTileShowOn>();
        list.Remove(defaultTileShowOn);
        // Removing the last entry drops the whole default tile, which also clears ShortName.
        // Example: the entries are {Small} and ShowNameOnMediumLogo is set to false; the list
        // becomes empty, DefaultTile becomes null, and ShortName then reads null.
        if (list.Any<DefaultTileShowOn>())
          this.VisualElements.DefaultTile.ShowNameOnTiles = list.ToArray();
        else
          this.VisualElements.DefaultTile = null;
      }
    }

    [XmlAttribute("Executable")]
    public string Executable { get; set; }

    public List<Extension> AllExtensions
    {
      get
      {
        // Created lazily, so the getter returns an empty list even after null is assigned.
        return this.allExtensions ?? (this.allExtensions = new List<Extension>());
      }
      set
      {
        this.allExtensions = value;
      }
    }

    public AppxApplicationLogoSettings Scale100LogoSettings
    {
      get
      {
        // Reading this property can create Logos and add a Scale100 entry, so repeated reads
        // return the same settings object.
        if (this.Logos == null)
          this.Logos = new List<AppxApplicationLogoSettings>();
        AppxApplicationLogoSettings applicationLogoSettings = this.Logos.FirstOrDefault<AppxApplicationLogoSettings>(setting => setting.ScaleType == LogoScale.LogoScaleType.Scale100);
        if (applicationLogoSettings == null)
        {
          applicationLogoSettings = new AppxApplicationLogoSettings(LogoScale.LogoScaleType.Scale100, this.Id);
          this.Logos.Add(applicationLogoSettings);
        }
        return applicationLogoSettings;
      }
    }

    public string InitAppLogos(
      DiffFile diffFile,
      string executablePath,
      string assetsFolder)
    {
      // The folder is assetsFolder combined with Id, so two applications with the same Id share a
      // folder.
      ZlpDirectoryInfo appLogoFolder = ZlpPathHelper.CombineDirectory(assetsFolder, this.Id);
      appLogoFolder.Create();
      string templatesPath = GeneralConfiguration.TemplatesPath;
      this.Scale100LogoSettings.SetAppListLogo44x44(Path.Combine(appLogoFolder.OriginalPath, TilesGenerator.AllApps44x44));
      // The path is recorded in the scale-100 settings before the template is copied there;
      // existing files are overwritten.
      new ZlpFileInfo(Path.Combine(templatesPath, TilesGenerator.AllApps44x44)).CopyTo(this.Scale100LogoSettings.AppListLogo44x44, true);
      // The package logo is copied but not recorded in the logo settings; CleanupLogo deletes this
      // same file.
      string destFileName = Path.Combine(appLogoFolder.OriginalPath, TilesGenerator.PackageLogo50x50);
      new ZlpFileInfo(Path.Combine(templatesPath, TilesGenerator.PackageLogo50x50)).CopyTo(destFileName, true);
      this.Scale100LogoSettings.SetMediumLogo150x150(Path.Combine(appLogoFolder.OriginalPath, TilesGenerator.StartScreenMedium150x150));
      new ZlpFileInfo(Path.Combine(templatesPath, TilesGenerator.StartScreenMedium150x150)).CopyTo(this.Scale100LogoSettings.MediumLogo150x150, true);
      string path = "";
      // When executablePath is not on disk, the code resolves it through the diff file's local
      // drives, and the result may be null.
      path = new ZlpFileInfo(executablePath).Exists ? executablePath : diffFile.LocalDrives.FindFileByPath(executablePath)?.SourcePathExpanded;
      // An icon image is generated only when a resolved path exists; otherwise the copied
      // templates stay as they are.
      if (path != null && !string.IsNullOrWhiteSpace(path) && new ZlpFileInfo(path).Exists)
        TilesGenerator.GenerateImageFromIcon(path, 0, appLogoFolder.OriginalPath);
      this.Scale100LogoSettings.CopyMandatoryLogos();
      return appLogoFolder.OriginalPath;
    }

    public string FullPath { get; set; }

    private void InitialiseTiles()
    {
      if (this.VisualElements == null)
        this.VisualElements = new VisualElements();
      if (this.VisualElements.DefaultTile == null)
        this.VisualElements.DefaultTile = new DefaultTile();
      if (this.VisualElements.DefaultTile.ShowNameOnTiles != null)
        return;
      // An empty array lets the LINQ lookups in the getters and in SetTitle run without null
      // checks.
      this.VisualElements.DefaultTile.ShowNameOnTiles = new DefaultTileShowOn[0];
    }

    public void CleanupLogo(DiffFile diffFile)
    {
      // Uses the AppX assets folder from the diff file, combined with Id, to find the file that
      // InitAppLogos copied.
      ZlpIOHelper.DeleteFile(Path.Combine(diffFile.AppXProperties.AssetsFolder, this.Id, TilesGenerator.PackageLogo50x50));
    }
  }
}
