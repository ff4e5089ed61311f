/*
 * Checks TotpHelper.TryCompute against fixed codes at a pinned instant, for three inputs: an
 * otpauth URI carrying digits, algorithm and a Base32 secret, a bare spaced Base32 secret that
 * falls back to six digits, and a string that does not parse.
 */
using System;
using System.Text;
using Obdavex.Util;
using OtpNet;
using Xunit;

namespace Obdavex.Tests
{
    /// <summary>An item's one-time code, as its TOTP field shows it.</summary>
    public class TotpHelperTests
    {
        // RFC 6238 appendix B: the seed of each hash is the ASCII digits repeated to its length.
        [Theory]
        [InlineData("SHA1", 20, 59L, "94287082")]
        [InlineData("SHA256", 32, 59L, "46119246")]
        [InlineData("SHA512", 64, 59L, "90693936")]
        public void OtpauthSecretGivesTheRfc6238Code(string algorithm, int seedLength, long unixTime, string expected)
        {
            var seed = Encoding.ASCII.GetBytes("1234567890123456789012345678901234567890123456789012345678901234".Substring(0, seedLength));
            var uri = $"otpauth://totp/Example:alice?secret={Base32Encoding.ToString(seed)}&digits=8&algorithm={algorithm}";

            Assert.True(TotpHelper.TryCompute(uri, out var code, out var secondsLeft, DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime));
            Assert.Equal(expected, code);
            // At 59 seconds, 59 % 30 = 29 seconds of the 30-second step have gone, so 1 second
            // remains.
            Assert.Equal(30 - (int)(unixTime % 30), secondsLeft);
        }

        [Fact]
        public void BareSecretGivesSixDigitsAndBadSecretNone()
        {
            Assert.True(TotpHelper.TryCompute("GEZD GNBV GY3T QOJQ GEZD GNBV GY3T QOJQ", out var code, out _, DateTimeOffset.FromUnixTimeSeconds(59).UtcDateTime));
            // This matches the last six digits of the SHA1 row's eight-digit code at the same
            // instant.
            Assert.Equal("287082", code);
            Assert.False(TotpHelper.TryCompute("not base32!", out code, out _));
            // A failed parse still sets the code, to the empty string rather than to null.
            Assert.Equal(string.Empty, code);
        }
    }
}
