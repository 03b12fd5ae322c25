/*
 * Collects parsed registry keys in a set and can turn them into a tree of
 * CommonRegistryTreeViewKey nodes. GetTreeCollection finds the topmost keys and adds plain keys
 * for every ancestor path above them. It then builds one node per key and attaches each node under
 * its parent's path. The ancestor set is scratch state that is filled and cleared within each tree
 * build. Only AddRey takes the lock.
 */
using VALVINEX.Common.RegistryFileParser.Abstraction.Repository;
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyBase;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALVINEX.Common.RegistryFileParser.BaseRealization.Helpers;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.Repository
{
    public class CommonRegistryRepository : IRepository<CommonRegistryKey, CommonRegistryTreeViewKey>
    {
        readonly HashSet<CommonRegistryKey> repository;
        /// <summary>
        /// Scratch set that GetTreeCollection fills and clears, so it is empty between calls.
        /// </summary>
        readonly HashSet<CommonRegistryKey> allRootsRepository = new HashSet<CommonRegistryKey>();
        readonly object lockObj = new object();
        int iii;

        public CommonRegistryRepository()
        {
            repository = new HashSet<CommonRegistryKey>();
        }

        public void AddRey(CommonRegistryKey key)
        {
            lock (lockObj)
            {
                repository.Add(key);
            }
        }

        public virtual IEnumerable<CommonRegistryKey> GetCollection()
        {
            // Returns the live set, so later AddRey calls show up in it.
            return repository;
        }

        public virtual IEnumerable<CommonRegistryTreeViewKey> GetTreeCollection()
        {
            foreach (var root in TakeRoots())
            {
                CreateAllRoots(root);
            }

            allRootsRepository.UnionWith(repository);

            var result = new HashSet<CommonRegistryTreeViewKey>();

            // Top-level nodes are keys with no parent and a non-empty path, such as the hive keys
            // CreateAllRoots adds.
            foreach (var item in allRootsRepository.Where(x => string.IsNullOrWhiteSpace(x.ParentRegistryKey) && !string.IsNullOrEmpty(x.FullPath)))
            {
                var root = new CommonRegistryTreeViewKey(item.FullPath) { IsRemove = item.IsRemove };
                root.AddRange(item.GetValues());
                result.Add(root);
            }

            BuildTree(result);
            // Clearing here lets the next call start from the repository alone.
            allRootsRepository.Clear();
            return result;
        }

        /// <summary>
        /// Keeps only keys that have no ancestor in the repository. Given A\B, A\BC and A\B\C,
        /// sorting by length visits A\B first, which removes A\B\C; A\BC stays because the match
        /// adds a trailing backslash. Only longer paths are removed, and those sort after index i,
        /// so the loop index stays valid.
        /// </summary>
        IEnumerable<CommonRegistryKey> TakeRoots()
        {
            var result = repository.OrderBy(el => el.FullPath.Length).ToList();

            for (int i = 0; i < result.Count; i++)
            {
                var fullPath = result[i].FullPath;
                var length = fullPath.Length;
                result.RemoveAll(el => el.FullPath.Length > length && el.FullPath.StartsWith(fullPath + "\\", StringComparison.Ordinal));
            }

            return result;
        }

        void BuildTree(IEnumerable<CommonRegistryTreeViewKey> rootValues)
        {
            // Keyed by the removal mark and FullPath, so a removed [-K] and an added [K] stay two
            // entries instead of colliding.
            var pathDictionary = allRootsRepository
                .Select(r =>
                            {
                                // The node copies the key's values and removal mark, and the mark
                                // then prefixes the dictionary key.
                                var k = new CommonRegistryTreeViewKey(r.FullPath) { IsRemove = r.IsRemove };
                                k.AddRange(r.GetValues());
                                return k;
                            })
                                .ToDictionary(k => k.KeyValue + k.FullPath);

            foreach (var rootValue in rootValues)
            {
                // Replaces each root's dictionary entry with the node given to the caller, so the
                // children attached below land in the returned objects.
                pathDictionary[rootValue.KeyValue + rootValue.FullPath] = rootValue;
            }

            foreach (var dictionaryItem in pathDictionary)
            {
                // Children go under the added parent, or under the removed one when only that exists.
                var parentPath = (pathDictionary.ContainsKey("+" + dictionaryItem.Value.ParentRegistryKey) ? "+" : "-") + dictionaryItem.Value.ParentRegistryKey;
                // Keys whose parent has no entry, such as the top-level ones, stay unattached.
                if (pathDictionary.ContainsKey(parentPath))
                {
                    pathDictionary[parentPath].AddKey(dictionaryItem.Value);
                }
            }
        }

        void CreateAllRoots(CommonRegistryKey value)
        {
            // For a parent path "HKLM\Software\X" this adds "HKLM", "HKLM\Software" and
            // "HKLM\Software\X" as plain keys. The split uses Path.DirectorySeparatorChar.
            var pathParts = value.ParentRegistryKey.Split(Path.DirectorySeparatorChar);
            var path = string.Empty;

            foreach (var item in pathParts)
            {
                path += item;
                allRootsRepository.Add(new CommonRegistryKey(path));
                path += "\\";
            }
        }
    }
}
