/*
 * Base for logo settings that share a serialized scale type. Derived classes read the matching
 * LogoScale, which throws NotSupportedException for an unknown type.
 */
using System.Xml.Serialization;

namespace BusinessLayer.DiffModel.AppX
{
    public abstract class AppxLogoBaseSettings
    {
        protected AppxLogoBaseSettings()
        {

        }

        [XmlAttribute(nameof(AppxLogoBaseSettings.ScaleType))]
        public LogoScale.LogoScaleType ScaleType { get; set; }

        protected LogoScale LogoScaleInfoByLogoScaleType
        {
            get { return LogoScale.GetScaleInfoByScaleType(ScaleType); }
        }
    }
}
