using System;
using System.Xml;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
	/// <summary>
	/// Represents a Java virtual machine registration.
	/// </summary>
	public class JavaVMRegistrationExtension : SoftwareClientRegistrationExtension, IComparable<JavaVMRegistrationExtension>, 
        IEquatable<JavaVMRegistrationExtension>, ICloneable
	{
		/// <summary>
		/// The XML text used for exact comparison.
		/// </summary>
		internal string ToXmlString()
		{
			return ToXmlNode().OuterXml;
		}

		/// <summary>
		/// Writes only the base registration content for the JavaVM client type.
		/// </summary>
		internal override XmlNode ToXmlNode(string prefix = "appv")
		{
			return (XmlElement)base.ToXmlNode(prefix);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="JavaVMRegistrationExtension"/> class.
		/// </summary>
		/// <param name="package">The <see cref="AppVPackage"/> container.</param>
		public JavaVMRegistrationExtension(AppVPackage package)
			: base (package, SoftwareClientType.JavaVM)
		{
		}

        /// <summary>
        /// Parsing is done entirely by the base constructor.
        /// </summary>
        internal JavaVMRegistrationExtension(XmlNode node, XmlNamespaceManager nsManager, AppVPackage container, string sourceConfig = null)
			: base(node, nsManager, container, SoftwareClientType.JavaVM, sourceConfig)
		{
		}

		#region Equality members

		/// <summary>
		/// Compares the current instance to another, ordering by canonical name.
		/// </summary>
		/// <param name="other">An object to compare with this object.</param>
		/// <returns>Standard compare return values</returns>
		/// <remarks>If <paramref name="other"/> is null, this method will return 1.</remarks>
		int IComparable<JavaVMRegistrationExtension>.CompareTo(JavaVMRegistrationExtension other)
		{
			if (other == null)
				return 1;

			// Canonical-name ordering; other fields do not affect this result.
			return string.Compare(CanonicalName, other.CanonicalName, StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Determines whether the specified <see cref="JavaVMRegistrationExtension"/>
		/// is equal to the other current <see cref="JavaVMRegistrationExtension"/>.
		/// </summary>
		/// <param name="other">The <see cref="JavaVMRegistrationExtension"/> to compare to the current instance. Can be null.</param>
		/// <returns>
		/// True if the specified <see cref="JavaVMRegistrationExtension"/> is equal to the current object,
		/// such as CanonicalName is equal.
		/// </returns>
		bool IEquatable<JavaVMRegistrationExtension>.Equals(JavaVMRegistrationExtension other)
		{
			return ((IComparable<JavaVMRegistrationExtension>)this).CompareTo(other) == 0;
		}

		/// <summary>
		/// Determines whether the specified <see cref="JavaVMRegistrationExtension"/>
		/// is exactly equal to the other current <see cref="JavaVMRegistrationExtension"/>.
		/// </summary>
		/// <param name="other">The <see cref="JavaVMRegistrationExtension"/> to compare to the current instance. Can be null.</param>
		/// <returns>
		/// True if the specified <see cref="JavaVMRegistrationExtension"/> is equal to the current object,
		/// false otherwise.
		/// </returns>
		public bool EqualsExact(JavaVMRegistrationExtension other)
		{
			return CompareToExact(other) == 0;
		}

		/// <summary>
		/// Performs an exact comparison between the current <see cref="JavaVMRegistrationExtension"/> and another.
		/// </summary>
		/// <param name="other">An <see cref="JavaVMRegistrationExtension"/> which should be compared to.</param>
		/// <returns>Standard compare return values, 1 if <paramref name="other"/> is null.</returns>
		public int CompareToExact(JavaVMRegistrationExtension other)
		{
			if (other == null)
				return 1;

			// Compares the complete serialized XML of both instances.
			return string.Compare(ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Clones the current <see cref="JavaVMRegistrationExtension"/> for use with 
		/// another configuration inheriting from this one.
		/// </summary>
		/// <param name="targetConfiguration">The destination configuration. If null or empty, the resulting object has no configuration specified.</param>
		/// <returns>A new instance of <see cref="JavaVMRegistrationExtension"/> which can be added to another configuration source.</returns>
		/// <exception cref="DecodingException">If the clone operation failed (unlikely).</exception>
		/// <exception cref="ArgumentException">If <paramref name="targetConfiguration"/> is not an existing configuration.</exception>
		public JavaVMRegistrationExtension Clone(string targetConfiguration)
		{
			// Validates the target before cloning, so no clone is made for a name that is not
			// loaded.
			if (!string.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
				throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");

			var clone = ((ICloneable)this).Clone() as JavaVMRegistrationExtension;
			clone.SourceConfiguration = targetConfiguration;

			return clone;
		}

		object ICloneable.Clone()
		{
			// The clone is reconstructed from the current XML through the internal constructor.
			XmlNode currentXml = ToXmlNode();

			// Note: we are not manipulating the SourceConfiguration property, since we are planning to continue storing the
			//       old (and now cloned) data in the source we are embedding into.
			//       However, we set the XML used to create this object to be the current XML, so we should
			//       get the same results.

			return new JavaVMRegistrationExtension(currentXml, GetPackage().GetAttachedData(), GetPackage(), SourceConfiguration);
		}

		/// <summary>
		/// Returns a hash code for the current <see cref="JavaVMRegistrationExtension"/> instance.
		/// </summary>
		/// <returns>A hash code for the current <see cref="JavaVMRegistrationExtension"/> instance.</returns>
		public override int GetHashCode()
		{
			// Hashes the canonical name only, matching the comparison used by Equals
			return CanonicalName == null ? 0 : StringComparer.InvariantCulture.GetHashCode(CanonicalName);
		}

		/// <summary>
		/// Determines whether the specified <see cref="JavaVMRegistrationExtension"/>
		/// is equal to the other current <see cref="JavaVMRegistrationExtension"/>.
		/// </summary>
		/// <param name="obj">The <see cref="JavaVMRegistrationExtension"/> to compare to the current instance. Can be null, or any other object type.</param>
		/// <returns>
		/// True if the specified <see cref="JavaVMRegistrationExtension"/> is equal to the current object,
		/// such as CompareTo(); false otherwise (including if obj is not a <see cref="JavaVMRegistrationExtension"/> instance).
		/// </returns>
		public override bool Equals(object obj)
		{
			// As per Object.Equals documentation, do not implement any form of fuzzy equality here.
			// As such, this method... does not do much, besides verifying that the object supplied
			// is of the expected type (and should not be overridden, to keep this consistent).
			//
			// See MSDN documentation on "Object.Equals" for rationale.
			if (!(obj is JavaVMRegistrationExtension))
				return false;

			return ((IEquatable<JavaVMRegistrationExtension>)this).Equals((JavaVMRegistrationExtension)obj);
		}

		#endregion
	}
}
