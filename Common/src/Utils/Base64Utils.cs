/*
 * Standard base64 text of byte arrays, as used for certificates in configuration tokens.
 */
using System;

namespace Common.Utils
{
    public static class Base64Utils
    {
        public static string Base64Encode(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        public static byte[] Base64Decode(string data)
        {
            return Convert.FromBase64String(data);
        }
    }
}
