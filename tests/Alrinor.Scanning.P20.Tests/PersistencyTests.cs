/*
 * Writes persisted licence data to the factory and user folders and reads it back into a fresh
 * structure. The marshalled layout has a fixed size of 13804 bytes, and reloading sets the header
 * version to 1.
 */
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using P = Alrinor.Scanning.P20.Persistency.Persistency;

namespace Alrinor.Scanning.P20.Tests
{
    public class PersistencyTests
    {
        [Fact]
        public void PersistDataIsWrittenToBothFoldersAndReadBack()
        {
            ScannerEnvironment.Initialize(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            var persistency = P.Instance;
            persistency.ReloadPersistenceFile();
            // The marshalled structure has a fixed byte size, so any change to a field's size or
            // count changes this value.
            Assert.Equal(13804, Marshal.SizeOf(persistency.data));
            Assert.True(File.Exists(P.PathFactory));
            Assert.True(File.Exists(P.PathUser));

            persistency.data.serialNumber = 1234567;
            persistency.data.maintenanceLicenseKey = "MAINTENANCE";
            persistency.data.optionLicenseKeys[3] = "OPTION3";
            persistency.data.countOptionLicenseKeys = 4;
            persistency.WritePersistenceFile();
            // Replacing the data with an empty structure ensures the values asserted below can
            // only come from the file.
            persistency.data = new P.PersistData();

            persistency.ReloadPersistenceFile();
            Assert.Equal(1234567UL, persistency.data.serialNumber);
            Assert.Equal("MAINTENANCE", persistency.data.maintenanceLicenseKey);
            Assert.Equal("OPTION3", (string)persistency.data.optionLicenseKeys[3]);
            Assert.Equal(1UL, persistency.data.versionPersistenceHeader);
        }
    }
}
