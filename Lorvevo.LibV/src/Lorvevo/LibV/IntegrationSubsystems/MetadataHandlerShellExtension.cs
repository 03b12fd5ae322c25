using System;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
	public class MetadataHandlerShellExtension : ShellExtensionHandler, IComparable<MetadataHandlerShellExtension>, IEquatable<MetadataHandlerShellExtension>, ICloneable
	{
		[System.Runtime.CompilerServices.SpecialName]
		internal string SerializedXml()
		{
			return ToXml("").OuterXml;
		}

		internal override System.Xml.XmlNode ToXml(string namespaceAlias = "appvsp2")
		{
			System.Xml.XmlElement element = (System.Xml.XmlElement)base.ToXml(namespaceAlias);

			return element;
		}

        #region Constructors

        /// <summary>
        /// Creates a new instance of an MetadataHandlerShellExtension class with the specified parent package.
        /// </summary>
        /// <param name="package">The parent <see cref="AppVPackage"/> for this file type association handler.</param>
        public MetadataHandlerShellExtension(AppVPackage package) : base(package, ShellExtensionHandlerType.Metadata)
        {
        }

        internal MetadataHandlerShellExtension(XmlNode element, XmlNamespaceManager namespaceManager, AppVPackage package, string currentConfiguration = null) :
            base(ShellExtensionHandlerType.Metadata, element, namespaceManager, package, currentConfiguration)
        {
        }

        #endregion


        #region Equality operations

        #region CompareTo

		public bool Equals(MetadataHandlerShellExtension other)
        {
            return this.CompareTo(other) == 0;
        }

		/// <summary>
		/// Compares the current <see cref="MetadataHandlerShellExtension"/> against another one, returning an integer comparison result.
		/// </summary>
		/// <param name="other">The extension to compare against.</param>
		/// <returns><see cref="int"/> indicating the result of the comparison.</returns>
		public int CompareTo(MetadataHandlerShellExtension other)
        {
            if (other == null)
                return 1;

            return String.Compare(this.SerializedXml(),
                other.SerializedXml(), StringComparison.InvariantCulture);
        }

        #endregion

        #region Cloning

		/// <summary>
		/// Creates a clone of the current <see cref="MetadataHandlerShellExtension"/> for use in the specified configuration.
		/// </summary>
		/// <param name="targetConfiguration">The configuration the clone is going to be in. Must be already loaded in the parent <see cref="AppVPackage"/>.</param>
		/// <returns>A clone of the current <see cref="MetadataHandlerShellExtension"/>.</returns>
		/// <exception cref="ArgumentException">Specified configuration is not loaded</exception>
		public MetadataHandlerShellExtension Clone(string targetConfiguration)
		{
			if (!string.IsNullOrEmpty(targetConfiguration) &&
				!this.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
				throw new ArgumentException("Specified configuration is not loaded", nameof(targetConfiguration));

			var result = (this as ICloneable).Clone() as MetadataHandlerShellExtension;
			result.SourceConfiguration = targetConfiguration;
			return result;
		}

		object ICloneable.Clone()
		{
			XmlNode element = this.ToXml("");

			return new MetadataHandlerShellExtension(element, this.GetPackage().GetAttachedData(), this.GetPackage(), this.SourceConfiguration);
		}

		#endregion

		#region GetHashCode

		public override int GetHashCode()
		{
			return this.SerializedXml().
				GetHashCode();
		}

		#endregion

		#region Equals/operator ==

		public override bool Equals(object obj)
		{
			if (!(obj is MetadataHandlerShellExtension))
				return false;

			return this.Equals((MetadataHandlerShellExtension)obj);
		}

		#endregion

        #endregion
    }
}
