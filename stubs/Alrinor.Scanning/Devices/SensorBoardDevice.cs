// Stand-in for the scanner's sensor board (SB2 with the WFD range finder) on COM2, 57600 baud. It answers the
// GeoCom requests of the product's PxxGeoCom, `%R1Q,<rpc>,<tid>,<crc>:<params>` with
// `%R1P,0,<tid>,<crc>:<rc>[,<values>]` (crc = CRC-16 of the line without its CRC field), from its own state:
// motors that follow positioning and velocity commands, the scene's distances along the laser, tilt,
// temperatures, versions, ids, calibration values, logs and PPS/NMEA counters, and scans (SensorBoardScan.cs)
// whose lines it hands to the PCIe stream stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Mathematics;

namespace Alrinor.Scanning.Devices
{
    /// <summary>A fault the board shows in its answer to the next request (for tests of the link).</summary>
    public enum GeoComFault { None, NoAnswer, WrongTransactionId, WrongReplyCrc, RequestCrcRejected }

    public partial class SensorBoardDevice : SerialDevice
    {
        public const double PositioningSpeedAz = 2 * Math.PI, PositioningSpeedEl = 4 * Math.PI;   // rad/s
        public const double PositioningSettleTime = 0.15;                                           // s, a positioning ends when the servos settle
        public const double TiltRange = 0.0582;                                                    // rad (3.33 deg)
        private const int FpgaRegisterScanStatus = 0x304A8;

        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private readonly DateTime boot = DateTime.UtcNow;
        private readonly Queue<GeoComFault> faults = new Queue<GeoComFault>();
        private readonly BoardLog sbLog = new BoardLog(), wfdLog = new BoardLog();
        private readonly Dictionary<int, string> calibrationValues = new Dictionary<int, string> { { 0, "1250" }, { 1, "600" }, { 2, "-35" }, { 3, "125" } };

        // motors: positioning towards a target, or turning at a velocity, from (az0, el0) at t0
        private readonly object motion = new object();
        private double az0, el0 = 1.5 * Math.PI, azTarget, elTarget = 1.5 * Math.PI, azVelocity, elVelocity;
        private DateTime t0 = DateTime.UtcNow;
        private bool positioning;

        private DateTime tiltCalibrationDone = DateTime.MaxValue;
        private int ppsBaudrate = 9600;

        public SensorBoardDevice(string portName = "COM2") : base(portName)
        {
            Scene = new Scene();
            Temperatures = new Dictionary<int, double> { { 0, 31.5 }, { 1, 32.0 }, { 2, 36.5 } };
            SensorboardVersion = new Version(2, 30, 1);
            WfdVersion = new Version(1, 12, 4);
            WfdAvailable = true;
            TiltX = 0.0003;
            TiltY = -0.0002;
            TiltSensorAvailable = true;
            TiltIndexL = 1.0e-5;
            TiltIndexQ = -0.5e-5;
            PpsConnected = true;
            AzMotorOn = true;
            KinTemperature = 20;
            BreakState = SB_STATUS.HALTED;
            Log(sbLog, "SB2 boot, firmware " + SensorboardVersion);
            Log(wfdLog, "WFD boot, firmware " + WfdVersion);
        }

        public Scene Scene { get; private set; }

        /// <summary>The board's temperature sensors by id (5158): 0 angle sensor front, 1 angle sensor back, 2 the board.</summary>
        public Dictionary<int, double> Temperatures { get; private set; }

        public double WfdTemperature = 41.2;
        public Version SensorboardVersion { get; set; }
        public Version WfdVersion { get; set; }

        /// <summary>Whether the WFD mainboard answers (otherwise its requests return 3081).</summary>
        public bool WfdAvailable { get; set; }

        /// <summary>The instrument's tilt in the base frame [rad]: inclination of its x axis (azimuth 0) and y axis.</summary>
        public double TiltX { get; set; }
        public double TiltY { get; set; }
        public bool TiltSensorAvailable { get; set; }

        /// <summary>The tilt sensor's fine indices as stored (2071/2076); the true ones are what a calibration finds.</summary>
        public double TiltIndexL { get; private set; }
        public double TiltIndexQ { get; private set; }
        public const double TrueTiltIndexL = 1.2e-5, TrueTiltIndexQ = -0.8e-5;

        public bool PpsConnected { get; set; }
        public int NmeaChecksumFailures { get; set; }
        public int NmeaWithoutPps { get; set; }
        public bool LaserPointer { get; private set; }
        public bool AzMotorOn { get; private set; }
        public MOT_VOLTAGE_SUPPLY VoltageSupply { get; private set; }

        /// <summary>What the control told the board (3022, 2171): the elevation index error, range offset, temperature.</summary>
        public double ElevationOffset { get; private set; }
        public double RangeOffset { get; private set; }
        public double KinTemperature { get; private set; }

        public void InjectFault(GeoComFault fault)
        {
            lock (faults) faults.Enqueue(fault);
        }

        /// <summary>The motor angles now [rad, 0..2pi).</summary>
        public void GetAngles(out double az, out double el)
        {
            lock (motion)
            {
                double dt = (DateTime.UtcNow - t0).TotalSeconds;
                if (positioning)
                {
                    // The axes turn at full positioning speed from the first instant and stop dead
                    // on the target, whereas real servo motors must speed up and slow down; only
                    // the fixed settle time in Move stands for that.
                    az = Approach(az0, azTarget, PositioningSpeedAz * dt);
                    el = Approach(el0, elTarget, PositioningSpeedEl * dt);
                }
                else
                {
                    az = az0 + azVelocity * dt;
                    el = el0 + elVelocity * dt;
                }
            }
            az = AngleHelper.ConvertToUnsignedRadian(az);
            el = AngleHelper.ConvertToUnsignedRadian(el);
        }

        /// <summary>Starts a positioning (velocity null) or a turn at the velocities; returns the seconds a positioning takes.</summary>
        private double Move(double az, double el, double? azSpeed, double? elSpeed)
        {
            double nowAz, nowEl;
            GetAngles(out nowAz, out nowEl);
            lock (motion)
            {
                az0 = nowAz;
                el0 = nowEl;
                t0 = DateTime.UtcNow;
                positioning = !azSpeed.HasValue;
                azTarget = AzMotorOn ? az : nowAz;
                elTarget = el;
                azVelocity = azSpeed ?? 0;
                elVelocity = elSpeed ?? 0;
                return positioning ? PositioningSettleTime + Math.Max(Math.Abs(Difference(nowAz, azTarget)) / PositioningSpeedAz, Math.Abs(Difference(nowEl, el)) / PositioningSpeedEl) : 0;
            }
        }

        private static double Difference(double from, double to)
        {
            double d = AngleHelper.ConvertToUnsignedRadian(to - from);
            return d > Math.PI ? d - 2 * Math.PI : d;
        }

        private static double Approach(double from, double to, double step)
        {
            double d = Difference(from, to);
            return Math.Abs(d) <= step ? to : from + Math.Sign(d) * step;
        }

        /// <summary>The tilt sensor's reading along and across the line of sight at the azimuth, with its index error.</summary>
        private void ReadTilt(double az, out double length, out double cross)
        {
            double x = TiltX + TrueTiltIndexL - TiltIndexL, y = TiltY + TrueTiltIndexQ - TiltIndexQ;
            length = x * Math.Cos(az) + y * Math.Sin(az);
            cross = -x * Math.Sin(az) + y * Math.Cos(az);
        }

        /// <summary>
        /// The laser's direction in the room for the motor angles: the mirror stands at el + the elevation index error,
        /// and the tilted instrument frame is turned into the levelled one (about y by -TiltX, about x by TiltY).
        /// </summary>
        public void LaserDirection(double az, double el, out double x, out double y, out double z)
        {
            double theta = el + ElevationOffset;
            double xi = Math.Cos(theta) * Math.Cos(az), yi = Math.Cos(theta) * Math.Sin(az), zi = Math.Sin(theta);
            double y1 = yi * Math.Cos(TiltY) - zi * Math.Sin(TiltY), z1 = yi * Math.Sin(TiltY) + zi * Math.Cos(TiltY);
            x = xi * Math.Cos(TiltX) - z1 * Math.Sin(TiltX);
            y = y1;
            z = xi * Math.Sin(TiltX) + z1 * Math.Cos(TiltX);
        }

        /// <summary>A board's log (its last 200 entries), read in chunks from the start to an empty chunk.</summary>
        private class BoardLog
        {
            public readonly List<string> Entries = new List<string>();
            public int Read;
        }

        private void Log(BoardLog log, string text)
        {
            lock (log)
            {
                log.Entries.Add(string.Format("{0:HH:mm:ss.fff} {1}", DateTime.Now, text));
                if (log.Entries.Count > 200) log.Entries.RemoveAt(0);
            }
        }

        /// <summary>The next chunk of a log (two entries, each ending in a literal \x0d\x0a); empty at the end, where the next reading starts over.</summary>
        private static string LogChunk(BoardLog log)
        {
            lock (log)
            {
                var chunk = string.Concat(log.Entries.Skip(log.Read).Take(2).Select(entry => entry + "\\x0d\\x0a"));
                log.Read = chunk.Length == 0 ? 0 : Math.Min(log.Read + 2, log.Entries.Count);
                return chunk;
            }
        }

        protected override void OnLine(string line)
        {
            Record(line, 1000);
            GeoComFault fault = GeoComFault.None;
            lock (faults) if (faults.Count > 0) fault = faults.Dequeue();
            if (fault == GeoComFault.NoAnswer) return;
            string answer = Answer(line, fault);
            if (fault == GeoComFault.WrongReplyCrc) answer = answer.Insert(answer.IndexOf(':'), "1");
            Port.Write(answer + "\r\n");
        }

        private string Answer(string line, GeoComFault fault)
        {
            int colon = line.IndexOf(':');
            string[] header = colon < 0 ? new string[0] : line.Substring(0, colon).Split(',');
            ushort crc;
            if (header.Length < 3 || header[0] != "%R1Q" || !ushort.TryParse(header[header.Length - 1], out crc))
            {
                Log(sbLog, "malformed request " + line.Replace("\"", "'"));
                return Reply(0, (int)ERROR_CODE.COM_FORMATERROR);
            }
            int tid = header.Length > 3 ? int.Parse(header[2], Invariant) : 0;
            if (fault == GeoComFault.WrongTransactionId) tid = (tid + 1) % 100;
            string unsigned = string.Join(",", header, 0, header.Length - 1) + line.Substring(colon);
            if (fault == GeoComFault.RequestCrcRejected || CRCCalculator.Crc16(Encoding.ASCII.GetBytes(unsigned)) != crc)
            {
                Log(sbLog, "checksum error in request " + header[1]);
                return Reply(tid, (int)ERROR_CODE.COM_BCC_ERROR);
            }
            try
            {
                return Reply(tid, Execute(int.Parse(header[1], Invariant), Parameters(line.Substring(colon + 1))));
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                Log(sbLog, "invalid parameters for " + header[1]);
                return Reply(tid, (int)ERROR_CODE.ERR_IVPARAM);
            }
        }

        /// <summary>The request's parameters, split at commas outside quotes, quotes removed.</summary>
        private static string[] Parameters(string text)
        {
            var result = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                else current.Append(c);
            }
            if (current.Length > 0 || result.Count > 0) result.Add(current.ToString());
            return result.ToArray();
        }

        private static double D(string value) { return double.Parse(value, Invariant); }

        private static int I(string value) { return int.Parse(value, Invariant); }

        /// <summary>The return code and the values, as the reply's body.</summary>
        private static string Rc(int rc, params object[] values)
        {
            var body = new StringBuilder(rc.ToString(Invariant));
            foreach (var value in values)
                body.Append(',').Append(value is double ? ((double)value).ToString("R", Invariant) : Convert.ToString(value, Invariant));
            return body.ToString();
        }

        private static string Text(string text)
        {
            return Rc(0, text.Length, "\"" + text + "\"");
        }

        private static string Reply(int tid, object body)
        {
            string reply = string.Format(Invariant, "%R1P,0,{0}:{1}", tid, body);
            ushort crc = CRCCalculator.Crc16(Encoding.ASCII.GetBytes(reply));
            return reply.Insert(reply.IndexOf(':'), "," + crc.ToString(Invariant));
        }

        private string Execute(int rpc, string[] p)
        {
            double az, el, length, cross;
            switch (rpc)
            {
                case 0: return Rc(0);
                case 110: return Rc(0, SensorboardVersion.Major, SensorboardVersion.Minor, SensorboardVersion.Build);
                case 5158:
                    double temperature;
                    return Temperatures.TryGetValue(I(p[0]), out temperature) ? Rc(0, temperature) : Rc((int)ERROR_CODE.ERR_IVPARAM);
                case 5115:
                    lock (scanSync) return Rc(0, (int)status, status == SB_STATUS.READY ? 0 : (int)status);
                case 5172: return Rc(0, PpsConnected ? 1 : 0);
                case 5142: return Generic(I(p[0]), p.Length > 2 ? p[2] : "");
                case 3022:
                    ElevationOffset = D(p[0]);
                    Log(sbLog, "elevation offset " + p[0]);
                    return Rc(0);
                case 3023: return Rc(0, ElevationOffset);
                case 3011:
                    return I(p[0]) == 1 ? Text("FPGA Revision: 0x0214/Angle Az (Az Aqua HW=17)/Angle El (El Aqua HW=3)") : Rc((int)ERROR_CODE.ERR_IVPARAM);
                case 2169:
                case 2170:
                    GetAngles(out az, out el);
                    return Rc(0, az, el);
                case 2171:
                    KinTemperature = D(p[0]);
                    ElevationOffset = D(p[1]);
                    RangeOffset = D(p[2]);
                    Log(sbLog, string.Format(Invariant, "kinematic parameters {0} degC, {1} rad, {2} m", p[0], p[1], p[2]));
                    return Rc(0);
                case 2174:
                case 2001:
                    if (!TiltSensorAvailable) return Rc((int)ERROR_CODE.ERR_INCSENS);
                    GetAngles(out az, out el);
                    ReadTilt(az, out length, out cross);
                    int rc = Math.Sqrt(length * length + cross * cross) > TiltRange ? (int)ERROR_CODE.ERR_OUT_OF_RANGE : 0;
                    return rpc == 2174 ? Rc(rc, length, cross) : Rc(rc, length, cross, 1.5e-5);
                case 2071: return Rc(0, TiltIndexL, TiltIndexQ);
                case 2076:
                    TiltIndexL = D(p[0]);
                    TiltIndexQ = D(p[1]);
                    return Rc(0);
                case 2175:
                    if (!positioning && (azVelocity != 0 || elVelocity != 0)) return Rc(26);   // the head must stand still
                    tiltCalibrationDone = DateTime.UtcNow.AddMilliseconds(100 * I(p[0]));
                    Log(sbLog, "tilt index calibration started");
                    return Rc(0);
                case 2176:
                    if (tiltCalibrationDone == DateTime.MaxValue) return Rc((int)ERROR_CODE.ERR_NOTINIT);
                    if (DateTime.UtcNow < tiltCalibrationDone) return Rc(13);
                    tiltCalibrationDone = DateTime.MaxValue;
                    // The calibration hands back the true indices exactly, with no scatter,
                    // whereas a real calibration estimates them from tilt readings that carry
                    // noise.
                    return Rc(TiltSensorAvailable ? 0 : (int)ERROR_CODE.ERR_INCACC, TrueTiltIndexL, TrueTiltIndexQ);
                case 1004:
                    LaserPointer = I(p[0]) == 1;
                    return Rc(0);
                case 1090:
                case 1102: return Rc(0);
                case 1096: return Rc(0, 0);
                case 1054: return WfdAvailable ? Rc(0, WfdVersion.Major, WfdVersion.Minor, WfdVersion.Build) : Rc((int)ERROR_CODE.COM_RDWR_MAINCPU_ERROR);
                case 1093: return !WfdAvailable ? Rc((int)ERROR_CODE.COM_RDWR_MAINCPU_ERROR) : I(p[0]) == 0 ? Rc(0, WfdTemperature) : Rc((int)ERROR_CODE.ERR_IVPARAM);
                case 1097: return Rc(0, 0);
                case 1094: return Distance();
                case 1105:
                    string value;
                    return calibrationValues.TryGetValue(I(p[0]), out value) ? Rc(0, "\"" + value + "\"") : Rc((int)ERROR_CODE.ERR_IVPARAM);
                case 1104:
                    calibrationValues[I(p[0])] = p[1];
                    return Rc(0);
                case 1074: return WfdGeneric(p[0]);
                case 9027:
                    Log(sbLog, string.Format(Invariant, "positioning to {0}, {1}", p[0], p[1]));
                    double seconds = Move(D(p[0]), D(p[1]), null, null);
                    if (I(p[2]) != (int)AUT_POSMODE.ASYNCHRON) Thread.Sleep(TimeSpan.FromSeconds(seconds));
                    return Rc(0);
                case 6004:
                    Move(0, 0, D(p[0]), D(p[1]));
                    return Rc(0);
                case 6049:
                    GetAngles(out az, out el);
                    lock (motion)
                    {
                        bool moving = positioning && (Difference(az, azTarget) != 0 || Difference(el, elTarget) != 0);
                        return positioning ? Rc(0, moving ? PositioningSpeedAz : 0.0, moving ? PositioningSpeedEl : 0.0) : Rc(0, azVelocity, elVelocity);
                    }
                case 6084:
                    VoltageSupply = (MOT_VOLTAGE_SUPPLY)I(p[0]);
                    return Rc(0);
                case 6066:
                    return Text(string.Format("Read: 0x{0:x8} ok", FpgaRegister(int.Parse(p[2], NumberStyles.HexNumber))));
                case 9096:
                    Log(sbLog, "trigger angle test " + string.Join(" ", p));
                    return Rc(0);
            }
            return ScanRequest(rpc, p) ?? Rc((int)ERROR_CODE.ERR_NOT_IMPL);
        }

        /// <summary>A single distance along the laser (1094), in metres, corrected by the range offset the board was told.</summary>
        private string Distance()
        {
            if (!WfdAvailable) return Rc((int)ERROR_CODE.COM_RDWR_MAINCPU_ERROR);
            double az, el, x, y, z, intensity;
            GetAngles(out az, out el);
            LaserDirection(az, el, out x, out y, out z);
            // The distance is exact geometry with no measurement noise, unlike a real range
            // finder, whose readings scatter from shot to shot.
            double range = Scene.Range(x, y, z, out intensity);
            Log(wfdLog, string.Format(Invariant, "distance {0:F4} m", range));
            return range > 0 ? Rc(0, range) : Rc((int)ERROR_CODE.ERR_IVRESULT);
        }

        /// <summary>CSV_ExecGeneric (5142): the board's function ids.</summary>
        private string Generic(int function, string parameter)
        {
            switch (function)
            {
                case 20:
                    return Text(string.Format(Invariant, "Voltage: {0:F2}", VoltageSupply == MOT_VOLTAGE_SUPPLY.EXTERNAL_SUPPLY ? 24.0
                        : VoltageSupply == MOT_VOLTAGE_SUPPLY.INTERNAL_BATTERY ? 14.4 : 13.2));
                case 100: return Text("HWIdent: SB2-P20-A");
                case 102: return Text("Article No: 6008123");
                case 104: return Text("HW Version: C");
                case 106: return Text("Serial No: 1834-0042");
                case 108: return Text("Production Date: 2018-05-14");
                case 120:
                    int baudrate = I(parameter);
                    if (!new[] { 4800, 9600, 19200, 38400, 57600, 115200 }.Contains(baudrate)) return Rc((int)ERROR_CODE.ERR_IVPARAM);
                    ppsBaudrate = baudrate;
                    Log(sbLog, "NMEA port " + baudrate + " baud");
                    return Text("");
                case 121: return Text(ppsBaudrate.ToString(Invariant));
                case 123: return Text(boot.ToString("dd.MM.yyyy", Invariant));
                case 135: return Text(DateTime.UtcNow.ToString("dd.MM.yyyy", Invariant));
                case 144: return Text(LogChunk(sbLog));
                case 150: return Text((PpsConnected ? (int)(DateTime.UtcNow - boot).TotalSeconds : 0).ToString(Invariant));
                case 153: return Text(NmeaChecksumFailures.ToString(Invariant));
                case 154:
                    if (!PpsConnected) return Text("");
                    var now = DateTime.UtcNow;
                    string nmea = string.Format(Invariant, "GPZDA,{0:HHmmss}.00,{0:dd},{0:MM},{0:yyyy},00,00", now);
                    return Text(string.Format(Invariant, "${0}*{1:X2}\\x0d\\x0a", nmea, nmea.Aggregate(0, (sum, c) => sum ^ c)));
                case 156: return Text(NmeaWithoutPps.ToString(Invariant));
                case 157: return Text(PpsConnected ? "12.5" : "0.0");
                case 158: return Text(PpsConnected ? "0.021" : "0.0");
                case 203:
                    AzMotorOn = parameter == "1";
                    Log(sbLog, "azimuth motor " + (AzMotorOn ? "on" : "off"));
                    return Text("");
                case 204: return Text(AzMotorOn ? "1" : "0");
            }
            return Rc((int)ERROR_CODE.ERR_IVPARAM);
        }

        /// <summary>EDM_ExecGeneric (1074): the WFD's function ids.</summary>
        private string WfdGeneric(string parameter)
        {
            if (!WfdAvailable) return Rc((int)ERROR_CODE.COM_RDWR_MAINCPU_ERROR);
            if (parameter == "250") return Rc(0, "0x00FA5A31C07E");   // the function id echoed, then the board id
            if (parameter == EDM_DEBUGCMD.FUNC_ID_GETWFDLOG.ToString(Invariant)) return Rc(0, "\"" + LogChunk(wfdLog) + "\"");
            if (parameter == "801,1" || parameter == "811,0")
            {
                Log(wfdLog, "laser safety override " + parameter);
                return Rc(0);
            }
            return Rc((int)ERROR_CODE.ERR_IVPARAM);
        }
    }
}
