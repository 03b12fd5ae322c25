/*
 * Holds one PROGID entry and converts it to and from an XmlElement. The entry has an identifier, a
 * friendly name, an optional edit-flag bitmask, an optional overridden flag, icon text and a
 * nested shell command list. ParseFromXmlDocumentNode reads the attributes and the ICON and
 * SHELLCOMMANDLIST children, reporting each consumed piece to the base class between
 * BeginElementParsing and EndElementParsing. ToXmlDocumentNode writes the same shape back. Two
 * boolean properties are views onto single bits of the edit flags rather than separate fields.
 */
namespace LorveVo.LibV.Metadata.Osd
{
	using System;
	using System.Xml;

	public class OsdProgIdElement : OsdElementBase
	{
		#region	§2.5.1 Constructors

		/// <summary>
		/// Icon and ShellCommandList are not taken here and start null; the parser fills them
		/// afterwards.
		/// </summary>
		public OsdProgIdElement(string id, string friendlyName, uint? editFlags, bool? overridden)
		{
			this.id = id;
			this.friendlyName = friendlyName;
			this.editFlags = editFlags;
			this.overridden = overridden;
		}

		#endregion

		#region	§2.5.2 Public Properties

		public string Id
		{
			get
			{
				return this.id;
			}
			set
			{
				this.id = value;
			}
		}

		public string FriendlyName
		{
			get
			{
				return this.friendlyName;
			}
			set
			{
				this.friendlyName = value;
			}
		}

		public uint? EditFlags
		{
			get
			{
				return this.editFlags;
			}
			set
			{
				this.editFlags = value;
			}
		}

		/// <summary>
		/// Reads as true unless the flags are present with bit 0x00010000 set, so null flags read
		/// as true. The setter clears that bit by XOR only after the getter has shown it is set. It
		/// sets the bit only when the flags already hold a value, so null flags stay null. Example:
		/// flags 0x00010001 give false, and setting true yields 0x00000001.
		/// </summary>
		public bool ConfirmOpenAfterDownload
		{
			get
			{
				return !(this.editFlags.HasValue && ((this.editFlags.Value & 0x00010000) == 0x00010000));
			}
			set
			{
				if (value)
				{
					if (!this.ConfirmOpenAfterDownload)
						this.editFlags = this.editFlags.Value ^ 0x00010000;
				}
				else
				{
					if (this.ConfirmOpenAfterDownload)
						this.editFlags = (this.editFlags.HasValue
							? this.editFlags.Value | 0x00010000
							: (uint?)null);
				}
			}
		}

		/// <summary>
		/// The polarity is the reverse of ConfirmOpenAfterDownload: this reads true only when the
		/// flags hold bit 0x00040000. Setting true on null flags leaves them null, so the getter
		/// still returns false. Clearing uses XOR guarded by the getter, so the toggle can only
		/// remove the bit. Example: 0x00040002 set to false gives 0x00000002.
		/// </summary>
		public bool AlwaysShowExtension
		{
			get
			{
				return (this.editFlags.HasValue && ((this.editFlags.Value & 0x00040000) == 0x00040000));
			}
			set
			{
				if (value)
					this.editFlags = (this.editFlags.HasValue
						? this.editFlags.Value | 0x00040000
						: (uint?)null);
				else
				{
					if (this.AlwaysShowExtension)
						this.editFlags = this.editFlags.Value ^ 0x00040000;
				}
			}
		}

		public bool? Overridden
		{
			get
			{
				return this.overridden;
			}
			set
			{
				this.overridden = value;
			}
		}

		public string Icon
		{
			get
			{
				return this.icon;
			}
			set
			{
				this.icon = value;
			}
		}

		public OsdShellCommandListElement ShellCommandList
		{
			get
			{
				return this.shellCommandList;
			}
			set
			{
				this.shellCommandList = value;
			}
		}

		#endregion

		#region	§2.5.3 Methods

		internal XmlElement ToXmlDocumentNode(XmlDocument xmlDocument)
		{
			return this.ToXmlDocumentNode(xmlDocument, false);
		}

		/// <summary>
		/// writeVerticallyForReadability is only forwarded to the shell command list. Each
		/// attribute is emitted only when its value is present.
		/// </summary>
		internal XmlElement ToXmlDocumentNode(XmlDocument xmlDocument, bool writeVerticallyForReadability)
		{
			XmlElement progIdElement = xmlDocument.CreateElement("PROGID");

				if (this.id != null)
				{
					XmlAttribute idAttribute = xmlDocument.CreateAttribute("ID");
					idAttribute.InnerText = this.id;
					progIdElement.Attributes.Append(idAttribute);
				}

				if (this.friendlyName != null)
				{
					XmlAttribute friendlyNameAttribute = xmlDocument.CreateAttribute("FRIENDLYNAME");
					friendlyNameAttribute.InnerText = this.friendlyName;
					progIdElement.Attributes.Append(friendlyNameAttribute);
				}

				if (this.editFlags.HasValue)
				{
					XmlAttribute editFlagsAttribute = xmlDocument.CreateAttribute("EDITFLAGS");
					editFlagsAttribute.InnerText = this.editFlags.Value.ToString();
					progIdElement.Attributes.Append(editFlagsAttribute);
				}

				// OVERRIDDEN is written in every layout mode, so a round trip keeps it.
				if (this.overridden.HasValue)
				{
					XmlAttribute overriddenAttribute = xmlDocument.CreateAttribute("OVERRIDDEN");
					// bool.ToString gives "True" or "False", so the attribute reads TRUE or FALSE;
					// the parser's bool.TryParse ignores case, so it reads these back.
					overriddenAttribute.InnerText = this.overridden.Value.ToString().ToUpper();
					progIdElement.Attributes.Append(overriddenAttribute);
				}

				// ICON is appended even when icon is null, which gives an empty element, so an
				// entry parsed without ICON gains one on output.
				XmlElement iconElement = xmlDocument.CreateElement("ICON");
				iconElement.InnerText = this.icon;
				progIdElement.AppendChild(iconElement);

				if (this.shellCommandList != null)
				{
					progIdElement.AppendChild(this.shellCommandList.ToXmlDocumentNode(xmlDocument, writeVerticallyForReadability));
				}

			// Called last, after all known attributes and children have been added.
			this.AddUnrecognizedElementsBack(progIdElement);

			return progIdElement;
		}

		internal static OsdProgIdElement ParseFromXmlDocumentNode(XmlNode progIdNode)
		{
			if (progIdNode == null)
				return null;

			XmlAttribute idAttribute = progIdNode.Attributes["ID"];
			XmlAttribute friendlyNameAttribute = progIdNode.Attributes["FRIENDLYNAME"];
			string id = (idAttribute != null ? idAttribute.InnerText : null);
			string friendlyName = (friendlyNameAttribute != null ? friendlyNameAttribute.InnerText : null);

			XmlAttribute overriddenAttribute = progIdNode.Attributes["OVERRIDDEN"];
			bool? overridden = null;
			// If TryParse rejects the text, overriddenValue stays false, so a malformed attribute
			// becomes false rather than null.
			if (overriddenAttribute != null)
			{
				bool overriddenValue = false;
				bool.TryParse(overriddenAttribute.InnerText, out overriddenValue);
				overridden = overriddenValue;
			}

			XmlAttribute editFlagsAttribute = progIdNode.Attributes["EDITFLAGS"];
			uint? editFlags = null;
			if (editFlagsAttribute != null)
			{
				uint editFlagsValue = 0;
				// Unparseable or out-of-range text yields 0 rather than null. For example, "-1"
				// gives 0 and "65536" gives 65536.
				uint.TryParse(editFlagsAttribute.InnerText, out editFlagsValue);
				editFlags = editFlagsValue;
			}

			OsdProgIdElement progIdElement = new OsdProgIdElement(id, friendlyName, editFlags, overridden);
			progIdElement.BeginElementParsing(progIdNode);
			// Attributes that were absent are passed here as null.
			progIdElement.ProcessedAttribute(idAttribute);
				progIdElement.ProcessedAttribute(friendlyNameAttribute);
				progIdElement.ProcessedAttribute(overriddenAttribute);
				progIdElement.ProcessedAttribute(editFlagsAttribute);

				// SelectSingleNode returns only the first matching child, so any later ICON
				// elements are not read here.
				XmlNode iconNode = progIdNode.SelectSingleNode("ICON");
				if (iconNode != null)
				{
					progIdElement.icon = iconNode.InnerText;
					progIdElement.ProcessedElement(iconNode);
				}

				XmlNode shellCommandListNode = progIdNode.SelectSingleNode("SHELLCOMMANDLIST");
				if (shellCommandListNode != null)
				{
					OsdShellCommandListElement shellCommandListElement = OsdShellCommandListElement.ParseFromXmlDocumentNode(shellCommandListNode);
					progIdElement.shellCommandList = shellCommandListElement;
					progIdElement.ProcessedElement(shellCommandListNode);
				}
			progIdElement.EndElementParsing();

			return progIdElement;
		}

		#endregion
		private string id;
		private string friendlyName;
		private uint? editFlags;
		private bool? overridden;
		private string icon;
		private OsdShellCommandListElement shellCommandList;
	}
}
