using System;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.P20;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        private static void Beep(string[] args)
        {
            string kind = Arg(args, 0, "standard|shutdown");
            if (kind == "standard") plugin.UserInterface.StandardBeep();
            else if (kind == "shutdown") plugin.UserInterface.ShutdownBeep();
            else throw new ArgumentException("beep standard|shutdown");
            int beep = board[BaseBoardDevice.RegBeep];
            Console.WriteLine("beep {0}: duration {1}, volume {2}", kind, beep >> 8, beep & 0xFF);
        }

        private static void Plummet(string[] args)
        {
            bool on = Arg(args, 0, "on|off") == "on";
            int intensity = args.Length > 1 ? int.Parse(args[1]) : on ? 100 : plugin.LaserPlummet.PlummetIntensity;
            plugin.LaserPlummet.SetPlummet(on, intensity);
            Console.WriteLine("plummet {0}, intensity {1}; board plummet register {2}",
                plugin.LaserPlummet.PlummetActive ? "on" : "off", plugin.LaserPlummet.PlummetIntensity, board[BaseBoardDevice.RegPlummetIntensity]);
        }

        private static void Accel(string[] args)
        {
            var a = plugin.Accelerometer;
            Console.WriteLine("acceleration X {0:F2} m/s2, Y {1:F2} m/s2, Z {2:F2} m/s2", a.AccelerationX, a.AccelerationY, a.AccelerationZ);
            Console.WriteLine("upside down: {0}", plugin.UpsideDownDetector.UpsideDown ? "yes" : "no");
        }

        private static void BaseBoardInfo(string[] args)
        {
            var baseBoard = plugin.BaseBoard;
            if (args.Length > 0)
            {
                if (args[0] != "set-date") throw new ArgumentException("baseboard [set-date DATE]");
                baseBoard.SetDateTime(DateTime.Parse(Arg(args, 1, "DATE")));
            }
            Console.WriteLine("loader version {0}, runware version {1}", baseBoard.GetLoaderVersion(), baseBoard.GetRunwareVersion());
            Console.WriteLine("unique id {0}", baseBoard.GetUniqueId());
            Console.WriteLine("date {0:yyyy-MM-dd HH:mm:ss}", baseBoard.GetDateTime());
            foreach (HardwareInfoClient client in Enum.GetValues(typeof(HardwareInfoClient)))
                foreach (HardwareInfoField field in Enum.GetValues(typeof(HardwareInfoField)))
                    Console.WriteLine("{0} {1}: {2}", client, field, baseBoard.GetHardwareInfo(client, field));
        }
    }
}
