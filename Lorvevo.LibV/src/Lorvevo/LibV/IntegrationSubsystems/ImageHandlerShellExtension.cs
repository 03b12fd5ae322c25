using System;
using System.Xml;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    public class ImageHandlerShellExtension : ShellExtensionHandler, IComparable<ImageHandlerShellExtension>, IEquatable<ImageHandlerShellExtension>, ICloneable
    {

		[System.Runtime.CompilerServices.SpecialName]
		internal new string GetPackage()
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
        /// Creates a new instance of an ImageHandlerShellExtension class with the specified parent package.
        /// </summary>
        /// <param name="package">The parent <see cref="AppVPackage"/> for this file type association handler.</param>
        public ImageHandlerShellExtension(AppVPackage package) : base(package, ShellExtensionHandlerType.Image)
        {
        }

        internal ImageHandlerShellExtension(XmlNode element, XmlNamespaceManager namespaceManager, AppVPackage package, string currentConfiguration = null) :
            base(ShellExtensionHandlerType.Image, element, namespaceManager, package, currentConfiguration)
        {
        }

        #endregion


        #region Equality operations

        #region CompareTo

		public bool Equals(ImageHandlerShellExtension other)
		{
			return this.CompareTo(other) == 0;
		}

		/// <summary>
		/// Compares the current <see cref="ImageHandlerShellExtension"/> against another one, returning an integer comparison result.
		/// </summary>
		/// <param name="other">The extension to compare against.</param>
		/// <returns><see cref="int"/> indicating the result of the comparison.</returns>
        public int CompareTo(ImageHandlerShellExtension other)
        {
            return String.Compare(this.GetPackage(),
                other.GetPackage(), StringComparison.InvariantCulture);
        }

        #endregion

        #region Cloning

		/// <summary>
		/// Creates a clone of the current <see cref="ImageHandlerShellExtension"/> for use in the specified configuration.
		/// </summary>
		/// <param name="targetConfiguration">The configuration the clone is going to be in. Must be already loaded in the parent <see cref="AppVPackage"/>.</param>
		/// <returns>A clone of the current <see cref="ImageHandlerShellExtension"/>.</returns>
		/// <exception cref="ArgumentException">Specified configuration is not loaded</exception>
		public ImageHandlerShellExtension Clone(string targetConfiguration)
		{
			if (!string.IsNullOrEmpty(targetConfiguration) &&
				!base.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
				throw new ArgumentException("Specified configuration is not loaded", nameof(targetConfiguration));

			var result = (this as ICloneable).Clone() as ImageHandlerShellExtension;
			result.SourceConfiguration = targetConfiguration;
			return result;
		}

		object ICloneable.Clone()
		{
			XmlNode element = this.ToXml("");

			return new ImageHandlerShellExtension(element, base.GetPackage().GetAttachedData(), base.GetPackage(), this.SourceConfiguration);
		}

		#endregion

		#region GetHashCode

		public override int GetHashCode()
		{
			return this.GetPackage().
				GetHashCode();
		}

		#endregion

		#region Equals/operator ==

		public override bool Equals(object obj)
		{
			if (!(obj is ImageHandlerShellExtension))
				return false;

			return this.Equals((ImageHandlerShellExtension)obj);
		}

		#endregion

        #endregion
    }
}
