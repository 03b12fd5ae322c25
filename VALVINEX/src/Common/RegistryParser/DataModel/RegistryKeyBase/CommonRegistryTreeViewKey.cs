using System.Collections.Generic;
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity;

namespace VALVINEX.Common.RegistryParser.DataModel.RegistryKeyBase
{
    /// <summary>
    /// A key that also holds child keys for a tree view. Children are kept only in this list, apart
    /// from the values of the base key.
    /// </summary>
    public class CommonRegistryTreeViewKey : CommonRegistryKey, IRegistryEntityTreeKey
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommonRegistryTreeViewKey"/> class.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        public CommonRegistryTreeViewKey(string name) : base(name)
        {
            this.RegistryKeys = new List<IRegistryEntityTreeKey>();
        }

        /// <summary>
        /// Sets or retrieves the list of registry keys.
        /// </summary>
        public List<IRegistryEntityTreeKey> RegistryKeys { get; private set; }

        public void AddKey(IRegistryEntityTreeKey key)
        {
            this.RegistryKeys.Add (key);
        }
    }
}
