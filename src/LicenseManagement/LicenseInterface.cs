/*
 * Holds the enumerations for license handling: crypto levels, mode states, info flags, security
 * key types, EDM types and sensor type codes. It also holds P/Invoke bindings to the Windows
 * version.dll functions that read a file's version resource.
 */
using System;

namespace Alrinor.Scanning.P20.LicenseManagement
{
    /// ------------------------------------------
    /// Enum definitions
    /// ------------------------------------------
    /// Kryptostufen
    public enum KryptType
    {
        /// <summary>
        /// Numbering starts at 1, so LOD_PC_SW is 2 and LOD__3RD_PARTY is 3; no member has the
        /// value 0.
        /// </summary>
        LOD_SENSOR = 1,	    // Kryptostufe Sensorseitig
        LOD_PC_SW,         // Kryptostufe Softwareseitig
        LOD__3RD_PARTY,    // Kryptostufe fuer Applikationen mit eigenem Key Manager
    }

    public enum State
    {
        IDLE_MODE,          // Zustand festlegen
        LICENSE_KEY_SET_MODE,
        MEMBER_SET_MODE
    }

    // Flags, die zusätzliche Informationen liefern können
    public enum InfoFlag
    {
        LOD_NO_FLAG                        = 0x0000,
        LOD_PRODUCTION_FLAG                = 0x0001,
        LOD_INVALID_FLAG                   = 0xFFFF
    }

    public enum SecurityKeyType : uint
    {
        LOD_INVALID_SEC_KEY = 0x0000,
        LOD_MAINTENANCE_SEC_KEY = 0x0001,
        LOD_APPL_OPT_SEC_KEY = 0x0004,
        LOD_SERIAL_NO_SENSOR_TYPE_KEY = 0x0005,
        LOD_DELETE_ALL_KEYS_KEY = 0x0006,
        LOD_HW_OPTION_SEC_KEY = 0x0007,
        LOD_SENSOR_DEMO_SEC_KEY = 0x0008
    }

    public enum EdmType : ulong
    {
        LOD_EDM_UNDEFINED = 0x0000,
        LOD_EDM_OFFSET = 0x0001,
        LOD_EDM_MIN = 0x0046,
        LOD_EDM_MAX = 0x0054,
        /// <summary>
        /// LOD_EDM_1000M shares the value 1 with LOD_EDM_OFFSET, so a switch cannot list both as
        /// cases, and ToString may print either name.
        /// </summary>
        LOD_EDM_1000M = 0x0001,
        LOD_EDM_420M = 0x000F
    }

    public enum SensorType
    {
        HDS40_XX = 3950,	// 0xF6E
        HDS4010 = 3951,	// 0xF6F
        HDS4050 = 3952,	// 0xF70
        HDSC10_XX = 3953,	// 0xF71
        HDSC10 = 3954,	// 0xF72
        HDSC5 = 3955,	// 0xF73
        HDSPXX = 3956,	// 0xF74
        HDSP20 = 3957,	// 0xF75
        HDSPX0 = 3958,	// 0xF76
        HDSP30 = 3959,	// 0xF77
        HDSP15 = 3960,	// 0xF78
        HDSP40 = 3961,	// 0xF79
        HDSP1X = 3962,	// 0xF7A
        HDSP16 = 3963,	// 0xF7B
        ProfilerP01 = 3964,
        ProfilerP02 = 3965,
        HDSP50 = 3966,
        RESERVED_HDS_END = 3999,
        INVALID_SENSOR_TYPE = 4095,
        /// <summary>
        /// These aliases equal HDSPXX (3956) and RESERVED_HDS_END (3999) and mark the bounds of a
        /// sensor type range.
        /// </summary>
        LOD_PHI_MIN_SENSOR_TYPE = HDSPXX,
        LOD_PHI_MAX_SENSOR_TYPE = RESERVED_HDS_END
    }

    #region OS specific

    public static class Win32Imports
    {
        /// <summary>
        /// The usual order is GetFileVersionInfoSize for the buffer size, then GetFileVersionInfo
        /// to fill a byte array of that size, then VerQueryValue to read a sub-block from it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("version.dll")]
        public static extern bool GetFileVersionInfo(string sFileName, int handle, int size, byte[] infoBuffer);

        [System.Runtime.InteropServices.DllImport("version.dll")]
        public static extern int GetFileVersionInfoSize(string sFileName, out int handle);

        [System.Runtime.InteropServices.DllImport("version.dll")]
        public static extern bool VerQueryValue(byte[] pBlock, string pSubBlock, out string pValue, out uint len);

        /// <summary>
        /// Binds the same VerQueryValue export under a second signature that returns a raw pointer;
        /// calling it needs an unsafe context.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("version.dll", EntryPoint = "VerQueryValue")]
        public unsafe static extern bool VerQueryValue(byte[] pBlock, string pSubBlock, out Int16* pValue, out uint len);
    }

    #endregion
}
