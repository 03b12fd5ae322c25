using System.Collections.Generic;

namespace VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity
{
    /// <summary>
    /// Declares a tree node that exposes its child keys and accepts new child keys.
    /// </summary>
    public interface IRegistryEntityTreeKey
    {
        List<IRegistryEntityTreeKey> RegistryKeys { get; }

        void AddKey(IRegistryEntityTreeKey key);
    }
}
