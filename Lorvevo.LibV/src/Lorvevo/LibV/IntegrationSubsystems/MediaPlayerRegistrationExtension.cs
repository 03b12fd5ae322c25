using System;
using System.Xml;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
	/// <summary>
	/// Represents a media player registration.
	/// </summary>
	public class MediaPlayerRegistrationExtension : SoftwareClientRegistrationExtension, IComparable<MediaPlayerRegistrationExtension>, 
        IEquatable<MediaPlayerRegistrationExtension>, ICloneable
	{
		/// <summary>
		/// Used for exact comparison of the serialized XML.
		/// </summary>
		internal string ToXmlString()
		{
			return ToXmlNode().OuterXml;
		}

		/// <summary>
		/// Adds nothing beyond the base registration, so the XML holds only the common client
		/// fields.
		/// </summary>
		internal override XmlNode ToXmlNode(string prefix = "appv")
		{
			return (XmlElement)base.ToXmlNode(prefix);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MediaPlayerRegistrationExtension"/> class.
		/// </summary>
		/// <param name="package">The <see cref="AppVPackage"/> container.</param>
		public MediaPlayerRegistrationExtension(AppVPackage package)
			: base (package, SoftwareClientType.MediaPlayer)
		{
		}

        /// <summary>
        /// Reads only what the base understands; any other child elements in the node are ignored.
        /// </summary>
        internal MediaPlayerRegistrationExtension(XmlNode node, XmlNamespaceManager nsManager, AppVPackage container, string sourceConfig = null)
			: base(node, nsManager, container, SoftwareClientType.MediaPlayer, sourceConfig)
		{
		}

		#region Equality members

		/// <summary>
		/// Compares the current instance to another, ordering by canonical name.
		/// </summary>
		/// <param name="other">An object to compare with this object.</param>
		/// <returns>Standard compare return values</returns>
		/// <remarks>If <paramref name="other"/> is null, this method will return 1.</remarks>
		int IComparable<MediaPlayerRegistrationExtension>.CompareTo(MediaPlayerRegistrationExtension other)
		{
			if (other == null)
				return 1;

			// Ordering and equality through IEquatable rely on CanonicalName alone.
			return string.Compare(CanonicalName, other.CanonicalName, StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Determines whether the specified <see cref="MediaPlayerRegistrationExtension"/>
		/// is equal to the other current <see cref="MediaPlayerRegistrationExtension"/>.
		/// </summary>
		/// <param name="other">The <see cref="MediaPlayerRegistrationExtension"/> to compare to the current instance. Can be null.</param>
		/// <returns>
		/// True if the specified <see cref="MediaPlayerRegistrationExtension"/> is equal to the current object,
		/// such as CanonicalName is equal.
		/// </returns>
		bool IEquatable<MediaPlayerRegistrationExtension>.Equals(MediaPlayerRegistrationExtension other)
		{
			return ((IComparable<MediaPlayerRegistrationExtension>)this).CompareTo(other) == 0;
		}

		/// <summary>
		/// Determines whether the specified <see cref="MediaPlayerRegistrationExtension"/>
		/// is exactly equal to the other current <see cref="MediaPlayerRegistrationExtension"/>.
		/// </summary>
		/// <param name="other">The <see cref="MediaPlayerRegistrationExtension"/> to compare to the current instance. Can be null.</param>
		/// <returns>
		/// True if the specified <see cref="MediaPlayerRegistrationExtension"/> is equal to the current object,
		/// false otherwise.
		/// </returns>
		public bool EqualsExact(MediaPlayerRegistrationExtension other)
		{
			return CompareToExact(other) == 0;
		}

		/// <summary>
		/// Performs an exact comparison between the current <see cref="MediaPlayerRegistrationExtension"/> and another.
		/// </summary>
		/// <param name="other">An <see cref="MediaPlayerRegistrationExtension"/> which should be compared to.</param>
		/// <returns>Standard compare return values, 1 if <paramref name="other"/> is null.</returns>
		public int CompareToExact(MediaPlayerRegistrationExtension other)
		{
			if (other == null)
				return 1;

			// Exact comparison compares the full serialized XML text of both objects.
			return string.Compare(ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Clones the current <see cref="MediaPlayerRegistrationExtension"/> for use with 
		/// another configuration inheriting from this one.
		/// </summary>
		/// <param name="targetConfiguration">The destination configuration. If null or empty, the resulting object has no configuration specified.</param>
		/// <returns>A new instance of <see cref="MediaPlayerRegistrationExtension"/> which can be added to another configuration source.</returns>
		/// <exception cref="DecodingException">If the clone operation failed (unlikely).</exception>
		/// <exception cref="ArgumentException">If <paramref name="targetConfiguration"/> is not an existing configuration.</exception>
		public MediaPlayerRegistrationExtension Clone(string targetConfiguration)
		{
			// A target name that is not loaded throws before any cloning work is done.
			if (!string.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
				throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");

			var clone = ((ICloneable)this).Clone() as MediaPlayerRegistrationExtension;
			clone.SourceConfiguration = targetConfiguration;

			return clone;
		}

		object ICloneable.Clone()
		{
			// The clone is rebuilt from this XML, so only the base registration fields carry over.
			XmlNode currentXml = ToXmlNode();

			// Note: we are not manipulating the SourceConfiguration property, since we are planning to continue storing the
			//       old (and now cloned) data in the source we are embedding into.
			//       However, we set the XML used to create this object to be the current XML, so we should
			//       get the same results.

			return new MediaPlayerRegistrationExtension(currentXml, GetPackage().GetAttachedData(), GetPackage(), SourceConfiguration);
		}

		/// <summary>
		/// Returns a hash code for the current <see cref="MediaPlayerRegistrationExtension"/> instance.
		/// </summary>
		/// <returns>A hash code for the current <see cref="MediaPlayerRegistrationExtension"/> instance.</returns>
		public override int GetHashCode()
		{
			// Hash on CanonicalName with the same comparer used by CompareTo, so equal instances share a hash
			return CanonicalName == null ? 0 : StringComparer.InvariantCulture.GetHashCode(CanonicalName);
		}

		/// <summary>
		/// Determines whether the specified <see cref="MediaPlayerRegistrationExtension"/>
		/// is equal to the other current <see cref="MediaPlayerRegistrationExtension"/>.
		/// </summary>
		/// <param name="obj">The <see cref="MediaPlayerRegistrationExtension"/> to compare to the current instance. Can be null, or any other object type.</param>
		/// <returns>
		/// True if the specified <see cref="MediaPlayerRegistrationExtension"/> is equal to the current object,
		/// such as CompareTo(); false otherwise (including if obj is not a <see cref="MediaPlayerRegistrationExtension"/> instance).
		/// </returns>
		public override bool Equals(object obj)
		{
			// As per Object.Equals documentation, do not implement any form of fuzzy equality here.
			// As such, this method... does not do much, besides verifying that the object supplied
			// is of the expected type (and should not be overridden, to keep this consistent).
			//
			// See MSDN documentation on "Object.Equals" for rationale.
			if (!(obj is MediaPlayerRegistrationExtension))
				return false;

			return ((IEquatable<MediaPlayerRegistrationExtension>)this).Equals((MediaPlayerRegistrationExtension)obj);
		}

		#endregion
	}
}
