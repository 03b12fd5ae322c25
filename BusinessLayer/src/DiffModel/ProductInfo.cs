/*
 * Holds the identity and version details of one product entry in the diff, serialized as
 * attributes of a product element. Most setters assign only when the value differs, and then set
 * the shared DiffFile.IsChanged flag. Name, Publisher and DisplayVersion also broadcast a
 * ProductInfoEvent through the MVVM Light messenger, naming the changed property. ProductCode and
 * UpgradeCode mark the file changed on every assignment, while VersionMajor and VersionMinor never
 * do.
 */
using GalaSoft.MvvmLight.Messaging;
using System.Xml.Serialization;
using BusinessLayer.Common.Events;

namespace BusinessLayer.DiffModel
{
    [XmlRoot("product")]
    public class ProductInfo
    {
        private string name;
        private string publisher;
        private string displayVersion;
        private uint version;
        private string language;
        private string productCode;
        private string upgradecode;
        private bool selected;

        [XmlAttribute("name")]
        public string Name
        {
            get
            {
                return name;
            }

            set
            {
                if (name != value)
                {
                    name = value;
                    // Only ChangedPropertyName is set on the event, so listeners learn which
                    // property changed but not on which product or to what value.
                    Messenger.Default.Send(new ProductInfoEvent
                        {
                        ChangedPropertyName = "Name"
                    });
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("publisher")]
        public string Publisher
        {
            get
            {
                return publisher;
            }

            set
            {
                if (publisher != value)
                {
                    publisher = value;
                    Messenger.Default.Send(new ProductInfoEvent
                        {
                        ChangedPropertyName = "Publisher"
                    });
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("productcode")]
        public string ProductCode
        {
            get
            {
                return productCode;
            }

            set
            {
                // There is no equality check, so assigning the same code, including during XML
                // loading, still marks the file changed.
                productCode = value;
                DiffFile.IsChanged = true;
            }
        }

        [XmlAttribute("upgradeCode")]
        public string UpgradeCode
        {
            get
            {
                return upgradecode;
            }

            set
            {
                upgradecode = value;
                DiffFile.IsChanged = true;
            }
        }

        [XmlAttribute("displayversion")]
        public string DisplayVersion
        {
            get
            {
                return displayVersion;
            }

            set
            {
                // Spaces are stripped before the comparison, so "1. 2 .3" is stored as "1.2.3",
                // and assigning "1.2 .3" afterwards changes nothing. The value must not be null,
                // because Replace is called on it directly.
                var currVer = value.Replace(" ", string.Empty);
                if (displayVersion != currVer)
                {
                    displayVersion = currVer;
                    Messenger.Default.Send(new ProductInfoEvent
                        {
                        ChangedPropertyName = "DisplayVersion"
                    });
                    DiffFile.IsChanged = true;
                }
            }
        }

        /// <summary>
        /// Assigned only on change, without a messenger event, unlike Name and DisplayVersion.
        /// </summary>
        [XmlAttribute("version")]
        public uint Version
        {
            get
            {
                return version;
            }

            set
            {
                if (version != value)
                {
                    version = value;
                    DiffFile.IsChanged = true;
                }
            }
        }

        /// <summary>
        /// Plain auto-properties: unlike the other members, changing them does not raise IsChanged.
        /// </summary>
        [XmlAttribute("versionmajor")]
        public uint VersionMajor
        {
            get;
            set;
        }

        [XmlAttribute("versionminor")]
        public uint VersionMinor
        {
            get;
            set;
        }

        [XmlAttribute("language")]
        public string Language
        {
            get
            {
                return language;
            }

            set
            {
                if (language != value)
                {
                    language = value;
                    DiffFile.IsChanged = true;
                }
            }
        }

        [XmlAttribute("selected")]
        public bool Selected
        {
            get
            {
                return selected;
            }

            set
            {
                if (selected != value)
                {
                    selected = value;
                    DiffFile.IsChanged = true;
                }
            }
        }
    }
}
