/*
 * Lazily re-yields any sequence and checks the token before each element is handed out, so
 * cancelling ends the enumeration with OperationCanceledException at the next item.
 */
using System.Collections.Generic;
using System.Threading;

namespace VALVINEX.Common.RegistryFileParser.BaseRealization.Helpers
{
    public static class CancelExtention
    {
        public static IEnumerable<T> WithCancellation<T>(
            this IEnumerable<T> en, CancellationToken token)
        {
            foreach (var item in en)
            {
                token.ThrowIfCancellationRequested();

                yield return item;
            }
        }
    }
}
