// Stand-in for the host application that loads the plug-in: it creates the device stand-ins, the scanner's
// folders and the plug-in, runs the one job named on its command line and prints the result.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.P20;
using Alrinor.Scanning.P20.Kinematic;
using Alrinor.Scanning.P20.Lancero;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        private static readonly Dictionary<string, Action<string[]>> Jobs = new Dictionary<string, Action<string[]>>
        {
            { "beep", Beep },
            { "plummet", Plummet },
            { "accel", Accel },
            { "baseboard", BaseBoardInfo },
            { "bt", Bluetooth },
            { "licence", Licence },
            { "features", Features },
            { "identity", Identity },
            { "firmware", Firmware },
            { "power", Power },
            { "sensor", SensorInfo },
            { "pointer", Pointer },
            { "angles", Angles },
            { "tilt", TiltJob },
            { "temperature", Temperatures },
            { "motor", Motor },
            { "pps", Pps },
            { "sync", Sync },
            { "geocom", GeoCom },
            { "init", Init },
            { "home", Home },
            { "move", Move },
            { "direction", Direction },
            { "rotate", Rotate },
            { "distance", DistanceJob },
            { "nadir", Nadir },
            { "hwrev", HardwareRevision },
            { "override", Override },
            { "tilt-index", TiltIndex },
            { "scan", Scan },
            { "display", Display },
            { "touch", Touch },
            { "assembly", AssemblyService },
            { "image", Image },
            { "live-image", LiveImage },
            { "measure-color", MeasureColor },
            { "white-balance", WhiteBalance },
            { "extcam", ExtCam },
        };

        private static string callerFolder;
        private static BaseBoardDevice board;
        private static BluetoothModuleDevice btModule;
        private static SensorBoardDevice sensorBoard;
        private static VectorCameraDevice camera;
        private static ProcManService procMan;
        private static P20SensorPlugin plugin;

        private static int Main(string[] args)
        {
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            if (args.Length == 0 || !Jobs.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: p20host JOB [ARGS]; jobs: " + string.Join(", ", Jobs.Keys));
                return 2;
            }

            // The scanner's folders and serial-port links live in .p20host below the caller's folder.
            callerFolder = Environment.CurrentDirectory;
            string home = Directory.CreateDirectory(Path.Combine(callerFolder, ".p20host")).FullName;
            Environment.CurrentDirectory = home;
            ScannerEnvironment.Initialize(home);
            PanelTools.Install();
            string calibration = Path.Combine(ScannerEnvironment.Instance.FactoryMachineConfigFolder, "kinParams.bin");
            if (!File.Exists(calibration))   // the scanner's factory calibration
                KinParams.WriteParamsToFile(new KinParams { ElevationOffset = 0.0003, ElevationOffsetPerDegree = 1e-6, RangeOffset = 0.0015, CameraOffset = 0.1 }, calibration);
            try
            {
                using (board = new BaseBoardDevice())
                using (btModule = new BluetoothModuleDevice(() => board[BaseBoardDevice.RegBluetoothEnable] != 0))
                using (sensorBoard = new SensorBoardDevice())
                using (procMan = new ProcManService())
                using (plugin = new P20SensorPlugin(new LanceroDriver(sensorBoard), camera = new VectorCameraDevice()))
                {
                    camera.LookThrough(sensorBoard, () => plugin.KinModule.CorrectionParameters.CameraOffset);
                    CanonCameraDevice.Camera.MountOn(sensorBoard);
                    WaitQuiet();   // the start's power-source reads are over before the job runs
                    int seen = board.Received.Count;
                    try
                    {
                        Jobs[args[0]](args.Skip(1).ToArray());
                    }
                    finally
                    {
                        var frames = board.Received.Skip(seen).ToList();
                        if (frames.Count > 0) Console.WriteLine("base board received: " + string.Join(" ", frames));
                        if (btModule.Received.Count > 0) Console.WriteLine("bluetooth module received: " + string.Join(" ", btModule.Received));
                        if (procMan.Requests.Count > 0) Console.WriteLine("procman received: " + string.Join("; ", procMan.Requests));
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("{0}: {1}", args[0], e.Message);
                return 1;
            }
        }

        /// <summary>Waits until the base board has received nothing for 700 ms (at most 10 s).</summary>
        private static void WaitQuiet()
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            for (int count = -1; count != board.Received.Count && DateTime.UtcNow < end; Thread.Sleep(700)) count = board.Received.Count;
        }

        private static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        private static string Arg(string[] args, int index, string name)
        {
            if (index >= args.Length) throw new ArgumentException("missing " + name);
            return args[index];
        }

        /// <summary>A file named on the command line, relative to where the host was started.</summary>
        private static string CallerPath(string path)
        {
            return Path.Combine(callerFolder, path);
        }
    }
}
