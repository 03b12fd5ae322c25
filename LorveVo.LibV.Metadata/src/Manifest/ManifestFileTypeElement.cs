/*
 * Models one FILETYPE entry of a manifest and converts it to and from XML. ToXmlElement writes
 * each non-null string as an attribute, writes OVERRIDDEN only when true, and always adds a
 * SHELLNEW child with the shell-new flag. FromXmlElement reads the same attributes back, resolves
 * the PROGID text against a supplied list, and takes the flag from SHELLNEW. ShellNewEnabled is
 * not a constructor argument and starts false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using LorveVo.LibV.Metadata.Osd;

namespace LorveVo.LibV.Metadata.Manifest
{
	public class ManifestFileTypeElement
	{
		private bool _shellNewEnabled;

		/// <summary>
		/// Null means the OVERRIDDEN attribute was absent; on output, null and false both omit it.
		/// </summary>
		private bool? _overridden;

		private string _extension;

		private OsdProgIdElement _progId;

		private string _perceivedType;
		private string _contentType;

		public bool ShellNewEnabled
		{
			get { return _shellNewEnabled; }
			set { _shellNewEnabled = value; }
		}

		public bool? Overridden
		{
			get { return _overridden; }
			set { _overridden = value; }
		}
		public string Extension
		{
			get { return _extension; }
			set { _extension = value; }
		}

		/// <summary>
		/// Read-only, so only the constructor or FromXmlElement can set it.
		/// </summary>
		public OsdProgIdElement ProgId
		{
			get { return _progId; }
		}

		public string PerceivedType
		{
			get { return _perceivedType; }
			set { _perceivedType = value; }
		}
		public string ContentType
		{
			get { return _contentType; }
			set { _contentType = value; }
		}

		public ManifestFileTypeElement(string extension, OsdProgIdElement progId, string perceivedType, string contentType, bool? overridden)
		{
			_extension = extension;
			_progId = progId;
			_perceivedType = perceivedType;
			_contentType = contentType;
			_overridden = overridden;
		}

		#region XmlElement
		internal XmlElement ToXmlElement(XmlDocument manifestDoc)
		{
			XmlElement fileType = manifestDoc.CreateElement("FILETYPE");
			if (this._extension != null)
			{
				XmlAttribute extension = manifestDoc.CreateAttribute("EXTENSION");
				extension.InnerText = this._extension;
				fileType.Attributes.Append(extension);
			}

			if (this._progId != null)
			{
				XmlAttribute progIdAttribute = manifestDoc.CreateAttribute("PROGID");
				// Only the Id text is written; FromXmlElement maps it back to an object by
				// matching this text.
				progIdAttribute.InnerText = this._progId.Id;
				fileType.Attributes.Append(progIdAttribute);
			}

			if (this._perceivedType != null)
			{
				XmlAttribute perceivedTypeAttribute = manifestDoc.CreateAttribute("PERCEIVEDTYPE");
				perceivedTypeAttribute.InnerText = this._perceivedType;
				fileType.Attributes.Append(perceivedTypeAttribute);
			}

			if (this._contentType != null)
			{
				XmlAttribute contentTypeAttribute = manifestDoc.CreateAttribute("CONTENTTYPE");
				contentTypeAttribute.InnerText = this._contentType;
				fileType.Attributes.Append(contentTypeAttribute);
			}

			// A round trip turns an explicit false into null, since false writes no attribute.
			if (this._overridden.HasValue && this._overridden.Value)
			{
				XmlAttribute overriddenAttribute = manifestDoc.CreateAttribute("OVERRIDDEN");
				// Writes "TRUE"; bool.TryParse ignores case, so FromXmlElement reads it back.
				overriddenAttribute.InnerText = this._overridden.Value.ToString().ToUpper();
				fileType.Attributes.Append(overriddenAttribute);
			}

			// Emitted even when the flag is false, e.g. ENABLED="FALSE".
			XmlElement shellNew = manifestDoc.CreateElement("SHELLNEW");
			XmlAttribute enabled = manifestDoc.CreateAttribute("ENABLED");
			enabled.InnerText = this._shellNewEnabled.ToString().ToUpper();
			shellNew.Attributes.Append(enabled);
			fileType.AppendChild(shellNew);

			return fileType;
		}

		internal static ManifestFileTypeElement FromXmlElement(XmlNode fileTypeElement, IList<OsdProgIdElement> ProgIds)
		{
			if (fileTypeElement == null) return null;

			string extension = fileTypeElement.Attributes["EXTENSION"] != null? fileTypeElement.Attributes["EXTENSION"].InnerText: null;
			string progId = fileTypeElement.Attributes["PROGID"] != null? fileTypeElement.Attributes["PROGID"].InnerText: null;

			bool? isOverridden = null;
			if (fileTypeElement.Attributes["OVERRIDDEN"] != null)
			{
				bool bOut = false;
				// If the text does not parse, bOut stays false, so an unreadable value yields
				// false rather than null.
				bool.TryParse(fileTypeElement.Attributes["OVERRIDDEN"].InnerText, out bOut);
				isOverridden = bOut;
			}

			string perceivedType = fileTypeElement.Attributes["PERCEIVEDTYPE"] != null? fileTypeElement.Attributes["PERCEIVEDTYPE"].InnerText: null;
			string contentType = fileTypeElement.Attributes["CONTENTTYPE"] != null? fileTypeElement.Attributes["CONTENTTYPE"].InnerText: null;

			OsdProgIdElement osdProgId = null;
			// Takes the first entry whose Id equals the PROGID text case-sensitively; with no
			// match or no PROGID, the prog id stays null.
			foreach (OsdProgIdElement progid in ProgIds)
			{
				if (progid.Id.Equals(progId))
				{
					osdProgId = progid;
					break;
				}
			}

			ManifestFileTypeElement fileType = new ManifestFileTypeElement(extension, osdProgId, perceivedType, contentType, isOverridden);

			// Process the ShellNew..
			XmlNode shellNew = fileTypeElement.SelectSingleNode("SHELLNEW");
			if (shellNew != null)
			{
				bool isEnabled = false;
				if (bool.TryParse(shellNew.Attributes["ENABLED"].InnerText, out isEnabled))
				{
					fileType._shellNewEnabled = isEnabled;
				}
			}

			return fileType;

		}
		#endregion
	}

}
