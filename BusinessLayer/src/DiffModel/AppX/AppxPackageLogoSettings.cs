/*
 * Holds one package-level logo for a single scale. It keeps the serialized relative path and
 * lazily builds a container that resolves the source and its target in Assets. Setting
 * LogoFilePath marks the diff file changed and records the target path, and SaveApplicationLogos
 * then copies the image.
 */
using BusinessLayer.Common.Constants;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppX
{
    public class AppxPackageLogoSettings : AppxLogoBaseSettings
    {
        public AppxPackageLogoSettings()
        {
            // Lazy, so values set after construction, such as ScaleType or LogoFilePathRelative
            // from XML, are read only on first use.
            logoFilePathContainer = new Lazy<AppxLogoFilesNameContainer>(() =>
            {
                return new AppxLogoFilesNameContainer(LogoFilePathRelative, LogoTypeInfo.CreateAppTabLogo_50x50(LogoScaleInfoByLogoScaleType), string.Empty);
            });
        }

        public AppxPackageLogoSettings(LogoScale.LogoScaleType scaleType) : this()
        {
            ScaleType = scaleType;
        }

        private Lazy<AppxLogoFilesNameContainer> logoFilePathContainer;

        public AppxLogoFilesNameContainer LogoFilePathContainer
        {
            get { return logoFilePathContainer.Value; }
        }

        [XmlAttribute(nameof(AppxPackageLogoSettings.LogoFilePath))]
        public string LogoFilePathRelative { get; set; }

        [XmlIgnore]
        public string LogoFilePath
        {
            get { return logoFilePathContainer.Value.AbsolutePath; }
            set
            {
                DiffFile.IsChanged = true;
                SaveLogoFilePath(value);
            }
        }

        public void SaveLogoFilePath(string newValue)
        {
            logoFilePathContainer.Value.AbsolutePath = newValue;
            // Stores the future target path before any copy happens, or null when the new value is
            // empty.
            LogoFilePathRelative = logoFilePathContainer.Value.TargetFileRelativePath;
        }

        public bool SaveApplicationLogos()
        {
            return logoFilePathContainer.Value.CopyImage();
        }
    }
}
