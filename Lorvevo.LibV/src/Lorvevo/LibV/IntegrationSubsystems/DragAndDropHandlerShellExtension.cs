#region Using directives

using System;
using Lorvevo.LibV.Data;
using System.Xml;

#endregion

namespace Lorvevo.LibV.IntegrationSubsystems {
    /// <summary>
    /// Exposes drag and drop handlers that let the user customize operations that can be 
    /// invoked from a context menu, such as drag and drop files from Windows Explorer.
    /// </summary>
    public class DragAndDropHandlerShellExtension : ShellExtensionHandler,
        IComparable<DragAndDropHandlerShellExtension>, IEquatable<DragAndDropHandlerShellExtension>, ICloneable {

        #region Others
        /// <summary>
        /// Gets the string representation of the shell extension handler.
        /// </summary>
        internal new string GetPackage() {
            return ToXml("").OuterXml;
        }

        /// <summary>
        /// Creates the <see cref="ShellExtensionHandler"/>-specific XML Node.
        /// </summary>
        internal override XmlNode ToXml(String namespaceKey = "appvsp2") {
            return (XmlElement)base.ToXml(namespaceKey);
        }
        #endregion
        #region Constructors
        public DragAndDropHandlerShellExtension(AppVPackage package): 
            base(package, ShellExtensionHandlerType.DragAndDrop) {
        }

        internal DragAndDropHandlerShellExtension(XmlNode node, XmlNamespaceManager xnm, AppVPackage package, String configurationName = null)
            : base(ShellExtensionHandlerType.DragAndDrop, node, xnm, package, configurationName) {
        }
        #endregion Constructors
        #region Cloning
        /// <summary>
        /// Compares the current object with another object of the same type, returning
        /// an indication whether they are equal or not.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// <see langword="true"/> if this instance is equal to the <paramref name="other"/> parameter; 
        /// otherwise, <see langword="false"/>.
        /// </returns>
        public bool Equals(DragAndDropHandlerShellExtension other) {
            return CompareTo(other) == 0;
        }

        /// <summary>
        /// Compares the current object with another object of the same type.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// A 32-bit signed integer that indicates the relative order of the objects being compared. 
        /// The return value has the following meanings: Value Meaning Less than zero This object 
        /// is less than the <paramref name="other"/> parameter.-or- This instance is equivalent to 
        /// <paramref name="other"/> and the Id is less than Id's of the other instance. Zero
        /// This instance is equivalent to <paramref name="other"/> and the Id's are equal according 
        /// to <see cref="Equals(ShellExtensionHandler)"/>.. Greater than zero This object is greater 
        /// than <paramref name="other"/> parameter.-or- This instance is equivalent to 
        /// <paramref name="other"/> and this Id is greater than Id's of the other instance. 
        /// </returns>
        public int CompareTo(DragAndDropHandlerShellExtension other) {
            return String.Compare(GetPackage(), other.GetPackage(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Creates a new <see cref="DragAndDropHandlerShellExtension"/> instance cloned 
        /// from an existing one and associated to a different configuration.
        /// </summary>
        /// <param name="targetConfiguration">The configuration the new instance should be associated to.</param>
        /// <returns>
        /// A new <see cref="DragAndDropHandlerShellExtension"/> instance cloned from the current one and 
        /// prepared to be used in the specified configuration.
        /// </returns>
        public DragAndDropHandlerShellExtension Clone(string targetConfiguration) {
            // Check configuration
            if (!String.IsNullOrEmpty(targetConfiguration) && !base.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration)) {
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
            }
            DragAndDropHandlerShellExtension sheClone = ((ICloneable)this).Clone() as DragAndDropHandlerShellExtension;
            sheClone.SourceConfiguration = targetConfiguration;
            return sheClone;
        }

        // Explicit implementation of ICloneable.Clone() method in order to respect it inside Clone()
        object ICloneable.Clone() {
            XmlNode manifest = ToXml("");
            return new DragAndDropHandlerShellExtension(manifest, base.GetPackage().GetAttachedData(), base.GetPackage(), this.SourceConfiguration);
        }
        #endregion
        #region IEquatable<T>
        /// <summary>
        /// Serves as a hash function for a string representation of the current instance.
        /// </summary>
        /// <returns>
        /// A hash code for the current instance.
        /// </returns>
        public override Int32 GetHashCode() {
            return GetPackage().GetHashCode();
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        public override bool Equals(object obj) {
            if (!(obj is DragAndDropHandlerShellExtension)) {
                return false;
            }
            return this.Equals((DragAndDropHandlerShellExtension)obj);
        }
        #endregion IEquatable<T>
    }
}
