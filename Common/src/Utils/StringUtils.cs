/*
 * Helpers for SecureString comparison and character checks, plus digit tests and random digit
 * strings. ProcessSecureString is the core: it decodes a SecureString into an unmanaged BSTR and
 * encodes its characters as UTF-8 into a pinned byte array. It then runs a callback
 * on that array and afterwards zeroes the array and frees the BSTR with zeroing.
 * IsSecureStringEqual and SecureStringContainsOnly do all their work inside such callbacks, so
 * plain copies of the secret exist only while the callback runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Security;

namespace Common.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// Character set with numbers.
        /// </summary>
        public static readonly ImmutableList<char> NumericalCharacters = new List<char>
        {
            '0',
            '1',
            '2',
            '3',
            '4',
            '5',
            '6',
            '7',
            '8',
            '9',
        }.ToImmutableList();

        // Zero memory functions provided by Windows
        [DllImport("kernel32.dll", EntryPoint = "ZeroMemory")]
        private static extern void ZeroMemory(IntPtr dst, UIntPtr length);


        /// <summary>
        /// Perform comparison between two SecureStrings.
        /// </summary>
        /// <param name="s1">First string.</param>
        /// <param name="s2">Second string.</param>
        /// <returns>True when both strings are equal or both are null.</returns>
        public static bool IsSecureStringEqual(SecureString s1, SecureString s2)
        {
            if (s1 != null && s2 != null)
            {
                // The calls are nested so both decoded arrays exist at the same time. The loop
                // visits every index of the first array instead of returning at the first
                // mismatch, and the bs2.Length guard covers a shorter second value. For "123"
                // against "12", lengthEqual is false and index 2 hits the guard, so the result is
                // false.
                return ProcessSecureString(s1, bs1 => ProcessSecureString(s2, bs2 =>
                {
                    var lengthEqual = bs1.Length == bs2.Length;
                    var valuesEqual = true;
                    for (int i = 0; i < bs1.Length; i++)
                    {
                        if (bs2.Length <= i || bs1[i] != bs2[i])
                        {
                            valuesEqual = false;
                        }
                    }

                    return lengthEqual && valuesEqual;
                }));
            }

            // Reached when at least one argument is null: both null gives true, exactly one null
            // gives false.
            return s1 == null && s2 == null;
        }

        /// <summary>
        /// Check that SecureString contains only allowed characters.
        /// </summary>
        /// <param name="s">String argument to be checked.</param>
        /// <param name="allowedCharacters">Characters that are allowed.</param>
        /// <returns>True when SecureString contains only allowed characters</returns>
        public static bool SecureStringContainsOnly(SecureString s, ImmutableList<char> allowedCharacters)
        {
            // A null or empty value never qualifies, even though an empty string contains no
            // disallowed characters.
            if (s == null || s.Length == 0)
            {
                return false;
            }
            return ProcessSecureString(s, bytes =>
            {
                if (bytes == null || bytes.Length == 0)
                {
                    throw new FormatException("Invalid bytes in SecureString");
                }
                for (var i = 0; i < bytes.Length; i++)
                {
                    // Each stored byte is widened back to char for the lookup. With
                    // NumericalCharacters, "12a" fails at 'a' and returns false.
                    if (!allowedCharacters.Contains((char)bytes[i]))
                    {
                        return false;
                    }
                }

                return true;
            });
        }

        /// <summary>
        /// Convert string to SecureString.
        /// </summary>
        /// <param name="s">String to convert.</param>
        /// <returns>SecureString</returns>
        public static SecureString ToSecureString(string s)
        {
            var secureString = new SecureString();
            // s must not be null, since enumerating a null string throws.
            foreach (var ch in s)
            {
                secureString.AppendChar(ch);
            }

            return secureString;
        }

        /// <summary>
        /// Runs func on a temporary byte copy of s and returns its result. The array is cleared in
        /// the finally block, so func must not keep a reference to it.
        /// </summary>
        public static unsafe T ProcessSecureString<T>(SecureString s, Func<byte[], T> func)
        {
            IntPtr ptr = IntPtr.Zero;
            byte[] b = null;
            GCHandle pinnedArray = default(GCHandle);

            try
            {
                // Decrypt SecureString
                ptr = Marshal.SecureStringToBSTR(s);

                // Convert characters from SecureString to UTF-8 bytes, one byte for each ASCII
                // character, so "42" becomes {0x34, 0x32}, while other characters keep all their
                // bits.
                var chars = (char*)ptr.ToPointer();
                b = new byte[Encoding.UTF8.GetByteCount(chars, s.Length)];
                // Pinning stops the garbage collector from moving the array, so no stray copy of
                // the secret is left behind before it is zeroed.
                pinnedArray = GCHandle.Alloc(b, GCHandleType.Pinned);
                Encoding.UTF8.GetBytes(chars, s.Length, (byte*)pinnedArray.AddrOfPinnedObject(), b.Length);

                return func(b);
            }
            finally
            {
                // Clear byte array
                if (b != null)
                {
                    // Runs even when func throws, clearing the managed copy.
                    for (var i = 0; i < b.Length; i++)
                    {
                        b[i] = 0;
                    }
                }

                pinnedArray.Free();

                // Clear decrypted string
                if (ptr != IntPtr.Zero)
                {
                    // Clears the first s.Length bytes of the BSTR; ZeroFreeBSTR then zeroes the
                    // buffer and releases it.
                    for (int i = 0; i < s.Length; i++)
                    {
                        Marshal.WriteByte(ptr, i, 0);
                    }

                    Marshal.ZeroFreeBSTR(ptr);
                }
            }
        }

        /// <summary>
        /// Same decode, copy and clear steps as the generic overload, for callbacks that return
        /// nothing.
        /// </summary>
        public static unsafe void ProcessSecureString(SecureString s, Action<byte[]> func)
        {
            IntPtr ptr = IntPtr.Zero;
            byte[] b = null;
            GCHandle pinnedArray = default(GCHandle);

            try
            {
                // Decrypt SecureString
                ptr = Marshal.SecureStringToBSTR(s);

                // Convert characters from SecureString to UTF-8 bytes
                var chars = (char*)ptr.ToPointer();
                b = new byte[Encoding.UTF8.GetByteCount(chars, s.Length)];
                pinnedArray = GCHandle.Alloc(b, GCHandleType.Pinned);
                Encoding.UTF8.GetBytes(chars, s.Length, (byte*)pinnedArray.AddrOfPinnedObject(), b.Length);

                func(b);
            }
            finally
            {
                // Clear byte array
                if (b != null)
                {
                    for (var i = 0; i < b.Length; i++)
                    {
                        b[i] = 0;
                    }
                }

                pinnedArray.Free();

                // Clear decrypted string
                if (ptr != IntPtr.Zero)
                {
                    for (int i = 0; i < s.Length; i++)
                    {
                        Marshal.WriteByte(ptr, i, 0);
                    }

                    Marshal.ZeroFreeBSTR(ptr);
                }
            }
        }

        /// <summary>
        /// Check if the given string contains only digits.
        /// </summary>
        /// <param name="s">String to check.</param>
        /// <returns>True of the given string contains only digits, false otherwise.</returns>
        public static bool IsOnlyDigits(string s)
        {
            if (s != null && s.Length > 0)
            {
                var containsOnlyDigits = true;
                foreach (var ch in s)
                {
                    // Only ASCII '0' to '9' pass, so other Unicode digits that char.IsDigit would
                    // accept are rejected. Null or empty input gives false.
                    if (ch < '0' || ch > '9')
                    {
                        containsOnlyDigits = false;
                        break;
                    }
                }

                return containsOnlyDigits;
            }

            return false;
        }

        /// <summary>
        /// Generate random string consisting of numbers with specified length.
        /// </summary>
        /// <param name="length">Expected length of generated string.</param>
        /// <returns>Resulting string of specified length.</returns>
        public static string GenerateRandomNumbers(int length)
        {
            var result = new StringBuilder();
            // SecureRandom supplies cryptographically strong values for the digits.
            var random = new SecureRandom();
            for (var i = 0; i < length; i++)
            {
                // Next(10) yields 0 to 9, and each position is drawn independently, so leading
                // zeros stay. A length of 6 can give "004917", and zero or a negative length gives
                // "".
                result.Append(random.Next(10));
            }

            return result.ToString();
        }
    }
}
