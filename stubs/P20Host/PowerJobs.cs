using System;
using System.Threading;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        private static readonly string[] PowerSourceNames = { "battery1", "battery2", "dc" };

        private static void Power(string[] args)
        {
            var power = plugin.PowerManagement;
            power.ShutDownInitiated += () => Console.WriteLine("event: ShutDownInitiated");
            power.RestartInitiated += () => Console.WriteLine("event: RestartInitiated");
            power.ShutdownRequested += (sender, e) => Console.WriteLine("event: ShutdownRequested");
            power.PowerInfosChanged += (sender, e) => Console.WriteLine("event: PowerInfosChanged");
            switch (args.Length > 0 ? args[0] : "")
            {
                case "":
                    PrintPowerSources();
                    break;
                case "set":
                    int source = Array.IndexOf(PowerSourceNames, Arg(args, 1, "battery1|battery2|dc"));
                    if (source < 0) throw new ArgumentException("power set battery1|battery2|dc VOLTS [TEMP]");
                    board.SetPowerSource(source, Number(args, 2, "VOLTS"), args.Length > 3 ? Number(args, 3, "TEMP") : 20);
                    WaitQuiet();
                    PrintPowerSources();
                    break;
                case "switch":
                    var part = (PowerableSystemParts)Enum.Parse(typeof(PowerableSystemParts), Arg(args, 1, "PART"), true);
                    power.SetSystemPartPower(part, Arg(args, 2, "on|off") == "on");
                    Console.WriteLine("{0} powered: {1}; power switches 0x{2:X4}", part, power.GetSystemPartPowerState(part) ? "yes" : "no",
                        board[BaseBoardDevice.RegPowerSwitches]);
                    break;
                case "autorun":
                    power.AutoRunFlag = Arg(args, 1, "on|off") == "on";
                    Console.WriteLine("autorun {0}", power.AutoRunFlag ? "on" : "off");
                    break;
                case "button":
                    board.SendNote(BaseBoardDevice.NotePowerButtonPressed);
                    Thread.Sleep(1500);   // held past the second after which the power management shuts down
                    board.SendNote(BaseBoardDevice.NotePowerButtonReleased);
                    WaitQuiet();
                    Console.WriteLine("shutdown pending: {0}", power.ShutDownRequestPending ? "yes" : "no");
                    break;
                case "shutdown":
                    power.ShutDown();
                    Console.WriteLine("shutdown pending: {0}", power.ShutDownRequestPending ? "yes" : "no");
                    break;
                case "restart":
                    power.Restart();
                    Console.WriteLine("restart pending: {0}", power.RestartRequestPending ? "yes" : "no");
                    break;
                default:
                    throw new ArgumentException("power [set SOURCE VOLTS [TEMP] | switch PART on|off | autorun on|off | button | shutdown | restart]");
            }
        }

        private static void PrintPowerSources()
        {
            var power = plugin.PowerManagement;
            foreach (var pair in power.PowerSourceInfos)
            {
                var info = pair.Value;
                Console.WriteLine("{0}: type {1}, available {2}, ready {3}, active {4}, remaining capacity {5} %, cold {6}", pair.Key, info.Type,
                    info.Available ? "yes" : "no", info.ReadyToUse ? "yes" : "no", info.Active ? "yes" : "no", info.RemainingCapacity, info.Cold ? "yes" : "no");
            }
            Console.WriteLine("active power source {0}; selected at the board: {1}", power.ActivePowerSource.Value,
                (PowerSourceSelectedId)board[BaseBoardDevice.RegPowerSourceSelect]);
        }
    }
}
