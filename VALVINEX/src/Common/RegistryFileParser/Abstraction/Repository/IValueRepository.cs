/*
 * Declares a store of key-value entries that accepts single entries or whole sequences and returns
 * everything it holds.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.RegistryEntity;
using System.Collections.Generic;

namespace VALVINEX.Common.RegistryFileParser.Abstraction.Repository
{
    public interface IValueRepository<T> where T : IRegistryEntityKeyValue
    {
        void AddRange(IEnumerable<T> collection);

        void AddValue(T value);

        IEnumerable<T> GetValues();
    }
}
