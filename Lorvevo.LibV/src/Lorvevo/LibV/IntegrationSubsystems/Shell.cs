using System;
using System.Xml;
using Lorvevo.LibV.Data;
using Lorvevo.LibV.Exceptions;

namespace Lorvevo.LibV.IntegrationSubsystems
{
    /// <summary>
    /// Represents shell integration shell verb on the client computer.
    /// </summary>
    public class ShellCommand : ShellCommands, IComparable<ShellCommand>, IEquatable<ShellCommand>, ICloneable
    {
        /// <summary>
        /// Gets or sets the shell command name.
        /// </summary>
        /// <value>
        /// The command name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the shell command friendly name.
        /// </summary>
        /// <value>
        /// The shell command friendly name.
        /// </value>
        public string FriendlyName { get; set; }

        /// <summary>
        /// The value is rebuilt from the current property values on every read, so equality,
        /// ordering and hashing always reflect the latest state and cost one full XML build each
        /// time.
        /// </summary>
        internal override string SerializedXml
        {
            get
            {
                var node = BuildXml();
                return node.OuterXml;
            }
        }

        /// <summary>
        /// Gets or sets the DDE command. The <seealso cref="DdeCommand"/> is <b>optional</b> and for increased compatibility only.
        /// </summary>
        /// <value>
        /// The DDE command.
        /// </value>
        /// <remarks>If configured - will provide optional additional information for processes
        /// not using the newer <see cref="Command"/> line information.
        /// <para/>
        /// Added in App-V 5.0.
        /// </remarks>
        public DdeCommandInformation DdeCommand { get; set; }

        /// <summary>
        /// Gets or sets the COM drop target class identifier.
        /// </summary>
        /// <value>
        /// The drop target class id.
        /// </value>
        public ComGuid? DropTargetClassId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the verb is extended.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is extended; otherwise, <c>false</c>.
        /// </value>
        public bool IsExtended { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to hide verb in context menu.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [hide in context menu]; otherwise, <c>false</c>.
        /// </value>
        public bool HideInContextMenu { get; set; }

        /// <summary>
        /// Gets or sets the verb restriction policy.
        /// </summary>
        /// <value>
        /// The verb restriction policy.
        /// </value>
        public RestrictionPolicy? SuppressionPolicy { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ShellCommand"/> class.
        /// </summary>
        /// <param name="package">The package.</param>
        public ShellCommand(AppVPackage package) : base(package)
        {

        }

        /// <summary>
        /// Elements are appended in a fixed order, so two commands with the same values always
        /// serialize to the same text, which comparison and hashing depend on.
        /// </summary>
        internal override XmlNode BuildXml(string prefix = "appv")
        {
            // The root is created in the namespace mapped to the prefix, while every child element
            // below is always created with the "appv" prefix.
            var rootnode = GetPackage().AppendElement("ShellCommand", null, GetPackage().GetNamespaceMap()[prefix], "appv");

            if (Application != null)
            {
                var el = GetPackage().AppendElement("ApplicationId", rootnode, null, "appv");
                el.InnerText = Application.Id.Encoded;
            }

            // An empty name is written as no element at all, so after a round trip it reads back
            // as null rather than an empty string.
            if (!string.IsNullOrEmpty(Name))
            {
                var el = GetPackage().AppendElement("Name", rootnode, null, "appv");
                el.InnerText = Name;
            }

            if (!string.IsNullOrEmpty(FriendlyName))
            {
                var el = GetPackage().AppendElement("FriendlyName", rootnode, null, "appv");
                el.InnerText = FriendlyName;
            }

            // The command line is written only when it holds text; a null or empty command leaves
            // no CommandLine element.
            if (!Command.IsNull && !Command.IsEmpty)
            {
                var el = GetPackage().AppendElement("CommandLine", rootnode, null, "appv");
                el.InnerText = Command.Encoded;
            }

            if (DropTargetClassId != null)
            {
                var el = GetPackage().AppendElement("DropTargetClassId", rootnode, null, "appv");
                el.InnerText = DropTargetClassId.Value.ToString();
            }

            // False flags are left out rather than written as "false"; the reader treats a missing
            // element as false, so both forms round-trip the same.
            if (IsExtended)
            {
                var el = GetPackage().AppendElement("Extended", rootnode, null, "appv");
                el.InnerText = true.ToString().ToLowerInvariant();
            }

            if ( HideInContextMenu ) 
            {
                var el = GetPackage().AppendElement("LegacyDisable", rootnode, null, "appv");
                el.InnerText = true.ToString().ToLowerInvariant();
            }

            if (SuppressionPolicy != null)
            {
                var el = GetPackage().AppendElement("SuppressionPolicy", rootnode, null, "appv");
                // The policy is written as its unsigned numeric value in invariant culture, so it
                // reads back with uint.TryParse regardless of the machine's culture.
                el.InnerText = ((uint)SuppressionPolicy.Value).ToString( System.Globalization.CultureInfo.InvariantCulture );
            }

            if (DdeCommand != null)
            {
                // The DDE block goes last, after all simple elements, and is read back from the
                // DdeExec element.
                rootnode.AppendChild(DdeCommand.BuildXml("appv"));
            }

            return rootnode;
        }

        /// <summary>
        /// Reads a ShellCommand element; every child is optional and a missing one leaves the
        /// property at its default.
        /// </summary>
        internal ShellCommand(AppVPackage package, XmlNode node, XmlNamespaceManager nsmgr, ApplicationsSubsystem subsystem)
            : this(package)
        {
            var appIdNode = node.SelectSingleNode("appv:ApplicationId", nsmgr);
            if (appIdNode != null)
            {
                // The application is looked up or created by its id, so several commands naming
                // the same id share one application object.
                Application = VirtualApplication.FindOrCreate(package, appIdNode.InnerText, subsystem);
            }

            var nameNode = node.SelectSingleNode("appv:Name", nsmgr);
            if (nameNode != null)
            {
                Name = nameNode.InnerText;
            }

            var friendlyNameNode = node.SelectSingleNode("appv:FriendlyName", nsmgr);
            if (friendlyNameNode != null)
            {
                FriendlyName = friendlyNameNode.InnerText;
            }

            var cmdLineNode = node.SelectSingleNode("appv:CommandLine", nsmgr);
            if (cmdLineNode != null)
            {
                Command.Encoded = cmdLineNode.InnerText;
            }

            var ddeNode = node.SelectSingleNode("appv:DdeExec", nsmgr);
            if (ddeNode != null)
            {
                DdeCommand = new DdeCommandInformation(package, ddeNode, nsmgr);
            }

            var dropTargetClassIdNode = node.SelectSingleNode("appv:DropTargetClassId", nsmgr);
            if (dropTargetClassIdNode != null)
            {
                DropTargetClassId = new ComGuid(dropTargetClassIdNode.InnerText);
            }

            var extendedNode = node.SelectSingleNode("appv:Extended", nsmgr);
            if (extendedNode != null)
            {
                // Only the text "true", in any letter case, sets the flag; any other text, such as
                // "1", leaves it false.
                IsExtended = extendedNode.InnerText.ToLowerInvariant().Equals(true.ToString().ToLowerInvariant());
            }

            var hideNode = node.SelectSingleNode("appv:LegacyDisable", nsmgr);
            if ( hideNode != null )
            {
                HideInContextMenu = hideNode.InnerText.ToLowerInvariant().Equals( true.ToString().ToLowerInvariant() );
            }

            var policyNode = node.SelectSingleNode( "appv:SuppressionPolicy", nsmgr );
            if ( policyNode != null )
            {
                uint value = 0;
                // Text that is not an unsigned whole number, including negatives or an empty
                // element, is rejected instead of being taken as zero.
                if( !uint.TryParse( policyNode.InnerText, out value ) )
                {
                    throw new InvalidAppxManifestElementDataException( "appv:SuppressionPolicy" );
                }

                // The parsed number is cast without checking that it names a defined policy, so
                // unknown values are kept and written back unchanged.
                SuppressionPolicy = ( RestrictionPolicy )value;
            }
        }

        #region IComparable<ShellCommand> Members

        int IComparable<ShellCommand>.CompareTo(ShellCommand other)
        {
            // Commands are ordered by their serialized XML, so two commands are equal exactly when
            // every serialized field matches, not just the name.
            return string.Compare(this.SerializedXml, other.SerializedXml, StringComparison.InvariantCulture);
        }

        #endregion

        #region IEquatable<ShellCommand> Members

        bool IEquatable<ShellCommand>.Equals(ShellCommand other)
        {
            return ((IComparable<ShellCommand>)this).CompareTo(other) == 0;
        }

        #endregion

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents the command name.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents the command name.
        /// </returns>
        public override string ToString()
        {
            return this.Name;
        }

        #region ICloneable Members

        object ICloneable.Clone()
        {
            var node = BuildXml();
            // Cloning is a round trip through XML, so the copy shares no objects with the source
            // except the package; a null subsystem is passed for the application lookup.
            return new ShellCommand(GetPackage(), node, GetPackage().GetAttachedData(), null);
        }

        #endregion

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="M:System.Object.GetHashCode"/> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash comes from the same XML text used by Equals, keeping equal commands on
            // equal hashes.
            return this.SerializedXml.GetHashCode();
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // A null or a different type is never equal.
            if (!(obj is ShellCommand))
            {
                return false;
            }

            return ((IComparable<ShellCommand>)this).CompareTo((ShellCommand) obj) == 0;
        }
    }

    /// <summary>
    /// Shell URL protocol handler information container, inheriting from ShellCommand
    /// </summary>
    public class UrlProtocolShellCommand : ShellCommand, IComparable<UrlProtocolShellCommand>, IEquatable<UrlProtocolShellCommand>, ICloneable
    {
        /// <summary>
        /// Gets or sets the URL protocol DDE command. The <seealso cref="DdeCommand"/> is <b>optional</b> and for increased compatibility only.
        /// Overrides <see cref="ShellCommand.DdeCommand"/>.
        /// </summary>
        /// <value>
        /// The URL protocol DDE command.
        /// </value>
        /// <remarks>If configured - will provide optional additional information for processes
        /// not using the newer <see cref="ShellCommands.Command"/> line information.
        /// <para/>
        /// Added in App-V 5.0.
        /// </remarks>
        public new UrlProtocolDdeCommandInformation DdeCommand { get; set; }

        /// <summary>
        /// Overridden so that the serialized text includes the URL-protocol DDE block appended by
        /// this class's BuildXml.
        /// </summary>
        internal override string SerializedXml
        {
            get
            {
                var node = BuildXml();
                return node.OuterXml;
            }
        }

        /// <summary>
        /// The base builds every shared element and also appends the inherited DdeCommand if set;
        /// this class then appends its own DDE block with the handler flag.
        /// </summary>
        internal override XmlNode BuildXml(string prefix = "appv")
        {
            var node = base.BuildXml(prefix);
            if (DdeCommand != null)
            {
                node.AppendChild(DdeCommand.BuildXmlWithHandlerFlag("appv"));
            }
            return node;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UrlProtocolShellCommand"/> class.
        /// </summary>
        /// <param name="package">The package.</param>
        public UrlProtocolShellCommand(AppVPackage package) : base(package) { }

        /// <summary>
        /// Chains to the package-only constructor rather than the base XML one, so the DdeExec node
        /// is parsed once as the URL-protocol type instead of the base type.
        /// </summary>
        internal UrlProtocolShellCommand(AppVPackage package, XmlNode node, XmlNamespaceManager nsmgr, ApplicationsSubsystem subsystem) 
            : base(package)
        {
            var appIdNode = node.SelectSingleNode("appv:ApplicationId", nsmgr);
            if (appIdNode != null)
            {
                Application = VirtualApplication.FindOrCreate(package, appIdNode.InnerText, subsystem);
            }

            var nameNode = node.SelectSingleNode("appv:Name", nsmgr);
            if (nameNode != null)
            {
                Name = nameNode.InnerText;
            }

            var friendlyNameNode = node.SelectSingleNode("appv:FriendlyName", nsmgr);
            if (friendlyNameNode != null)
            {
                FriendlyName = friendlyNameNode.InnerText;
            }

            var cmdLineNode = node.SelectSingleNode("appv:CommandLine", nsmgr);
            if (cmdLineNode != null)
            {
                Command.Encoded = cmdLineNode.InnerText;
            }

            var ddeNode = node.SelectSingleNode("appv:DdeExec", nsmgr);
            if (ddeNode != null)
            {
                // Sets the new DdeCommand declared here, leaving the inherited base DdeCommand
                // null.
                DdeCommand = new UrlProtocolDdeCommandInformation(package, ddeNode, nsmgr);
            }

            var dropTargetClassIdNode = node.SelectSingleNode("appv:DropTargetClassId", nsmgr);
            if (dropTargetClassIdNode != null)
            {
                DropTargetClassId = new ComGuid(dropTargetClassIdNode.InnerText);
            }

            var extendedNode = node.SelectSingleNode("appv:Extended", nsmgr);
            if (extendedNode != null)
            {
                IsExtended = extendedNode.InnerText.ToLowerInvariant().Equals(true.ToString().ToLowerInvariant());
            }

            var hideNode = node.SelectSingleNode( "appv:LegacyDisable", nsmgr );
            if ( hideNode != null )
            {
                HideInContextMenu = hideNode.InnerText.ToLowerInvariant().Equals( true.ToString().ToLowerInvariant() );
            }

            var policyNode = node.SelectSingleNode( "appv:SuppressionPolicy", nsmgr );
            if ( policyNode != null )
            {
                uint value = 0;
                if( !uint.TryParse( policyNode.InnerText, out value ) )
                {
                    throw new InvalidAppxManifestElementDataException( "appv:SuppressionPolicy" );
                }

                SuppressionPolicy = ( RestrictionPolicy )value;
            }
        }

        #region IComparable<URLProtocolShellCommand> Members

        int IComparable<UrlProtocolShellCommand>.CompareTo(UrlProtocolShellCommand other)
        {
            return string.Compare( this.SerializedXml, other.SerializedXml, StringComparison.InvariantCulture );
        }

        #endregion

        #region IEquatable<URLProtocolShellCommand> Members

        bool IEquatable<UrlProtocolShellCommand>.Equals(UrlProtocolShellCommand other)
        {
            return ((IComparable<UrlProtocolShellCommand>)this).CompareTo( other ) == 0;
        }

        #endregion

        #region ICloneable Members

        object ICloneable.Clone()
        {
            var node = this.BuildXml();
            // The clone is rebuilt from XML with a null subsystem for the application lookup, like
            // the base class.
            return new UrlProtocolShellCommand(this.GetPackage(), node, this.GetPackage().GetAttachedData(), null);
        }

        #endregion

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="M:System.Object.GetHashCode"/> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return this.SerializedXml.GetHashCode();
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (!(obj is UrlProtocolShellCommand))
            {
                return false;
            }

            return ((IComparable<UrlProtocolShellCommand>)this).CompareTo( ( UrlProtocolShellCommand )obj ) == 0;
        }
    }
}
