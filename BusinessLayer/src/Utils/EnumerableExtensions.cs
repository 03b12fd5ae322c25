/*
 * Extension that returns true both for a null sequence and for one with no elements.
 */
using System.Collections.Generic;
using System.Linq;

namespace BusinessLayer.Utils
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpry<T>(this IEnumerable<T> obj)
        {
            if (obj == null)
                return true;
            if (!obj.Any())
                return true;
            return false;
        }
    }
}
