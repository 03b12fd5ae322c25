/*
 * Models an icon overlay shell handler whose manifest form adds an IconOverlayHandler block,
 * holding a ClassId and a Name, inside the Registration element that the base class writes. ToXml
 * appends that block and the XML constructor reads it back, so the two must stay in step.
 * Ordering, equality and hashing all compare the serialized XML string. Cloning round-trips the
 * object through ToXml and the XML constructor, then retargets its configuration.
 */
using System;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class IconOverlayHandlerShellExtension : ShellExtension, IComparable<IconOverlayHandlerShellExtension>, IEquatable<IconOverlayHandlerShellExtension>, ICloneable
    {
        string name;
        /// <summary>
        /// The setter rejects null or empty values. The XML constructor also assigns through it, so
        /// an empty Name element fails with ArgumentException, not
        /// MissingAppxManifestElementException.
        /// </summary>
        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                if(String.IsNullOrEmpty(value))
                    throw new ArgumentException("Handler name cannot be empty or null",nameof(value));
                name = value;
            }
        }

		[System.Runtime.CompilerServices.SpecialName]
		internal string SerializedXml()
		{
			// Uses an empty namespace alias. CompareTo, Equals and GetHashCode all rely on this
			// string, so any change to ToXml also changes equality.
			return ToXml("").OuterXml;
		}

		internal override System.Xml.XmlNode ToXml(string namespaceAlias = "appvsp2")
		{
			System.Xml.XmlElement element = (System.Xml.XmlElement)base.ToXml(namespaceAlias);

			// Finds the Registration element that base.ToXml produced, using the package's
			// namespace manager, and appends the IconOverlayHandler block beneath it.
			XmlNode registrationElement = element.SelectSingleNode("appvsp2:Registration", GetPackage().GetAttachedData());

			XmlElement iconOverlayHandlerElement = GetPackage().AppendElement("IconOverlayHandler", registrationElement);

			XmlElement classIdElement = GetPackage().
				AppendElement("ClassId", iconOverlayHandlerElement);

			// The 32-bit class id wins when both classes are set. With only a 64-bit class, its id
			// is written. With neither, ClassId is written empty.
			classIdElement.InnerText = this.ImplementingClass32 != null ?
				this.ImplementingClass32.Id.ToString() :
					this.ImplementingClass64 != null ?
						this.ImplementingClass64.Id.ToString() :
						String.Empty;

			XmlElement nameElement = GetPackage().
				AppendElement("Name", iconOverlayHandlerElement);
			nameElement.InnerText = this.Name;

            // Bitness is set whenever a 64-bit class exists, whichever id went into ClassId above.
            if (this.ImplementingClass64 != null)
                iconOverlayHandlerElement.SetAttribute("Bitness", "64");

			return element;
		}

        #region Constructors

        /// <summary>
        /// Creates a new instance of a IconOverlayHandlerShellExtension class with the specified parent package.
        /// </summary>
        /// <param name="package">The parent <see cref="AppVPackage"/> for this file type association handler.</param>
        public IconOverlayHandlerShellExtension(AppVPackage package) : base(package, ShellExtensionHandlerType.IconOverlay)
        {
        }

        internal IconOverlayHandlerShellExtension(XmlNode element, XmlNamespaceManager namespaceManager, AppVPackage package, string currentConfiguration = null) :
            base(element, namespaceManager, package, ShellExtensionHandlerType.IconOverlay, currentConfiguration)
        {
            // Registration, IconOverlayHandler and Name are required, and each raises
            // MissingAppxManifestElementException when absent. ClassId is optional and leaves the
            // class id untouched if missing.
            var registrationElement = element.
                SelectSingleNode("appv1.1:Registration", namespaceManager);
            if (registrationElement == null)
                throw new MissingAppxManifestElementException("Registration");

            var iconOverlayHandlerElement = registrationElement.
                SelectSingleNode("appv1.1:IconOverlayHandler", namespaceManager);
            if (iconOverlayHandlerElement == null)
                throw new MissingAppxManifestElementException("IconOverlayHandler");

            var classIdElement = iconOverlayHandlerElement.SelectSingleNode("appv1.1:ClassId", namespaceManager);
            // The text is parsed into a ComGuid and stored on the attached data cast to
            // ClassIdHolder; the cast throws if the attached data is another type.
            if (classIdElement != null)
                ((ClassIdHolder)this.GetAttachedData()).ClassId = new ComGuid(classIdElement.InnerText);

            var nameElement = iconOverlayHandlerElement.
                SelectSingleNode("appv1.1:Name", namespaceManager);
            if (nameElement == null)
                throw new MissingAppxManifestElementException("Name");

            this.Name = nameElement.InnerText;
        }

        #endregion


        #region Equality operations

        #region CompareTo

		public bool Equals(IconOverlayHandlerShellExtension other)
		{
			return this.CompareTo(other) == 0;
		}

		/// <summary>
		/// Compares the current <see cref="IconOverlayHandlerShellExtension"/> against another one, returning an integer comparison result.
		/// </summary>
		/// <param name="other">The extension to compare against.</param>
		/// <returns><see cref="int"/> indicating the result of the comparison.</returns>
        public int CompareTo(IconOverlayHandlerShellExtension other)
        {
            // Orders by an invariant-culture comparison of both serialized forms, so handlers with
            // identical XML compare as 0 and Equals returns true for them.
            return String.Compare(this.SerializedXml(),
                other.SerializedXml(), StringComparison.InvariantCulture);
        }

        #endregion

        #region Cloning

		/// <summary>
		/// Creates a clone of the current <see cref="IconOverlayHandlerShellExtension"/> for use in the specified configuration.
		/// </summary>
		/// <param name="targetConfiguration">The configuration the clone is going to be in. Must be already loaded in the parent <see cref="AppVPackage"/>.</param>
		/// <returns>A clone of the current <see cref="IconOverlayHandlerShellExtension"/>.</returns>
		/// <exception cref="ArgumentException">Specified configuration is not loaded</exception>
		public IconOverlayHandlerShellExtension Clone(string targetConfiguration)
		{
			// A null or empty target skips the load check, and the clone gets that null or empty
			// configuration.
			if (!string.IsNullOrEmpty(targetConfiguration) &&
				!this.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
				throw new ArgumentException("Specified configuration is not loaded", nameof(targetConfiguration));

			// The ICloneable path rebuilds the copy from XML with this object's configuration, so
			// SourceConfiguration is overwritten afterwards.
			var result = (this as ICloneable).Clone() as IconOverlayHandlerShellExtension;
			result.SourceConfiguration = targetConfiguration;
			return result;
		}

		object ICloneable.Clone()
		{
			XmlNode element = this.ToXml("");

			return new IconOverlayHandlerShellExtension(element, this.GetPackage().GetAttachedData(), this.GetPackage(), this.SourceConfiguration);
		}

		#endregion

		#region GetHashCode

		public override int GetHashCode()
		{
			// Hashes the same string CompareTo uses, so equal handlers get equal hash codes.
			return this.SerializedXml().
				GetHashCode();
		}

		#endregion

		#region Equals/operator ==

		public override bool Equals(object obj)
		{
			if (!(obj is IconOverlayHandlerShellExtension))
				return false;

			return this.Equals((IconOverlayHandlerShellExtension)obj);
		}

		#endregion

        #endregion
    }
}
