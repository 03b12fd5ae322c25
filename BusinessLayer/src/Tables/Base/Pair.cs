/*
 * Combines two values into one key whose equality and hash both come from the two parts, so equal
 * pairs always hash alike. A null part compares and hashes through the default comparers.
 */
using System.Collections.Generic;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Composite table key: two pairs are equal when both parts are equal.
    /// </summary>
    internal class Pair<T1, T2>
    {
        public T1 First { get; private set; }
        public T2 Second { get; private set; }

        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public override bool Equals(object obj)
        {
            return obj is Pair<T1, T2> other && EqualityComparer<T1>.Default.Equals(First, other.First) && EqualityComparer<T2>.Default.Equals(Second, other.Second);
        }

        public override int GetHashCode()
        {
            // Order matters: part hashes 1 and 2 give 1*397^2 = 399, while swapped they give
            // 2*397^1 = 795.
            return (EqualityComparer<T1>.Default.GetHashCode(First) * 397) ^ EqualityComparer<T2>.Default.GetHashCode(Second);
        }

        public override string ToString()
        {
            return First + " " + Second;
        }
    }
}
