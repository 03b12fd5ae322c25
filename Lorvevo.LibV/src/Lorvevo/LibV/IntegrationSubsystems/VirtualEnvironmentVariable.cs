/*
 * Models a virtual environment variable as a name plus a ParseableString value tied to the owning
 * package. It is read from the Name and Value attributes of a manifest node and written back as a
 * Variable element carrying those two attributes. Plain equality, ordering and hashing use only
 * Name, while CompareToExact and EqualsExact compare the whole serialized element. Clone(string)
 * copies the variable by serializing it and parsing the result, after checking that the target
 * configuration is loaded.
 */
using System;
using System.Xml;
using Helpers;
using Lorvevo.LibV.IntegrationSubsystems;
using Lorvevo.LibV.Data;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    ///		Represents an environment variable definition.
    /// </summary>
    public class VirtualEnvironmentVariable : AppVExtensionItem,
                                              IComparable<VirtualEnvironmentVariable>,
                                              IEquatable<VirtualEnvironmentVariable>,
                                              ICloneable
    {
        #region Private Fields
        private string m_Name;
        private ParseableString m_Value;
        #endregion

        #region Constructors
        /// <summary>
        ///		Initializes an instance of the <see cref="Lorvevo.LibV.IntegrationSubsystems.VirtualEnvironmentVariable"/> class.
        /// </summary>
        /// <param name="package">
        ///		The <see cref="Lorvevo.LibV.AppVPackage"/> object that owns this <see
        ///		cref="VirtualEnvironmentVariable"/>.
        /// </param>
        public VirtualEnvironmentVariable(AppVPackage package)
        {
            SetPackage(package);
            // Value starts as an empty ParseableString so the parsing constructor can set Encoded
            // directly. The private setter keeps this instance owned by the variable.
            Value = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }


        internal string GetXmlString()
        {
            return this.ToXmlNode("appv").OuterXml;
        }

        /// <summary>
        /// Name and Value are both written as attributes of the Variable element, with Value stored
        /// in its encoded form.
        /// </summary>
        internal XmlNode ToXmlNode(string @namespace = "appv")
        {
            var node = GetPackage().AppendElement("Variable", null, GetPackage().GetNamespaceMap()[@namespace], "appv");

            var nameAttribute = GetPackage().AppendAttribute("Name", node);
            nameAttribute.InnerText = Name;

            var valueAttribute = GetPackage().AppendAttribute("Value", node);
            valueAttribute.InnerText = Value.Encoded;

           
            return node;
        }

        /// <summary>
        /// Missing attributes are not errors. An absent Name stays null, and an absent Value leaves
        /// the empty ParseableString unchanged.
        /// </summary>
        internal VirtualEnvironmentVariable(AppVPackage owner, XmlNode node, XmlNamespaceManager ns, string sourceConfiguration = null)
            : this(owner)
        {
            SourceConfiguration = sourceConfiguration;

            if (XmlHelper.HasAttribute(node, "Name"))
            {
                Name = XmlHelper.GetAttribute(node, "Name", null);
            }

            if (XmlHelper.HasAttribute(node, "Value"))
            {
                Value.Encoded = XmlHelper.GetAttribute(node, "Value", null);
            }
        }

        #endregion

        #region  Properties

        /// <summary>
        ///		Gets or sets the name of this environment variable.
        /// </summary>
        /// <value>
        ///		A <see cref="String"/> that contains the name of this environment variable.
        /// </value>
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }

        /// <summary>
        ///		Gets the value of this environment variable.
        /// </summary>
        public ParseableString Value
        {
            get
            {
                return m_Value;
            }
            private set
            {
                m_Value = value;
            }
        }
        #endregion

        #region Interfaces

        #region IComparable<VirtualEnvironmentVariable>

        /// <summary>
        /// Compares Name alone with invariant-culture rules, so variables with equal names and
        /// different values compare as 0.
        /// </summary>
        int IComparable<VirtualEnvironmentVariable>.CompareTo(VirtualEnvironmentVariable other)
        {
            return String.Compare(Name, other.Name, StringComparison.InvariantCulture);
        }

        #endregion

        #region IEquatable<VirtualEnvironmentVariable>
        bool IEquatable<VirtualEnvironmentVariable>.Equals(VirtualEnvironmentVariable other)
        {
            return ((IComparable<VirtualEnvironmentVariable>)this).CompareTo(other) == 0;
        }

        /// <summary>
        /// Compares the full serialized element, so a difference in Value as well as Name makes the
        /// result non-zero.
        /// </summary>
        public int CompareToExact(VirtualEnvironmentVariable other)
        {
            return String.Compare(GetXmlString(), other.GetXmlString(), StringComparison.InvariantCulture);
        }

        public bool EqualsExact(VirtualEnvironmentVariable other)
        {
            return CompareToExact(other) == 0;
        }

        /// <summary>
        /// A null or empty target skips the loaded-configuration check. The copy is rebuilt from
        /// this variable's XML, so it has its own Value object.
        /// </summary>
        public VirtualEnvironmentVariable Clone(string targetConfiguration)
        {
            if (!String.IsNullOrEmpty(targetConfiguration) && !GetPackage().Sources.HasLoadedConfiguration(targetConfiguration))
            {
                throw new ArgumentException("Specified configuration is not loaded", "targetConfiguration");
            }

            var node = ToXmlNode("appv");
            return new VirtualEnvironmentVariable(GetPackage(), node, GetPackage().GetAttachedData(), targetConfiguration);
        }
        #endregion

        #region ICloneable

        /// <summary>
        /// Passes null, so the copy always has no source configuration, whatever this variable's
        /// SourceConfiguration is.
        /// </summary>
        public object Clone()
        {
            return Clone(null);
        }
        #endregion

        #region object
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Hashes Name with the same invariant-culture rules used for name-only equality, and a
            // null Name hashes to 0.
            return Name == null ? 0 : StringComparer.InvariantCulture.GetHashCode(Name);
        }

        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            // Equality is name-only, so hashed collections treat two variables with the same Name
            // as duplicates.
            if (!(obj is VirtualEnvironmentVariable))
            {
                return false;
            }
            var other = (VirtualEnvironmentVariable)obj;
            return ((IEquatable<VirtualEnvironmentVariable>)this).Equals(other);
        }
        #endregion
        #endregion

      

       
    }
}
