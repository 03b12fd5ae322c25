using System;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Represents a browser/HTML protocol handler registration.
    /// </summary>
    /// <remarks>This object is not thread safe with regards to properties that are sets.</remarks>
    /// <seealso cref="SoftwareClientRegistrationExtension"/>
    public class BrowserRegistrationExtension : SoftwareClientRegistrationExtension, 
                                                IComparable<BrowserRegistrationExtension>, IEquatable<BrowserRegistrationExtension>, ICloneable
    {
        /// <summary>
        /// Gets the shell commands used to open with the CLIENT.
        /// </summary>
        /// <remarks>If set to null, no shell open command registration will be performed</remarks>
        public ShellCommands ShellOpenCommand { get; private set; }

        /// <summary>
        /// Gives ShellOpenCommand an empty default so ToXmlNode always has an object to serialize;
        /// the XML constructor replaces it only when a ShellCommands node is present.
        /// </summary>
        private void InitHelper(AppVPackage container)
        {
            ShellOpenCommand = new ShellCommands(container);
        }

        /// <summary>
        /// Hides the base GetPackage, so inside this class GetPackage() returns XML text, not the
        /// package; code that needs the container must call base.GetPackage().
        /// </summary>
        internal new string GetPackage()
        {
            // The serialized text drives CompareToExact, so any change to ToXmlNode output
            // changes exact equality.
            return ToXmlNode().OuterXml;
        }

        internal override XmlNode ToXmlNode(string prefix = "appv")
        {
            // The base writes the common registration element first; the shell command node is
            // appended after it, so the child order is base content, then ShellCommands.
            XmlNode registrationNode = base.ToXmlNode(prefix);

            // A null ShellOpenCommand writes no ShellCommands element at all, which is how shell
            // open registration is skipped.
            if (ShellOpenCommand != null)
                registrationNode.AppendChild(ShellOpenCommand.BuildXml(prefix));

            return registrationNode;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BrowserRegistrationExtension"/> class.
        /// </summary>
        /// <param name="package">The <see cref="AppVPackage"/> container.</param>
        public BrowserRegistrationExtension(AppVPackage package)
            : base (package, SoftwareClientType.Browser)
        {
            InitHelper(package);
        }

        /// <summary>
        /// The base receives null, not sourceConfig, as its source configuration, while
        /// sourceConfig is still used below to look up the application in ApplicationsSubsystem.
        /// </summary>
        internal BrowserRegistrationExtension(XmlNode node, XmlNamespaceManager nsManager, AppVPackage container, string sourceConfig = null)
            : base(node, nsManager, container, SoftwareClientType.Browser, null)
        {
            // Runs before parsing so that the default survives when the XML has no ShellCommands
            // node.
            InitHelper(container);

            XmlNode shellOpenNode = node.SelectSingleNode("appv:ShellCommands", nsManager);
            if (shellOpenNode != null)
            {
                // base.GetPackage() is needed here because this class's own GetPackage returns a
                // string.
                ShellOpenCommand = new ShellCommands(container, shellOpenNode, nsManager,
                                                     base.GetPackage().IntegrationSubsystems.ApplicationsSubsystem[sourceConfig]);
            }
        }

        #region Equality members

        /// <summary>
        /// Compares the current instance to another, ordering by canonical name.
        /// </summary>
        /// <param name="other">An object to compare with this object.</param>
        /// <returns>Standard compare return values</returns>
        /// <remarks>If <paramref name="other"/> is null, this method will return 1.</remarks>
        int IComparable<BrowserRegistrationExtension>.CompareTo(BrowserRegistrationExtension other)
        {
            if (other == null)
                return 1;

            // Orders by CanonicalName alone, so two registrations with different shell commands
            // still compare as 0.
            return string.Compare(CanonicalName, other.CanonicalName, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Determines whether the specified <see cref="BrowserRegistrationExtension"/>
        /// is equal to the other current <see cref="BrowserRegistrationExtension"/>.
        /// </summary>
        /// <param name="other">The <see cref="BrowserRegistrationExtension"/> to compare to the current instance. Can be null.</param>
        /// <returns>
        /// True if the specified <see cref="BrowserRegistrationExtension"/> is equal to the current object,
        /// such as CanonicalName is equal.
        /// </returns>
        bool IEquatable<BrowserRegistrationExtension>.Equals(BrowserRegistrationExtension other)
        {
            // Equality follows the CanonicalName ordering, not the full content; use EqualsExact
            // to compare the serialized XML.
            return ((IComparable<BrowserRegistrationExtension>)this).CompareTo(other) == 0;
        }

        /// <summary>
        /// Determines whether the specified <see cref="BrowserRegistrationExtension"/>
        /// is exactly equal to the other current <see cref="BrowserRegistrationExtension"/>.
        /// </summary>
        /// <param name="other">The <see cref="BrowserRegistrationExtension"/> to compare to the current instance. Can be null.</param>
        /// <returns>
        /// True if the specified <see cref="BrowserRegistrationExtension"/> is equal to the current object,
        /// false otherwise.
        /// </returns>
        public bool EqualsExact(BrowserRegistrationExtension other)
        {
            return CompareToExact(other) == 0;
        }

        /// <summary>
        /// Performs an exact comparison between the current <see cref="BrowserRegistrationExtension"/> and another.
        /// </summary>
        /// <param name="other">An <see cref="BrowserRegistrationExtension"/> which should be compared to.</param>
        /// <returns>Standard compare return values, 1 if <paramref name="other"/> is null.</returns>
        public int CompareToExact(BrowserRegistrationExtension other)
        {
            if (other == null)
                return 1;

            // Compares the full serialized XML, so any difference in content, including element
            // order, makes the result non-zero.
            return string.Compare(GetPackage(), other.GetPackage(), StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Clones the current <see cref="BrowserRegistrationExtension"/> for use with 
        /// another configuration inheriting from this one.
        /// </summary>
        /// <param name="targetConfiguration">The destination configuration. If null or empty, the resulting object has no configuration specified.</param>
        /// <returns>A new instance of <see cref="BrowserRegistrationExtension"/> which can be added to another configuration source.</returns>
        /// <exception cref="DecodingException">If the clone operation failed (unlikely).</exception>
        /// <exception cref="ArgumentException">If <paramref name="targetConfiguration"/> is not an existing configuration.</exception>
        public BrowserRegistrationExtension Clone(string targetConfiguration)
        {
            // Null or empty skips the check and gives a clone with no configuration; a non-empty
            // name must already be loaded.
            if (!string.IsNullOrEmpty(targetConfiguration) && !base.GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");

            var clone = ((ICloneable)this).Clone() as BrowserRegistrationExtension;
            // The clone is built with this object's SourceConfiguration and only retargeted here,
            // after construction.
            clone.SourceConfiguration = targetConfiguration;

            return clone;
        }

        object ICloneable.Clone()
        {
            // Cloning round-trips through XML, so a property that ToXmlNode does not write is not
            // carried over to the clone.
            XmlNode currentXml = ToXmlNode();
            
            // Note: we are not manipulating the SourceConfiguration property, since we are planning to continue storing the
            //       old (and now cloned) data in the source we are embedding into.
            //       However, we set the XML used to create this object to be the current XML, so we should
            //       get the same results.

            return new BrowserRegistrationExtension(currentXml, base.GetPackage().GetAttachedData(), base.GetPackage(), SourceConfiguration);
        }

        /// <summary>
        /// Returns a hash code for the current <see cref="BrowserRegistrationExtension"/> instance.
        /// </summary>
        /// <returns>A hash code for the current <see cref="BrowserRegistrationExtension"/> instance.</returns>
        public override int GetHashCode()
        {
            // Hashes CanonicalName with the same comparison as CompareTo, so instances that Equals treats as equal hash identically
            return CanonicalName == null ? 0 : StringComparer.InvariantCulture.GetHashCode(CanonicalName);
        }

        /// <summary>
        /// Determines whether the specified <see cref="BrowserRegistrationExtension"/>
        /// is equal to the other current <see cref="BrowserRegistrationExtension"/>.
        /// </summary>
        /// <param name="obj">The <see cref="BrowserRegistrationExtension"/> to compare to the current instance. Can be null, or any other object type.</param>
        /// <returns>
        /// True if the specified <see cref="BrowserRegistrationExtension"/> is equal to the current object,
        /// such as CompareTo(); false otherwise (including if obj is not a <see cref="BrowserRegistrationExtension"/> instance).
        /// </returns>
        public override bool Equals(object obj)
        {
            // As per Object.Equals documentation, do not implement any form of fuzzy equality here.
            // As such, this method... does not do much, besides verifying that the object supplied
            // is of the expected type (and should not be overridden, to keep this consistent).
            //
            // See MSDN documentation on "Object.Equals" for rationale.
            if (!(obj is BrowserRegistrationExtension))
                return false;

            // The type check above makes this cast always succeed; a null obj fails the 'is' test
            // and returns false.
            return ((IEquatable<BrowserRegistrationExtension>)this).Equals((BrowserRegistrationExtension)obj);
        }

        #endregion
    }
}
