/*
 * Per-application logos at one scale, in five sizes, each tracked by an
 * AppxLogoFilesNameContainer. The *RelativePath properties are what the XML stores. The
 * absolute-path properties are XmlIgnore views that read from and write through the containers,
 * which compute each target file under Assets\<Id>. SaveApplicationLogos later copies any changed
 * images into that folder.
 */
using BusinessLayer.Common.Constants;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppX
{
    public class AppxApplicationLogoSettings : AppxLogoBaseSettings
    {
        /// <summary>
        /// The containers are Lazy because this constructor runs before the chained constructor
        /// assigns ScaleType and Id, and before XmlSerializer sets the *RelativePath attributes.
        /// Creating them on first access lets each one see those values. Once created, a container
        /// ignores later changes to its relative path property or to Id.
        /// </summary>
        public AppxApplicationLogoSettings()
        {
            appListLogo44x44FileNameContainer = new Lazy<AppxLogoFilesNameContainer>(() =>
            {
                return new AppxLogoFilesNameContainer(
                    AppListLogo44x44RelativePath,
                    LogoTypeInfo.CreateAppListLogo_44x44(LogoScaleInfoByLogoScaleType),
                    Id);
            });
            smallLogo71x71FileNameContainer = new Lazy<AppxLogoFilesNameContainer>(() =>
            {
                return new AppxLogoFilesNameContainer(
                    SmallLogo71x71RelativePath,
                    LogoTypeInfo.CreateSmallLogo_71x71(LogoScaleInfoByLogoScaleType),
                    Id);
            });
            mediumLogo150x150FileNameContainer = new Lazy<AppxLogoFilesNameContainer>(() =>
            {
                return new AppxLogoFilesNameContainer(
                    MediumLogo150x150RelativePath,
                    LogoTypeInfo.CreateMediumLogo_150x150(LogoScaleInfoByLogoScaleType),
                    Id);
            });
            wideLogo310x150FileNameContainer = new Lazy<AppxLogoFilesNameContainer>(() =>
            {
                return new AppxLogoFilesNameContainer(
                    WideLogo310x150RelativePath,
                    LogoTypeInfo.CreateWideLogo_310x150(LogoScaleInfoByLogoScaleType),
                    Id);
            });
            largeLogo310x310FileNameContainer = new Lazy<AppxLogoFilesNameContainer>(() =>
            {
                return new AppxLogoFilesNameContainer(
                    LargeLogo310x310RelativePath,
                    LogoTypeInfo.CreateLargeLogo_310x310(LogoScaleInfoByLogoScaleType),
                    Id);
            });
        }

        /// <summary>
        /// Assigns ScaleType and Id after this() has set up the lazy containers, but before any of
        /// them has been created.
        /// </summary>
        public AppxApplicationLogoSettings(
            LogoScale.LogoScaleType scaleType,
            string id) : this()
        {
            ScaleType = scaleType;
            Id = id;
        }

        /// <summary>
        /// Not serialized. It names the Assets subfolder that holds this application's images, so
        /// it must be set before any container is first read.
        /// </summary>
        [XmlIgnore]
        public string Id { get; set; }

        // backing fields
        private Lazy<AppxLogoFilesNameContainer> appListLogo44x44FileNameContainer;
        private Lazy<AppxLogoFilesNameContainer> smallLogo71x71FileNameContainer;
        private Lazy<AppxLogoFilesNameContainer> mediumLogo150x150FileNameContainer;
        private Lazy<AppxLogoFilesNameContainer> wideLogo310x150FileNameContainer;
        private Lazy<AppxLogoFilesNameContainer> largeLogo310x310FileNameContainer;

        [XmlIgnore]
        public AppxLogoFilesNameContainer AppListLogo44x44Container
        {
            get { return appListLogo44x44FileNameContainer.Value; }
        }

        /// <summary>
        /// Serialized under the attribute name "AppListLogo44x44", taken from the path property
        /// below, but it holds a path relative to the diff file's folder. The other four sizes
        /// follow the same pattern.
        /// </summary>
        [XmlAttribute(nameof(AppxApplicationLogoSettings.AppListLogo44x44))]
        public string AppListLogo44x44RelativePath { get; set; }

        /// <summary>
        /// The setter marks the static DiffFile.IsChanged and stores the computed target under
        /// Assets\&lt;Id&gt; as the relative path. The image itself is copied there only later, by
        /// SaveApplicationLogos or CopyMandatoryLogos.
        /// </summary>
        [XmlIgnore]
        public string AppListLogo44x44
        {
            get { return appListLogo44x44FileNameContainer.Value.AbsolutePath; }
            set
            {
                DiffFile.IsChanged = true;
                SetAppListLogo44x44(value);
            }
        }

        /// <summary>
        /// Makes the same update as the AppListLogo44x44 setter but leaves DiffFile.IsChanged
        /// alone.
        /// </summary>
        public void SetAppListLogo44x44(string newValue)
        {
            appListLogo44x44FileNameContainer.Value.AbsolutePath = newValue;
            AppListLogo44x44RelativePath = appListLogo44x44FileNameContainer.Value.TargetFileRelativePath;
        }

        /// <summary>
        /// Copies only the 44x44 and 150x150 images and discards CopyImage's success flags.
        /// </summary>
        public void CopyMandatoryLogos()
        {
            appListLogo44x44FileNameContainer.Value.CopyImage();
            mediumLogo150x150FileNameContainer.Value.CopyImage();
        }

        [XmlIgnore]
        public AppxLogoFilesNameContainer SmallLogo71x71FileNameContainer
        {
            get { return smallLogo71x71FileNameContainer.Value; }
        }

        [XmlAttribute(nameof(AppxApplicationLogoSettings.SmallLogo71x71))]
        public string SmallLogo71x71RelativePath { get; set; }

        [XmlIgnore]
        public string SmallLogo71x71
        {
            get { return smallLogo71x71FileNameContainer.Value.AbsolutePath; }
            set
            {
                DiffFile.IsChanged = true;
                smallLogo71x71FileNameContainer.Value.AbsolutePath = value;
                SmallLogo71x71RelativePath = smallLogo71x71FileNameContainer.Value.TargetFileRelativePath;
            }
        }

        [XmlAttribute(nameof(AppxApplicationLogoSettings.MediumLogo150x150))]
        public string MediumLogo150x150RelativePath { get; set; }

        [XmlIgnore]
        public AppxLogoFilesNameContainer MediumLogo150x150FileNameContainer
        {
            get { return mediumLogo150x150FileNameContainer.Value; }
        }

        [XmlIgnore]
        public string MediumLogo150x150
        {
            get { return mediumLogo150x150FileNameContainer.Value.AbsolutePath; }
            set
            {
                DiffFile.IsChanged = true;
                SetMediumLogo150x150(value);
            }
        }

        /// <summary>
        /// Makes the same update as the MediumLogo150x150 setter but leaves DiffFile.IsChanged
        /// alone.
        /// </summary>
        public void SetMediumLogo150x150(string newValue)
        {
            mediumLogo150x150FileNameContainer.Value.AbsolutePath = newValue;
            MediumLogo150x150RelativePath = mediumLogo150x150FileNameContainer.Value.TargetFileRelativePath;
        }

        [XmlIgnore]
        public AppxLogoFilesNameContainer WideLogo310x150FileNameContainer
        {
            get { return wideLogo310x150FileNameContainer.Value; }
        }

        [XmlAttribute(nameof(AppxApplicationLogoSettings.WideLogo310x150))]
        public string WideLogo310x150RelativePath { get; set; }

        [XmlIgnore]
        public string WideLogo310x150
        {
            get { return wideLogo310x150FileNameContainer.Value.AbsolutePath; }
            set
            {
                DiffFile.IsChanged = true;
                wideLogo310x150FileNameContainer.Value.AbsolutePath = value;
                WideLogo310x150RelativePath = wideLogo310x150FileNameContainer.Value.TargetFileRelativePath;
            }
        }

        [XmlIgnore]
        public AppxLogoFilesNameContainer LargeLogo310x310FileNameContainer
        {
            get { return largeLogo310x310FileNameContainer.Value; }
        }

        [XmlAttribute(nameof(AppxApplicationLogoSettings.LargeLogo310x310))]
        public string LargeLogo310x310RelativePath { get; set; }

        [XmlIgnore]
        public string LargeLogo310x310
        {
            get { return largeLogo310x310FileNameContainer.Value.AbsolutePath; }
            set
            {
                DiffFile.IsChanged = true;
                largeLogo310x310FileNameContainer.Value.AbsolutePath = value;
                LargeLogo310x310RelativePath = largeLogo310x310FileNameContainer.Value.TargetFileRelativePath;
            }
        }

        /// <summary>
        /// Tries every copy even after a failure, because &amp;= does not short-circuit, and
        /// returns false if any copy failed. Containers whose path has not changed report true
        /// without copying.
        /// </summary>
        public bool SaveApplicationLogos()
        {
            bool copied = true;

            copied &= appListLogo44x44FileNameContainer.Value.CopyImage();
            copied &= smallLogo71x71FileNameContainer.Value.CopyImage();
            copied &= mediumLogo150x150FileNameContainer.Value.CopyImage();
            copied &= wideLogo310x150FileNameContainer.Value.CopyImage();
            copied &= largeLogo310x310FileNameContainer.Value.CopyImage();

            return copied;
        }
    }
}
