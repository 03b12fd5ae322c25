/*
 * Reshapes the base collection for output. Keys with values are returned as they are. A key
 * without values is kept only if no other key names it as parent, and then as a new key carrying
 * just its path and removal mark. The token from the constructor is passed to WithCancellation for
 * the scan.
 */
using System.Collections.Generic;
using System.Linq;
using VALVINEX.Common.RegistryParser.DataModel.RegistryKeyBase;
using VALVINEX.CommonRegistryFileParser.BaseRealization.Repository;
using VALVINEX.Common.RegistryFileParser.BaseRealization.Helpers;
using System.Threading;

namespace VALVINEX.CommonRegistryFileParser.BaseRealization.Repository
{
    public class MsiEditorRegistryRepository : CommonRegistryRepository
    {
        private CancellationToken token;

        public MsiEditorRegistryRepository(CancellationToken token)
        {
            this.token = token;
        }

        public override IEnumerable<CommonRegistryKey> GetCollection()
        {
            // For each key without values, the whole set is searched again for a child, so the
            // work grows with the square of the key count.
            var emptyLeafKeys = base.GetCollection()
                .WithCancellation(token)
                .Where(item => !item.GetValues().Any())
                .Where(item => base.GetCollection()
                    .Where(it => !it.FullPath.Equals(item.FullPath))
                    .FirstOrDefault(t => t.ParentRegistryKey.Equals(item.FullPath)) == null)
                .Select(item => new CommonRegistryKey(item.FullPath) { IsRemove = item.IsRemove })
                .ToList();

            // Empty leaf keys come first, followed by every key that has values.
            return emptyLeafKeys.Concat(base.GetCollection().Where(t => t.GetValues().Any()));
        }
    }
}
