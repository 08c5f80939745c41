// Stand-in for the framework's GeoCom contract (Alrinor.Scanning.Hardware): the sensor board's request/reply
// interface and its value types. Enums go on the wire as numbers; where the board's number is not known the
// value is a placeholder that the stand-in board shares (it uses these types).
namespace Alrinor.Scanning.Hardware
{
    /// <summary>The sensor board's GeoCom requests; each returns the GeoCom return code (0 = OK).</summary>
    public interface IGeoCom
    {
        short COM_GetTimeOut(ref short nSeconds);
        short COM_SetTimeOut(short nSeconds);
        short COM_CloseConnection();
        short COM_End();
        short COM_SendAndWait(string szRequest, ref string szReply);
        short COM_SendAndWait(string szRequest, ref string szReply, short timeout);
        string GeoComHistory(bool clear);
        short COM_GetErrorText(short retCode, ref string szErrText);
        short COM_NullProc_0();
        short COM_GetSWVersion_110(ref short nRel, ref short nVer, ref short nSubVer);
        short CSV_GetTemp_5158(uint ulSensorID, ref double dTemperature);
        short EDM_GetSWVersion_1054(ref short nRel, ref short nVer, ref short nSubVer);
        short EDM_GetCalValue_1105(uint ulIndex, ref string szValue);
        short EDM_GetTemp_1093(ushort unSensor, ref double rdTemp);
        short EDM_Laserpointer_1004(ON_OFF_TYPE eSwitch);
        short EDM_GetSingleDist_1094(uint ulAccu, ref double rdDistance);
        short EDM_ExecGeneric_1074(string inParam, ref string outParam);
        short ANG_SetElOffset_3022(double dElOffset, BOOLE bCalWrite);
        short ANG_GetElOffset_3023(ref double dElOffset);
        short ANG_ExecGeneric_3011(ushort unFunctionID, string InParam, ref string OutParam);
        short TMC_GetRawAngle_2169(ref TMC_HZ_V_ANG RawAngle);
        short TMC_GetOriAngle_2170(ref TMC_HZ_V_ANG OriAngle);
        short TMC_GetInclineIndex_2071(out double dL_Index, out double dQ_Index);
        short TMC_StartDetFineInclIdx_2175(ushort unNumberOfInclValues);
        short TMC_GetDetFineIncIdxResultIdx_2176(out double dL_Index, out double dQ_Index);
        short TMC_SetFineInclineIndex_2076(double dL_Index, double dQ_Index);
        short MOT_SetVelocity_6004(MOT_COM_PAIR RefOmega);
        short MOT_GetSpeed_6049(ref double dHz_Speed, ref double dV_Speed);
        short MOT_StopScan_6056();
        short MOT_Scan_6057();
        short AUT_MakePositioning_9027(double dHz, double dV, AUT_POSMODE ePOSMode, AUT_ATRMODE eATRMode, BOOLE bDummy);
        short TMC_UpdateKinParameters_2171(double dTemperature, double dElevationOffset, double dRangeOffset);
        short TMC_GetTilt_2174(TMC_SCN_INCLINE_PRG eTiltPrg, ref double dLengthIncl, ref double dCrossIncl);
        short MOT_ScanInit_6082(double dCenter_Hz, double dCenter_V, double dWindowWidth, double dWindowHeight, uint ulNumberLines,
            uint ulNumberPoints, double dLineTime, MOT_SCAN_MODE unScanMode, MOT_WFD_MODE ulWfdMode, MOT_SC_ANGLE_MODE eAngMode,
            ref double dScanDuration);
        short MOT_ScanSpeed_6081(double dWindowWidth, double dWindowHeight, uint ulNumberLines, uint ulNumberPoints, double dMaxLidarSpeed,
            MOT_SCAN_MODE unScanMode, MOT_WFD_MODE ulWfdMode, ref double dLineTime, ref double dTopSpeed, ref double dScanDuration,
            ref uint ulFrontScanLines, ref uint ulBackScanLines);
        short MOT_PauseScan_6053();
        short MOT_HaltScan_6085();
        short MOT_ResumeInit_6054(uint ulLine);
        short MOT_ResumeScan_6055();
        short CSV_GetStatusInfo_5115(ref int rlStatusWord, ref int rlError);
        short CSV_ExecGeneric_5142(ushort unFunctionID, string InParam, ref string OutParam);
        short EDM_GetBoardId(ref string boardId);
        short MOT_SetVoltageSupply_6084(MOT_VOLTAGE_SUPPLY voltageSupply);
        short EDM_GetOpticalRevision(ref short rev);
        short EDM_GetLaserSafetySwitch(ref short laserSafety);
        short CSV_GetSynchState_5172(ref BOOLE bIsSynchronized);
        short Read_FPGA_Register_6066(uint address, out uint value);
    }

    // Both spellings of GeoCom's boolean.
    public enum BOOLE { BOOLE_FALSE = 0, BOOLE_TRUE = 1, FALSE = 0, TRUE = 1 }

    public enum ON_OFF_TYPE { OFF = 0, ON = 1 }

    public enum COM_PORT { COM_PORT_1 = 0, COM_PORT_2 = 1, COM_PORT_3 = 2, COM_PORT_4 = 3 }

    public enum COM_BAUD_RATE { COM_B9600 = 2, COM_B57600 = 5 }

    public enum COM_ERROR { ERR_CMD_STR_SIZE = 3076, COM_TIMEDOUT = 3077 }

    // GeoCom return codes; 1800-1810 are placeholders (the board firmware's numbers are not known).
    public enum ERROR_CODE
    {
        ERR_OK = 0, ERR_UNDEFINED = 1, ERR_IVPARAM = 2, ERR_IVRESULT = 3, ERR_FATAL = 4, ERR_NOT_IMPL = 5, ERR_TIME_OUT = 6, ERR_SETUP = 7,
        ERR_ABORT = 8, ERR_MEMORY = 9, ERR_NOTINIT = 10, COM_TIMEDOUT = 12, ERR_INCACC = 261, ERR_OUT_OF_RANGE = 267, ERR_INCTRIG = 316,
        ERR_INCSENS = 317, ERR_INITLASERNOTNADIR = 792, ERR_INITLASERCALFAILED = 825, ERR_INITVERTENCODERMOTORERR = 1800,
        ERR_INITHORIZENCODERMOTORERR = 1801, ERR_INITBOTHENCODERMOTORERR = 1802, ERR_INITHORIZMOTORERR = 1803, ERR_INITVERTMOTORERR = 1804,
        ERR_TOO_SLOW_ELEVATION_SPEED = 1805, ERR_INITTIMEOUT = 1806, ERR_INITHORIZTIMEOUT = 1807, ERR_INITVERTTIMEOUT = 1808,
        ERR_INITSCANSTOPPED = 1809, ERR_TOO_SLOW_AZIMUTHAL_SPEED = 1810, COM_COMMUERROR = 3077, COM_FORMATERROR = 3078,
        COM_VERSIONERROR = 3079, COM_RDWR_MAINCPU_ERROR = 3081, RS_MAXNO = 3093, RS_SELECTERROR = 3094, COM_BCC_ERROR = 3101,
        COM_CLIENT_BCC_ERROR = 3102
    }

    public struct TMC_HZ_V_ANG
    {
        public double dHz;
        public double dV;
    }

    public struct TMC_INCLINE
    {
        public double dLengthIncline;
        public double dCrossIncline;
        public double dAccuracyIncline;
    }

    public enum TMC_INCLINE_MODE
    {
    }

    public struct MOT_COM_PAIR
    {
        public double adValue0;
        public double adValue1;
    }

    public enum MOT_SCAN_MODE { PR1 = 1, PR2 = 2, PR3 = 3, PR4 = 4 }

    // The WFD firmware's measurement modes (0..36 in this order; the firmware's numbers are not known).
    public enum MOT_WFD_MODE
    {
        I10, I40, I160, I20, S160, S640, S5120, S80, I20S, I80S, S320, S2560, S10240, I10S, I160S, S40, F100_ASC, I40_HDR,
        I160S_100_KHZ, I160S_200_KHZ, I160S_125_KHZ_2_LSB, I160S_200_KHZ_2_LSB, I160S_250_KHZ_2_LSB, I160S_400_KHZ_2_LSB,
        I160S_300_KHZ_2_LSB_2, I80, I40S, F_1_KHZ, F_2_KHZ, F200_LS, F250_LS, F160_KHZ, F320_KHZ, F640_KHZ, F40_KHZ, F80_KHZ, F100_KHZ
    }

    public enum MOT_SC_ANGLE_MODE { SC_SIN = 0, SC_COS = 1, SC_ANGLES = 2 }

    public enum MOT_VOLTAGE_SUPPLY { EXTERNAL_SUPPLY = 0, INTERNAL_BATTERY = 1, INTERNAL_BATTERY_COLD = 2 }

    public enum AUT_POSMODE { SYNCHRON = 0, ASYNCHRON = 1, BEST_REPLACEMENT_SYNCHRON = 2 }

    public enum AUT_ATRMODE { AUT_NORMAL = 0 }

    public enum TMC_SCN_INCLINE_PRG { STATIC = 0, DYNAMIC = 1, AUTOING = 2 }

    public enum SB_STATUS { READY = 0, INITIALIZING = 1, SCANNING = 2, PAUSED = 3, HALTED = 4, SHUTDOWN = 5, HW_FAILURE = 6, WFD_FAILURE = 7 }

    /// <summary>WFD debug functions; a class of constants, since the number (not a name) goes on the wire.</summary>
    public static class EDM_DEBUGCMD
    {
        // placeholder: the WFD firmware's id is not known
        public const int FUNC_ID_GETWFDLOG = 252;
    }
}
