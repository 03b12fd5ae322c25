/*
 * Defines the node kinds and the shape every registry entry shares: an id, a name, its parent key,
 * a removal flag, its kind and a full path.
 */
using System;

namespace VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity
{
    [Serializable]
    public enum NodeType
    {
        Undefined, RegKey, RegValue
    }

    public interface IRegistryEntity
    {
        string Id { get; set; }

        string Name { get; set; }

        string ParentRegistryKey { get; }

        bool IsRemove { get; set; }

        NodeType RegistryItemType { get; }

        string FullPath { get; }
    }
}
