/*
 * Checks key decoding on its own: return code 2 for malformed keys, 1 for well-formed keys with no
 * type or for reading fields before any key is set, and conversion of the decoder's start constant
 * to a calendar date. Every refused key is also rejected by the second decoder.
 */
using Alrinor.Scanning.P20.LicenseManagement;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class LicenseKeyDecodingTests
    {
        [Theory]
        [InlineData("ABC", 2)]                  // neither 14 nor 20 characters
        [InlineData("0000-000000000", 2)]       // character outside 0-9/A-Z
        [InlineData("ZZZZZ000000000", 2)]       // a 5-character group above 24 bits
        [InlineData("00000ZZZZZ0000", 2)]
        [InlineData("00000000000000", 1)]       // well formed, but no key type
        [InlineData("00000000000000000000", 1)]
        public void MalformedAndUnknownKeysAreRefused(string key, int expectedReturnCode)
        {
            var mapKey = new MapKey();
            // The return code separates malformed keys (2) from keys that decode but carry no type
            // (1).
            Assert.Equal(expectedReturnCode, mapKey.SetLicenseKey(key));
            Assert.False(new TPS1200SystemDecoder().DecodeLicense(key));
        }

        [Fact]
        public void FieldsAreRefusedBeforeAKeyIsSet()
        {
            var mapKey = new MapKey();
            var type = SecurityKeyType.LOD_INVALID_SEC_KEY;
            ulong number = 0;
            ushort day = 0;
            Assert.Equal(1, mapKey.GetKeyType(ref type));
            Assert.Equal(1, mapKey.GetSensorSerialNumber(ref number));
            Assert.Equal(1, mapKey.GetProcBoardNo(ref number));
            Assert.Equal(1, mapKey.GetExpireDay(ref day));
        }

        [Fact]
        public void ModifiedJulianDateConvertsToGregorian()
        {
            int year, month, day;
            // The decoder's start-time constant converts to the asserted year, month and day.
            TPS1200SystemDecoder.ModifiedJulianDateToGregorianDate(TPS1200SystemDecoder.LOD_MODJUL_SEC_KEY_START_TIME, out year, out month, out day);
            Assert.Equal(new[] { 2002, 1, 1 }, new[] { year, month, day });
        }
    }
}
