/*
 * Declares a store of registry keys that accepts keys one at a time and returns them either as a
 * flat list or as trees.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity;
using System.Collections.Generic;

namespace VALVINEX.Common.RegistryFileParser.Abstraction.Repository
{
    public interface IRepository<T, TtreeOut>
                     where T : IRegistryEntityKey
                     where TtreeOut : IRegistryEntityTreeKey
    {
        void AddRey(T key);

        IEnumerable<T> GetCollection();

        IEnumerable<TtreeOut> GetTreeCollection();
    }
}
