/*
 * Reads and writes one search-handler index entry of the manifest: an unsigned 16-bit index, an
 * optional run-in-process flag, a localized name and three icon strings. The package-only
 * constructor creates the four ParseableString holders. The XML constructor chains to it and then
 * fills those same holders by setting Encoded on them. ToXmlNode builds an Index element through
 * the owning package's AppendElement: Value is always written, and the other children only when
 * their value is present. The search handler's serializer appends each returned node under its
 * Indexes element, so the nesting written here must match what the constructor reads.
 */
namespace Lorvevo.LibV.IntegrationSubsystems
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Contracts;
    using System.Globalization;
    using System.Xml;

    using Lorvevo.LibV.Data;
    using Lorvevo.LibV.Exceptions;

    using Helpers;

    /// <summary>
    /// Represents search handler index entry element in an appx manifest.
    /// </summary>
    [ContractVerification(true)]
    public class SearchHandlerIndexEntry : AppVPackageObjectBase
    {
        #region Private Properties

        /// <summary>
        /// Written as the Value element; being a ushort it spans 0 to 65535, and parsing rejects
        /// text outside that range.
        /// </summary>
        private ushort _index;

        private ParseableString _defaultIcon;

        private ParseableString _grayIcon;

        private ParseableString _hotIcon;
        
        private ParseableString _localizedName;
        
        /// <summary>
        /// Null means no RunInProcess element was read or set, and none is written.
        /// </summary>
        private bool? _runInProcess;

        #endregion

        #region Public Properties
        
        /// <summary>
        /// Gets or sets Index value
        /// </summary>
        public ushort Index
        {
            get 
            {
                return this._index;
            }

            set 
            {
                this._index = value;
            }
        }

        /// <summary>
        ///  Gets or sets Icon value
        /// </summary>
        public ParseableString DefaultIcon
        {
            get 
            {
                return this._defaultIcon;
            }

            private set 
            {
                this._defaultIcon = value;
            }
        }

        /// <summary>
        ///  Gets or sets GrayIcon value
        /// </summary>
        public ParseableString GrayIcon
        {
            get 
            {
                return this._grayIcon;
            }

            private set 
            {
                this._grayIcon = value;
            }
        }

        /// <summary>
        ///  Gets or sets HotIcon value
        /// </summary>
        public ParseableString HotIcon
        {
            get 
            {
                return this._hotIcon;
            }

            private set 
            {
                this._hotIcon = value;
            }
        }

        /// <summary>
        /// Gets or sets Localized name
        /// </summary>
        public ParseableString LocalizedName
        {
            get 
            {
                return this._localizedName;
            }

            private set 
            {
                this._localizedName = value;
            }
        }

        /// <summary>
        /// Gets or sets Run in process value
        /// </summary>
        public bool? RunInProcess
        {
            get 
            {
                return this._runInProcess;
            }

            set
            {
                this._runInProcess = value;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Serializes the current instance to an XML node.
        /// </summary>
        /// <param name="appxPackageNamespace">Namespace in which to create the element.</param>
        /// <returns>The serialized XML node.</returns>
        /// <exception cref="System.ArgumentNullException">If required parameters are null</exception>
        /// <exception cref="System.ArgumentException">If required parameters are invalid</exception>
        internal XmlNode ToXmlNode(string appxPackageNamespace = "appv1.1")
        {
            // Create an index entry node
            var indexEntryNode = this.GetPackage().AppendElement("Index", null, this.GetPackage().GetNamespaceMap()[appxPackageNamespace], "appv");

            // Create a value node  
            var valueNode = this.GetPackage().AppendElement("Value", indexEntryNode, null, "appv");
            // Invariant culture keeps the digits independent of the thread culture, for example an
            // index of 7 gives "7" and 0 gives "0".
            valueNode.InnerText = (this._index > 0) ? this._index.ToString(CultureInfo.InvariantCulture) : "0";

            // LocalizedString is written only when the name holder reports IsNull false; a null
            // Encoded value becomes an empty text node.
            if (!this.LocalizedName.IsNull) 
            {
                var localizedStringNode = this.GetPackage().AppendElement("LocalizedString", indexEntryNode, null, "appv");
                localizedStringNode.InnerText = this.LocalizedName.Encoded ?? string.Empty;
            }
                        
            // RunInProcess is optional.
            if (this.RunInProcess != null)
            {
                var runInProcessNode = this.GetPackage().AppendElement("RunInProcess", indexEntryNode, null, "appv");
                // Only the value 1 parses back to true, so a stored "2" reads as false and is
                // written out again as "0".
                runInProcessNode.InnerText = this.RunInProcess.Value ? "1" : "0";
            }
            
            // Check if there are any icon elements
            if (!this.DefaultIcon.IsNull || !this.GrayIcon.IsNull || !this.HotIcon.IsNull)
            {
                var iconsNode = this.GetPackage().AppendElement("DefaultIcon", indexEntryNode, null, "appv");
                if (!this.DefaultIcon.IsNull)
                {
                    var iconNode = this.GetPackage().AppendElement("Icon", iconsNode, null, "appv");
                    XmlHelper.SetText(iconNode, this.DefaultIcon.Encoded ?? string.Empty);
                }

                if (!this.GrayIcon.IsNull)
                {
                    var grayIconNode = this.GetPackage().AppendElement("GrayIcon", iconsNode, null, "appv");
                    XmlHelper.SetText(grayIconNode, this.GrayIcon.Encoded ?? string.Empty);
                }

                if (!this.HotIcon.IsNull)
                {
                    var hotIconNode = this.GetPackage().AppendElement("HotIcon", iconsNode, null, "appv");
                    XmlHelper.SetText(hotIconNode, this.HotIcon.Encoded ?? string.Empty);
                }
            }

            // The node is created with no parent passed to AppendElement; the caller attaches it,
            // as the search handler does under its Indexes element.
            return indexEntryNode;
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchHandlerIndexEntry"/> class.
        /// </summary>
        /// <param name="package">Parent AppV package.</param>
        public SearchHandlerIndexEntry(AppVPackage package)
        {
            // The package must be set before anything else here, since every element in ToXmlNode
            // is created through GetPackage().
            this.SetPackage(package);

            // Create for default if necessary
            this.DefaultIcon = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            // All four holders exist from construction on, so ToXmlNode can test IsNull without
            // null checks and parsing can assign Encoded directly.
            this.GrayIcon = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            this.HotIcon = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
            this.LocalizedName = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchHandlerIndexEntry"/> class.
        /// </summary>
        /// <param name="indexEntryNode">Node that provides the element to parse.</param>
        /// <param name="nsmgr">XML namespace manager.</param>
        /// <param name="package">AppV package.</param>
        /// <exception cref="System.ArgumentNullException">If required parameters are null</exception>
        /// <exception cref="InvalidAppxManifestElementDataException">If required elements or element data are invalid</exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Custom exceptions must contain inner exceptions of the exact exception thrown on failed parse")]
        internal SearchHandlerIndexEntry(XmlNode indexEntryNode, XmlNamespaceManager nsmgr, AppVPackage package) : this(package)
        {
            // Children are matched by LocalName only, so any namespace prefix is accepted; unknown
            // elements are ignored, and if an element repeats, the last one wins.
            foreach (XmlNode childNode in indexEntryNode.ChildNodes)
            {
                switch (childNode.LocalName)
                {
                    case "Value":
                        ushort index = 0;
                        // NumberStyles.Any permits surrounding whitespace and sign characters, so
                        // " 12 " parses to 12, while "70000" overflows a ushort and raises
                        // InvalidAppxManifestElementDataException naming the element.
                        if (!ushort.TryParse(childNode.InnerText, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out index))
                        {
                            throw new InvalidAppxManifestElementDataException("appv:Value");
                        }

                        this.Index = index;
                        break;

                    case "RunInProcess":
                        ushort processFlag = 0;
                        if (!ushort.TryParse(childNode.InnerText, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out processFlag))
                        {
                            throw new InvalidAppxManifestElementDataException("appv:RunInProcess");
                        }

                        // Any parseable value makes RunInProcess non-null, with 1 mapping to true
                        // and 0 or any other number mapping to false.
                        this.RunInProcess = (processFlag == 1);
                        break;

                    case "LocalizedString":
                        // The holder created in the chained constructor is updated in place rather
                        // than replaced.
                        this.LocalizedName.Encoded = childNode.InnerText;
                        break;

                    case "DefaultIcon":
                        // Icons are read from inside DefaultIcon: Icon fills DefaultIcon, GrayIcon
                        // and HotIcon fill their own holders, and other child names are skipped.
                        foreach (XmlNode iconNode in childNode.ChildNodes)
                        {
                            switch (iconNode.LocalName)
                            {
                                case "Icon":
                                    this.DefaultIcon.Encoded = iconNode.InnerText;
                                    break;
                                case "GrayIcon":
                                    this.GrayIcon.Encoded = iconNode.InnerText;
                                    break;
                                case "HotIcon":
                                    this.HotIcon.Encoded = iconNode.InnerText;
                                    break;
                                default:
                                    break;
                            }
                        }

                        break;
                    default:
                        break;
                }
            }
        }

        #endregion
    }
}
