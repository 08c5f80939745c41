// Stand-in for the framework's sensor contract (Alrinor.Scanning.Hardware): the sensor board as the control sees it.
using System;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.Hardware
{
    // The first ten are the board's states; the rest are the names the control waits for.
    public enum SensorState
    {
        Undefined = 0, Ready = 1, Initializing = 2, Scanning = 3, Paused = 4, Halted = 5, Shutdown = 6, HWFailure = 7, WFDFailure = 8, Invalid = 9,
        Idle = Ready, Rotating = Scanning, Stopped = Halted, LaserUserButtonPressed = Paused, Error = Shutdown
    }

    public class SensorException : Exception
    {
        public SensorException(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }

    // RotCos: rotation-compensated tilt while the head turns; RawValues: the static reading.
    public enum TiltMode { Static = 0, Dynamic = 1, Scan = 2, RotCos = Dynamic, RawValues = Static }

    public interface ISensor
    {
        bool Validated { get; }

        bool LaserPointerActive { get; set; }

        void UpdateSensorBoardFromKinModule();

        void UpdateKinParameters(double temperature, double elevationOffset, double rangeOffset);

        void SetElOffset(double elOffset);

        bool IsLaserReady(out int remainingTime);

        SensorState WaitForState(TimeSpan timeout, params SensorState[] states);

        void MoveToOri(double destinationAzimuthOri, double destinationElevationOri, AUT_POSMODE ePOSMode);

        void SetVelocity(double azVelocity, double elVelocity);

        /// <summary>(scan time, elevation rotation time, front lines, non-overlapping front, non-overlapping back, back lines).</summary>
        Tuple<TimeSpan, double, int, int, int, int> CalculateScanParamters(double scanWindowDeltaAz, double scanWindowDeltaEl, int numAz, int numEl,
            double elevationSpeed, BinaryType binaryType, ScanMode scanMode, QualityType qualityType);

        void SetVoltageSupply(bool externalSupplyAvailable, bool coldBatteries);

        bool DumpUSB();

        void PrepareScan(double scanWindowCenterAzOri, double scanWindowCenterElOri, double scanWindowDeltaAz, double scanWindowDeltaEl, int numAz,
            int numEl, int numberOfReturns, double elevationRotationTime, BinaryType binaryType, ScanMode scanMode, QualityType qualityType);

        void Scan(double scanWindowCenterAzOri, double scanWindowCenterElOri, double scanWindowDeltaAz, double scanWindowDeltaEl, int numAz,
            int numEl, int numberOfReturns, BinaryType binaryType);

        void PauseScan();

        void StopScan();

        void ResumeInit(int frontLineNumber);

        void ResumeScan();

        string ReadSBLog();

        string ReadWFDLog();

        bool CheckNadir();

        double GetDistance();

        Version GetHWVersion();

        bool GetSynchState();

        int GetSynchronisationCounter();

        string GetLastReceivedNmeaMessage();

        int GetNmeaChecksumFailureCounter();

        int GetNmeaWithoutPpsCounter();

        double GetTotalDriftInNs();

        double GetDriftInPpm();

        void CalibrateTiltSensorFineIndex(out double lenghtIndex, out double crossIndex);

        void GetTiltSensorFineIndices(out double lenghtIndex, out double crossIndex);

        void SetTiltSensorFineIndices(double lenghtIndex, double crossIndex);

        void GeocomCommand(string request, out string reply);

        /// <summary>Timeout in seconds.</summary>
        void GeocomCommand(string request, out string reply, int timeout);

        double GetTemperature(TemperatureSensorTypes sensorTypesType);

        Version GetSWVersionSB2();

        Version GetSWVersionWFD();

        Version GetOSVersion();

        void SwitchAzMotorOnOff(bool switchOn);

        double GetElMotorVoltage();

        int GetAzMotorState();

        void GetTiltData(TiltMode tiltMode, out double length, out double cross, out Tilt.Statuses status);

        void GetOriAngle(out double azimuthOri, out double elevationOri);

        void GetSpeed(out double azVelocity, out double elVelocity);

        string GetPpsUtcStartDate();

        string GetPpsUtcDate();

        int GetPpsBaudrate();

        void SetPpsBaudrate(int baudrate);

        string GetSB2HwId();

        string GetSB2ArticleNo();

        string GetSB2HwVer();

        string GetSB2TraceId();

        string GetSB2ProdDate();

        string GetWFDBoardId();

        int GetADPTempCoeff();

        string GetAngleFpgaRevision();

        AngleRingBoardTypes AngleRingBoardTypes { get; }
    }
}
