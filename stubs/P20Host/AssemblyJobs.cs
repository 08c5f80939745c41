using System;
using System.IO;
using System.Linq;
using System.Threading;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.P20.Kinematic;
using Alrinor.SensorCommonStubDyn;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        private static void Display(string[] args)
        {
            if (args.Length > 0) plugin.DisplayControl.SetBrightness((int)Number(args, 0, "PERCENT"));
            Console.WriteLine("display brightness {0} %", plugin.DisplayControl.GetBrightness());
        }

        private static void Touch(string[] args)
        {
            if (Arg(args, 0, "calibrate|test") == "test")
            {
                Console.WriteLine("touch test: exit code {0}", plugin.TouchPanel.RunTouchTest());
                return;
            }
            File.Delete(PanelTools.CalibrationFile);
            plugin.TouchPanel.Calibrate();
            WaitFor(() => File.Exists(PanelTools.CalibrationFile), 10000);
            Console.WriteLine("touch calibration stored: {0}", File.Exists(PanelTools.CalibrationFile) ? File.ReadAllText(PanelTools.CalibrationFile).Trim() : "none");
        }

        private static readonly TemperatureSensorTypes[] Benches =
        {
            TemperatureSensorTypes.ScanningBench, TemperatureSensorTypes.GeodataSensorHead, TemperatureSensorTypes.PersistentScanningBench,
            TemperatureSensorTypes.CameraBench, TemperatureSensorTypes.PLbase,
        };

        private static readonly string[] BenchNames = { "ScanningBench", "GeodataSensorHead", "PersistentScanningBench", "CameraBench", "PLbase" };

        /// <summary>The assembly (production and service) façade's jobs.</summary>
        private static void AssemblyService(string[] args)
        {
            var assembly = plugin.AssemblySensorControl;
            string reply;
            Face face;
            switch (Arg(args, 0, "JOB"))
            {
                case "geocom":
                    if (args.Length > 2) assembly.GeocomCommand(Arg(args, 1, "REQUEST"), out reply, (int)Number(args, 2, "TIMEOUT"));
                    else assembly.GeocomCommand(Arg(args, 1, "REQUEST"), out reply);
                    Console.WriteLine("reply {0}", reply);
                    break;
                case "temperature":
                    for (int i = 0; i < Benches.Length; i++) Console.WriteLine("{0}: {1:F2} degC", BenchNames[i], assembly.GetTemperature(Benches[i]));
                    break;
                case "monitoring":
                    int interval = (int)Number(args, 1, "INTERVAL"), seconds = (int)Number(args, 2, "SECONDS");
                    double delta = Number(args, 3, "DELTA");
                    assembly.StartTemperatureMonitoring(interval);
                    Thread.Sleep(seconds * 1000 + 500);
                    Console.WriteLine("temperature stable within {0} degC over {1} s: {2}", delta, seconds, assembly.GetTemperatureMonitoring(delta, seconds) ? "yes" : "no");
                    assembly.StopTemperatureMonitoring();
                    string file = ScannerEnvironment.Instance.UserTempFolder + "\\tempMonitoring.txt";   // the name the service writes
                    Console.WriteLine("{0}:\n{1}", file, File.ReadAllText(file).TrimEnd());
                    break;
                case "versions":
                    foreach (VersionType type in Enum.GetValues(typeof(VersionType))) Console.WriteLine("{0}: {1}", type, assembly.GetVersionInfo(type));
                    break;
                case "counters":
                    if (args.Contains("scan")) RunScanWithBrokenSync();
                    var counters = Enum.GetValues(typeof(CounterType)).Cast<CounterType>().ToList();
                    bool reset = args.Contains("reset");
                    Console.WriteLine("counters{0}: {1}", reset ? " (read and cleared)" : "", string.Join(", ", counters.Select(c => c + " " + assembly.GetCounter(c, reset))));
                    Console.WriteLine("counters now: {0}", string.Join(", ", counters.Select(c => c + " " + assembly.GetCounter(c, false))));
                    break;
                case "power":
                    Console.WriteLine("system power {0} W", assembly.GetSystemPower());
                    break;
                case "switch":
                    var powerSwitch = (PowerSwitch)Enum.Parse(typeof(PowerSwitch), Arg(args, 1, "SWITCH"), true);
                    assembly.SetPowerSwitch(powerSwitch, Arg(args, 2, "on|off") == "on");
                    Console.WriteLine("{0} switched; power switches 0x{1:X4}, reboot register {2}", powerSwitch, board[BaseBoardDevice.RegPowerSwitches], board[BaseBoardDevice.RegReboot]);
                    break;
                case "reboot":
                    assembly.SetPowerSwitch(args.Contains("poweroff") ? PowerSwitch.Power_OFF : PowerSwitch.Reboot, true);
                    Console.WriteLine("reboot register {0}", board[BaseBoardDevice.RegReboot]);
                    break;
                case "kin":
                    if (Arg(args, 1, "get|set") == "set")
                    {
                        var kinParams = assembly.ReadKinParams();
                        foreach (var assignment in args.Skip(2).Select(a => a.Split('=')))
                            typeof(KinParams).GetProperty(assignment[0]).SetValue(kinParams, double.Parse(assignment[1]));
                        assembly.WriteKinParams(kinParams);
                    }
                    var read = assembly.ReadKinParams();
                    Console.WriteLine(string.Join(", ", typeof(KinParams).GetProperties().Select(p => p.Name + " " + p.GetValue(read))));
                    Console.WriteLine("kin module: elevation offset {0}, range offset {1}, camera offset {2}", plugin.KinModule.CorrectionParameters.ElevationOffset,
                        plugin.KinModule.CorrectionParameters.RangeOffset, plugin.KinModule.CorrectionParameters.CameraOffset);
                    break;
                case "direction":
                    Initialized();
                    double range = Number(args, 2, "RANGE");
                    var direction = Arg(args, 1, "laser|camera") == "camera" ? assembly.GetCameraAngleAtDist(range, out face) : assembly.GetLaserAngleAtDist(range, out face);
                    Console.WriteLine("{0} at Az {1:F4} deg, El {2:F4} deg, {3} (range {4} m)", args[1], Degrees(direction.Az), Degrees(direction.El), FaceName(face), range);
                    break;
                case "move":
                    var control = Initialized();
                    var target = new SensorDirection(Radian(args, 2, "AZ"), Radian(args, 3, "EL"));
                    double distance = Number(args, 5, "RANGE");
                    if (Arg(args, 1, "laser|camera") == "camera") assembly.MoveCameraAtDist(distance, target, FaceArg(args, 4));
                    else assembly.MoveLaserAtDist(Distance.FromMeters(distance), target, FaceArg(args, 4));
                    control.WaitWhileState(SensorControlState.Rotating, 20000, null);
                    while (plugin.AngleSensor.ElevationVelocity.Velocity.Radian != 0) Thread.Sleep(50);
                    PrintDirections(distance);
                    break;
                case "pointer":
                    assembly.SwitchLaserPointer(Arg(args, 1, "on|off") == "on");
                    Console.WriteLine("laser pointer {0}", sensorBoard.LaserPointer ? "on" : "off");
                    break;
                case "vcom":
                    if (args.Length > 1) assembly.WriteLcdVcom((int)Number(args, 1, "VALUE"), args.Contains("save"));
                    Console.WriteLine("LCD VCOM {0}; saved at the board {1}", assembly.ReadLcdVcom(), board[BaseBoardDevice.RegLcdVcomSave]);
                    break;
                case "program":
                    foreach (string name in args.Skip(1))
                    {
                        var program = name == "touchtest" ? ProgramType.TouchTest : name == "start" ? ProgramType.StartTpirProgram : ProgramType.KillTpirProgram;
                        Console.WriteLine("{0}: {1}", program, assembly.RunExternalProgram(program));
                    }
                    break;
                case "writefilter":
                    if (args.Contains("enable")) assembly.EnableWriteFilter();
                    if (args.Contains("commit")) assembly.CommitPersistentData();
                    Console.WriteLine("write filter enabled: {0}", assembly.IsWriteFilterEnabled() ? "yes" : "no");
                    break;
                default:
                    throw new ArgumentException("assembly geocom|temperature|monitoring|versions|counters|power|switch|reboot|kin|direction|move|pointer|vcom|program|writefilter");
            }
        }

        /// <summary>A small raw scan in which the sensor board breaks one line's sync marker: the sensor control counts it.</summary>
        private static void RunScanWithBrokenSync()
        {
            var control = Initialized();
            sensorBoard.CorruptSyncAtLine = 2;
            var parameter = control.GetRawScanParameter(0.5, 0.2, 0.3, 0.6, 6, 20, null, null, null, null);
            using (var sink = new ScanSink(Path.GetFullPath("scan-raw.bin"), null))
                Console.WriteLine("raw scan: {0} lines archived", control.StartScan(parameter, new Progress(), sink, sink).Result.NumberOfArchivedLines);
        }
    }
}
