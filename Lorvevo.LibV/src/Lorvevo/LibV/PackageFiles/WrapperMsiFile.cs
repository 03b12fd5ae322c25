/*
 * Holds the product, Arp and MSI identity values for a package's wrapper MSI file, plus the path
 * the file came from. Most values are plain stored properties. ProductName also remembers the
 * first value assigned to it as defaultProductName. The upgrade code, product version, original
 * path and file name can only be set from within the assembly.
 */
using System;

namespace Lorvevo.LibV.PackageFiles
{
    public class WrapperMsiFile : AppVPackageObjectBase
    {
        /// <summary>
        /// Gets or sets the product name.
        /// </summary>
        /// <value>The name of the product.</value>
        public string ProductName
        {
            get
            {
                return _productName;
            }
            [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
            set
            {
                // Captures the first assigned value as defaultProductName. Example: setting "A"
                // then "B" leaves ProductName "B" and defaultProductName "A". If the first
                // assignment is null, the next one is captured instead.
                if (defaultProductName == null)
                {
                    defaultProductName = value;
                }
                _productName = value;
            }
        }

        public string ArpComments
        {
            get
            {
                return _arpComments;
            }
            [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
            set
            {
                _arpComments = value;
            }
        }

        public string ArpContact
        {
            get
            {
                return _arpContact;
            }
            [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
            set
            {
                _arpContact = value;
            }
        }

        public string ArpInfoUrl
        {
            get
            {
                return _arpInfoUrl;
            }
            [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
            set
            {
                _arpInfoUrl = value;
            }
        }

        public string ManufacturerName
        {
            get
            {
                return _manufacturerName;
            }
            [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
            set
            {
                _manufacturerName = value;
            }
        }

        public System.Guid MsiPackageCode
        {
            get
            {
                return _msiPackageCode;
            }
            [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
            set
            {
                _msiPackageCode = value;
            }
        }

        public System.Guid MsiProductCode
        {
            get
            {
                return _msiProductCode;
            }
            [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = false)]
            set
            {
                _msiProductCode = value;
            }
        }

        public System.Guid MsiUpgradeCode
        {
            get
            {
                return _msiUpgradeCode;
            }
            // Unlike the other MSI values, the upgrade code and ProductVersion take internal
            // setters, so public callers can only read them.
            internal set
            {
                _msiUpgradeCode = value;
            }
        }

        public string ProductVersion
        {
            get
            {
                return _productVersion;
            }
            internal set
            {
                _productVersion = value;
            }
        }

        private string _productName;
        /// <summary>
        /// Filled only by the ProductName setter here; being internal, other assembly code can read
        /// or reset it, and a reset to null lets the next ProductName assignment be captured again.
        /// </summary>
        internal string defaultProductName;
        private string _arpComments;
        private string _arpContact;
        private string _arpInfoUrl;
        private string _manufacturerName;        
        private System.Guid _msiPackageCode;
        private System.Guid _msiProductCode;
        private System.Guid _msiUpgradeCode;
        private string _productVersion;



        public string OriginalPath
        {
            get
            {
                return _originalPath;
            }
            internal set
            {
                _originalPath = value;
            }
        }

        public string FileName
        {
            get
            {
                return _fileName;
            }
            internal set
            {
                _fileName = value;
            }
        }

        private string _originalPath;
        private string _fileName;

        /// <summary>
        /// Only the package and original path are set; FileName and the product fields keep their
        /// default values until assigned.
        /// </summary>
        internal WrapperMsiFile(AppVPackage container, string originalPath)
        {
            SetPackage(container);


            this.OriginalPath = originalPath;
        }
    }
}
