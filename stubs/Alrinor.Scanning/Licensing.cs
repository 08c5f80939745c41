// Stand-in for the framework's licence contract: the scanner types a licence names and the licence manager
// the host calls.
using System;
using System.Collections.Generic;

namespace Alrinor.Scanning
{
    public enum ScannerType
    {
        UNKNOWN = 0, HDS6100 = 1, HDS6200 = 2, HDS6150 = 3, P15 = 4, HDSPX0 = 5, HDS7000 = 6, HDS7100 = 7, P40 = 8,
        HDS7000FA = 9, HDS6000FA = 10, HDS6100FA = 11, Dev = 12
    }

    public interface ILicenseManager
    {
        bool ValidateLicenseKey(string key);

        void SetLicenseKey(string key);

        void ClearAllApplicationKeys();

        List<string> GetLicenceKeys();

        void ClearDemoFlag();

        DateTime GetMaintenanceDate();

        Tuple<bool, Version> CheckFirmwarePackage(string pathToPackage);

        bool ValidateFirmwarePackage(string pathToPackage);

        bool UpdateScanner(string pathToPackage);

        string AppsVersionInfo { get; }

        Version OverAllFwPackageVersionInfo { get; }

        string SerialNumber { get; }

        ScannerType ScannerType { get; }

        string EquipmentNumber { get; }

        void SetEquipmentNo(string equipmentNo);

        DateTime GetCurrentDate();

        void SetCurrentDate(DateTime dateTime);

        ulong GetUniqueId();

        bool DemoModeActive { get; }

        bool ProductionModeActive { get; }

        bool ValidateBaseboardVersion();

        bool ValidateUnlockingKey(string key);

        event EventHandler LicenceChange;
    }
}
