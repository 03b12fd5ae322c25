using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.DiffModel.AppV.Fta;
using BusinessLayer.Enums.AppV;
using BusinessLayer.Utils.Interfaces;

namespace BusinessLayer.DiffModel.AppV
{
    /// <summary>
    /// The App-V 5 settings of a capture. The product fields are those of the diff's selected
    /// product; the services are the diff's. ProgIDs, file type associations and URL protocols
    /// not stored in the file are read from the captured classes registry.
    /// </summary>
    [XmlRoot("AppV5PackageConfiguration")]
    public class AppV5PackageConfiguration : IPostDeserialize
    {
        private DiffFile diffFile;
        private List<ProgIDModel> progIds;
        private List<FileTypeAssociation> ftas;
        private List<UrlProtocol> urls;

        public AppV5PackageConfiguration()
        {
            Applications = new List<ApplicationModel>();
            AppVFormatVersion = AppVPackageVersion.Version51;
            OperatingSystemVersions = OperatingSystemVersionEnum.Any;
        }

        [XmlElement("packageName")]
        public string Appv5PackageName { get; set; }

        [XmlElement("packageFolder")]
        public string Appv5PackageFolder { get; set; }

        [XmlElement("primaryVirtualAppDir")]
        public string PrimaryVirtualAppDir { get; set; }

        [XmlElement("formatVersion")]
        public AppVPackageVersion AppVFormatVersion { get; set; }

        [XmlElement("packageDescription")]
        public string PackageDescription { get; set; }

        [XmlElement("typeOfApplication")]
        public PackageTypes TypeOfApplication { get; set; }

        [XmlElement("operatingSystems")]
        public OperatingSystemVersionEnum OperatingSystemVersions { get; set; }

        [XmlAttribute("allowAllCOM")]
        public bool AllowAllCOM { get; set; }

        [XmlAttribute("allowBrowser")]
        public bool AllowBrowser { get; set; }

        [XmlAttribute("allowAllNamed")]
        public bool AllowAllNamed { get; set; }

        [XmlAttribute("allowVA")]
        public bool AllowVA { get; set; }

        [XmlAttribute("fullStreaming")]
        public bool FullStreaming { get; set; }

        [XmlArray("applications"), XmlArrayItem("applicationModel")]
        public List<ApplicationModel> Applications { get; set; }

        [XmlArray("progIds"), XmlArrayItem("progID")]
        public List<ProgIDModel> ProgIds
        {
            get { FillFromRegistry(); return progIds; }
            set { progIds = value; }
        }

        [XmlArray("ftas"), XmlArrayItem("fta")]
        public List<FileTypeAssociation> Ftas
        {
            get { FillFromRegistry(); return ftas; }
            set { ftas = value; }
        }

        [XmlArray("urls"), XmlArrayItem("urlProtocol")]
        public List<UrlProtocol> Urls
        {
            get { FillFromRegistry(); return urls; }
            set { urls = value; }
        }

        [XmlIgnore]
        public List<Service> Services
        {
            get { return diffFile == null ? new List<Service>() : diffFile.Services; }
        }

        [XmlIgnore]
        public string ProductName
        {
            get { return SelectedProduct == null ? null : SelectedProduct.Name; }
            set { if (SelectedProduct != null) SelectedProduct.Name = value; }
        }

        [XmlIgnore]
        public string ProductPublisher
        {
            get { return SelectedProduct == null ? null : SelectedProduct.Publisher; }
            set { if (SelectedProduct != null) SelectedProduct.Publisher = value; }
        }

        [XmlIgnore]
        public string ProductVersion
        {
            get { return SelectedProduct == null ? null : SelectedProduct.DisplayVersion; }
            set { if (SelectedProduct != null) SelectedProduct.DisplayVersion = value; }
        }

        private ProductInfo SelectedProduct
        {
            get { return diffFile == null ? null : diffFile.Products.FirstOrDefault(product => product.Selected) ?? diffFile.Products.FirstOrDefault(); }
        }

        public void Initialize(DiffFile diff)
        {
            diffFile = diff;
        }

        /// <summary>
        /// Links each file type association to its ProgID by name.
        /// </summary>
        public void PostDeserialized()
        {
            if (ftas == null || progIds == null)
            {
                return;
            }
            foreach (var fta in ftas.Where(fta => fta.ProgID == null && fta.ProgIDName != null))
            {
                fta.ProgID = progIds.FirstOrDefault(progId => progId.Name == fta.ProgIDName);
            }
        }

        private void FillFromRegistry()
        {
            if ((progIds != null && ftas != null && urls != null) || diffFile == null || diffFile.Registry == null)
            {
                return;
            }
            var provider = new FtaAndUrlProvider(diffFile);
            progIds = progIds ?? provider.ProgIds.Values.ToList();
            ftas = ftas ?? provider.Ftas.Values.ToList();
            urls = urls ?? provider.UrlProtocols.Values.ToList();
            PostDeserialized();
        }
    }
}
