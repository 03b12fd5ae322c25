using System;
using LorveVo.LibV.Metadata.Structures;
using System.IO;
using LorveVo.LibV.Core.Helpers;
using LorveVo.LibV.Core.Common;
using LorveVo.LibV.Core.Compression;

namespace LorveVo.LibV.Metadata.Msi
{
  /// <summary>
  /// Describes an application MSI (independent from the client or server).
  /// </summary>
  public class MsiWrapperPackage : MetadataFileBase
  {
    /// <summary>
    /// The SFT filename.
    /// </summary>
    public string SftFilename
    {
      get { return sftFilename; }
      set { sftFilename = value; }
    }
    private string sftFilename;

    /// <summary>
    /// Filename of the manifest.
    /// </summary>
    public string ManifestFilename
    {
      get { return manifestFilename; }
      set { manifestFilename = value; }
    }
    private string manifestFilename;

    /// <summary>
    /// Name of the application contained within the referenced SFT.
    /// </summary>
    public string ProductName
    {
      get { return productName; }
      set { productName = value; }
    }
    private string productName;

    /// <summary>
    /// Version of the application contained within the referenced SFT.
    /// </summary>
    public string ProductVersion
    {
      get { return productVersion; }
      set { productVersion = value; }
    }
    private string productVersion;

    /// <summary>
    /// The application/package Guid within the SFT.
    /// </summary>
    public Guid PackageId
    {
      get { return packageId; }
      set { packageId = value; }
    }
    private Guid packageId;

    /// <summary>
    /// Icon subdirectory name.
    /// </summary>
    public string IconSubdirectoryName
    {
      get { return iconSubdirectoryName; }
      set { iconSubdirectoryName = value; }
    }
    private string iconSubdirectoryName;

    /// <summary>
    /// Whether or not to load the SFT package into the cache on install.
    /// </summary>
    public bool LoadSft
    {
      get { return loadSft; }
      set { loadSft = value; }
    }
    private bool loadSft;

    /// <summary>
    /// The install mode for this application stream.
    /// </summary>
    public MsiInstallMode InstallMode
    {
      get { return installMode; }
      set { installMode = value; }
    }
    private MsiInstallMode installMode;

    /// <summary>
    /// Gets the install mode.
    /// </summary>
    /// <returns></returns>
    protected string GetInstallMode()
    {
      // Only the two known modes map to text; any other enum value yields null, so callers must
      // handle a missing install mode.
      switch (InstallMode)
      {
        case MsiInstallMode.StandAlone:
          return "STAND-ALONE";
        case MsiInstallMode.Streaming:
          return "STREAMING";
        default:
          return null;
      }
    }

    /// <summary>
    /// An override url for the package, making SoftGrid always download the package from this URL.
    /// </summary>
    public string OverrideUrl
    {
      get { return overrideUrl; }
      set { overrideUrl = value; }
    }
    private string overrideUrl;

    /// <summary>
    /// Clientside path to an SFT to load in cache instead of retrieving it from the server.  Can contain variables.
    /// </summary>
    public string SftPath
    {
      get { return sftPath; }
      set { sftPath = value; }
    }
    private string sftPath;

    /// <summary>
    /// (Optional) Comments about the application.
    /// </summary>
    public string ArpComments
    {
      get { return arpComments; }
      set { arpComments = value; }
    }
    private string arpComments;

    /// <summary>
    /// (Optional) Contact information for the application.
    /// </summary>
    public string ArpContact
    {
      get { return arpContact; }
      set { arpContact = value; }
    }
    private string arpContact;

    /// <summary>
    /// (Optional) URL of the help and/or technical support site.
    /// </summary>
    public string ArpInfoUrl
    {
      get { return arpInfoUrl; }
      set { arpInfoUrl = value; }
    }
    private string arpInfoUrl;

    /// <summary>
    /// The name of the manufacturer of this application.
    /// </summary>
    public string ManufacturerName
    {
      get { return manufacturerName; }
      set { manufacturerName = value; }
    }
    private string manufacturerName;

    /// <summary>
    /// The package code of the created MSI (GUID).
    /// </summary>
    public Guid MsiPackageCode
    {
      get { return msiPackageCode; }
      set { msiPackageCode = value; }
    }
    private Guid msiPackageCode;

    /// <summary>
    /// The product code of the created MSI (GUID).
    /// </summary>
    public Guid MsiProductCode
    {
      get { return msiProductCode; }
      set { msiProductCode = value; }
    }
    private Guid msiProductCode;

    /// <summary>
    /// The upgrade code of the created MSI (GUID).
    /// </summary>
    public Guid MsiUpgradeCode
    {
      get { return msiUpgradeCode; }
      set { msiUpgradeCode = value; }
    }
    private Guid msiUpgradeCode;

    /// <summary>
    /// The path to the original MSI which this object was read from.
    /// </summary>
    protected string OriginalMsiPath
    {
      get { return originalMsiPath; }
      set { originalMsiPath = value; }
    }
    private string originalMsiPath;

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <returns></returns>
    protected static MsiWrapperPackage CreateInstance(string originalPath)
    {
      // The parameterless constructor runs first, so an instance created here has fresh GUIDs and
      // placeholder text until those values are overwritten.
      MsiWrapperPackage returnValue = new MsiWrapperPackage();
      returnValue.OriginalMsiPath = originalPath;
      return returnValue;
    }

    /// <summary>
    /// Creates a new instance of this class with defaults.
    /// </summary>
    protected MsiWrapperPackage()
    {
      // Each new wrapper gets its own product, package and upgrade codes, so two default instances
      // never share MSI identity unless one is copied from the other.
      this.LoadSft = true;
      this.MsiProductCode = Guid.NewGuid();
      this.MsiPackageCode = Guid.NewGuid();
      this.MsiUpgradeCode = Guid.NewGuid();
      // Guid.Empty marks the package id as not yet set; the public constructors replace it from
      // the SFT.
      this.PackageId = Guid.Empty;
      // These strings are placeholders that show up in the generated package unless the caller
      // sets real values.
      this.ManufacturerName = "Publisher";
      this.ArpComments = "Application Comments";
      this.ArpContact = "Contact Information";
      this.ArpInfoUrl = "Application URL";
      this.ProductName = "Product name";
      this.ProductVersion = "1.0";
      this.InstallMode = MsiInstallMode.StandAlone;
    }

    /// <summary>
    /// Creates a new instance by copying the contents of an existing instance.
    /// </summary>
    /// <param name="wrapper"></param>
    protected MsiWrapperPackage(MsiWrapperPackage wrapper)
    {
      // Every field is copied, including the three MSI codes and the original path, so the copy
      // carries the same MSI identity as the source; a caller who needs a distinct MSI must assign
      // new codes.
      this.SftFilename = wrapper.SftFilename;
      this.ManifestFilename = wrapper.ManifestFilename;
      this.ProductName = wrapper.ProductName;
      this.ProductVersion = wrapper.ProductVersion;
      this.PackageId = wrapper.PackageId;
      this.IconSubdirectoryName = wrapper.IconSubdirectoryName;
      this.LoadSft = wrapper.LoadSft;
      this.InstallMode = wrapper.InstallMode;
      this.OverrideUrl = wrapper.OverrideUrl;
      this.SftPath = wrapper.SftPath;
      this.ArpComments = wrapper.ArpComments;
      this.ArpContact = wrapper.ArpContact;
      this.ArpInfoUrl = wrapper.ArpInfoUrl;
      this.ManufacturerName = wrapper.ManufacturerName;
      this.MsiProductCode = wrapper.MsiProductCode;
      this.MsiPackageCode = wrapper.MsiPackageCode;
      this.MsiUpgradeCode = wrapper.MsiUpgradeCode;
      this.OriginalMsiPath = wrapper.OriginalMsiPath;
    }

    /// <summary>
    /// Constructs a new instance of this class with the specified parameters.
    /// </summary>
    /// <param name="sftFilename">The SFT filename.</param>
    /// <param name="manifestFilename">The manifest filename.</param>
    /// <param name="packageId">The application/package guid from the SFT's OSD.</param>
    /// <param name="iconSubdirectoryName">Name of the icon subdirectory.</param>
    public MsiWrapperPackage(string sftFilename, string manifestFilename, Guid packageId, string iconSubdirectoryName)
      : this()
    {
      // Only the file name part is kept, so "C:\pkgs\app.sft" is stored as "app.sft"; any folder
      // is dropped.
      this.SftFilename = System.IO.Path.GetFileName(sftFilename);
      this.ManifestFilename = System.IO.Path.GetFileName(manifestFilename);
      this.PackageId = packageId;
      // The upgrade code is tied to the package id, so wrappers built for the same package share
      // one upgrade code while product and package codes stay unique per instance.
      this.MsiUpgradeCode = this.PackageId;
      this.IconSubdirectoryName = iconSubdirectoryName;
    }

    /// <summary>
    /// Constructs a new instance of this class with the specified parameters.
    /// </summary>
    /// <param name="sftFilename">The SFT filename.</param>
    /// <param name="manifestFilename">The manifest filename.</param>
    /// <param name="sftPackage">An instance of the parent SFT package.</param>
    /// <param name="iconSubdirectoryName">Name of the icon subdirectory.</param>
    public MsiWrapperPackage(string sftFilename, string manifestFilename, SftPackage sftPackage, string iconSubdirectoryName)
      : this()
    {
      // The SFT package is dereferenced below for its package id, so a null package is rejected
      // before any field is set.
      if (sftPackage == null)
      {
        throw new NullReferenceException("SFT package reference cannot be null.");
      }
      this.SftFilename = System.IO.Path.GetFileName(sftFilename);
      this.ManifestFilename = System.IO.Path.GetFileName(manifestFilename);
      // Same rule as the Guid-based constructor: the upgrade code follows the package id read from
      // the SFT properties.
      this.PackageId = sftPackage.Properties.PackageId;
      this.MsiUpgradeCode = this.PackageId;
      this.IconSubdirectoryName = iconSubdirectoryName;
    }
  }
}
