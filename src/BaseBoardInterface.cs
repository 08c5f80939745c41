using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Net.Mime;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.P20
{
    #region Base Board communication

    #region type defintions

    // Message Definitions

    public enum BaseBoardCommNoteId
    {
        /// <summary>
        /// Values follow declaration order: DummyEvent is 0 and FanError is 6. Inserting or
        /// reordering shifts every later value.
        /// </summary>
        DummyEvent,
        PowerButtonPressed,
        PowerButtonReleased,
        SupplyStatusChanged,
        PowerSupervisorIntervetion,
        PowerSourceStatusChanged,
        FanError
    }

    /// <summary>
    /// Each value is the ASCII code shown beside it. BaseBoardComm accepts Return as an answer and
    /// treats Error and Note as possibly unsolicited.
    /// </summary>
    public enum BaseBoardSerialMessageDescriptors : byte
    {
        Undef = 0x3F, // '?'
        Set = 0x53,   // 'S'
        Get = 0x47,   // 'G'
        Return = 0x52,// 'R'
        Error = 0x21, // '!'
        Note = 0x4E   // 'N'
    }
    #endregion
    #endregion




    public interface IP20BaseBoard : IDisposable
    {
        #region BaseBoard management

        /// <summary>
        /// Accelerometer reads 0x4C..0x4E here and treats the result as a 16-bit two's complement
        /// value.
        /// </summary>
        int ReadRegister(int registerNr);

        int ReadRegister(int registerNr, out bool readAccessOkay);

        void WriteRegister(int registerNr, int registerValue);


        void UpdatePowerSource(ref PowerSource aPowerSource);

        double GetActualCurrent();

        double GetActualPower();

        void ReBoot(bool bDoPowerOff);

        bool HardSystemShutDown { set; }

        System.Version GetRunwareVersion();

        System.Version GetLoaderVersion();

        DateTime GetDateTime();

        void SetDateTime(DateTime dateTime);

        UInt32 GetUniqueId();

        event Action<Boolean> PowerButtonChanged;

        event Action PowerSupervisorIntervention;

        int PlummetIntensity { set; }

        /// <summary>
        /// Provides the Heat Sink temperature in degrees celcius. 
        /// Attention! The value is not padded with temperature dependend IMU error.
        /// </summary>
        double HeatSinkTemperature { get; }

        int FanIntensity { set; }

        void Beep(int aDuration, int aVolume);

        bool AutoRun { get; set; }

        #endregion

        #region LCD Display Management

        int ReadLcdVcom();

        void WriteLcdVcom(int aVcomValue, Boolean withSave);

        #endregion

        #region CBluetooth interface

        void BluetoothEnable(bool bEnable);

        #endregion

        #region Hardware information

        String GetHardwareInfo(HardwareInfoClient theHardwareInfoClient, HardwareInfoField theHardwareInfoField);

        #endregion

        #region Power Source Selection

        /// <summary>
        /// Selects the Power Source to operate the instrument: 
        /// Internal battery pack
        /// External Power Bank connection
        /// Both attachable, select priority by charge state (comparing 5V/6V in sleep mode)
        /// </summary>
        PowerSourceSelectedId SelectPowerSource { set; }

        event Action PowerSourceNotificationReceived;

        #endregion
    }
}
