// Stand-in for the scanner's base board (a microcontroller on COM1): it answers the ASCII register protocol
// (G<aa> / S<aa>=<dddd> -> R<aa>=<dddd>, errors !<nnn>, notes N<nnn>) from its own register table.
// The register numbers are those of the product's P20BaseBoard. It carries two smart batteries (1-wire gauge) and
// a DC input that can be put in, taken out and changed, and powers the system from the sources it is told to select.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Alrinor.Scanning.Devices
{
    public class BaseBoardDevice : SerialDevice
    {
        public const int RegLoaderVersion = 0x10, RegRunwareVersion = 0x11, RegUniqueIdHigh = 0x12, RegUniqueIdLow = 0x13;
        public const int RegYear = 0x14, RegMonth = 0x15, RegDay = 0x16, RegHour = 0x17, RegMinute = 0x18, RegSecond = 0x19;
        public const int RegFanIntensity = 0x1A, RegPlummetIntensity = 0x1B, RegBeep = 0x1C, RegLcdVcom = 0x1D, RegLcdVcomSave = 0x1E;
        public const int RegBluetoothEnable = 0x1F, RegHeatSinkTemperature = 0x20, RegAutoRun = 0x21, RegPowerSourceSelect = 0x22;
        public const int RegActualCurrent = 0x23, RegActualPower = 0x24, RegReboot = 0x25, RegHardShutdown = 0x26;
        public const int RegHardwareInfoSelect = 0x27, RegHardwareInfoData = 0x28;
        public const int RegPowerSourceActive = 0x29, RegPowerSourceStatus = 0x2A, RegOneWireControl = 0x2B;
        public const int RegSourceVoltage = 0x2C, RegOneWireSelect = 0x2F, RegPowerSwitches = 0x36;
        public const int RegAccelerationX = 0x4C, RegAccelerationY = 0x4D, RegAccelerationZ = 0x4E, RegOneWireBlock = 0x60;

        public const int ErrorUnknownRegister = 0x002;
        public const int NotePowerButtonPressed = 1, NotePowerButtonReleased = 2, NotePowerSourceStatusChanged = 5;

        // A battery is empty at 12.8 V and full at 15.6 V; below 12 V the board flags any source's voltage as low.
        private const double EmptyVolts = 12.8, FullVolts = 15.6, LowVolts = 12.0;

        private readonly Dictionary<int, int> registers = new Dictionary<int, int>();
        private readonly Dictionary<int, string> hardwareInfo = new Dictionary<int, string>();
        private TimeSpan clockOffset;
        private DateTime clockLatch;
        private string hardwareInfoText = "";

        public BaseBoardDevice(string portName = "COM1") : base(portName)
        {
            var initial = new Dictionary<int, int>
            {
                { RegLoaderVersion, 0x0102 }, { RegRunwareVersion, 0x0305 }, { RegUniqueIdHigh, 0x0012 }, { RegUniqueIdLow, 0xD687 },
                { RegFanIntensity, 0 }, { RegPlummetIntensity, 0 }, { RegBeep, 0 }, { RegLcdVcom, 120 }, { RegLcdVcomSave, 120 },
                { RegBluetoothEnable, 1 }, { RegHeatSinkTemperature, 3150 }, { RegAutoRun, 0 }, { RegPowerSourceSelect, 0 },
                { RegActualCurrent, 1850 }, { RegActualPower, 277 }, { RegReboot, 0 }, { RegHardShutdown, 0 },
                { RegPowerSwitches, 0x130F }, { RegAccelerationX, 12 }, { RegAccelerationY, 0x10000 - 5 }, { RegAccelerationZ, 981 },
                { RegPowerSourceActive, 0 }, { RegPowerSourceStatus, 0 }, { RegOneWireControl, 0 }, { RegOneWireSelect, 0 },
                { RegHardwareInfoSelect, 0 },
            };
            foreach (var pair in initial) registers[pair.Key] = pair.Value;
            double[] volts = { 15.0, 0, 0 };    // battery 1 in, no battery 2, no DC supply
            for (int i = 0; i < 3; i++) FitPowerSource(i, volts[i], 20);
            string[] board = { "BB-P20-3", "6005123", "V1", "T1804-0211", "2018-04-11" };
            string[] panel = { "UP-P20", "6005140", "A", "T1804-0317", "2018-04-17" };
            for (int field = 0; field < 5; field++)
            {
                hardwareInfo[field] = board[field];
                hardwareInfo[0x100 | field] = panel[field];
            }
        }

        /// <summary>The 64-byte 1-wire blocks of the three power sources (Primary, Secondary, DCIn).</summary>
        public readonly byte[][] OneWire = { new byte[64], new byte[64], new byte[64] };

        public int this[int register]
        {
            get { lock (registers) return registers[register]; }
            set { lock (registers) registers[register] = value & 0xFFFF; }
        }

        /// <summary>The board's clock (its own time, set through the RTC registers).</summary>
        public DateTime Clock
        {
            get { return DateTime.Now + clockOffset; }
        }

        public void SendNote(int noteId)
        {
            Port.Write(string.Format("N{0:X3}\r", noteId));
        }

        /// <summary>
        /// Puts a power source in (volts above 0) or takes it out (0) – 0 battery 1, 1 battery 2, 2 the DC input –
        /// and notes the change. A battery's gauge reports its temperature and a charge that follows its voltage.
        /// </summary>
        public void SetPowerSource(int source, double volts, double celsius = 20)
        {
            lock (registers) FitPowerSource(source, volts, celsius);
            SendNote(NotePowerSourceStatusChanged);
        }

        private void FitPowerSource(int source, double volts, double celsius)
        {
            int detected = 1 << source, low = 0x10 << source, oneWire = 0x1000 << source;
            int status = registers[RegPowerSourceStatus] & ~(detected | low | oneWire);
            if (volts > 0) status |= detected | (volts < LowVolts ? low : 0) | (source < 2 ? oneWire : 0);
            registers[RegPowerSourceStatus] = status;
            registers[RegSourceVoltage + source] = (int)Math.Round(volts * 1000);
            byte[] block = OneWire[source];
            Array.Clear(block, 0, block.Length);
            if ((status & oneWire) != 0)
            {
                short temperature = (short)Math.Round(celsius * 256);
                block[1] = (byte)temperature; block[2] = (byte)(temperature >> 8);
                block[29] = 20;                                   // sense resistor, mOhm
                block[53] = 4480 & 0xFF; block[54] = 4480 >> 8;   // design capacity, mAh
                for (int i = 34; i < 40; i++) block[i] = 224;     // full design capacity at every temperature
                block[59] = 1;
                double charge = Math.Max(0, Math.Min(1, (volts - EmptyVolts) / (FullVolts - EmptyVolts)));
                block[12] = (byte)Math.Round(charge * 4.48 * 2048 * 0.020);   // remaining charge, in the gauge's units
            }
            SelectPowerSource(registers[RegPowerSourceSelect]);
        }

        /// <summary>The system runs on the selected sources that are present, else on the first present one.</summary>
        private void SelectPowerSource(int selection)
        {
            int[] sources = { 0, 0x01, 0x02, 0x04, 0x03 };   // none, primary, secondary, external, both
            int present = registers[RegPowerSourceStatus] & 0x07;
            int active = sources[selection] & present;
            registers[RegPowerSourceActive] = active != 0 ? active : present & -present;
        }

        protected override void OnLine(string line)
        {
            line = line.Trim().ToUpperInvariant();
            Record(line);
            int register;
            if (line.Length < 3 || !int.TryParse(line.Substring(1, 2), NumberStyles.HexNumber, null, out register))
            {
                Port.Write("!001\r");
                return;
            }
            int? value;
            lock (registers)
            {
                if (line[0] == 'G' && line.Length == 3)
                    value = Get(register);
                else if (line[0] == 'S' && line.Length == 8 && line[3] == '=')
                    value = Set(register, int.Parse(line.Substring(4), NumberStyles.HexNumber));
                else
                {
                    Port.Write("!001\r");
                    return;
                }
            }
            Port.Write(value.HasValue ? string.Format("R{0:X2}={1:X4}\r", register, value.Value) : string.Format("!{0:X3}\r", ErrorUnknownRegister));
        }

        private int? Get(int register)
        {
            switch (register)
            {
                case RegYear:
                    clockLatch = Clock;
                    return clockLatch.Year;
                case RegMonth: return clockLatch.Month;
                case RegDay: return clockLatch.Day;
                case RegHour: return clockLatch.Hour;
                case RegMinute: return clockLatch.Minute;
                case RegSecond: return clockLatch.Second;
                case RegHardwareInfoData:
                    int chars = hardwareInfoText.Length > 0 ? (hardwareInfoText[0] << 8) | (hardwareInfoText.Length > 1 ? hardwareInfoText[1] : 0) : 0;
                    hardwareInfoText = hardwareInfoText.Length > 2 ? hardwareInfoText.Substring(2) : "";
                    return chars;
            }
            if (register >= RegOneWireBlock && register < RegOneWireBlock + 32)
            {
                int source = registers[RegOneWireSelect] - 1;
                if (source < 0 || source > 2) return null;
                int index = (register - RegOneWireBlock) * 2;
                return OneWire[source][index] | (OneWire[source][index + 1] << 8);
            }
            int value;
            return registers.TryGetValue(register, out value) ? value : (int?)null;
        }

        private int? Set(int register, int value)
        {
            switch (register)
            {
                case RegYear: clockLatch = Clock; clockLatch = new DateTime(value, clockLatch.Month, Math.Min(clockLatch.Day, DateTime.DaysInMonth(value, clockLatch.Month)), clockLatch.Hour, clockLatch.Minute, clockLatch.Second); return value;
                case RegMonth: clockLatch = new DateTime(clockLatch.Year, value, Math.Min(clockLatch.Day, DateTime.DaysInMonth(clockLatch.Year, value)), clockLatch.Hour, clockLatch.Minute, clockLatch.Second); return value;
                case RegDay: clockLatch = clockLatch.AddDays(value - clockLatch.Day); return value;
                case RegHour: clockLatch = clockLatch.AddHours(value - clockLatch.Hour); return value;
                case RegMinute: clockLatch = clockLatch.AddMinutes(value - clockLatch.Minute); return value;
                case RegSecond:
                    clockLatch = clockLatch.AddSeconds(value - clockLatch.Second);
                    clockOffset = clockLatch - DateTime.Now;   // writing the seconds sets the clock
                    return value;
                case RegHardwareInfoSelect:
                    if (!hardwareInfo.TryGetValue(value, out hardwareInfoText)) return null;
                    break;
                case RegPowerSourceSelect:
                    if (value >= 5) return null;
                    registers[register] = value;
                    SelectPowerSource(value);
                    return value;
                case RegLcdVcomSave:
                    value = registers[RegLcdVcom];
                    break;
                case RegOneWireControl:
                    value = (value & 0x0700) | ((value & 0x0700) << 4);   // a refresh lock makes that block's data ready
                    break;
            }
            if (!registers.ContainsKey(register)) return null;
            registers[register] = value;
            return value;
        }
    }
}
