// Stand-in for the scanner's base board (a microcontroller on COM1): it answers the ASCII register protocol
// (G<aa> / S<aa>=<dddd> -> R<aa>=<dddd>, errors !<nnn>, notes N<nnn>) from its own register table.
// The register numbers are those of the product's P20BaseBoard.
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

        private readonly Dictionary<int, int> registers = new Dictionary<int, int>();
        private readonly Dictionary<int, string> hardwareInfo = new Dictionary<int, string>();
        private readonly List<string> received = new List<string>();
        private TimeSpan clockOffset;
        private DateTime clockLatch;
        private string hardwareInfoText = "";

        public BaseBoardDevice(string portName = "COM1") : base(portName)
        {
            var initial = new Dictionary<int, int>
            {
                { RegLoaderVersion, 0x0102 }, { RegRunwareVersion, 0x0305 }, { RegUniqueIdHigh, 0x0012 }, { RegUniqueIdLow, 0xD687 },
                { RegFanIntensity, 0 }, { RegPlummetIntensity, 0 }, { RegBeep, 0 }, { RegLcdVcom, 120 }, { RegLcdVcomSave, 120 },
                { RegBluetoothEnable, 0 }, { RegHeatSinkTemperature, 3150 }, { RegAutoRun, 0 }, { RegPowerSourceSelect, 0 },
                { RegActualCurrent, 1850 }, { RegActualPower, 277 }, { RegReboot, 0 }, { RegHardShutdown, 0 },
                { RegPowerSwitches, 0x130F }, { RegAccelerationX, 12 }, { RegAccelerationY, 0x10000 - 5 }, { RegAccelerationZ, 981 },
                { RegPowerSourceActive, 0 }, { RegPowerSourceStatus, 0 }, { RegOneWireControl, 0 }, { RegOneWireSelect, 0 },
                { RegHardwareInfoSelect, 0 },
            };
            foreach (var pair in initial) registers[pair.Key] = pair.Value;
            for (int i = 0; i < 3; i++) registers[RegSourceVoltage + i] = 0;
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

        /// <summary>Every frame the board received, in order.</summary>
        public IList<string> Received
        {
            get { lock (received) return received.ToList(); }
        }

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

        protected override void OnLine(string line)
        {
            line = line.Trim().ToUpperInvariant();
            lock (received) received.Add(line);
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
