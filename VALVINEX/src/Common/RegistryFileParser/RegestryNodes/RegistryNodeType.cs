namespace VALVINEX.Common.RegistryFileParser.RegestryNodes
{
    /// <summary>
    /// The registry node type.
    /// </summary>
    public abstract class RegistryNodeType
    {
        public abstract string FullPath { get; }
        public abstract string Name { get; set; }
        public abstract bool IsRemove { get; set; }

        /// <summary>
        /// Initializes reg value.
        /// </summary>
        public abstract void InitializeRegValue();
        
        /// <summary>
        /// Sets and retrieves the (base)node ID.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Sets or retrieves the value for the EntityType.
        /// </summary>
        public NodeType ItemType { get; protected set; }

        /// <summary>
        /// Sets or retrieves the reg file string.
        /// </summary>
        public string RegFileString { get; set; }

        /// <summary>
        /// Sets or retrieves the reg file version.
        /// </summary>
        public int RegEditVersion { get; set; }

        /// <summary>
        /// Must be set before InitializeRegValue parses a typed value.
        /// </summary>
        public RegistryValueTypeActivator.IRegistryValueChecker ValueChecker { get; set; }

        protected RegistryNodeType()
        {
        }
    }
}
