using System;
using System.Globalization;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
	/// <summary>
	/// Represents an e-mail client registration.
	/// </summary>
	public class EmailRegistrationExtension : SoftwareClientRegistrationExtension, IComparable<EmailRegistrationExtension>, 
        IEquatable<EmailRegistrationExtension>, ICloneable
	{
		/// <summary>
		/// Library paths are parsed in the virtual filesystem context; an empty Encoded value
		/// writes no element.
		/// </summary>
		public ParseableString MapiLibraryPath { get; private set; }
		public ParseableString ExtendedMapiLibraryPath { get; private set; }
		public ShellCommands ShellOpenCommand { get; private set; }
		public MailToProtocolRegistration MailToRegistration { get; private set; }

		/// <summary>
		/// Every property gets a non-null default so that ToXmlNode can dereference
		/// MapiLibraryPath, ExtendedMapiLibraryPath and MailToRegistration without null checks.
		/// </summary>
		private void InitHelper(AppVPackage container)
		{
			MapiLibraryPath = new ParseableString(null, true, container, ParseContext.VirtualFilesystem);
			ExtendedMapiLibraryPath = new ParseableString(null, true, container, ParseContext.VirtualFilesystem);
			ShellOpenCommand = new ShellCommands(container);
			MailToRegistration = new MailToProtocolRegistration(container);
		}

		internal string ToXmlString()
		{
			return ToXmlNode().OuterXml;
		}

		internal override XmlNode ToXmlNode(string prefix = "appv")
		{
			XmlElement registrationNode = (XmlElement)base.ToXmlNode(prefix);

			if (ShellOpenCommand != null)
				registrationNode.AppendChild(ShellOpenCommand.BuildXml(prefix));

			// Null or empty paths are left out of the XML rather than written as empty elements.
			if (!string.IsNullOrEmpty(MapiLibraryPath.Encoded))
			{
				var mapiLibraryNode = GetPackage().AppendElement("MAPILibrary", registrationNode, null, "appv");

				mapiLibraryNode.InnerText = MapiLibraryPath.Encoded;
			}

			if (!string.IsNullOrEmpty(ExtendedMapiLibraryPath.Encoded))
			{
				var extendedMapiLibraryNode = GetPackage().AppendElement("ExtendedMAPILibrary", registrationNode, null, "appv");

				extendedMapiLibraryNode.InnerText = ExtendedMapiLibraryPath.Encoded;
			}

			// MailToProtocol is always written, even when empty, with the children Description,
			// EditFlags, DefaultIcon and then ShellCommands in that order.
			XmlElement mailToProtocolNode = GetPackage().AppendElement("MailToProtocol", registrationNode, null, "appv");

			var descriptionNode = GetPackage().AppendElement("Description", mailToProtocolNode, null, "appv");
			descriptionNode.InnerText = MailToRegistration.Description;

			var editFlagsNode = GetPackage().AppendElement("EditFlags", mailToProtocolNode, null, "appv");
			// Invariant culture keeps the number in plain digits, so the uint.TryParse in the
			// reader can read it back; for example, 2 is written as "2".
			editFlagsNode.InnerText = MailToRegistration.EditFlags.ToString(CultureInfo.InvariantCulture);

			var iconNode = GetPackage().AppendElement("DefaultIcon", mailToProtocolNode, null, "appv");
			iconNode.InnerText = MailToRegistration.DefaultIcon.Encoded;

			if (MailToRegistration.ShellOpenCommand != null)
				mailToProtocolNode.AppendChild(MailToRegistration.ShellOpenCommand.BuildXml(prefix));

			return registrationNode;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="EmailRegistrationExtension"/> class.
		/// </summary>
		/// <param name="package">The <see cref="AppVPackage"/> container.</param>
		public EmailRegistrationExtension(AppVPackage package)
			: base (package, SoftwareClientType.Email)
		{
			InitHelper(package);
		}

    	/// <summary>
    	/// Unlike the browser extension, this passes sourceConfig through to the base.
    	/// </summary>
    	internal EmailRegistrationExtension(XmlNode node, XmlNamespaceManager nsManager, AppVPackage container, string sourceConfig = null)
			: base(node, nsManager, container, SoftwareClientType.Email, sourceConfig)
		{
			InitHelper(container);

			// Each optional element overwrites the default from InitHelper only when it is present
			// in the XML.
			XmlNode mapiLibraryNode = node.SelectSingleNode("appv:MAPILibrary", nsManager);
			if (mapiLibraryNode != null)
				MapiLibraryPath.Encoded = mapiLibraryNode.InnerText;

			XmlNode extendedMapiLibraryNode = node.SelectSingleNode("appv:ExtendedMAPILibrary", nsManager);
			if (extendedMapiLibraryNode != null)
				ExtendedMapiLibraryPath.Encoded = extendedMapiLibraryNode.InnerText;

			XmlNode shellOpenNode = node.SelectSingleNode("appv:ShellCommands", nsManager);
			if (shellOpenNode != null)
				ShellOpenCommand = new ShellCommands(container, shellOpenNode, nsManager,
                                                     GetPackage().IntegrationSubsystems.ApplicationsSubsystem[sourceConfig]);

			XmlNode mailToProtocolNode = node.SelectSingleNode("appv:MailToProtocol", nsManager);
			if (mailToProtocolNode != null)
			{
				XmlNodeList protocolNodes = mailToProtocolNode.ChildNodes;

				foreach (XmlNode protocolNode in protocolNodes)
				{
					// Matches on LocalName, so the namespace prefix of children is ignored;
					// unknown children are skipped, and a repeated child overwrites the earlier
					// value.
					switch (protocolNode.LocalName)
					{
						case "Description":
							MailToRegistration.Description = protocolNode.InnerText;
							break;

						case "EditFlags":
							uint flags = 0;

							// A missing, negative or non-numeric EditFlags value, or one above
							// uint.MaxValue, aborts the whole parse with a DecodingException.
							if (!uint.TryParse(protocolNode.InnerText, out flags))
								throw new DecodingException("Cannot parse Mail protocol registration, invalid EditFlags value");

							MailToRegistration.EditFlags = flags;
							break;

						case "DefaultIcon":
							MailToRegistration.DefaultIcon.Encoded = protocolNode.InnerText;
							break;

						case "ShellCommands":
							MailToRegistration.ShellOpenCommand = new ShellCommands(container, protocolNode, nsManager,
                                                                                    GetPackage().IntegrationSubsystems.ApplicationsSubsystem[sourceConfig]);
							break;
					}
				}
			}
		}

		#region Equality members

		/// <summary>
		/// Compares the current instance to another, ordering by canonical name.
		/// </summary>
		/// <param name="other">An object to compare with this object.</param>
		/// <returns>Standard compare return values</returns>
		/// <remarks>If <paramref name="other"/> is null, this method will return 1.</remarks>
		int IComparable<EmailRegistrationExtension>.CompareTo(EmailRegistrationExtension other)
		{
			if (other == null)
				return 1;

			// Ordering and IEquatable equality use CanonicalName only; the mail and MAPI settings
			// do not take part.
			return string.Compare(CanonicalName, other.CanonicalName, StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Determines whether the specified <see cref="EmailRegistrationExtension"/>
		/// is equal to the other current <see cref="EmailRegistrationExtension"/>.
		/// </summary>
		/// <param name="other">The <see cref="EmailRegistrationExtension"/> to compare to the current instance. Can be null.</param>
		/// <returns>
		/// True if the specified <see cref="EmailRegistrationExtension"/> is equal to the current object,
		/// such as CanonicalName is equal.
		/// </returns>
		bool IEquatable<EmailRegistrationExtension>.Equals(EmailRegistrationExtension other)
		{
			return ((IComparable<EmailRegistrationExtension>)this).CompareTo(other) == 0;
		}

		/// <summary>
		/// Determines whether the specified <see cref="EmailRegistrationExtension"/>
		/// is exactly equal to the other current <see cref="EmailRegistrationExtension"/>.
		/// </summary>
		/// <param name="other">The <see cref="EmailRegistrationExtension"/> to compare to the current instance. Can be null.</param>
		/// <returns>
		/// True if the specified <see cref="EmailRegistrationExtension"/> is equal to the current object,
		/// false otherwise.
		/// </returns>
		public bool EqualsExact(EmailRegistrationExtension other)
		{
			return CompareToExact(other) == 0;
		}

		/// <summary>
		/// Performs an exact comparison between the current <see cref="EmailRegistrationExtension"/> and another.
		/// </summary>
		/// <param name="other">An <see cref="EmailRegistrationExtension"/> which should be compared to.</param>
		/// <returns>Standard compare return values, 1 if <paramref name="other"/> is null.</returns>
		public int CompareToExact(EmailRegistrationExtension other)
		{
			if (other == null)
				return 1;

			// Exact comparison covers every field that ToXmlNode writes, including the mailto
			// block.
			return string.Compare(ToXmlString(), other.ToXmlString(), StringComparison.InvariantCulture);
		}

		/// <summary>
		/// Clones the current <see cref="EmailRegistrationExtension"/> for use with 
		/// another configuration inheriting from this one.
		/// </summary>
		/// <param name="targetConfiguration">The destination configuration. If null or empty, the resulting object has no configuration specified.</param>
		/// <returns>A new instance of <see cref="EmailRegistrationExtension"/> which can be added to another configuration source.</returns>
		/// <exception cref="DecodingException">If the clone operation failed (unlikely).</exception>
		/// <exception cref="ArgumentException">If <paramref name="targetConfiguration"/> is not an existing configuration.</exception>
		public EmailRegistrationExtension Clone(string targetConfiguration)
		{
			if (!string.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
				throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");

			var clone = ((ICloneable)this).Clone() as EmailRegistrationExtension;
			clone.SourceConfiguration = targetConfiguration;

			return clone;
		}

		object ICloneable.Clone()
		{
			// MailToRegistration is carried over to the clone only through the XML written here.
			XmlNode currentXml = ToXmlNode();

			// Note: we are not manipulating the SourceConfiguration property, since we are planning to continue storing the
			//       old (and now cloned) data in the source we are embedding into.
			//       However, we set the XML used to create this object to be the current XML, so we should
			//       get the same results.

			return new EmailRegistrationExtension(currentXml, GetPackage().GetAttachedData(), GetPackage(), SourceConfiguration);
		}

		/// <summary>
		/// Returns a hash code for the current <see cref="EmailRegistrationExtension"/> instance.
		/// </summary>
		/// <returns>A hash code for the current <see cref="EmailRegistrationExtension"/> instance.</returns>
		public override int GetHashCode()
		{
			// Hashes only CanonicalName, with the same comparison that Equals uses
			return CanonicalName == null ? 0 : StringComparer.InvariantCulture.GetHashCode(CanonicalName);
		}

		/// <summary>
		/// Determines whether the specified <see cref="EmailRegistrationExtension"/>
		/// is equal to the other current <see cref="EmailRegistrationExtension"/>.
		/// </summary>
		/// <param name="obj">The <see cref="EmailRegistrationExtension"/> to compare to the current instance. Can be null, or any other object type.</param>
		/// <returns>
		/// True if the specified <see cref="EmailRegistrationExtension"/> is equal to the current object,
		/// such as CompareTo(); false otherwise (including if obj is not a <see cref="EmailRegistrationExtension"/> instance).
		/// </returns>
		public override bool Equals(object obj)
		{
			// As per Object.Equals documentation, do not implement any form of fuzzy equality here.
			// As such, this method... does not do much, besides verifying that the object supplied
			// is of the expected type (and should not be overridden, to keep this consistent).
			//
			// See MSDN documentation on "Object.Equals" for rationale.
			if (!(obj is EmailRegistrationExtension))
				return false;

			return ((IEquatable<EmailRegistrationExtension>)this).Equals((EmailRegistrationExtension)obj);
		}

		#endregion

	}

	/// <summary>
	/// Represents a mailto protocol registration.
	/// </summary>
	public class MailToProtocolRegistration : AppVPackageObjectBase
	{
		public string Description { get; set;}
		public uint EditFlags { get; set; }
		public ParseableString DefaultIcon { get; private set; }
		public ShellCommands ShellOpenCommand { get; internal set; }

		/// <summary>
		/// Only DefaultIcon and ShellOpenCommand get defaults; Description starts as null and
		/// EditFlags as 0.
		/// </summary>
		internal MailToProtocolRegistration(AppVPackage container)
		{
			DefaultIcon = new ParseableString(null, true, container, ParseContext.VirtualFilesystem);
			ShellOpenCommand = new ShellCommands(container);
		}
	}
}
