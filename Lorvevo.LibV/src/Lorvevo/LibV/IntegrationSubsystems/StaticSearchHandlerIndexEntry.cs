/*
 * Holds one Index entry of a static search handler: a numeric value plus an optional localized
 * name, icons, help text, a search GUID with URLs, and a run-in-process flag. The XML constructor
 * fills these from child elements matched by local name. BuildXmlNode writes them back, emitting
 * an element only for values that are set. The string-like values are ParseableString objects
 * created once in the package constructor; their setters are private, so content changes go
 * through their Encoded property.
 */
using System;
using System.Globalization;
using System.Xml;
using Lorvevo.LibV.Data;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class StaticSearchHandlerIndexEntry : AppVPackageObjectBase
    {
        /// <summary>
        /// Written as the Value child. Parsing accepts 0 to 65535 and throws on anything else.
        /// </summary>
        ushort index;
        public ushort Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }

        ParseableString defaultIcon;
        public ParseableString DefaultIcon
        {
            get
            {
                return defaultIcon;
            }
            private set
            {
                defaultIcon = value;
            }
        }

        ParseableString grayIcon;
        public ParseableString GrayIcon
        {
            get
            {
                return grayIcon;
            }
            private set
            {
                grayIcon = value;
            }
        }

        ParseableString hotIcon;
        public ParseableString HotIcon
        {
            get
            {
                return hotIcon;
            }
            private set
            {
                hotIcon = value;
            }
        }

        ParseableString localizedName;
        public ParseableString LocalizedName
        {
            get
            {
                return localizedName;
            }
            private set
            {
                localizedName = value;
            }
        }

        /// <summary>
        /// Also gates LocalizedHelpText: when HelpText is null or empty, neither is written.
        /// </summary>
        string helpText;
        public string HelpText
        {
            get
            {
                return helpText;
            }
            set
            {
                helpText = value;
            }
        }

        ParseableString localizedHelpText;
        public ParseableString LocalizedHelpText
        {
            get
            {
                return localizedHelpText;
            }
            private set
            {
                localizedHelpText = value;
            }
        }

        /// <summary>
        /// When null, no SearchGuid element is written, so Url and UrlNavNew are dropped too even
        /// if they are set.
        /// </summary>
        Guid? searchGuid = null;
        public Guid? SearchGuid
        {
            get
            {
                return searchGuid;
            }
            set
            {
                searchGuid = value;
            }
        }

        ParseableString searchUrl;
        public ParseableString SearchUrl
        {
            get
            {
                return searchUrl;
            }
            private set
            {
                searchUrl = value;
            }
        }

        ParseableString searchUrlNavNew;
        public ParseableString SearchUrlNavNew
        {
            get
            {
                return searchUrlNavNew;
            }
            private set
            {
                searchUrlNavNew = value;
            }
        }

        /// <summary>
        /// Three states: null omits the element, true writes 1 and false writes 0.
        /// </summary>
        bool? runInProcess;
        public bool? RunInProcess
        {
            get
            {
                return runInProcess;
            }
            set
            {
                runInProcess = value;
            }
        }

		internal XmlNode BuildXmlNode(string appNamespaceAlias = "appv1.1")
		{
			// The Index element is requested with a null parent and the namespace mapped to
			// appNamespaceAlias, and is returned for the caller to place.
			var result = GetPackage().AppendElement("Index", null, GetPackage().
				GetNamespaceMap()[appNamespaceAlias]);

			var valueElement = GetPackage().
				AppendElement("Value", result);
			// Index is unsigned, so the else branch only sees 0 and writes the same text ToString
			// would; for example, 12 becomes "12".
			valueElement.InnerText = (this.Index > 0) ? this.Index.ToString(CultureInfo.InvariantCulture) : "0";

			// A top-level LocalizedString holds LocalizedName, while the one nested inside
			// HelpText holds LocalizedHelpText.
			if (!this.LocalizedName.IsNull)
			{
				var localizedStringElement = GetPackage().
					AppendElement("LocalizedString", result);
				localizedStringElement.InnerText = this.LocalizedName.Encoded ?? String.Empty;
			}

			if (this.RunInProcess != null)
			{
				var runInProcessElement = GetPackage().
					AppendElement("RunInProcess", result);
				runInProcessElement.InnerText = (this.RunInProcess == true) ?
					"1" :
						"0";
			}

			// One DefaultIcon element wraps all three icons and is emitted if any of them is set.
			// For example, with only HotIcon set it contains just a HotIcon child.
			if (!this.DefaultIcon.IsNull || !this.GrayIcon.IsNull || !this.HotIcon.IsNull)
			{
				var defaultIconElement = GetPackage().
					AppendElement("DefaultIcon", result);

				if (!this.DefaultIcon.IsNull)
				{
					var iconElement = GetPackage().
						AppendElement("Icon", defaultIconElement);
					iconElement.InnerText = this.DefaultIcon.Encoded ?? String.Empty;
				}

				if (!this.GrayIcon.IsNull)
				{
					var grayIconElement = GetPackage().
						AppendElement("GrayIcon",  defaultIconElement);
					grayIconElement.InnerText = this.GrayIcon.Encoded ?? String.Empty;
				}

				if (!this.HotIcon.IsNull)
				{
					var hotIconElement = GetPackage().
						AppendElement("HotIcon", defaultIconElement);
					hotIconElement.InnerText = this.HotIcon.Encoded ?? String.Empty;
				}
			}

			if (!String.IsNullOrEmpty(this.HelpText))
			{
				var helpTextElement = GetPackage().
					AppendElement("HelpText", result);

				var textElement = GetPackage().
					AppendElement("Text", helpTextElement);
				textElement.InnerText = this.HelpText ?? String.Empty;

				if (!this.LocalizedHelpText.IsNull)
				{
					var localizedStringElement = GetPackage().
						AppendElement("LocalizedString", helpTextElement);
					localizedStringElement.InnerText = this.LocalizedHelpText.Encoded ?? String.Empty;
				}
			}

			if (this.SearchGuid != null)
			{
				var searchGuidElement = GetPackage().
					AppendElement("SearchGuid", result);

				var guidElement = GetPackage().
					AppendElement("Guid", searchGuidElement);
				// Nullable ToString gives the GUID's default hyphenated form, which is upper-cased
				// here, so hex digits a to f are written as A to F.
				guidElement.InnerText = this.SearchGuid.ToString().ToUpperInvariant();

				if (!this.SearchUrl.IsNull)
				{
					var urlElement = GetPackage().AppendElement("Url", searchGuidElement);
					urlElement.InnerText = this.SearchUrl.Encoded ?? String.Empty;
				}

				if (!this.SearchUrlNavNew.IsNull)
				{
					var urlNavNewElement = GetPackage().AppendElement("UrlNavNew", searchGuidElement);
					urlNavNewElement.InnerText = this.SearchUrlNavNew.Encoded ?? String.Empty;
				}
			}

			return result;
		}

        #region Constructors

        public StaticSearchHandlerIndexEntry(AppVPackage package)
        {
            // Each ParseableString below starts from a null value, which BuildXmlNode reads
            // through IsNull as unset. The XML constructor later fills them in place through
            // Encoded.
            this.SetPackage(package);
            
			// Empty string is a legitimate value, differs from non-existing element

            this.DefaultIcon = new ParseableString(null,true, package, ParseContext.VirtualFilesystem);
            this.GrayIcon = new ParseableString(null,true, package, ParseContext.VirtualFilesystem);
            this.HotIcon = new ParseableString(null,true, package, ParseContext.VirtualFilesystem);
            this.LocalizedName = new ParseableString(null,true, package, ParseContext.VirtualFilesystem);

            this.LocalizedHelpText = new ParseableString(null,true, package, ParseContext.VirtualFilesystem);

            this.SearchUrl = new ParseableString(null,true, package, ParseContext.VirtualFilesystem);
            this.SearchUrlNavNew = new ParseableString(null,true, package, ParseContext.VirtualFilesystem);
        }

        /// <summary>
        /// Chains to the package constructor so every ParseableString exists before the loop below
        /// assigns its Encoded value.
        /// </summary>
        internal StaticSearchHandlerIndexEntry(XmlNode element, XmlNamespaceManager namespaceManager, AppVPackage package) :
            this(package)
        {
            // Children are matched by local name only, whatever their namespace. Unknown names are
            // skipped, and a repeated element overwrites the earlier value.
            foreach (XmlNode child in element.ChildNodes)
            {
                switch (child.LocalName)
                {
                    case "Value":
						ushort sValue = 0;
                        // NumberStyles.Any allows whitespace and thousands separators, so " 1,024
                        // " gives 1024, while "65536" or "-1" falls outside the ushort range and
                        // throws.
                        if (!ushort.TryParse(child.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out sValue))
                            throw new Exceptions.InvalidAppxManifestElementDataException("appv:Value");
                        this.Index = sValue;
                        break;

                    case "RunInProcess":
						ushort runInProcessValue = 0;
                        if (!ushort.TryParse(child.InnerText, NumberStyles.Any, CultureInfo.InvariantCulture, out runInProcessValue))
                            throw new Exceptions.InvalidAppxManifestElementDataException("appv:RunInProcess");
                        // Only 1 counts as true. 0, 2 or any other in-range number gives false,
                        // which BuildXmlNode writes back as 0.
                        this.RunInProcess = runInProcessValue == 1;
                        break;

                    case "LocalizedString":
                        this.LocalizedName.Encoded = child.InnerText;
                        break;
                        
                    case "DefaultIcon":
                        // Nested children are matched by local name too; anything other than Icon,
                        // GrayIcon or HotIcon is ignored.
                        foreach(XmlNode childChild in child)
                            switch(childChild.LocalName)
                            {
                                case "Icon":
                                    this.DefaultIcon.Encoded = childChild.InnerText;
                                    break;
                                case "GrayIcon":
                                    this.GrayIcon.Encoded = childChild.InnerText;
                                    break;
                                case "HotIcon":
                                    this.HotIcon.Encoded = childChild.InnerText;
                                    break;
                            }
                        break;

                    case "HelpText":
                        foreach(XmlNode childChild in child)
                            switch(childChild.LocalName)
                            {
                                case "Text":
                                    this.HelpText = childChild.InnerText;
                                    break;
                                case "LocalizedString":
                                    this.LocalizedHelpText.Encoded = childChild.InnerText;
                                    break;
                            }
                        break;

                    case "SearchGuid":
                        foreach(XmlNode childChild in child)
                            switch(childChild.LocalName)
                            {
                                case "Guid":
                                    // Any failure from the Guid constructor, such as a bad format,
                                    // is rethrown as InvalidAppxManifestElementDataException
                                    // naming appv:Guid.
                                    try
                                    {
                                        this.SearchGuid = new Guid(childChild.InnerText);
                                    }
                                    catch(Exception)
                                    {
                                        throw new Exceptions.InvalidAppxManifestElementDataException("appv:Guid");
                                    }
                                    break;
                                case "Url":
                                    // A Url read without a Guid sibling is kept, but BuildXmlNode
                                    // only writes it back when SearchGuid is set.
                                    this.SearchUrl.Encoded = childChild.InnerText;
                                    break;
                                case "UrlNavNew":
                                    this.SearchUrlNavNew.Encoded = childChild.InnerText;
                                    break;
                            }
                        break;
                }
            }
        }

        #endregion
    };
}
