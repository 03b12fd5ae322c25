/*
 * Holds two ComGuid identifiers and a Separators array shared across all instances.
 */
using Lorvevo.LibV.Data;

namespace Helpers
{
  internal sealed class ComGuidPair2
  {
    public ComGuid FirstId;

    public ComGuid SecondId;

    internal static char[] Separators;

    public ComGuidPair2()
    {
    }
  }
}
