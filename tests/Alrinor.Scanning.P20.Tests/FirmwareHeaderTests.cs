/*
 * Checks the bytes that CommonPhyHdrT and LogObjHdrT produce in GetObjectByteData. The common
 * header is 40 bytes, little-endian, with the header CRC at POS_OF_HDRCRC16_NO_NAME. The name and
 * native name follow it, and the logical header's fields come after the common ones. The tests
 * also check how ResolveBuildNumber splits ulBuild into its bit fields.
 */
using System.Text;
using Alrinor.Scanning.P20.LicenseManagement;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class FirmwareHeaderTests
    {
        [Fact]
        public void HeaderCrcSitsAtItsFixedPositionWithoutName()
        {
            var header = new CommonPhyHdrT { unHeaderCRC16 = 0xBEEF, ulReserved2 = 7 };
            byte[] data = header.GetObjectByteData();
            Assert.Equal(0xEF, data[CommonPhyHdrT.POS_OF_HDRCRC16_NO_NAME]);
            // 0xBEEF is stored little-endian: 0xEF, then 0xBE.
            Assert.Equal(0xBE, data[CommonPhyHdrT.POS_OF_HDRCRC16_NO_NAME + 1]);
            Assert.Equal(40, data.Length);
        }

        [Fact]
        public void NamesAndLogicalHeaderAreAppended()
        {
            var header = new CommonPhyHdrT
            {
                uiNameLength = 3, acName = Encoding.ASCII.GetBytes("P20"),
                uiNativeNameLength = 2, acNativeName = "Ab"
            };
            var logical = new LogObjHdrT { cmnHdr = header, ulArticleNumber = 0x01020304, unNumOfPhysicalObj = 2 };
            byte[] common = header.GetObjectByteData();
            byte[] data = logical.GetObjectByteData();
            // 40 base bytes, 3 name bytes, and 4 bytes for the two-character native name.
            Assert.Equal(40 + 3 + 4, common.Length);
            Assert.Equal((byte)'P', common[9]);
            Assert.Equal(common.Length + 6, data.Length);
            // Right after the 47 common bytes: 0x01020304 as 4,3,2,1, then 2 as 2,0.
            Assert.Equal(new byte[] { 4, 3, 2, 1, 2, 0 }, new[] { data[47], data[48], data[49], data[50], data[51], data[52] });
        }

        [Fact]
        public void BuildNumberSplitsIntoItsFields()
        {
            ushort version, release, build;
            byte special, iteration;
            // Fields start at bits 26, 19, 16, 12 and 0, and ResolveBuildNumber must give each one
            // back.
            new CommonPhyHdrT { ulBuild = (5u << 26) | (12u << 19) | (3u << 16) | (9u << 12) | 0x123 }
                .ResolveBuildNumber(out version, out release, out special, out iteration, out build);
            Assert.Equal(new[] { 5, 12, 3, 9, 0x123 }, new int[] { version, release, special, iteration, build });
        }
    }
}
