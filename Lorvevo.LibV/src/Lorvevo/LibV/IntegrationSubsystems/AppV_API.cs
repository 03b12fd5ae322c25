using System.Collections.Generic;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;
using System.Globalization;
using System;

namespace Lorvevo.LibV.IntegrationSubsystems
{
	#region Virtual COM

	/// <summary>
	/// Represents the OLE-MISC status of a COM class.
	/// Implements the AppV 5.0 element MiscStatus.
	/// </summary>
	public class ComOleMiscStatus : AppVPackageObjectBase
	{
		/// <summary>
		/// Serializes this instance to an XmlElement.
		/// </summary>
		/// <param name="appv">the key of the namespace to use</param>
		/// <returns>an XmlElement containing this serializable instance</returns>
		internal System.Xml.XmlNode WriteXml(string appv = ("appv"))
		{
			// The element is created in the namespace mapped to the given key; an unknown key
			// makes the map lookup fail before anything is written.
			System.Xml.XmlElement miscStatusElement = GetPackage().AppendElement("MiscStatus", null, GetPackage().GetNamespaceMap()[appv], "appv");
			if (Default != null)
			{
				System.Xml.XmlElement defaultElement = GetPackage().AppendElement("Default", miscStatusElement, null, "appv");
				// Enum values are written as their integer form with the invariant culture, so a
				// flag set like 3 is written "3", never a localized or named form.
				defaultElement.InnerText = ((int)Default.Value).ToString(CultureInfo.InvariantCulture);
			}
			// An empty aspect list writes no AspectList element at all, so parsing such output
			// leaves Aspects empty as well.
			if (Aspects.Count > 0)
			{
				System.Xml.XmlElement aspectListElement = GetPackage().AppendElement("AspectList", miscStatusElement, null, "appv");
				// Aspects is a sorted list, so aspects are always written in ascending numeric
				// order whatever order they were added in.
				foreach (ComDvAspect aspect in Aspects.Keys)
				{
					System.Xml.XmlElement aspectElement = GetPackage().AppendElement("Aspect", aspectListElement, null, "appv");
					GetPackage().AppendElement("AspectValue", aspectElement, null, "appv").InnerText = ((int)aspect).ToString(CultureInfo.InvariantCulture);
					// A null entry writes an Aspect with only its AspectValue; parsing that back
					// yields the same null entry.
					if (Aspects[aspect] != null)
					{
						GetPackage().AppendElement("OleMisc", aspectElement, null, "appv").InnerText = ((int)Aspects[aspect].Value).ToString(CultureInfo.InvariantCulture);
					}
				}
			}
			return miscStatusElement;
		}

		/// <summary>
		/// creates a new instance
		/// </summary>
		/// <param name="package">the parent package</param>
		public ComOleMiscStatus(AppVPackage package)
		{
			SetPackage(package);
			// Aspects is always non-null after construction, which WriteXml and the parser rely
			// on.
			Aspects = new SortedList<ComDvAspect, ComOleMiscCharacteristics?>();
		}
	
		/// <summary>
		/// Parses a serialized instance from an XmlElement.
		/// </summary>
		/// <param name="package">the package the newly created instance is related to</param>
		/// <param name="node">the node to parse</param>
		/// <param name="mgr">an XmlNamespaceManager, used to resolve XPaths</param>
		internal ComOleMiscStatus(AppVPackage package, System.Xml.XmlNode node, System.Xml.XmlNamespaceManager mgr) : this(package)
		{
			// Only direct children are scanned, and unknown element names are ignored.
			System.Collections.IEnumerator iter = node.ChildNodes.GetEnumerator();
			while (iter.MoveNext())
			{
				System.Xml.XmlNode child = (System.Xml.XmlNode)iter.Current;
				switch (child.LocalName)
				{
					case "Default":
						// An empty Default element leaves Default null rather than failing the
						// parse.
						if (!string.IsNullOrEmpty(child.InnerText))
						{
							// Enum.Parse accepts either a name or a numeric string, ignoring case,
							// so the integer text written by WriteXml parses back; an unparsable
							// value throws.
							Default = (ComOleMiscCharacteristics)Enum.Parse(typeof(ComOleMiscCharacteristics),child.InnerText,true);
						}
						break;
					case "AspectList":
						System.Xml.XmlNodeList aspectNodes = child.SelectNodes("appv:Aspect", mgr);
						if (aspectNodes != null)
						{
							for (int i = 0; i < aspectNodes.Count; i++)
							{
								System.Xml.XmlNode aspectValue = aspectNodes[i].SelectSingleNode("appv:AspectValue", mgr);
								if (aspectValue == null)
								{
									throw new MissingAppxManifestElementException("appv:AspectValue");
								}
								int aspectValueInt = 0;
								// The aspect value must be an integer; any number is accepted and
								// cast, even one with no named ComDvAspect member.
								if (!int.TryParse(aspectValue.InnerText, out aspectValueInt))
								{
									throw new InvalidAppxManifestElementDataException("appv:AspectValue");
								}
								ComDvAspect aspectValueType = (ComDvAspect)aspectValueInt;
								// A repeated aspect value is rejected so each aspect maps to
								// exactly one entry; without this check Add would throw a less
								// specific exception.
								if (Aspects.ContainsKey(aspectValueType))
								{
									throw new InvalidAppxManifestElementDataException("appv:AspectValue", aspectValue.InnerText);
								}
								// A missing OleMisc is kept as a null entry, so the aspect is
								// still recorded.
								System.Xml.XmlNode oleMisc = aspectNodes[i].SelectSingleNode("appv:OleMisc", mgr);
								if (oleMisc != null)
								{
									Aspects.Add(aspectValueType,
										(ComOleMiscCharacteristics)Enum.Parse(typeof(ComOleMiscCharacteristics), oleMisc.InnerText, true));
								}
								else
								{
									Aspects.Add(aspectValueType, null);
								}
							}
						}
						break;
				}
			}
		}

		#region Dirty Object

		/// <summary>
		/// Returns the OLE-MISC characteristics for each drawing aspect of this instance.
		/// </summary>
		public IDictionary<ComDvAspect, ComOleMiscCharacteristics?> Aspects
		{
			get;
			private set;
		}

		/// <summary>
		/// Returns and sets the default OLE-MISC characteristics for this instance
		/// </summary>
		public ComOleMiscCharacteristics? Default
		{
			get;
			set;
		}
		#endregion Dirty
	}

	/// <summary>
	/// Represents an Interface of a COM class.
	/// Implements the AppV 5.0 element Interface.
	/// </summary>
	public class ComClassInterface : AppVPackageObjectBase
	{
		/// <summary>
		/// Serializes this instance to an XmlElement.
		/// </summary>
		/// <param name="appv">the key of the namespace to use</param>
		/// <returns>an XmlElement containing this serializable instance</returns>
		internal System.Xml.XmlNode WriteXml(string appv = ("appv"))
		{
			System.Xml.XmlElement interfaceElement = GetPackage().AppendElement("Interface", null, GetPackage().GetNamespaceMap()[appv], "appv");
			// InterfaceId is always written, so it must be set before serializing.
			GetPackage().AppendElement("InterfaceId", interfaceElement, null, "appv").InnerText = InterfaceId.ToString();
			// A null Name is written as an empty element; parsing it back gives an empty string,
			// not null.
			GetPackage().AppendElement("Name", interfaceElement, null, "appv").InnerText = Name ?? string.Empty;
			return interfaceElement;
		}

		/// <summary>
		/// creates a new instance
		/// </summary>
		/// <param name="package">the parent package</param>
		public ComClassInterface(AppVPackage package)
		{
			SetPackage(package);
		}
	
		/// <summary>
		/// Parses a serialized instance from an XmlElement.
		/// </summary>
		/// <param name="package">the package the newly created instance is related to</param>
		/// <param name="node">the node to parse</param>
		/// <param name="mgr">an XmlNamespaceManager, used to resolve XPaths</param>
		internal ComClassInterface(AppVPackage package, System.Xml.XmlNode node, System.Xml.XmlNamespaceManager mgr) : this(package)
		{
			foreach (System.Xml.XmlNode child in node.ChildNodes)
			{
				switch (child.LocalName)
				{
					case "InterfaceId":
						// An empty InterfaceId leaves the property unset instead of constructing a
						// ComGuid from empty text.
						if (!string.IsNullOrEmpty(child.InnerText))
						{
							InterfaceId = new ComGuid(child.InnerText);
						}
						break;
					case "Name":
						Name = child.InnerText;
						break;
				}
			}
		}

		#region Dirty Object

		/// <summary>
		/// Gets or sets the InterfaceId for this instance
		/// </summary>
		public ComGuid InterfaceId
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the Name of the Interface
		/// </summary>
		public string Name
		{
			get;
			set;
		}

		#endregion Dirty
	}

	/// <summary>
	/// Represents a COM Component Category.
	/// Implements the AppV 5.0 element Category.
	/// </summary>
	public class ComComponentCategory : AppVPackageObjectBase
	{
		/// <summary>
		/// Serializes this instance to an XmlElement.
		/// </summary>
		/// <param name="appvsp2">the key of the namespace to use</param>
		/// <returns>an XmlElement containing this serializable instance</returns>
		internal System.Xml.XmlNode WriteXml(string appvsp2 = ("appvsp2"))
		{
			// The element uses the namespace mapped to the given key while child elements are
			// created with a null namespace and the "appv" prefix.
			System.Xml.XmlElement categoryElement = GetPackage().AppendElement("Category", null, GetPackage().GetNamespaceMap()[appvsp2], "appv");
			// Class is always written, so it must be set before serializing.
			GetPackage().AppendElement("Id", categoryElement, null, "appv").InnerText = Class.ToString();
			// Name is written only when set, so a null Name survives a round trip as null.
			if (Name != null)
			{
				GetPackage().AppendElement("Name", categoryElement, null, "appv").InnerText = Name;
			}
			return categoryElement;
		}

		/// <summary>
		/// creates a new instance
		/// </summary>
		/// <param name="package">the parent package</param>
		public ComComponentCategory(AppVPackage package)
		{
			SetPackage(package);
		}

		/// <summary>
		/// Parses a serialized instance from an XmlElement.
		/// </summary>
		/// <param name="package">the package the newly created instance is related to</param>
		/// <param name="node">the node to parse</param>
		/// <param name="mgr">an XmlNamespaceManager, used to resolve XPaths</param>
		internal ComComponentCategory(AppVPackage package, System.Xml.XmlNode node, System.Xml.XmlNamespaceManager mgr) : this(package)
		{
			foreach (System.Xml.XmlNode child in node.ChildNodes)
			{
				switch (child.LocalName)
				{
					case "Id":
						// Unlike InterfaceId, an empty Id is passed straight to ComGuid.
						Class = new ComGuid(child.InnerText);
						break;
					case "Name":
						Name = child.InnerText;
						break;
				}
			}
		}

		#region Dirty Object

		/// <summary>
		/// Gets or sets the Class for this instance
		/// </summary>
		public ComGuid Class
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the Name of the ComponentCategory
		/// </summary>
		public string Name
		{
			get;
			set;
		}
		#endregion Dirty
	}

	/// <summary>
	/// Represents a COM ActiveX Full-Page View Information instance.
	/// Implements the AppV 5.0 element Extension.
	/// </summary>
	public class ComActiveXFullPageInformation : AppVPackageObjectBase
	{
		/// <summary>
		/// Serializes this instance to an XmlElement.
		/// </summary>
		/// <param name="appvsp2">the key of the namespace to use</param>
		/// <returns>an XmlElement containing this serializable instance</returns>
		/// <exception cref="Lorvevo.LibV.Exceptions.AppExtensionEncodingException"></exception>
		internal System.Xml.XmlNode WriteXml(string appvsp2 = ("appvsp2"))
		{
			System.Xml.XmlElement extensionElement = GetPackage().AppendElement("Extension", null, GetPackage().GetNamespaceMap()[appvsp2], "appv");
			// The Extension element is created before this check, so the exception is thrown after
			// it has been appended.
			if (string.IsNullOrEmpty(MimeExtension))
			{
				throw new AppExtensionEncodingException("Mime extension must be set!");
			}
			GetPackage().AppendElement("Name", extensionElement, null, "appv").InnerText = MimeExtension;
			if (Description != null)
			{
				GetPackage().AppendElement("Desc", extensionElement, null, "appv").InnerText = Description;
			}
			return extensionElement;
		}

		/// <summary>
		/// creates a new instance
		/// </summary>
		/// <param name="package">the parent package</param>
		public ComActiveXFullPageInformation(AppVPackage package)
		{
			SetPackage(package);
		}

		/// <summary>
		/// Parses a serialized instance from an XmlElement.
		/// </summary>
		/// <param name="package">the package the newly created instance is related to</param>
		/// <param name="node">the node to parse</param>
		/// <param name="mgr">an XmlNamespaceManager, used to resolve XPaths</param>
		/// <exception cref="Lorvevo.LibV.Exceptions.MissingAppxManifestElementException"></exception>
		internal ComActiveXFullPageInformation(AppVPackage package, System.Xml.XmlNode node, System.Xml.XmlNamespaceManager mgr): this(package)
		{
			// Children are resolved through the "appv1.1" prefix, so the manager must map that
			// prefix or the lookup fails.
			System.Xml.XmlNode name = node.SelectSingleNode("appv1.1:Name", mgr);
			if (name == null)
			{
				// Name is required when parsing; Desc is optional and leaves Description null when
				// absent.
				throw new MissingAppxManifestElementException("Name");
			}
			MimeExtension = name.InnerText;
			System.Xml.XmlNode desc = node.SelectSingleNode("appv1.1:Desc", mgr);
			if (desc != null)
			{
				Description = desc.InnerText;
			}
		}

		#region Dirty Object

		/// <summary>
		/// Gets or sets the Description for this instance
		/// </summary>
		public string Description
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the MIME Extension for this instance
		/// </summary>
		public string MimeExtension
		{
			get;
			set;
		}
		#endregion Dirty
	}

	/// <summary>
	/// Represents a COM Shell Instance Object Information.
	/// Implements the AppV 5.0 element Instance.
	/// </summary>
	public class ComShellInstanceObjectInformation : AppVPackageObjectBase
	{
		/// <summary>
		/// Serializes this instance to an XmlElement.
		/// </summary>
		/// <param name="appvsp2">the key of the namespace to use</param>
		/// <returns>an XmlElement containing this serializable instance</returns>
		internal System.Xml.XmlNode WriteXml(string appvsp2 = ("appvsp2"))
		{
			System.Xml.XmlElement instanceElement = GetPackage().AppendElement("Instance", null, GetPackage().GetNamespaceMap()[appvsp2], "appv");
			// An empty ClassId writes no ClassId element.
			if (!ClassId.IsEmptyGuid)
			{
				GetPackage().AppendElement("ClassId", instanceElement, null, "appv").InnerText = ClassId.ToString();
			}
			// The constructor always assigns PropertyBagUrl, so an InitPropertyBag element is
			// written unless the property was later set to null.
			if (PropertyBagUrl != null)
			{
				System.Xml.XmlElement propertyBagElement = GetPackage().AppendElement("InitPropertyBag", instanceElement, null, "appv");
				GetPackage().AppendElement("Url", propertyBagElement, null, "appv").InnerText = PropertyBagUrl.Encoded;
			}
			return instanceElement;
		}

		/// <summary>
		/// creates a new instance
		/// </summary>
		/// <param name="package">the parent package</param>
		public ComShellInstanceObjectInformation(AppVPackage package)
		{
			SetPackage(package);
			// PropertyBagUrl starts as a non-null holder with no value, so the parser can assign
			// Encoded directly.
			PropertyBagUrl = new ParseableString(null,true,package, ParseContext.VirtualFilesystem);
		}

		/// <summary>
		/// Parses a serialized instance from an XmlElement.
		/// </summary>
		/// <param name="package">the package the newly created instance is related to</param>
		/// <param name="node">the node to parse</param>
		/// <param name="mgr">an XmlNamespaceManager, used to resolve XPaths</param>
		internal ComShellInstanceObjectInformation(AppVPackage package, System.Xml.XmlNode node, System.Xml.XmlNamespaceManager mgr) : this(package)
		{
			// ClassId stays null when absent, which WriteXml treats like an empty ClassId.
			System.Xml.XmlNode id = node.SelectSingleNode("appv1.1:ClassId", mgr);
			if (id != null)
			{
				ClassId = new ComGuid(id.InnerText);
			}
			System.Xml.XmlNode initPropertyBag = node.SelectSingleNode("appv1.1:InitPropertyBag", mgr);
			if (initPropertyBag != null)
			{
				System.Xml.XmlNode url = initPropertyBag.SelectSingleNode("appv1.1:Url", mgr);
				if (url != null)
				{
					// The URL text is stored in its encoded form and written back through Encoded
					// unchanged.
					PropertyBagUrl.Encoded = url.InnerText;
				}
			}
		}

		#region Dirty Object

		/// <summary>
		/// Gets or sets the ClassId for this instance
		/// </summary>
		public ComGuid ClassId
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the PropertyBagUrl for this instance
		/// </summary>
		public ParseableString PropertyBagUrl
		{
			get;
			set;
		}
		#endregion Dirty
	}

	#endregion Virtual COM
}
