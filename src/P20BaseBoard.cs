/*
 * Wraps the base board's serial link as a register device. Each read or write goes through
 * Transfer as one Get or Set frame with its answer, under a lock on the link shared with Dispose.
 * Power, identity, clock and peripheral members build on ReadRegister and WriteRegister, and a
 * failed access raises BaseBoardCommException. Note frames arriving on their own are turned into
 * the three events by OnAsyncNote.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// The P20 base board on its serial line: registers are read with Get frames and written with Set frames,
    /// note frames are raised as events.
    /// </summary>
    public class P20BaseBoard : IP20BaseBoard
    {
        #region Registers

        public const int RegLoaderVersion = 0x10;
        public const int RegRunwareVersion = 0x11;
        public const int RegUniqueIdHigh = 0x12;
        public const int RegUniqueIdLow = 0x13;
        public const int RegYear = 0x14;            // reading the year latches the clock, writing the seconds sets it
        public const int RegFanIntensity = 0x1A;
        public const int RegPlummetIntensity = 0x1B;
        public const int RegBeep = 0x1C;            // duration << 8 | volume
        public const int RegLcdVcom = 0x1D;
        public const int RegLcdVcomSave = 0x1E;
        public const int RegBluetoothEnable = 0x1F;
        public const int RegHeatSinkTemperature = 0x20; // int16, 0.01 degC
        public const int RegAutoRun = 0x21;
        public const int RegPowerSourceSelect = 0x22;
        public const int RegActualCurrent = 0x23;   // mA
        public const int RegActualPower = 0x24;     // 0.1 W
        public const int RegReboot = 0x25;          // 1 reboot, 2 power off
        public const int RegHardShutdown = 0x26;
        public const int RegHardwareInfoSelect = 0x27;  // client << 8 | field
        public const int RegHardwareInfoData = 0x28;    // next two characters, 0 at the end
        public const int RegPowerSourceActive = 0x29;
        public const int RegPowerSourceStatus = 0x2A;   // detected, voltage low, has 1-wire
        public const int RegOneWireControl = 0x2B;      // refresh lock (write), data ready (read)
        public const int RegOneWireSelect = 0x2F;
        public const int RegOneWireBlock = 0x60;        // 32 words, low byte first

        #endregion

        /// <summary>
        /// The only link to the board; it is also the lock object that serialises Transfer and
        /// Dispose.
        /// </summary>
        private readonly BaseBoardComm comm;

        public event Action<bool> PowerButtonChanged;

        public event Action PowerSupervisorIntervention;

        public event Action PowerSourceNotificationReceived;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public P20BaseBoard(int comPortNr = BaseBoardComm.DefaultComPortNr)
        {
            comm = new BaseBoardComm(false) { ComPortNr = comPortNr };
            // The handler is attached before Connect, so a note that comes in as soon as the line
            // opens already reaches OnAsyncNote.
            comm.AsyncNoteMsgRx += OnAsyncNote;
            comm.Connect(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnAsyncNote(object sender, MessageArgs e)
        {
            // Only Note frames are handled here; any other frame that arrives unasked is dropped.
            if (e.Message.Descriptor != BaseBoardSerialMessageDescriptors.Note)
            {
                return;
            }
            // For a note, Address carries the note id; ids not listed below are ignored.
            switch ((BaseBoardCommNoteId)e.Message.Address)
            {
                case BaseBoardCommNoteId.PowerButtonPressed:
                case BaseBoardCommNoteId.PowerButtonReleased:
                    // One event covers both ids: true for pressed, false for released.
                    PowerButtonChanged?.Invoke(e.Message.Address == (ushort)BaseBoardCommNoteId.PowerButtonPressed);
                    break;
                case BaseBoardCommNoteId.PowerSupervisorIntervetion:
                    PowerSupervisorIntervention?.Invoke();
                    break;
                case BaseBoardCommNoteId.SupplyStatusChanged:
                case BaseBoardCommNoteId.PowerSourceStatusChanged:
                    PowerSourceNotificationReceived?.Invoke();
                    break;
            }
        }

        #region Registers access

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ReadRegister(int registerNr)
        {
            bool readAccessOkay;
            int value = ReadRegister(registerNr, out readAccessOkay);
            if (!readAccessOkay)
            {
                // The register is shown as two hex digits, e.g. 0x2A gives "Register 2A could not
                // be read".
                throw new BaseBoardCommException(string.Format("Register {0:X2} could not be read", registerNr));
            }
            return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ReadRegister(int registerNr, out bool readAccessOkay)
        {
            // The register number is cast to ushort, so only its low 16 bits are sent. On failure
            // the result is 0 and the flag is false, so callers must check the flag rather than
            // the value.
            return Transfer(new BaseBoardSerialMessage(BaseBoardSerialMessageDescriptors.Get, (ushort)registerNr), out readAccessOkay);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteRegister(int registerNr, int registerValue)
        {
            bool writeAccessOkay;
            // Only the low 16 bits of the value go out, e.g. -1 is sent as 0xFFFF. The value the
            // board returns is not used, only whether the answer matched.
            Transfer(new BaseBoardSerialMessage(BaseBoardSerialMessageDescriptors.Set, (ushort)registerNr, (ushort)registerValue), out writeAccessOkay);
            if (!writeAccessOkay)
            {
                throw new BaseBoardCommException(string.Format("Register {0:X2} could not be written", registerNr));
            }
        }

        /// <summary>
        /// SendAndReceive logs its errors and returns null for them, else the latest answer, which may be another's:
        /// only a Return frame for the register sent is an answer. It reads that answer after its lock, so the
        /// transfers of several threads (the power polls beside a job) take turns here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int Transfer(BaseBoardSerialMessage request, out bool okay)
        {
            lock (comm)
            {
                var answer = comm.SendAndReceive(request);
                // A reply counts only if it is a Return frame for the same address. A null, a Note
                // or an answer about another register all give okay false.
                okay = answer != null && answer.Descriptor == BaseBoardSerialMessageDescriptors.Return && answer.Address == request.Address;
                return okay ? answer.Data : 0;
            }
        }

        #endregion

        #region Power

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePowerSource(ref PowerSource aPowerSource)
        {
            // The status register is read once and then tested with three of the source's masks.
            int status = ReadRegister(RegPowerSourceStatus);
            aPowerSource.Active = (ReadRegister(RegPowerSourceActive) & aPowerSource.RegMaskPowerSourceActive) != 0;
            aPowerSource.Detected = (status & aPowerSource.RegMaskPowerSourceDetected) != 0;
            aPowerSource.VoltageLow = (status & aPowerSource.RegMaskPowerSourceVoltageLow) != 0;
            aPowerSource.IsOneWireDevice = (status & aPowerSource.RegMaskPowerSourceHasOneWire) != 0;
            // The register holds millivolts, so 12345 gives 12.345 V.
            aPowerSource.ExternalVoltage = ReadRegister(aPowerSource.RegOffsetExternalMeasuredVoltage) / 1000.0;
            if (aPowerSource.IsOneWireDevice)
            {
                // The 1-wire sequence is select the device, set the refresh lock, test data ready,
                // then read the block.
                WriteRegister(RegOneWireSelect, aPowerSource.RegOneWireMapping);
                WriteRegister(RegOneWireControl, aPowerSource.RegMaskOneWireRefreshLock);
                if ((ReadRegister(RegOneWireControl) & aPowerSource.RegMaskOneWireDataReady) != 0)
                {
                    // There are 32 words with the low byte first, filling 64 bytes, e.g. word
                    // 0x4241 stores 0x41 then 0x42. OneWireDataBlock must hold at least 64 bytes.
                    for (int i = 0; i < 32; i++)
                    {
                        int word = ReadRegister(RegOneWireBlock + i);
                        aPowerSource.OneWireDataBlock[2 * i] = (byte)word;
                        aPowerSource.OneWireDataBlock[2 * i + 1] = (byte)(word >> 8);
                    }
                }
                // The control register is cleared whether or not data was ready.
                WriteRegister(RegOneWireControl, 0);
            }
            // The type comes only from the flags: not detected gives Invalid, detected with 1-wire
            // gives Battery, and detected without 1-wire gives PowerSupplyUnit.
            aPowerSource.Type = !aPowerSource.Detected ? PowerSourceType.Invalid
                : aPowerSource.IsOneWireDevice ? PowerSourceType.Battery : PowerSourceType.PowerSupplyUnit;
        }

        public PowerSourceSelectedId SelectPowerSource
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { WriteRegister(RegPowerSourceSelect, (int)value); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetActualCurrent()
        {
            // The register is in mA, so 1500 gives 1.5 A.
            return ReadRegister(RegActualCurrent) / 1000.0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetActualPower()
        {
            // The register is in tenths of a watt, so 123 gives 12.3 W.
            return ReadRegister(RegActualPower) / 10.0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReBoot(bool bDoPowerOff)
        {
            WriteRegister(RegReboot, bDoPowerOff ? 2 : 1);
        }

        public bool HardSystemShutDown
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { WriteRegister(RegHardShutdown, value ? 1 : 0); }
        }

        public bool AutoRun
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return ReadRegister(RegAutoRun) != 0; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { WriteRegister(RegAutoRun, value ? 1 : 0); }
        }

        #endregion

        #region Identity and clock

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Version GetRunwareVersion()
        {
            return ReadVersion(RegRunwareVersion);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Version GetLoaderVersion()
        {
            return ReadVersion(RegLoaderVersion);
        }

        /// <summary>A version register: major in the high byte, minor in the low.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Version ReadVersion(int registerNr)
        {
            int version = ReadRegister(registerNr);
            // For example, 0x0203 gives version 2.3.
            return new Version(version >> 8, version & 0xFF);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public uint GetUniqueId()
        {
            // The two 16-bit halves are joined high first: high 0x0001 and low 0x0002 give
            // 0x00010002.
            return ((uint)ReadRegister(RegUniqueIdHigh) << 16) | (uint)ReadRegister(RegUniqueIdLow);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime GetDateTime()
        {
            int[] fields = new int[6];
            // Six consecutive registers are read from RegYear in the order year, month, day, hour,
            // minute, second. The order starts the read at the year register.
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = ReadRegister(RegYear + i);
            }
            // Out-of-range register values, such as month 0, make the DateTime constructor throw
            // ArgumentOutOfRangeException.
            return new DateTime(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetDateTime(DateTime dateTime)
        {
            int[] fields = { dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second };
            // The fields are written in the same order as they are read, so the seconds register
            // is written last.
            for (int i = 0; i < fields.Length; i++)
            {
                WriteRegister(RegYear + i, fields[i]);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetHardwareInfo(HardwareInfoClient theHardwareInfoClient, HardwareInfoField theHardwareInfoField)
        {
            // Client goes in the high byte and field in the low, e.g. client 1 and field 3 give
            // 0x0103.
            WriteRegister(RegHardwareInfoSelect, ((int)theHardwareInfoClient << 8) | (int)theHardwareInfoField);
            var info = new StringBuilder();
            // Each word carries up to two characters, high byte first. A zero high byte ends the
            // text before anything is appended, e.g. 0x4142 adds "AB".
            for (int chars = ReadRegister(RegHardwareInfoData); (chars >> 8) != 0; chars = ReadRegister(RegHardwareInfoData))
            {
                info.Append((char)(chars >> 8));
                if ((chars & 0xFF) == 0)
                {
                    // A zero low byte also ends the text after the high character, e.g. 0x4300
                    // adds "C" and stops.
                    break;
                }
                // Each byte becomes one char directly, with no text encoding applied.
                info.Append((char)(chars & 0xFF));
            }
            return info.ToString();
        }

        #endregion

        #region Peripherals

        public int PlummetIntensity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { WriteRegister(RegPlummetIntensity, value); }
        }

        public double HeatSinkTemperature
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (short)ReadRegister(RegHeatSinkTemperature) / 100.0; }
        }

        public int FanIntensity
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { WriteRegister(RegFanIntensity, value); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Beep(int aDuration, int aVolume)
        {
            // Duration goes in the bits above the low byte and volume in the low byte, e.g.
            // duration 5 and volume 100 give 0x0564.
            WriteRegister(RegBeep, (aDuration << 8) | aVolume);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ReadLcdVcom()
        {
            return ReadRegister(RegLcdVcom);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteLcdVcom(int aVcomValue, bool withSave)
        {
            // The value is written before the save register, so what gets saved is the new value.
            WriteRegister(RegLcdVcom, aVcomValue);
            if (withSave)
            {
                WriteRegister(RegLcdVcomSave, 1);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BluetoothEnable(bool bEnable)
        {
            WriteRegister(RegBluetoothEnable, bEnable ? 1 : 0);
        }

        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // The handler is detached first, so no event is raised while the link is closing.
            comm.AsyncNoteMsgRx -= OnAsyncNote;
            lock (comm) comm.Dispose();   // between transfers: no answer is left on the line for the next opener
        }
    }
}
