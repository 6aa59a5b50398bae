/*
 * Tests small helpers: hex conversion and masked comparison, SecureString comparison and character
 * checks, digit checks and random digit generation, null-aware dictionary lookup, and a temporary
 * file that deletes itself on dispose.
 */
using System.Collections.Generic;
using System.IO;
using Common.Utils;
using Xunit;

namespace Security.Tests.Common
{
    public class UtilsTests
    {
        [Fact]
        public void HexStringsConvertAndCompareUnderMask()
        {
            Assert.Equal("0AFF", HexUtils.ToHexString(new byte[] { 0x0A, 0xFF }));
            Assert.Equal(new byte[] { 0x0A, 0xFF }, HexUtils.FromHexString("0aFF"));
            // An odd-length hex string yields null rather than an exception.
            Assert.Null(HexUtils.FromHexString("ABC"));
            // Mask FF00 compares only the first byte: AB equals AB, while 12 against 34 is masked
            // out.
            Assert.True(HexUtils.AreEqual("AB12", "AB34", "FF00"));
            // Here the first byte differs (AB against AC), and the mask keeps that byte, so the
            // result is false.
            Assert.False(HexUtils.AreEqual("AB12", "AC12", "FF00"));
            // Without a mask the strings compare unequal even though FromHexString accepts either
            // case.
            Assert.False(HexUtils.AreEqual("0aff", "0AFF"));
        }

        [Fact]
        public void SecureStringsCompareByContent()
        {
            Assert.True(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString("1234"), StringUtils.ToSecureString("1234")));
            // Strings of different lengths are unequal, a null operand gives false instead of
            // throwing, and two empty strings are equal.
            Assert.False(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString("123"), StringUtils.ToSecureString("12")));
            Assert.False(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString("1234"), null));
            Assert.True(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString(""), StringUtils.ToSecureString("")));
            // A non-ASCII character before the digits must make the strings unequal and, at 157,
            // fail the digits-only check.
            Assert.False(StringUtils.IsSecureStringEqual(StringUtils.ToSecureString("1234"), StringUtils.ToSecureString("\u0131234")));
            Assert.True(StringUtils.SecureStringContainsOnly(StringUtils.ToSecureString("0451"), StringUtils.NumericalCharacters));
            Assert.False(StringUtils.SecureStringContainsOnly(StringUtils.ToSecureString("12a"), StringUtils.NumericalCharacters));
            Assert.False(StringUtils.SecureStringContainsOnly(StringUtils.ToSecureString("\u0131234"), StringUtils.NumericalCharacters));
        }

        [Fact]
        public void DigitsAreCheckedAndGenerated()
        {
            Assert.True(StringUtils.IsOnlyDigits("0123456789"));
            Assert.False(StringUtils.IsOnlyDigits("12 3"));
            // An empty string does not count as only digits.
            Assert.False(StringUtils.IsOnlyDigits(""));

            // Only the length and the digit content of the output are checked, not its randomness.
            var random = StringUtils.GenerateRandomNumbers(12);
            Assert.Equal(12, random.Length);
            Assert.True(StringUtils.IsOnlyDigits(random));
        }

        [Fact]
        public void ContainsKeyNotNullNeedsAValue()
        {
            var dictionary = new Dictionary<string, string> { { "a", "1" }, { "b", null } };
            Assert.True(CollectionUtils.ContainsKeyNotNull(dictionary, "a"));
            Assert.False(CollectionUtils.ContainsKeyNotNull(dictionary, "b"));
            // A null key gives false rather than an exception.
            Assert.False(CollectionUtils.ContainsKeyNotNull(dictionary, null));
        }

        [Fact]
        public void TemporaryFileIsRemovedOnDispose()
        {
            string path;
            // The path is captured inside the using block so it can be checked after Dispose has
            // removed the file.
            using (var file = TemporaryFile.CreateTemporaryFile(new byte[] { 1, 2, 3 }, ".bin"))
            {
                path = file.Path;
                Assert.EndsWith(".bin", path);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            }

            Assert.False(File.Exists(path));
            // Null content gives null instead of creating a file.
            Assert.Null(TemporaryFile.CreateTemporaryFile(null, ".bin"));
        }
    }
}
