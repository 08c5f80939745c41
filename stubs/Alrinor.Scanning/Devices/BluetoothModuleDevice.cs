// Stand-in for the scanner's Bluetooth module (a connectBlue/u-blox serial-port adapter on COM7, powered through the
// base board). It starts in data mode; `///` switches to AT mode, where it answers `AT*<name>?` and
// `AT*<name>=<value>,<store>` from its own settings (echo, OK, ERROR), and sets and reads its IO pins (`AT*AMCIO=<pin>,<config>`,
// `AT*AMWIO=<pin>,<level>`, `AT*AMRIO=<pin>`); `AT*ADDM` returns to data mode. In data mode it
// carries data to and from two remote devices in range: a test station that echoes what it gets once it is the
// default remote peer (connected always), and a GPS receiver that connects while the module is connectable and
// sends NMEA sentences of its position.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Alrinor.Scanning.Devices
{
    public class BluetoothModuleDevice : SerialDevice
    {
        // The values a setting may be set to; the others are read-only.
        private static readonly Dictionary<string, string> Settable = new Dictionary<string, string>
        {
            { "AGLN", "^\"[^\"]{1,31}\"$" }, { "AGDM", "^[1-3]$" }, { "AGCM", "^[12]$" }, { "AGSM", "^[1-7]$" },
            { "ADDSP", "^(0|1|[3-9]|1[124]|255)$" }, { "ADDCP", "^(0|1|[3-9]|1[124]|255)$" }, { "ADNRP", "^[0-7]$" },
            { "ADWM", "^[01],[01]$" }, { "ADDM", "^[12]$" }, { "ADRDRP=0", "^[0-9A-F]{12},[0-7],[01],\"[^\"]{0,32}\"$" },
            { "ACCB", "^[01]$" }, { "AMPM", "^[1-3]$" }, { "AGLC", "^[0-9]{1,8}$" },
        };

        private readonly Dictionary<string, string> settings = new Dictionary<string, string>
        {
            { "AGLN", "\"OBS421\"" }, { "AGDM", "3" }, { "AGCM", "2" }, { "AGSM", "1" }, { "ADDSP", "0" }, { "ADDCP", "0" },
            { "ADNRP", "1" }, { "ADWM", "1,0" }, { "ADDM", "1" }, { "ADRDRP=0", "000000000000,0,0,\"\"" },
            { "AMRS", "9,1,1,1,1" }, { "AILTI", "1,10" }, { "AILBA", "0012F3201A2B" }, { "ACCB", "1" }, { "AMPM", "1" },
            { "AGLC", "73472" },   // class of device 0x011F00: positioning service, uncategorized device
            { "AMCM", "65535,65535,65535,65535,32767" },   // the channel map: all 79 channels used
            { "AILVI", "\"connectBlue\",\"4.1.0,0318\",\"2.1.2\",\"6.1\",\"CSR\"" },
        };

        private readonly Func<bool> powered;
        private readonly StringBuilder toRemote = new StringBuilder();
        private readonly Thread gpsReceiver;
        private volatile bool stopped;
        private bool atMode, echo = true;

        /// <param name="powered">Whether the base board powers the module; it restarts in data mode.</param>
        public BluetoothModuleDevice(Func<bool> powered, string portName = "COM7") : base(portName)
        {
            this.powered = powered;
            gpsReceiver = new Thread(SendPositions) { IsBackground = true, Name = portName + " GPS" };
            gpsReceiver.Start();
        }

        /// <summary>The address of the test station in range (it echoes what it receives).</summary>
        public string StationAddress = "0012F3A0B0C0";

        /// <summary>The GPS receiver in range: switched on, its position and its interval between fixes.</summary>
        public volatile bool GpsOn;
        public double Latitude = 52.3906, Longitude = 13.0645, Altitude = 35.2;
        public int GpsIntervalMs = 1000;

        /// <summary>A setting as the module answers it, e.g. this["AGLN"] is "\"OBS421\"".</summary>
        public string this[string name]
        {
            get { lock (settings) return settings[name]; }
        }

        /// <summary>What the scanner sent to the remote devices in data mode.</summary>
        public string ToRemote
        {
            get { lock (settings) return toRemote.ToString(); }
        }

        /// <summary>A remote device that connected to the module sends text; false if it cannot connect.</summary>
        public bool SendFromRemote(string text)
        {
            lock (settings)
            {
                if (!powered() || atMode || settings["AGCM"] != "2") return false;
                Port.Write(text);
                return true;
            }
        }

        protected override void OnBytes(byte[] buffer, int count, StringBuilder pending)
        {
            string text = Encoding.ASCII.GetString(buffer, 0, count);
            lock (settings)
            {
                if (!powered())
                {
                    atMode = false;
                    pending.Clear();
                }
                else if (atMode)
                {
                    var bytes = Encoding.ASCII.GetBytes(text.Replace("///", ""));   // an escape in AT mode is ignored
                    base.OnBytes(bytes, bytes.Length, pending);
                }
                else if (text == "///")
                {
                    atMode = true;
                    Port.Write("OK\r\n");
                }
                else
                {
                    toRemote.Append(text);
                    string[] peer = settings["ADRDRP=0"].Split(',');
                    if (peer[0] == StationAddress && (int.Parse(peer[1]) & 2) != 0) Port.Write(text);
                }
            }
        }

        protected override void OnLine(string line)
        {
            Record(line);
            string answer = Answer(line);
            Port.Write((echo ? line + "\r\n" : "") + (answer == null ? "ERROR\r\n" : answer + "OK\r\n"));
        }

        /// <summary>The lines before OK, or null for ERROR.</summary>
        private string Answer(string command)
        {
            if (command == "ATE0" || command == "ATE1")
            {
                echo = command == "ATE1";
                return "";
            }
            if (!command.StartsWith("AT*")) return null;
            string name = command.Substring(3).TrimEnd('?'), value, pattern;
            if (command == "AT*ADDM")
            {
                atMode = false;
                return "";
            }
            if (command.EndsWith("?") || name.StartsWith("ADRDRP=") || name.StartsWith("AMRIO="))
                return settings.TryGetValue(name, out value) ? string.Format("*{0}:{1}\r\n", name.Split('=')[0], value) : null;
            if (Regex.IsMatch(name, "^AM[CW]IO=([0-9]|1[0-9]|20),[0-3]$"))   // a pin's configuration (0-3) or level (0, 1), not stored
            {
                string[] pin = name.Substring(6).Split(',');
                if (name[2] == 'W' && pin[1] != "0" && pin[1] != "1") return null;
                settings[(name[2] == 'C' ? "AMCIO=" : "AMRIO=") + pin[0]] = pin[1];
                return "";
            }
            int equals = name.IndexOf('='), store = name.LastIndexOf(',');
            if (equals < 0 || store < equals) return null;
            value = name.Substring(equals + 1, store - equals - 1);   // the last argument says whether to store it
            name = name.Substring(0, equals);
            if (name == "ADWDRP")
            {
                name = "ADRDRP=" + value.Substring(0, value.IndexOf(','));
                value = value.Substring(value.IndexOf(',') + 1);
            }
            if (!Settable.TryGetValue(name, out pattern) || !Regex.IsMatch(value, pattern)) return null;
            settings[name] = value;
            return "";
        }

        private void SendPositions()
        {
            var next = DateTime.UtcNow;
            while (!stopped)
            {
                Thread.Sleep(20);
                lock (settings)
                {
                    if (!powered()) atMode = false;
                    if (!GpsOn || DateTime.UtcNow < next) continue;
                    next = DateTime.UtcNow.AddMilliseconds(GpsIntervalMs);
                    var now = DateTime.UtcNow;
                    string position = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}",
                        Coordinate(Latitude, 2), Latitude < 0 ? "S" : "N", Coordinate(Longitude, 3), Longitude < 0 ? "W" : "E");
                    SendFromRemote(Sentence(string.Format(CultureInfo.InvariantCulture, "GPGGA,{0:HHmmss.ff},{1},1,08,0.9,{2:F1},M,47.0,M,,", now, position, Altitude))
                        + Sentence(string.Format(CultureInfo.InvariantCulture, "GPRMC,{0:HHmmss.ff},A,{1},0.0,0.0,{0:ddMMyy},,,A", now, position)));
                }
            }
        }

        private static string Coordinate(double degrees, int digits)
        {
            degrees = Math.Abs(degrees);
            return Math.Floor(degrees).ToString(new string('0', digits)) + ((degrees - Math.Floor(degrees)) * 60).ToString("00.0000", CultureInfo.InvariantCulture);
        }

        private static string Sentence(string body)
        {
            return string.Format("${0}*{1:X2}\r\n", body, body.Aggregate(0, (sum, c) => sum ^ c));
        }

        public override void Dispose()
        {
            stopped = true;
            gpsReceiver.Join();
            base.Dispose();
        }
    }
}
