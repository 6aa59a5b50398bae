/*
 * Compares byte arrays by content, so that equal arrays find the same dictionary entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace Common.Utils
{
    public class ByteArrayComparer : IEqualityComparer<byte[]>
    {
        public bool Equals(byte[] x, byte[] y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }

            return x.SequenceEqual(y);
        }

        public int GetHashCode(byte[] obj)
        {
            var hash = 17;
            foreach (var b in obj)
            {
                hash = hash * 31 + b;
            }

            return hash;
        }
    }
}
