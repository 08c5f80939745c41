// Stand-in for the sensor board's scanning (part of SensorBoardDevice): the scan set up by 6081/6082 and run by
// 6057 turns the head over the window while the mirror spins; each pass of the mirror over the window gives a
// line, measured in the scene and handed (LineScanned) to the PCIe stream stand-in as the FPGA writes it:
// 16 sync bytes (i*17), a 48-byte header, the body, a 12-byte status footer, 10 PPS footer elements of 12 bytes
// and 16 sync bytes (the product's SensorStreamFormat). The body holds N = points * returns values per plane:
// the angles (trigonometric modes: cos az, sin az, cos el, sin el as floats; angle mode: az and el as doubles),
// then range [m] and amplitude as floats, status (bit 0: no return) and extended status as uints.
// A window over the whole circle is scanned with both faces: each mirror turn gives a line of the window's face
// and one of the other face, while the head turns half a circle plus an overlap.
using System;
using System.IO;
using System.Threading;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Mathematics;

namespace Alrinor.Scanning.Devices
{
    public partial class SensorBoardDevice
    {
        public const double MaxElevationSpeed = 200 * Math.PI;     // rad/s: 100 mirror turns a second
        public const double MaxPointRate = 1e6;                    // the range finder's measurements a second
        public const double OverlapAngle = Math.PI / 360;          // both-face scans overlap the faces by half a degree
        private const long TicksPerSecond = TimeSpan.TicksPerSecond;   // the FPGA timer counts 100 ns ticks since boot

        private readonly object scanSync = new object();
        private SB_STATUS status = SB_STATUS.READY;
        private Plan plan;
        private bool pauseRequested;
        private int run;   // each start, stop or resume ends the scan thread of the run before
        private int resumeRevolution, currentLine;

        /// <summary>A line as the FPGA writes it, and whether the stream ends with it (the scan broke off).</summary>
        public event Action<byte[], bool> LineScanned;

        /// <summary>Where the FPGA's 18-bit line counter starts.</summary>
        public int LineCounterStart { get; set; }

        /// <summary>The line (time index) whose leading sync bytes come out damaged, once.</summary>
        public int? CorruptSyncAtLine { get; set; }

        /// <summary>The line (time index) in which the scan breaks off into BreakState, once.</summary>
        public int? BreakAtLine { get; set; }

        public SB_STATUS BreakState { get; set; }

        public SB_STATUS Status
        {
            get { lock (scanSync) return status; }
        }

        private class Plan
        {
            public double CenterHz, CenterV, Width, Height, ElSpeed, LineTime;
            public int Lines, Points, Returns, Revolutions;
            public bool Surface, TwoFace, Trigonometric;

            public int Front { get { return Revolutions; } }

            public int Back { get { return TwoFace ? Revolutions : 0; } }

            public double Duration { get { return Surface ? 0 : Revolutions * LineTime; } }
        }

        /// <summary>The scan's speed and lines (6081, 6082): the WFD's point rate bounds the mirror's speed.</summary>
        private static Plan Calculate(double width, double height, int lines, int points, double speed, int scanMode, int wfdMode)
        {
            if (lines < 1 || points < 2 || width < 0 || height == 0 || speed == 0) throw new FormatException();
            var plan = new Plan { Width = width, Height = Math.Abs(height), Lines = lines, Points = points, Surface = scanMode == (int)MOT_SCAN_MODE.PR4 };
            plan.Returns = ((MOT_WFD_MODE)wfdMode).ToString().Contains("_2_LSB") ? 2 : 1;
            plan.ElSpeed = Math.Min(Math.Min(Math.Abs(speed), MaxElevationSpeed), MaxPointRate * plan.Height / points);
            plan.LineTime = 2 * Math.PI / plan.ElSpeed;
            plan.TwoFace = !plan.Surface && width >= 2 * Math.PI - 1e-6;
            plan.Revolutions = plan.TwoFace ? (lines + 1) / 2 + (int)Math.Ceiling(OverlapAngle * lines / (2 * Math.PI)) : lines;
            return plan;
        }

        /// <summary>The scan requests; null for others.</summary>
        private string ScanRequest(int rpc, string[] p)
        {
            Plan calculated;
            lock (scanSync)
            {
                switch (rpc)
                {
                    case 6081:
                    case 6059:
                        calculated = Calculate(D(p[0]), D(p[1]), I(p[2]), I(p[3]), D(p[4]), I(p[5]), rpc == 6081 ? I(p[6]) : 0);
                        return rpc == 6081 ? Rc(0, calculated.LineTime, calculated.ElSpeed, calculated.Duration, calculated.Front, calculated.Back)
                            : Rc(0, calculated.LineTime, calculated.ElSpeed, calculated.Duration);
                    case 6082:
                        if (status == SB_STATUS.SCANNING) return Rc((int)ERROR_CODE.ERR_SETUP);
                        calculated = Calculate(D(p[2]), D(p[3]), I(p[4]), I(p[5]), 2 * Math.PI / D(p[6]), I(p[7]), I(p[8]));
                        calculated.CenterHz = D(p[0]);
                        calculated.CenterV = D(p[1]);
                        calculated.Trigonometric = I(p[9]) != (int)MOT_SC_ANGLE_MODE.SC_ANGLES;
                        plan = calculated;
                        resumeRevolution = 0;
                        status = SB_STATUS.READY;
                        Log(sbLog, string.Format(Invariant, "scan set up: {0} lines of {1} points, {2} returns, line time {3:F5} s", plan.Front + plan.Back, plan.Points, plan.Returns, plan.LineTime));
                        return Rc(0, plan.Duration);
                    case 6057:
                    case 6055:
                        if (plan == null) return Rc((int)ERROR_CODE.ERR_NOTINIT);
                        if (status == SB_STATUS.SCANNING) return Rc((int)ERROR_CODE.ERR_SETUP);
                        int first = rpc == 6057 ? 0 : resumeRevolution;
                        status = SB_STATUS.SCANNING;
                        pauseRequested = false;
                        Log(sbLog, rpc == 6057 ? "scan started" : "scan resumed at line " + first);
                        var running = plan;
                        int thisRun = ++run;
                        new Thread(() => Produce(running, first, rpc == 6055, thisRun)) { IsBackground = true, Name = "SB scan" }.Start();
                        return Rc(0);
                    case 6056:
                    case 6052:
                    case 6085:
                        run++;
                        status = rpc == 6085 ? SB_STATUS.HALTED : status == SB_STATUS.SCANNING || status == SB_STATUS.PAUSED ? SB_STATUS.READY : status;
                        Monitor.PulseAll(scanSync);
                        Log(sbLog, rpc == 6085 ? "scan halted" : "scan stopped");
                        return Rc(0);
                    case 6053:
                        pauseRequested = status == SB_STATUS.SCANNING;
                        Log(sbLog, "scan pausing");
                        return Rc(0);
                    case 6054:
                        if (plan == null) return Rc((int)ERROR_CODE.ERR_NOTINIT);
                        resumeRevolution = Math.Max(0, I(p[0]));
                        run++;
                        status = SB_STATUS.READY;
                        Monitor.PulseAll(scanSync);
                        return Rc(0);
                    case 6058:
                        return Rc(0, 0.0);
                }
            }
            return null;
        }

        /// <summary>The FPGA's stream registers (6066).</summary>
        private uint FpgaRegister(int address)
        {
            lock (scanSync)
            {
                if (address == FpgaRegisterScanStatus) return (uint)status;
                if (plan == null) return 0;
                switch (address)
                {
                    case 0x30428: return (uint)plan.Front;
                    case 0x3042C: case 0x30608: return (uint)plan.Back;
                    case 0x30430: case 0x3060C: return (uint)(plan.Front + plan.Back);
                    case 0x30434: case 0x30610: return (uint)plan.Points;
                    case 0x30438: case 0x30614: return (uint)resumeRevolution;
                    case 0x30464: case 0x30620: return (uint)currentLine;
                }
                return 0;
            }
        }

        /// <summary>The scan thread: the lines from the revolution on, each handed over once its last point is measured.</summary>
        private void Produce(Plan plan, int firstRevolution, bool resumed, int thisRun)
        {
            double stepAz = plan.TwoFace ? 2 * Math.PI / plan.Lines : plan.Lines > 1 ? plan.Width / (plan.Lines - 1) : 0;
            double startAz = plan.Surface ? plan.CenterHz : plan.CenterHz - (plan.TwoFace ? Math.PI : plan.Width / 2);
            double bottom = plan.CenterV - plan.Height / 2;
            Move(startAz + firstRevolution * stepAz, bottom, plan.Surface ? 0 : stepAz / plan.LineTime, plan.ElSpeed);
            try
            {
                Scan(plan, firstRevolution, resumed, startAz, stepAz, bottom, thisRun);
            }
            finally
            {
                GetAngles(out startAz, out bottom);
                bool last;
                lock (scanSync) last = run == thisRun || status != SB_STATUS.SCANNING;
                if (last) Move(startAz, bottom, 0, 0);   // the motors stop where the scan ends
            }
        }

        private void Scan(Plan plan, int firstRevolution, bool resumed, double startAz, double stepAz, double bottom, int thisRun)
        {
            var start = DateTime.UtcNow;
            for (int revolution = firstRevolution; plan.Surface || revolution < plan.Revolutions; revolution++)
            {
                for (int segment = 0; segment < (plan.TwoFace ? 2 : 1); segment++)
                {
                    // the window's part of the turn, then (both faces) the same elevations seen from the other face (the mirror at el + offset)
                    double elStart = segment == 0 ? bottom : Math.PI - plan.CenterV - plan.Height / 2 - 2 * ElevationOffset;
                    var first = start.AddSeconds((revolution - firstRevolution) * plan.LineTime + AngleHelper.ConvertToUnsignedRadian(elStart - bottom) / plan.ElSpeed);
                    var last = first.AddSeconds(plan.Height / plan.ElSpeed);
                    int index = plan.TwoFace ? 2 * revolution + segment : revolution;
                    bool lastInTime = !plan.Surface && revolution == plan.Revolutions - 1 && segment == (plan.TwoFace ? 1 : 0), pausing, broken;
                    lock (scanSync)
                    {
                        for (var now = DateTime.UtcNow; run == thisRun && now < last; now = DateTime.UtcNow) Monitor.Wait(scanSync, last - now);
                        if (run != thisRun) return;
                        pausing = pauseRequested;
                        broken = BreakAtLine == index;
                        if (broken) BreakAtLine = null;
                        currentLine = index;
                    }
                    byte[] line = Line(plan, index, startAz + revolution * stepAz, elStart, first, last, resumed, pausing, lastInTime);
                    resumed = false;
                    lock (scanSync)
                    {
                        if (run != thisRun) return;
                        if (CorruptSyncAtLine == index)
                        {
                            line[0] = 0xEE;
                            CorruptSyncAtLine = null;
                        }
                        if (broken)
                        {
                            Array.Resize(ref line, line.Length / 2);
                            status = BreakState;
                            Log(sbLog, "scan broke off: " + BreakState);
                        }
                        else if (pausing) status = SB_STATUS.PAUSED;
                    }
                    var scanned = LineScanned;
                    if (scanned != null) scanned(line, broken);
                    if (broken || pausing) return;
                }
            }
            lock (scanSync) if (run == thisRun) status = SB_STATUS.READY;
            Log(sbLog, "scan done");
        }

        /// <summary>One line as the FPGA writes it: the points of the mirror's pass from elStart at the head's azimuth.</summary>
        private byte[] Line(Plan plan, int index, double az, double elStart, DateTime first, DateTime last, bool firstAfterResume, bool lastBeforePause, bool lastInTime)
        {
            int n = plan.Points * plan.Returns;
            bool back = Math.Cos(elStart + plan.Height / 2) < 0;
            long t1 = (first - boot).Ticks, t2 = (last - boot).Ticks;
            long ppsOut = (t1 + TicksPerSecond / 2) / TicksPerSecond * TicksPerSecond + TicksPerSecond / 2;   // the FPGA's PPS output, at half seconds
            bool ppsOutInLine = ppsOut >= t1 && ppsOut < t2;
            double inclination, cross;
            ReadTilt(0, out inclination, out cross);
            bool tiltValid = TiltSensorAvailable && Math.Sqrt(inclination * inclination + cross * cross) <= TiltRange;
            uint headerStatus = (back ? 1u : 0) | (ppsOutInLine ? 2u : 0) | (index == 0 ? 4u : 0) | (firstAfterResume ? 8u : 0)
                | (plan.Trigonometric ? 16u : 0) | (tiltValid ? 32u : 0);

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            for (int i = 0; i < 16; i++) writer.Write((byte)(i * 17));
            writer.Write((uint)((LineCounterStart + index) & 0x3FFFF));
            writer.Write(headerStatus);
            writer.Write((ulong)t1);
            writer.Write((uint)n);
            writer.Write((uint)plan.Returns);
            writer.Write((float)KinTemperature);
            writer.Write((float)inclination);
            writer.Write((float)cross);
            writer.Write((ulong)(ppsOutInLine ? ppsOut : 0));
            writer.Write((uint)(ppsOutInLine ? ppsOut / TicksPerSecond : 0));

            // the points; a second return repeats the first (the room has one surface in each direction)
            var el = new double[n];
            var range = new float[n];
            var amplitude = new float[n];
            for (int j = 0; j < plan.Points; j++)
            {
                double x, y, z, intensity;
                el[j] = AngleHelper.ConvertToUnsignedRadian(elStart + j * plan.Height / (plan.Points - 1));
                LaserDirection(az, el[j], out x, out y, out z);
                double r = Scene.Range(x, y, z, out intensity);
                range[j] = r > 0 ? (float)(r - RangeOffset) : 0;
                amplitude[j] = (float)intensity;
                for (int k = 1; k < plan.Returns; k++)
                {
                    el[k * plan.Points + j] = el[j];
                    range[k * plan.Points + j] = range[j];
                    amplitude[k * plan.Points + j] = amplitude[j];
                }
            }
            az = AngleHelper.ConvertToUnsignedRadian(az);
            if (plan.Trigonometric)
            {
                foreach (var value in new[] { Math.Cos(az), Math.Sin(az) })
                    for (int i = 0; i < n; i++) writer.Write((float)value);
                for (int i = 0; i < n; i++) writer.Write((float)Math.Cos(el[i]));
                for (int i = 0; i < n; i++) writer.Write((float)Math.Sin(el[i]));
            }
            else
            {
                for (int i = 0; i < n; i++) writer.Write(az);
                for (int i = 0; i < n; i++) writer.Write(el[i]);
            }
            foreach (float value in range) writer.Write(value);
            foreach (float value in amplitude) writer.Write(value);
            foreach (float value in range) writer.Write(value > 0 ? 0u : 1u);
            for (int i = 0; i < n; i++) writer.Write(0u);

            // footer: the PPS input pulses (whole seconds) that came during the line
            uint footerStatus = (lastBeforePause ? 1u << 10 : 0) | (lastInTime ? 1u << 11 : 0);
            var pulses = new MemoryStream();
            var pulseWriter = new BinaryWriter(pulses);
            for (int i = 0; i < 10; i++)
            {
                long pulse = ((t1 + TicksPerSecond - 1) / TicksPerSecond + i) * TicksPerSecond;
                bool present = PpsConnected && pulse < t2;
                footerStatus |= present ? 1u << i : 0;
                pulseWriter.Write((ulong)(present ? pulse : 0));
                pulseWriter.Write((uint)(present ? pulse / TicksPerSecond : 0));
            }
            writer.Write((ulong)t2);
            writer.Write(footerStatus);
            writer.Write(pulses.ToArray());
            for (int i = 0; i < 16; i++) writer.Write((byte)(i * 17));
            return stream.ToArray();
        }
    }
}
