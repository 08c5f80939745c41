// Stand-in for what the scanner's Windows image holds for its display panel: the Tsharc touch controller's driver
// parameters in the registry (Mono's registry, kept beside the host's folders), its calibration tool hwincal, the
// touch test program and the LCD's VCOM test screen, as shell scripts where Mono starts the Windows paths the code
// names: "C:\Program Files\Tsharc\hwincal" in the working folder (Mono looks the name up as written and runs
// C:/Program Files/Tsharc/hwincal), "C:\Utils\*.exe" as /Utils/*.exe (Mono drops the drive of a shell-executed file).
// The calibration tool stores its calibration in the working folder (touch-calibration); the touch test passes (exit
// code 0) only on a calibrated panel; the VCOM screen shows its pattern until it is killed.
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Alrinor.Scanning.Host
{
    public static class PanelTools
    {
        public const string CalibrationFile = "touch-calibration";

        /// <summary>Installs the driver's registry key and the tools for a plug-in that runs in the current folder.</summary>
        public static void Install()
        {
            System.Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.GetFullPath("registry"));
            using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\ControlSet001\services\Tsharcu\parameters"))
                key.SetValue("EEEnable", 1);   // the controller keeps its calibration in its EEPROM
            string calibrate = "echo \"$*\" > " + CalibrationFile + "\n";
            Tool(@"C:\Program Files\Tsharc\hwincal", calibrate);
            Tool("C:/Program Files/Tsharc/hwincal", calibrate);
            Tool("/Utils/TouchTest.exe", "test -f " + CalibrationFile + "\n");
            Tool("/Utils/VcomScreen.exe", "exec sleep 600\n");
        }

        private static void Tool(string path, string script)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, "#!/bin/sh\n" + script);
            chmod(path, 0x1ED);   // rwxr-xr-x
        }

        [DllImport("libc")] private static extern int chmod(string path, int mode);
    }
}
