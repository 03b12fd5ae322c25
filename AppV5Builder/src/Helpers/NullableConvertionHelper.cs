/*
 * Converts between nullable Guid and nullable ComGuid in both directions, passing null through
 * unchanged and otherwise wrapping or unwrapping the single value.
 */
using System;
using Lorvevo.LibV;
using Lorvevo.LibV.Data;

namespace AppV5Builder.Helpers
{
    class NullableConvertionHelper
    {
        public static ComGuid? GetComGuid(Guid? originalGuid)
        {
            if (!originalGuid.HasValue)
                return null;

            return new ComGuid(originalGuid.Value);
        }

        public static Guid? GetGuid(ComGuid? originalGuid)
        {
            if (!originalGuid.HasValue)
                return null;

            return originalGuid.Value.GetValidGuid();
        }
    }
}
