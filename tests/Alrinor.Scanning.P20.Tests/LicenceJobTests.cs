/*
 * Runs the licence manager, feature manager, firmware package checks and version validator on a
 * plug-in started by PluginFixture. Each test gets a fresh plug-in in its own folder, and Restart
 * shows what survives in the persisted licence files. Package builds a firmware file containing a
 * logical header, one physical header, two padding bytes and a body. Seal fills in each header's
 * length and CRC, and can break either CRC on request.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.P20.LicenseManagement;
using Xunit;
using P = Alrinor.Scanning.P20.Persistency.Persistency;

namespace Alrinor.Scanning.P20.Tests
{
    public class LicenceJobTests : PluginFixture
    {
        [Theory]
        [InlineData("ABC")]                       // malformed: length
        [InlineData("0000-000000000")]            // malformed: character
        [InlineData("00000000000000")]            // decodes to no key type
        [InlineData("00000000000000000000")]
        [InlineData("3K7RQ9X2MP4TVA")]            // typed keys: wrong for this scanner
        [InlineData("H4X9Q2M7RT3KPW8Z5NVB")]
        public void KeysAreRefusedWithoutASerialKey(string key)
        {
            // Every refused key must leave the manager in its keyless state: no change event,
            // three empty key slots, an unknown scanner type and serial "0".
            var licence = Plugin.LicenseManager;
            int changes = 0;
            licence.LicenceChange += (s, e) => changes++;
            Assert.False(licence.ValidateLicenseKey(key));
            licence.SetLicenseKey(key);
            Assert.Equal(0, changes);
            Assert.Equal(new[] { "", "", "" }, licence.GetLicenceKeys());
            Assert.Equal(ScannerType.UNKNOWN, licence.ScannerType);
            Assert.Equal("0", licence.SerialNumber);
        }

        [Fact]
        public void MagicKeysAreAcceptedButWirelessOnlyInProduction()
        {
            var licence = Plugin.LicenseManager;
            int changes = 0;
            Plugin.FeatureManager.FeatureChange += (s, e) => changes++;
            // Each accepted text key raises one FeatureChange, so two keys give 2.
            foreach (var key in new[] { "end demo", "remove API license" })
            {
                Assert.True(licence.ValidateLicenseKey(key));
                licence.SetLicenseKey(key);
            }
            Assert.Equal(2, changes);

            // "disable wireless" is refused here and changes nothing: the count stays at 2,
            // wireless remains on and no feature manager file is written.
            Assert.False(licence.ValidateLicenseKey("disable wireless"));
            licence.SetLicenseKey("disable wireless");
            Assert.Equal(2, changes);
            Assert.True(Plugin.FeatureManager.HasWirelessConnections);
            Assert.False(File.Exists(Plugin.Licensing.PathFeatureManager));
        }

        [Fact]
        public void UnlockingKeyIsRefused()
        {
            Assert.False(Plugin.LicenseManager.ValidateUnlockingKey("0123456789"));
            Assert.False(Plugin.LicenseManager.ValidateUnlockingKey(""));
        }

        [Fact]
        public void IdentityComesFromTheBoardAndEquipmentNumberIsStoredInBothLicensingFolders()
        {
            var licence = Plugin.LicenseManager;
            Assert.Equal(0x0012D687UL, licence.GetUniqueId());
            licence.SetCurrentDate(new DateTime(2027, 3, 1, 8, 0, 0));
            // The board clock keeps running after it is set, so up to two seconds of drift are
            // allowed.
            Assert.InRange((Board.Clock - new DateTime(2027, 3, 1, 8, 0, 0)).TotalSeconds, 0, 2);
            Assert.InRange((licence.GetCurrentDate() - new DateTime(2027, 3, 1, 8, 0, 0)).TotalSeconds, 0, 2);

            licence.SetEquipmentNo("EQ-4711");
            licence.SetEquipmentNo("");                // an empty number is ignored
            foreach (var file in new[] { P.PathFactory, P.PathUser })
            {
                // The equipment number is read as 7 ASCII bytes, the length of "EQ-4711", from the
                // same fixed offset in the factory file and the user file.
                Assert.Equal("EQ-4711", Encoding.ASCII.GetString(File.ReadAllBytes(file), 13294, 7));
            }
            // After the restart the plug-in reads the number back from the files, which shows it
            // was persisted and not only held in memory.
            Restart();
            Assert.Equal("EQ-4711", Plugin.LicenseManager.EquipmentNumber);
        }

        [Fact]
        public void ClearedKeysLeaveTheLicenceFilesReadable()
        {
            // Clears application keys, one application key by number, option keys and the demo
            // flag, then restarts to check that the files written afterwards still load.
            Plugin.LicenseManager.ClearAllApplicationKeys();
            Plugin.Licensing.ClearApplicationKey(807280);
            Plugin.Licensing.ClearAllOptionKeys();
            Plugin.LicenseManager.ClearDemoFlag();
            Restart();
            Assert.Equal(new[] { "", "", "" }, Plugin.LicenseManager.GetLicenceKeys());
        }

        [Fact]
        public void WriteFilterIsLeftAloneWhenTheStoredSerialKeyIsInvalid()
        {
            // The write filter is switched off first, and the current request count is noted, so
            // only requests made during the restart are checked.
            ProcMan.WriteFilterEnabled = false;
            int seen = ProcMan.Requests.Count;
            // Puts the key straight into the persisted data and writes the file, so the restarted
            // plug-in finds an invalid serial key at start.
            P.Instance.data.serialNumberLicenseKey = "3K7RQ9X2MP4TVA";
            P.Instance.WritePersistenceFile();
            Restart();
            Assert.Equal(ScannerType.UNKNOWN, Plugin.LicenseManager.ScannerType);
            Assert.False(ProcMan.WriteFilterEnabled);
            Assert.Empty(ProcMan.Requests.Skip(seen));
        }

        [Fact]
        public void FeaturesReportTheDefaultsWithoutAKey()
        {
            var features = Plugin.FeatureManager;
            Assert.True(features.IsCameraSupported && features.IsMaxRangeSupported && features.HasWirelessConnections);
            Assert.Equal(120f, features.MaxRangeSupported);
            Assert.False(features.IsApiEnabledSupported || features.IsExtCameraSupported || features.HasCameraFilterV2 || features.DemoModeActive);
            Assert.False(features.HasBaseboard3);        // the board reports hardware version V1
            Assert.False(features.HasEpcRingBoard);
            string memTotal = File.ReadLines("/proc/meminfo").First();   // "MemTotal:  N kB": WMI's memory size on Mono
            // meminfo gives kB, and dividing by 1048576 (1024 × 1024) gives GB: for example,
            // 16777216 kB gives 16.0.
            Assert.Equal(long.Parse(memTotal.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1048576.0, features.TotalPhysicalMemoryInGB, 9);
            // One epc_ring entry among the two board types is enough to set HasEpcRingBoard.
            features.AngleRingBoardTypeAvailableEventHandler(new AngleRingBoardTypesMessage(
                new AngleRingBoardTypes(AngleRingBoardType.B_971_D1200383, AngleRingBoardType.epc_ring)));
            Assert.True(features.HasEpcRingBoard);
        }

        [Fact]
        public void FirmwareHeadersAreCheckedByTheirCrc()
        {
            var licence = Plugin.LicenseManager;
            // An intact package reports its version decoded from the build word: 2.3.45.
            Assert.Equal(Tuple.Create(true, new Version(2, 3, 45)), licence.CheckFirmwarePackage(Package(2, 3, 45, new DateTime(1999, 1, 1))));
            // Breaking either header's CRC makes the check fail and return no version.
            Assert.Equal(Tuple.Create(false, (Version)null), licence.CheckFirmwarePackage(Package(2, 3, 45, new DateTime(1999, 1, 1), corrupt: 1)));
            Assert.Equal(Tuple.Create(false, (Version)null), licence.CheckFirmwarePackage(Package(2, 3, 45, new DateTime(1999, 1, 1), corrupt: 2)));

            // an EPC angle-ring board needs firmware 2.2.0 or later: an older package is reported as 1.0.build
            Plugin.FeatureManager.AngleRingBoardTypeAvailableEventHandler(new AngleRingBoardTypesMessage(
                new AngleRingBoardTypes(AngleRingBoardType.epc_ring, AngleRingBoardType.epc_ring)));
            Assert.Equal(Tuple.Create(true, new Version(1, 0, 45)), licence.CheckFirmwarePackage(Package(2, 1, 45, new DateTime(1999, 1, 1))));
        }

        [Fact]
        public void FirmwareReleasedAfterTheMaintenanceDateIsRefused()
        {
            var licence = Plugin.LicenseManager;
            // The maintenance date is the older package's release day, and the newer package is
            // released one day later.
            string newer = Package(2, 4, 7, new DateTime(2000, 1, 2));
            string older = Package(2, 3, 45, new DateTime(2000, 1, 1));
            Assert.Equal(new DateTime(2000, 1, 1), licence.GetMaintenanceDate());
            // CheckFirmwarePackage looks only at the headers, so the newer package passes it while
            // validation and update refuse it.
            Assert.True(licence.CheckFirmwarePackage(newer).Item1);
            Assert.False(licence.ValidateFirmwarePackage(newer));
            Assert.False(licence.UpdateScanner(newer));

            Assert.True(licence.UpdateScanner(older));
            // An accepted update reaches the process manager asynchronously as an "UpdateSystem
            // <path>" request, so the test polls for it.
            Assert.True(WaitFor(() => ProcMan.Requests.Contains("UpdateSystem " + older)));
            Assert.DoesNotContain("UpdateSystem " + newer, ProcMan.Requests);
        }

        [Fact]
        public void VersionsAreValidatedAgainstTheShippedList()
        {
            // The loader version the base board reports must match the expected loader version,
            // which is 1.2.
            Assert.True(VersionValidator.Validate(Component.BaseboardLoader, Plugin.BaseBoard.GetLoaderVersion()));
            Assert.True(VersionValidator.Validate(Component.BaseboardRunware, new Version(3, 5)));
            Assert.False(VersionValidator.Validate(Component.BaseboardRunware, new Version(3, 6)));
            Assert.False(VersionValidator.Validate(Component.Sensorboard, new Version(3, 5)));
            Assert.Equal(new Version(1, 2), VersionValidator.GetExpectedVersion(Component.BaseboardLoader));
        }

        /// <summary>A package of one physical object; corrupt 1 breaks the logical header's CRC, 2 the physical one's.</summary>
        private static string Package(uint version, uint release, uint build, DateTime released, int corrupt = 0)
        {
            // Only the body length matters to the headers: the physical header records it and the
            // logical header records 0.
            byte[] body = Encoding.ASCII.GetBytes("P20 firmware image");
            var physical = Header("SBC", version, release, build, released, (uint)body.Length);
            // The physical header is sealed over its own bytes, and the logical header over the
            // whole logical object that contains it.
            Seal(physical, physical.GetObjectByteData, corrupt == 2);
            var logical = new LogObjHdrT { cmnHdr = Header("P20FW", version, release, build, released, 0), ulArticleNumber = 830000, unNumOfPhysicalObj = 1 };
            Seal(logical.cmnHdr, logical.GetObjectByteData, corrupt == 1);
            string path = Path.Combine(ScannerEnvironment.Instance.UserTempFolder, Path.GetRandomFileName());
            // File layout: logical object bytes, physical header bytes, two zero bytes, then the
            // body.
            File.WriteAllBytes(path, logical.GetObjectByteData().Concat(physical.GetObjectByteData()).Concat(new byte[2]).Concat(body).ToArray());
            return path;
        }

        private static CommonPhyHdrT Header(string name, uint version, uint release, uint build, DateTime released, uint bodyLength)
        {
            // The build word packs the version from bit 26, the release into bits 19 to 25 and the
            // build into the low 19 bits: 2.3.45 gives (2<<26)|(3<<19)|45 = 135790637. The native
            // name length 4 matches the four-character native name.
            return new CommonPhyHdrT
            {
                unType = 1, uiNameLength = (byte)name.Length, acName = Encoding.ASCII.GetBytes(name), ulBodyLength = bodyLength,
                ulBuild = (version << 26) | (release << 19) | build, uiNativeNameLength = 4, acNativeName = "Pxx\u00e9",
                uiReleaseDateDay = (byte)released.Day, uiReleaseDateMonth = (byte)released.Month, unReleaseDateYear = (ushort)released.Year
            };
        }

        /// <summary>Sets the header length and its CRC-16/ARC over the serialised header (CRC field still 0).</summary>
        private static void Seal(CommonPhyHdrT header, Func<byte[]> serialised, bool wrong)
        {
            // The length is set before the CRC is computed, so the CRC covers the final length
            // field.
            header.unHeaderLength = (ushort)serialised().Length;
            int crc = 0;
            foreach (byte b in serialised())
            {
                crc ^= b;
                // Reflected CRC with polynomial 0xA001 and initial value 0: each byte is XORed
                // into the low bits and then shifted out bit by bit.
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            // With wrong set, the lowest CRC bit is flipped, so the stored CRC no longer matches
            // the header.
            header.unHeaderCRC16 = (ushort)(crc ^ (wrong ? 1 : 0));
        }
    }
}
