using System;
using System.Text.RegularExpressions;

using VALVINEX.Common.RegistryFileParser.RegValueTypes;

namespace VALVINEX.Common.RegistryFileParser.RegestryNodes
{
    /// <summary>
    /// The reg value.
    /// </summary>
    public sealed class RegistryValueNode : RegistryNodeType
    {
        /// <summary>
        /// The _main expression.
        /// </summary>
        private static readonly Regex rxValue
            = new Regex(@"^(?<name>"".+""|@)=((?<type>dword|hex(|\([\da-f]+\))):)?(?<value>.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The _reg value.
        /// </summary>
        private IRegistryValue regValue;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RegistryValueNode()
        {
            this.ItemType = NodeType.RegValue;
            this.RegType = RegistryDataType.REG_SZ;
            this.Name = string.Empty;
            this.regValue = new RegValueString(string.Empty);
            IsRemove = false;
        }

        /// <summary>
        /// Constructor with the reg-file string.
        /// </summary>
        /// <param name="regfilestring">
        /// The reg-file string.
        /// </param>
        /// <param name="regEditVersion">
        /// The reg-Edit Version.
        /// </param>
        /// <param name="checker">
        /// The value checker.
        /// </param>
        public RegistryValueNode(string regfilestring, int regEditVersion, RegistryValueTypeActivator.IRegistryValueChecker checker) : this()
        {
            this.RegFileString = regfilestring;
            this.RegEditVersion = regEditVersion;
            this.ValueChecker = checker;
        }

        /// <summary>
        /// Gets the value for full path.
        /// </summary>
        public override string FullPath
        {
            get
            {
                // Without a parent key the full path is just the value name.
                return this.ParentKey == null ? Name : ParentKey.FullPath + "\\" + this.Name;
            }
        }

        /// <summary>
        /// Sets or retrieves the value for the name.
        /// </summary>
        public override string Name { get; set; }

        /// <summary>
        /// Gets and sets any mark from _registry regFile to remove this node
        /// </summary>
        public override bool IsRemove { get; set; }

        /// <summary>
        /// Sets or retrieves the value for the parent key.
        /// </summary>
        public VALVINEX.Common.RegFileParser.RegistryNodes.RegistryKeyNode ParentKey { get; set; }

        /// <summary>
        /// Sets or retrieves the value for the RegType.
        /// </summary>
        public RegistryDataType RegType { get; set; }

        /// <summary>
        /// Retrieves the value for the Text.
        /// </summary>
        public string Text
        {
            get
            {
                return this.regValue == null ? string.Empty : this.regValue.ToString();
            }
        }

        /// <summary>
        /// The initialize reg value.
        /// </summary>
        public override void InitializeRegValue()
        {
            // A line that does not match leaves the defaults from the constructor: an empty REG_SZ
            // named "".
            if (rxValue.IsMatch(this.RegFileString))
            {
                Match match = rxValue.Match(this.RegFileString);

                string name = match.Groups["name"].Value;
                name = name == "@" ? string.Empty : name.Trim('\"');
                this.Name = name;
                this.Id = this.Name.ToLower();

                string type = match.Groups["type"].Value;
                this.RegType = RegValueHelper.TypeFromString(type);
                string value = match.Groups["value"].Value;
                // A bare "-" after the equals sign deletes the value, so no type parsing happens.
                if (type == string.Empty && value == "-")
                {
                    this.regValue = new RegValueString(string.Empty);
                    IsRemove = true;
                    return;
                }

                // The checker is shared state. Its version is set just before each use, so it
                // decodes hex strings with this node's version.
                ValueChecker.RegEditVersion = RegEditVersion;
                this.regValue = ValueChecker.ChechRegistryValue(this.RegType, value, type);
            }
        }
    }
}
