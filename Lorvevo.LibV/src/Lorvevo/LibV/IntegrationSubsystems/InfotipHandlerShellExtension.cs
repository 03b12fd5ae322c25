using System;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class InfotipHandlerShellExtension : ShellExtensionHandler, IComparable<InfotipHandlerShellExtension>, IEquatable<InfotipHandlerShellExtension>, ICloneable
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
        /// Creates a new instance of an InfotipHandlerShellExtension class with the specified parent package.
        /// </summary>
        /// <param name="package">The parent <see cref="AppVPackage"/> for this file type association handler.</param>
        public InfotipHandlerShellExtension(AppVPackage package) : base(package, ShellExtensionHandlerType.Infotip)
        {
        }

        internal InfotipHandlerShellExtension(XmlNode element, XmlNamespaceManager namespaceManager, AppVPackage package, string currentConfiguration = null) :
            base(ShellExtensionHandlerType.Infotip, element, namespaceManager, package, currentConfiguration)
        {
        }

        #endregion


        #region Equality operations

        #region CompareTo

		public bool Equals(InfotipHandlerShellExtension other)
		{
			return this.CompareTo(other) == 0;
		}

		/// <summary>
		/// Compares the current <see cref="InfotipHandlerShellExtension"/> against another one, returning an integer comparison result.
		/// </summary>
		/// <param name="other">The extension to compare against.</param>
		/// <returns><see cref="int"/> indicating the result of the comparison.</returns>
        public int CompareTo(InfotipHandlerShellExtension other)
        {
            return String.Compare(this.SerializedXml(),
                other.SerializedXml(), StringComparison.InvariantCulture);
        }

        #endregion

        #region Cloning

		/// <summary>
		/// Creates a clone of the current <see cref="InfotipHandlerShellExtension"/> for use in the specified configuration.
		/// </summary>
		/// <param name="targetConfiguration">The configuration the clone is going to be in. Must be already loaded in the parent <see cref="AppVPackage"/>.</param>
		/// <returns>A clone of the current <see cref="InfotipHandlerShellExtension"/>.</returns>
		/// <exception cref="ArgumentException">Specified configuration is not loaded</exception>
		public InfotipHandlerShellExtension Clone(string targetConfiguration)
		{
			if (!string.IsNullOrEmpty(targetConfiguration) &&
				!this.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
				throw new ArgumentException("Specified configuration is not loaded", nameof(targetConfiguration));

			var result = (this as ICloneable).Clone() as InfotipHandlerShellExtension;
			result.SourceConfiguration = targetConfiguration;
			return result;
		}

		object ICloneable.Clone()
		{
			XmlNode element = this.ToXml("");

			return new InfotipHandlerShellExtension(element, this.GetPackage().GetAttachedData(), this.GetPackage(), this.SourceConfiguration);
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
			if (!(obj is InfotipHandlerShellExtension))
				return false;

			return this.Equals((InfotipHandlerShellExtension)obj);
		}

		#endregion

        #endregion
    }
}
