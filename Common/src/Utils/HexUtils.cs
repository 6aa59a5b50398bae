/*
 * Converts between byte arrays and unprefixed hex strings, and compares hex strings either exactly
 * or under a bit mask. AreEqual decodes all three strings with FromHexString before applying the
 * mask.
 */
using System;

namespace Common.Utils
{
    public static class HexUtils
    {
        /// <summary>
        /// Convert byte array to its hex string representation (uppercase, no prefix).
        /// </summary>
        /// <param name="data">Data to be converted.</param>
        /// <returns>Hex string representation.</returns>
        public static string ToHexString(byte[] data)
        {
            // BitConverter yields "0A-FF" for {0x0A, 0xFF}; removing the dashes gives "0AFF" in
            // uppercase.
            return data != null ? BitConverter.ToString(data).Replace("-", "") : null;
        }

        /// <summary>
        /// Convert specified hex string to byte array.
        /// </summary>
        /// <param name="data">Hex string to be converted.</param>
        /// <returns>Byte array.</returns>
        public static byte[] FromHexString(string data)
        {
            // Null or odd-length input returns null rather than throwing.
            if (data != null && data.Length % 2 == 0)
            {
                var result = new byte[data.Length / 2];
                for (var i = 0; i < data.Length; )
                {
                    // Each two-character pair is parsed in base 16, and either letter case is
                    // accepted, so "0aFF" gives {0x0A, 0xFF}. A non-hex character makes
                    // Convert.ToByte throw.
                    result[i / 2] = Convert.ToByte(data.Substring(i, 2), 16);
                    i += 2;
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// <para>Compare two hex strings.</para>
        /// <para>Both hex strings must have the same length as well as optional mask.</para>
        /// </summary>
        /// <param name="data1">First string being compared.</param>
        /// <param name="data2">Second string being compared.</param>
        /// <param name="mask">Optional mask where '0' means ignore.</param>
        /// <returns>True if hex string values are the same (with mask applied).</returns>
        public static bool AreEqual(string data1, string data2, string mask = null)
        {
            if (mask == null)
            {
                // Without a mask this is an exact string comparison, so "0aff" and "0AFF" differ.
                return data1 == data2;
            }
            // All three strings must have the same, even length; otherwise the result is false.
            if (data1 != null && data2 != null && data1.Length == data2.Length && data1.Length == mask.Length && data1.Length % 2 == 0)
            {
                var bytes1 = FromHexString(data1);
                var bytes2 = FromHexString(data2);
                var maskBytes = FromHexString(mask);
                for (var i = 0; i < maskBytes.Length; i++)
                {
                    // The mask works per bit, not per character: a '0' hex digit ignores four
                    // bits. With data1 "AB12", data2 "AB34" and mask "FF00", 0xAB matches, and
                    // 0x12 & 0x00 equals 0x34 & 0x00, so the result is true.
                    if ((bytes1[i] & maskBytes[i]) != (bytes2[i] & maskBytes[i]))
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }
    }
}
