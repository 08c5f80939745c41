/*
 * Defines the value types used to configure a Bluetooth module: enumerations for pairing,
 * discoverability, connectivity, serial framing, baud rate, security, power saving and profiles,
 * and plain structs that group watchdog, channel map, serial line, DTR/DSR, escape timing, LED and
 * link-policy parameters. Several enumerations reserve 0 as UnDefined and start real settings at
 * 1. Some also add readable aliases that share a value with a GAP_ member.
 */
using System;
using System.Runtime.CompilerServices;

// allow the emulator project to have access to internal implementation
[assembly: InternalsVisibleTo("MTBluetoothEmulator")]

namespace Alrinor.Scanning.P20.Bluetooth
{
    #region Enumerations

    public enum PairingMode
    {
        UnDefined = 0,
        GAP_non_pairing = 1,
        /// <summary>
        /// Takes the implicit value 2.
        /// </summary>
        GAP_pairing
    }

    public enum LowEnergyMode
    {
        /// <summary>
        /// With no UnDefined member, Disabled is 0 and therefore the default value of this type.
        /// </summary>
        Disabled,
        LowEnergyCentral,
        LowEnergyPeripheral
    }

    public enum DiscoverabilityMode
    {
        UnDefined = 0,
        /// <summary>
        /// Forward references are legal in an enum. Discoverable equals GAP_general_discoverable
        /// (3) and NonDiscoverable equals GAP_non_discoverable (1). GAP_limited_discoverable (2)
        /// has no alias, and ToString on 1 or 3 may print either name.
        /// </summary>
        Discoverable = GAP_general_discoverable,
        NonDiscoverable = GAP_non_discoverable,
        GAP_non_discoverable = 1,
        GAP_limited_discoverable,
        GAP_general_discoverable
    }

    public enum ConnectivityMode
    {
        UnDefined = 0,
        /// <summary>
        /// ConnectableFrom equals GAP_connectable (2) and NotConnectable equals GAP_non_connectable
        /// (1).
        /// </summary>
        ConnectableFrom = GAP_connectable,
        NotConnectable = GAP_non_connectable,
        GAP_non_connectable = 1,
        GAP_connectable
    }

    public enum DataBits
    {
        /// <summary>
        /// The numbering runs opposite to the bit count: DATABIT_8 is 1 and DATABIT_5 is 4, so the
        /// value is a code, not a number of bits.
        /// </summary>
        DATABIT_8 = 1,
        DATABIT_7,
        DATABIT_6,
        DATABIT_5
    }

    public enum StopBits
    {
        STOPBIT_1 = 1,
        STOPBIT_2
    }

    public enum FlowControl
    {
        CTS_RTS_USED = 1,
        CTS_RTS_NOT_USED
    }

    public enum Parity
    {
        NO_PARITY = 1,
        ODD_PARITY,
        EVEN_PARITY
    }

    public enum BluetoothMode
    {
        ATMode,
        DataMode,
        ExtendedDataMode
    }

    /// <summary>
    /// The shared names carry the same values as in BluetoothMode (1 and 2), so a cast between the
    /// two maps them directly, while ATMode (0) becomes UnDefined.
    /// </summary>
    public enum DataMode
    {
        UnDefined = 0,
        DataMode = 1,
        ExtendedDataMode
    }

    public enum SerialInterfaceType
    {
        RS232 = 1,
        RS422,
        RS485
    }

    public enum BaudRate
    {
        /// <summary>
        /// These values are codes, not rates. BT_300 is 1 and BT_921600 is 12, codes 13 to 16 are
        /// not defined, and BT_7200 restarts at 17, which makes BT_625000 equal 26.
        /// </summary>
        BT_300 = 1,
        BT_1200,
        BT_2400,
        BT_4800,
        BT_9600,
        BT_19200,
        BT_38400,
        BT_57600,
        BT_115200,
        BT_230400,
        BT_460800,
        BT_921600,
        BT_7200 = 17,
        BT_31250,
        BT_75000,
        BT_93750,
        BT_136000,
        BT_187500,
        BT_230000,
        BT_125000,
        BT_312500,
        BT_625000
    }

    public enum SecurityMode
    {
        UnDefined = 0,
        /// <summary>
        /// Disabled is 1, and the Enabled_ modes follow as 2 to 7.
        /// </summary>
        Disabled = 1,
        Enabled_Enforce_BT2,
        Enabled_Fixed_Pin,
        Enabled_Just_Works,
        Enabled_Display_Only,
        Enabled_Display_Yes_No,
        Enabled_Keyboard_Only
    }

    public enum PowerSaveMode
    {
        UnDefined = 0,
        OnlineModeOnly = 1,
        SleepMode,
        SleepStopMode,
        OnlineMode32MHz
    }

    public enum ServerClientProfile
    {
        SPP = 0,
        DialUp = 1,
        SerialPortDialUp = 3,  // Reserved for future use
        FileTransfer = 4,
        ObjectPush = 5,
        /// <summary>
        /// The implicit values are SerialPortFileTransfer 6 and SerialPortObjectPush 7; later
        /// SerialPortNAP is 12 and NoProfile is 255.
        /// </summary>
        SerialPortFileTransfer,
        SerialPortObjectPush,
        PANU = 8,
        NAP = 9,
        SerialPortPANU = 11,  // Reserved for future use
        SerialPortNAP,  // Reserved for future use
        SerialPortBTClassic = 14,
        NoProfile = 255
    }

    public enum ServiceSearchProfile
    {
        SPP = 0,
        DialUp = 1,
        FileTransfer = 4,
        ObjectPush = 5,
        PAN_PANU = 8,
        PAN_NAP = 9,
        /// <summary>
        /// SPP_Iphone is 128 and SPP_Android takes 129, both outside the codes shared with the
        /// other profile enums.
        /// </summary>
        SPP_Iphone = 128,
        SPP_Android
    }

    public enum ServiceNameProfile
    {
        SPP = 0,
        DialUp = 1,
        FileTransfer = 4,
        ObjectPush = 5,
        PAN_PANU = 8,
        PAN_NAP = 9
    }

    public enum SRegister
    {
    }

    public enum BondStatus
    {
        UnDefined = -1
    }

    #endregion Enumerations


    #region Parameter definition structures

    public struct WatchdogSettings
    {
        public Int32 btWriteTimeout;
        public Int32 btInactivityTimeout;
        public Int32 btConnectTimeout;
        public Int32 btDisconnectReset;
        public Int32 reset;
    }

    public struct ChannelMap
    {
        /// <summary>
        /// Going by the field names, the five fields cover channels 0 to 78, with the last one
        /// holding only 15 channels.
        /// </summary>
        public Int32 channel0to15;      // LSB is channel 0
        public Int32 channel16to31;
        public Int32 channel32to47;
        public Int32 channel48to63;
        public Int32 channel64to78;
    }

    public struct RS232Settings
    {
        public BaudRate baudRate;
        public DataBits dataBits;
        public StopBits stopBits;
        public Parity parity;
        public FlowControl flowControl;
    }

    public struct DTRDSRSettings
    {
        public Int32 dtrCfg;
        public Int32 dsrCfg;
    }

    public struct EscSequenceTiming
    {
        public Int32 minBeforeTime;
        public Int32 minAfterTime;
    }

    public struct LEDOperationMode
    {
        public Int32 operationMode;
        public Int32 generalParam;
    }

    public struct LinkPolicy
    {
        public Int32 linkPolicy;
        public Int32 parameter;
    }

    #endregion Parameter definition structures
}
