using System;
using System.Xml;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
	/// <summary>
	/// Represents an instant messaging client registration.
	/// </summary>
	public class InstantMessagingRegistrationExtension : SoftwareClientRegistrationExtension, IComparable<InstantMessagingRegistrationExtension>, 
        IEquatable<InstantMessagingRegistrationExtension>, ICloneable
	{
		/// <summary>
		/// This text backs CompareToExact.
		/// </summary>
		internal string ToXmlString()
		{
			return ToXmlNode().OuterXml;
		}

		/// <summary>
		/// Only base content is written, so the XML round trip in Clone is all there is to copy.
		/// </summary>
		internal override XmlNode ToXmlNode(string prefix = "appv")
		{
			return (XmlElement)base.ToXmlNode(prefix);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="InstantMessagingRegistrationExtension"/> class.
		/// </summary>
		/// <param name="container">The <see cref="AppVPackage"/> container.</param>
		public InstantMessagingRegistrationExtension(AppVPackage container)
			: base (container, SoftwareClientType.InstantMessaging)
		{
		}

        /// <summary>
        /// All parsing happens in the base, with the client type fixed to InstantMessaging.
        /// </summary>
        internal InstantMessagingRegistrationExtension(XmlNode node, XmlNamespaceManager nsManager, AppVPackage container, string sourceConfig = null)
			: base(node, nsManager, container, SoftwareClientType.InstantMessaging, sourceConfig)
		{
		}

		#region Equality members

		/// <summary>
		/// Compares the current instance to another, ordering by canonical name.
		/// </summary>
		/// <param name="other">An object to compare with this object.</param>
		/// <returns>Standard compare return values</returns>
		/// <remarks>If <paramref name="other"/> is null, this method will return 1.</remarks>
		int IComparable<InstantMessagingRegistrationExtension>.CompareTo(InstantMessagingRegistrationExtension other)
		{
			if (other == null)
				return 1;

			// Ordering uses invariant-culture comparison of CanonicalName; a null other sorts
			// first, and the method returns 1.
			return string.Compare(CanonicalName, other.CanonicalName, StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Determines whether the specified <see cref="InstantMessagingRegistrationExtension"/>
		/// is equal to the other current <see cref="InstantMessagingRegistrationExtension"/>.
		/// </summary>
		/// <param name="other">The <see cref="InstantMessagingRegistrationExtension"/> to compare to the current instance. Can be null.</param>
		/// <returns>
		/// True if the specified <see cref="InstantMessagingRegistrationExtension"/> is equal to the current object,
		/// such as CanonicalName is equal.
		/// </returns>
		bool IEquatable<InstantMessagingRegistrationExtension>.Equals(InstantMessagingRegistrationExtension other)
		{
			// This reports equality when canonical names match even if other fields differ.
			return ((IComparable<InstantMessagingRegistrationExtension>)this).CompareTo(other) == 0;
		}

		/// <summary>
		/// Determines whether the specified <see cref="InstantMessagingRegistrationExtension"/>
		/// is exactly equal to the other current <see cref="InstantMessagingRegistrationExtension"/>.
		/// </summary>
		/// <param name="other">The <see cref="InstantMessagingRegistrationExtension"/> to compare to the current instance. Can be null.</param>
		/// <returns>
		/// True if the specified <see cref="InstantMessagingRegistrationExtension"/> is equal to the current object,
		/// false otherwise.
		/// </returns>
		public bool EqualsExact(InstantMessagingRegistrationExtension other)
		{
			return CompareToExact(other) == 0;
		}

		/// <summary>
		/// Performs an exact comparison between the current <see cref="InstantMessagingRegistrationExtension"/> and another.
		/// </summary>
		/// <param name="other">An <see cref="InstantMessagingRegistrationExtension"/> which should be compared to.</param>
		/// <returns>Standard compare return values, 1 if <paramref name="other"/> is null.</returns>
		public int CompareToExact(InstantMessagingRegistrationExtension other)
		{
			if (other == null)
				return 1;

			// Full XML comparison, so this result can be non-zero while IEquatable Equals returns
			// true.
			return string.Compare(ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Clones the current <see cref="InstantMessagingRegistrationExtension"/> for use with 
		/// another configuration inheriting from this one.
		/// </summary>
		/// <param name="targetConfiguration">The destination configuration. If null or empty, the resulting object has no configuration specified.</param>
		/// <returns>A new instance of <see cref="InstantMessagingRegistrationExtension"/> which can be added to another configuration source.</returns>
		/// <exception cref="DecodingException">If the clone operation failed (unlikely).</exception>
		/// <exception cref="ArgumentException">If <paramref name="targetConfiguration"/> is not an existing configuration.</exception>
		public InstantMessagingRegistrationExtension Clone(string targetConfiguration)
		{
			// Null or empty means no configuration; otherwise the name must refer to a loaded
			// configuration.
			if (!string.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
				throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");

			var clone = ((ICloneable)this).Clone() as InstantMessagingRegistrationExtension;
			clone.SourceConfiguration = targetConfiguration;

			return clone;
		}

		object ICloneable.Clone()
		{
			// The clone keeps SourceConfiguration here; Clone(string) replaces it afterwards.
			XmlNode currentXml = ToXmlNode();

			// Note: we are not manipulating the SourceConfiguration property, since we are planning to continue storing the
			//       old (and now cloned) data in the source we are embedding into.
			//       However, we set the XML used to create this object to be the current XML, so we should
			//       get the same results.

			return new InstantMessagingRegistrationExtension(currentXml, GetPackage().GetAttachedData(), GetPackage(), SourceConfiguration);
		}

		/// <summary>
		/// Returns a hash code for the current <see cref="InstantMessagingRegistrationExtension"/> instance.
		/// </summary>
		/// <returns>A hash code for the current <see cref="InstantMessagingRegistrationExtension"/> instance.</returns>
		public override int GetHashCode()
		{
			// Hash on the canonical name, matching the comparison used by Equals
			return CanonicalName == null ? 0 : StringComparer.InvariantCulture.GetHashCode(CanonicalName);
		}

		/// <summary>
		/// Determines whether the specified <see cref="InstantMessagingRegistrationExtension"/>
		/// is equal to the other current <see cref="InstantMessagingRegistrationExtension"/>.
		/// </summary>
		/// <param name="obj">The <see cref="InstantMessagingRegistrationExtension"/> to compare to the current instance. Can be null, or any other object type.</param>
		/// <returns>
		/// True if the specified <see cref="InstantMessagingRegistrationExtension"/> is equal to the current object,
		/// such as CompareTo(); false otherwise (including if obj is not a <see cref="InstantMessagingRegistrationExtension"/> instance).
		/// </returns>
		public override bool Equals(object obj)
		{
			// As per Object.Equals documentation, do not implement any form of fuzzy equality here.
			// As such, this method... does not do much, besides verifying that the object supplied
			// is of the expected type (and should not be overridden, to keep this consistent).
			//
			// See MSDN documentation on "Object.Equals" for rationale.
			if (!(obj is InstantMessagingRegistrationExtension))
				return false;

			return ((IEquatable<InstantMessagingRegistrationExtension>)this).Equals((InstantMessagingRegistrationExtension)obj);
		}

		#endregion
	}
}
