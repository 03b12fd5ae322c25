using System;
using Lorvevo.LibV.Data;
using System.Xml;
using System.Runtime.CompilerServices;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Represents a ShellCommands element in the manifest.
    /// </summary>
    public class ShellCommands : AppVPackageObjectBase,
        IComparable<ShellCommands>,
        IEquatable<ShellCommands>,
        ICloneable
    {
        private VirtualApplication _Application;
        /// <summary>
        /// Gets or sets the virtual application to associate this command with.
        /// </summary>
        public VirtualApplication Application
        {
            get
            {
                return _Application;
            }
            set
            {
                _Application = value;
            }
        }

        private ParseableString _Command;
        /// <summary>
        /// Gets the data about the command this ShellCommands references.
        /// </summary>
        public ParseableString Command
        {
            get 
            { 
                return _Command; 
            }
            private set 
            { 
                _Command = value; 
            }
        }

        /// <summary>
        /// Initializes a new ShellCommands object.
        /// </summary>
        /// <param name="package">The package that owns the new object.</param>
        public ShellCommands(AppVPackage package)
        {
            SetPackage(package);

            Command = new ParseableString(null, true, package, ParseContext.VirtualFilesystem);
        }

        /// <summary>
        /// Initializes a new ShellCommands instance.
        /// </summary>
        /// <param name="node">The XmlNode to begin the decode at.</param>
        /// <param name="nameSpaceManager">The XmlNamespaceManager to use to process the XML data.</param>
        internal ShellCommands(AppVPackage package, XmlNode node, XmlNamespaceManager nameSpaceManager, ApplicationsSubsystem appSubsys)
            : this(package)
        {
            XmlNode application = node.SelectSingleNode("appv:ApplicationId", nameSpaceManager);
            if (application != null)
            {
                // Finds or creates the application in appSubsys. Clone passes null here.
                Application = VirtualApplication.FindOrCreate(package, application.InnerText, appSubsys);
            }

            XmlNode open = node.SelectSingleNode("appv:Open", nameSpaceManager);
            if (open != null)
            {
                Command.Encoded = open.InnerText;
            }
        }

        internal virtual string SerializedXml
        {
            get { return this.BuildXml("appv").OuterXml; }
        }

        internal virtual XmlNode BuildXml(string appvNamespaceAlias = "appv")
        {
            XmlElement ShellCommandElement = this.GetPackage().AppendElement("ShellCommands", null, this.GetPackage().GetNamespaceMap()[appvNamespaceAlias], "appv");

            if (Application != null)
            {
                XmlElement ApplicationIdElement = this.GetPackage().AppendElement("ApplicationId", ShellCommandElement, null, "appv");
                // This assumes Application.Id is non-null; a null Id would throw.
                ApplicationIdElement.InnerText = Application.Id.Encoded;
            }

            // Command is assigned in the public constructor and has a private setter, so this
            // check always passes and Open is always written.
            if (Command != null)
            {
                XmlElement OpenElement = this.GetPackage().AppendElement("Open", ShellCommandElement, null, "appv");
                OpenElement.InnerText = Command.Encoded;
            }

            return ShellCommandElement;
        }

        #region Comparison and related
        int IComparable<ShellCommands>.CompareTo(ShellCommands other)
        {
            return String.Compare(this.SerializedXml, other.SerializedXml, StringComparison.InvariantCulture);
        }
        bool IEquatable<ShellCommands>.Equals(ShellCommands other)
        {
            return ((IComparable<ShellCommands>)this).CompareTo(other) == 0;
        }
        /// <summary>
        /// Returns a string that represents this instance.
        /// </summary>
        /// <returns>The encoded command of this instance.</returns>
        public override string ToString()
        {
            // This throws if _Command is null, which the constructors rule out.
            return _Command.Encoded;
        }
        #endregion

        object ICloneable.Clone()
        {
            XmlNode modelElement = BuildXml();
            // The clone is rebuilt from XML with no applications subsystem, and the application is
            // resolved again by its id.
            return new ShellCommands(GetPackage(), modelElement, GetPackage().GetAttachedData(), null);
        }

        /// <summary>
        /// Gets the hash code for this instance.
        /// </summary>
        /// <remarks>
        /// This generates hash codes based on the object type and data, so that identical objects will have identical hash codes.
        /// </remarks>
        /// <returns>The Hash code for the object.</returns>
        public override int GetHashCode()
        {
            return this.SerializedXml.GetHashCode();
        }

        /// <summary>
        /// Determines whether or not this instance is equal to another
        /// </summary>
        /// <returns>True if the objects are equal (based on operator==). False otherwise.</returns>
        public override bool Equals(object obj)
        {
            if (!(obj is ShellCommands))
            {
                return false;
            }

            // Equality falls back to serialized-XML comparison, which keeps it consistent with
            // GetHashCode.
            return ((IComparable<ShellCommands>) this).CompareTo((ShellCommands)obj) == 0;
        }
    }
}
