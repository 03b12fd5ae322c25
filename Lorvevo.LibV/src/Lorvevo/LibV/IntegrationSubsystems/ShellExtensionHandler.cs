#region Using directives

using System;
using System.Collections.Generic;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using Helpers;

#endregion

namespace Lorvevo.LibV.IntegrationSubsystems {
    /// <summary>
    /// Represents a shell extension handler registration.
    /// </summary>
    /// <remarks>
    /// Shell extension handlers are registered subsets of shell extension components
    /// prescribed by <see href="http://msdn.microsoft.com/en-us/library/windows/desktop/cc144067.aspx">table 9</see>.
    /// By simplest definition shell extension handlers support their specific component functionality by being
    /// configured using the registry.
    /// </remarks>
    public class ShellExtensionHandler : ShellExtension, IComparable<ShellExtensionHandler>, 
        IEquatable<ShellExtensionHandler>, ICloneable {
        /// <summary>
        /// Gets the handler registrations.
        /// </summary>
        /// <value>The registrations.</value>
        public IList<ShellExtensionHandlerRegistration> Registrations { get; private set; }

        /// <summary>
        /// Gets the string representation of the shell extension handler.
        /// </summary>
        internal string GetOuterXml() {
            return ToXml("").OuterXml;
        }

        /// <summary>
        /// Creates the <see cref="ShellExtensionHandler"/>-specific XML Node.
        /// </summary>
        internal override XmlNode ToXml(string schemaEntryForPackageXml = "appvsp2") {
            XmlElement node = (XmlElement)base.ToXml(schemaEntryForPackageXml);
            XmlNode regNode = node.SelectSingleNode(
                "appvsp2:Registration", GetPackage().GetAttachedData());
            XmlElement handlerNode = GetPackage().AppendElement("ShellExtensionHandler", regNode, null, "appv");
            GetPackage().AppendElement("ClassId", handlerNode, null, "appv").InnerText =
                ImplementingClass32 != null ? ImplementingClass32.Id.ToString() :
                ImplementingClass64 != null ? ImplementingClass64.Id.ToString() : String.Empty;
            XmlElement classesNode = GetPackage().AppendElement("Classes", handlerNode, null, "appv");
            foreach (ShellExtensionHandlerRegistration handlerReg in this.Registrations) {
                XmlHelper.InsertNode(classesNode, handlerReg.ToXmlNode(""), null, true);
            }
            return node;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellExtensionHandler"/> class.
        /// </summary>
        /// <param name="package">The container.</param>
        /// <param name="extensionType">Type of the extension.</param>
        protected ShellExtensionHandler(AppVPackage package, ShellExtensionHandlerType extensionType)
            : base(package, extensionType) {
            this.Registrations = new List<ShellExtensionHandlerRegistration>(1);
        }

        internal ShellExtensionHandler(ShellExtensionHandlerType extensionType, XmlNode node, 
            XmlNamespaceManager xnm, AppVPackage package, string configurationName = null)
            : base(node, xnm, package, extensionType, configurationName) {
            this.Registrations = new List<ShellExtensionHandlerRegistration>(1);

            XmlNode regNode = node.SelectSingleNode("appv1.1:Registration", xnm);
            if (regNode == null)
                throw new MissingAppxManifestElementException("Registration");
            XmlNode handlerNode = regNode.SelectSingleNode("appv1.1:ShellExtensionHandler", xnm);
            if (handlerNode == null)
                throw new MissingAppxManifestElementException("ShellExtensionHandler");
            XmlNode clsidNode = handlerNode.SelectSingleNode("appv1.1:ClassId", xnm);
            if (clsidNode != null) {
                ((ClassIdHolder)GetAttachedData()).ClassId = new ComGuid(clsidNode.InnerText);
            }
            XmlNodeList handlerRegistrationNodes = handlerNode.SelectNodes(
                "appv1.1:Classes/appv1.1:Class", xnm);
            if (handlerRegistrationNodes != null && handlerRegistrationNodes.Count > 0) {
                foreach (XmlNode classNode in handlerRegistrationNodes) {
                    ShellExtensionHandlerRegistration handlerRegistration = new ShellExtensionHandlerRegistration(package, classNode, xnm);
                    this.Registrations.Add(handlerRegistration);
                }
            }
        }


        /// <summary>
        /// Compares the current object with another object of the same type, returning
        /// an indication whether they are equal or not.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>
        /// <see langword="true"/> if this instance is equal to the <paramref name="other"/> parameter; 
        /// otherwise, <see langword="false"/>.
        /// </returns>
        public bool Equals(ShellExtensionHandler other) {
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
        public int CompareTo(ShellExtensionHandler other) {
            return String.Compare(GetOuterXml(), other.GetOuterXml(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Creates a new <see cref="ShellExtensionHandler"/> instance cloned from an existing one and
        /// associated to a different configuration.
        /// </summary>
        /// <param name="targetConfiguration">The configuration the new instance should be associated to.</param>
        /// <returns>
        /// A new <see cref="ShellExtensionHandler"/> instance cloned from the current one and prepared to be used
        /// in the specified configuration.
        /// </returns>
        public ShellExtensionHandler Clone(String targetConfiguration) {
            // Check configuration
            if (!String.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration)) {
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
            }
            ShellExtensionHandler sheClone = ((ICloneable)this).Clone() as ShellExtensionHandler;
            sheClone.SourceConfiguration = targetConfiguration;
            return sheClone;
        }

        // Explicit implementation of ICloneable.Clone() method in order to respect it inside Clone()
        object ICloneable.Clone() {
            XmlNode manifest = ToXml("");
            return new ShellExtensionHandler(this.ExtensionType, manifest, GetPackage().GetAttachedData(), GetPackage(), this.SourceConfiguration);
        }

        /// <summary>
        /// Serves as a hash function for a string representation of the current instance.
        /// </summary>
        /// <returns>
        /// A hash code for the current instance.
        /// </returns>
        public override Int32 GetHashCode() {
            return GetOuterXml().GetHashCode();
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object. </param>
        /// <returns>
        /// true if the specified object  is equal to the current object; otherwise, false.
        /// </returns>
        public override bool Equals(object obj) {
            if (!(obj is ShellExtensionHandler)) {
                return false;
            }
            return this.Equals((ShellExtensionHandler)obj);
        }
    }
}
