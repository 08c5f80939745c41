// Stand-in for the framework's ScannerEnvironment: the scanner's folders, here under one root folder
// (the host's working directory unless the host or a test chooses another).
using System;
using System.IO;

namespace Alrinor.Scanning
{
    public class ScannerEnvironment
    {
        private static ScannerEnvironment instance;

        private ScannerEnvironment(string root)
        {
            Func<string, string> folder = name => Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            LogFolder = folder("Log");
            DataFolder = folder("Data");
            FactoryLicensingFolder = folder("Licensing/Factory");
            UserLicensingFolder = folder("Licensing/User");
            FactoryMachineConfigFolder = folder("MachineConfig/Factory");
            UserMachineConfigFolder = folder("MachineConfig/User");
            UserConfigFolder = folder("Config");
            UserTempFolder = folder("Temp");
            WinImageVersion = new Version(1, 0, 0, 0);
        }

        public static ScannerEnvironment Instance
        {
            get { return instance ?? (instance = new ScannerEnvironment(Directory.GetCurrentDirectory())); }
        }

        /// <summary>Puts the scanner's folders under <paramref name="root"/> (host and tests).</summary>
        public static void Initialize(string root)
        {
            instance = new ScannerEnvironment(root);
        }

        public string LogFolder { get; private set; }
        public string DataFolder { get; private set; }
        public string FactoryLicensingFolder { get; private set; }
        public string UserLicensingFolder { get; private set; }
        public string FactoryMachineConfigFolder { get; private set; }
        public string UserMachineConfigFolder { get; private set; }
        public string UserConfigFolder { get; private set; }
        public string UserTempFolder { get; private set; }
        public Version WinImageVersion { get; private set; }
    }
}
