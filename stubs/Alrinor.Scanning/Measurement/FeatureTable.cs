// Stand-in for the framework's feature tables (Alrinor.Scanning.Measurement): what each scanner model offers,
// one table per scanner type; UNKNOWN (no licence installed) has the plain P20 scanner's table.
using System;
using System.Collections.Generic;

namespace Alrinor.Scanning.Measurement
{
    public interface IFeatureTable
    {
        bool IsProductionType { get; }

        Version MinVersionForCameraFilterV2 { get; }

        Version MinVersionForMetalCoatedPrism { get; }

        Version MinVersionForEpcRingBoard { get; }

        bool IsCameraSupported { get; }

        Distance MaxRangeSupported { get; }

        bool IsMaxRangeSupported { get; }

        bool IsCheckAndAdjustSupported { get; }

        bool ResectionSetupMethodSupported { get; }

        bool SetAzimuthSetMethodSupported { get; }

        bool HasFiberLaser { get; }

        bool HasApiEnabled { get; }

        string WifiAndBtDefaultPrefix { get; }
    }

    public static class FeatureTableHelper
    {
        private class FeatureTable : IFeatureTable
        {
            // range: the model's range in metres; limited: scans are cut at that range (short-range models)
            public FeatureTable(string prefix, double range, bool limited, bool camera, bool surveying, bool fiberLaser, bool api)
            {
                WifiAndBtDefaultPrefix = prefix;
                MaxRangeSupported = Distance.FromMeters(range);
                IsMaxRangeSupported = !limited;
                IsCameraSupported = camera;
                IsCheckAndAdjustSupported = ResectionSetupMethodSupported = SetAzimuthSetMethodSupported = surveying;
                HasFiberLaser = fiberLaser;
                HasApiEnabled = api;
            }

            public bool IsProductionType { get { return false; } }
            public Version MinVersionForCameraFilterV2 { get { return new Version(2, 0, 0); } }
            public Version MinVersionForMetalCoatedPrism { get { return new Version(2, 1, 0); } }
            public Version MinVersionForEpcRingBoard { get { return new Version(2, 2, 0); } }
            public bool IsCameraSupported { get; private set; }
            public Distance MaxRangeSupported { get; private set; }
            public bool IsMaxRangeSupported { get; private set; }
            public bool IsCheckAndAdjustSupported { get; private set; }
            public bool ResectionSetupMethodSupported { get; private set; }
            public bool SetAzimuthSetMethodSupported { get; private set; }
            public bool HasFiberLaser { get; private set; }
            public bool HasApiEnabled { get; private set; }
            public string WifiAndBtDefaultPrefix { get; private set; }
        }

        private static readonly Dictionary<ScannerType, IFeatureTable> Tables = new Dictionary<ScannerType, IFeatureTable>
        {
            //                                              prefix  range  limited camera surveying fiber  api
            { ScannerType.UNKNOWN,   new FeatureTable("P20",   120, false, true,  false, false, false) },
            { ScannerType.HDS6100,   new FeatureTable("P20",   120, false, true,  true,  false, false) },
            { ScannerType.HDS6200,   new FeatureTable("P20",   120, false, true,  true,  false, false) },
            { ScannerType.HDS6150,   new FeatureTable("P15",    40, true,  true,  true,  false, false) },
            { ScannerType.P15,       new FeatureTable("P15",    40, true,  false, false, false, true) },
            { ScannerType.HDSPX0,    new FeatureTable("PX0",   120, false, true,  true,  false, false) },
            { ScannerType.HDS7000,   new FeatureTable("P30",   270, false, true,  true,  true,  false) },
            { ScannerType.HDS7100,   new FeatureTable("P40",   270, false, true,  true,  true,  false) },
            { ScannerType.P40,       new FeatureTable("P40",   270, false, false, false, true,  true) },
            { ScannerType.HDS7000FA, new FeatureTable("P50",  1000, false, true,  true,  true,  false) },
            { ScannerType.HDS6000FA, new FeatureTable("P1X",    40, true,  true,  true,  false, false) },
            { ScannerType.HDS6100FA, new FeatureTable("P16",    40, true,  true,  true,  false, false) },
            { ScannerType.Dev,       new FeatureTable("DEV",  1000, false, true,  true,  false, true) },
        };

        public static IFeatureTable Get(ScannerType scannerType)
        {
            return Tables[scannerType];
        }
    }
}
