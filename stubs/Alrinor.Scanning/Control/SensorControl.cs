// Stand-in for the framework's sensor-control contract (Alrinor.Scanning.Control): states, scan parameters,
// progress, cancellation and the scan-line observer the host hands in.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.Control
{
    // Labels of two switches: all distinct; Uninitialized is the default.
    public enum SensorControlState
    {
        Uninitialized = 0, Initializing = 1, Idle = 2, RangeFinding = 3, Rotating = 4, Scanning = 5, ScanningPrepared = 6,
        ScanningPausing = 7, ScanningPaused = 8, ScanningResuming = 9, ScanningAborted = 10, Imaging = 11, ImagingPausing = 12,
        ImagingPaused = 13, ImagingResuming = 14, Cancelling = 15, Stopped = 16, Faulted = 17
    }

    public enum DetailedFaultedState { FirmwareValidationFailed = 0 }

    [Flags]
    public enum MoveModes { Continuous = 0, WaitForPositionInRange = 1, Synchronous = 2, LockAz = 4, LockEl = 8 }

    /// <summary>The progress of a running task, as the host shows it.</summary>
    public class Progress
    {
        [Flags]
        public enum ControlFlags { None = 0, AllowCancellation = 1, AllowSuspend = 2, TaskProgressIsNumerable = 4 }

        public ControlFlags Flags { get; private set; }

        public int TaskProgress { get; private set; }

        public void SetControlFlags(ControlFlags flags)
        {
            Flags = flags;
        }

        public void SetTaskProgress(int progress)
        {
            TaskProgress = progress;
        }
    }

    public interface ICancellationTokenEx
    {
        bool IsCancellationRequested { get; }

        bool IsSuspendRequested { get; }

        void ThrowIfCancellationRequested();

        /// <summary>Blocks until the caller resumes or cancels.</summary>
        void WaitForResume();
    }

    public interface IScanLineObserver
    {
        /// <summary>Runs on the scan thread; the container is reused after the call returns.</summary>
        void OnNextLine(IScanLineContainer line);

        void OnError(Exception error);

        void OnCompleted();
    }

    /// <summary>
    /// A scan's parameters. ScanWindow/ScanNumEl are what the sensor scans: here always the requested window
    /// (no extended window; the rule that extends it is not known).
    /// </summary>
    public class ScanParameter
    {
        public ScanParameter(OriWindow window, int numOfRequestedAz, int numOfFrontScanLines, int numOfNonOverlappingFrontScanLines,
            int numOfNonOverlappingBackScanLines, int numOfBackScanLines, int numOfScanLinesEl, int numberOfReturns, bool tiltCorrected,
            ScanMode scanMode, QualityType qualityType, BinaryType binaryType, TimeSpan estiamtedScanTime, double elevationRotationTime,
            RangeFilter minMaxFilter, bool applyTraceFilter, double? oriScanElevationOffset)
        {
            Window = window;
            NumOfRequestedAz = numOfRequestedAz;
            NumOfFrontScanLines = numOfFrontScanLines;
            NumOfNonOverlappingFrontScanLines = numOfNonOverlappingFrontScanLines;
            NumOfNonOverlappingBackScanLines = numOfNonOverlappingBackScanLines;
            NumOfBackScanLines = numOfBackScanLines;
            ScanNumEl = numOfScanLinesEl;
            NumberOfReturns = numberOfReturns;
            TiltCorrected = tiltCorrected;
            ScanMode = scanMode;
            QualityType = qualityType;
            BinaryType = binaryType;
            ElevationRotationTime = elevationRotationTime;
            MinMaxFilter = minMaxFilter;
            ApplyTraceFilter = applyTraceFilter;
            OriScanElevationOffset = oriScanElevationOffset;
        }

        public OriWindow Window { get; private set; }
        public OriWindow ScanWindow { get { return Window; } }
        public int ScanNumEl { get; private set; }
        public int NumOfRequestedAz { get; private set; }
        public int NumOfFrontScanLines { get; private set; }
        public int NumOfNonOverlappingFrontScanLines { get; private set; }
        public int NumOfBackScanLines { get; private set; }
        public int NumOfNonOverlappingBackScanLines { get; private set; }
        public int NumberOfReturns { get; private set; }
        public double ElevationRotationTime { get; private set; }
        public BinaryType BinaryType { get; private set; }
        public ScanMode ScanMode { get; private set; }
        public QualityType QualityType { get; private set; }
        public RangeFilter MinMaxFilter { get; private set; }
        public bool ApplyTraceFilter { get; private set; }
        public bool TiltCorrected { get; private set; }
        public double? OriScanElevationOffset { get; private set; }

        public bool HasExtendedWindow { get { return false; } }

        public bool IsExtendedRangeScan()
        {
            return HasExtendedWindow;
        }
    }

    public class ScanStatistics
    {
        public ScanStatistics(int numberOfArchivedLines, int numberOfScannedLines, int numberOfScannedFrontLines, int numberOfScannedBackLines)
        {
            NumberOfArchivedLines = numberOfArchivedLines;
            NumberOfScannedLines = numberOfScannedLines;
            NumberOfScannedFrontLines = numberOfScannedFrontLines;
            NumberOfScannedBackLines = numberOfScannedBackLines;
        }

        public int NumberOfArchivedLines { get; private set; }
        public int NumberOfScannedLines { get; private set; }
        public int NumberOfScannedFrontLines { get; private set; }
        public int NumberOfScannedBackLines { get; private set; }
    }

    /// <summary>The sensor's top-level control as the host uses it.</summary>
    public interface ISensorControl
    {
        SensorControlState State { get; }

        Exception LastError { get; }

        void Initialize();

        void MoveLaser(SensorDirection direction, Face face, Distance range, MoveModes mode);

        void MoveCamera(SensorDirection direction, Face face, double range, MoveModes mode);

        void MoveToHomePosition();

        void Rotate(double azVelocity, double elVelocity);

        void StopRotate();

        SensorVector[] GetDistance(SensorDirection direction, Face face, int numSamples, ICancellationTokenEx cancellationToken);

        SensorDirection GetLaserDirection(Distance distance, out Face face);

        SensorDirection GetCameraDirection(double distance, out Face face);

        bool CheckNadir();

        Version GetHardwareRevision();

        bool GetSynchState();

        void GetSynchInfo(out int synchronisationCounter, out string lastReceivedNmeaMessage, out int nmeaChecksumFailureCounter, out int nmeaWithoutPpsCounter,
            out double totalDriftInNs, out double driftInPpm);

        void CalibrateTiltSensorFineIndex(out double lenghtIndex, out double crossIndex);

        void GetTiltSensorFineIndices(out double lenghtIndex, out double crossIndex);

        void SetTiltSensorFineIndices(double lenghtIndex, double crossIndex);

        ScanParameter GetRawScanParameter(double centerAz, double centerEl, double deltaAz, double deltaEl, int numAz, int numEl, ScanMode? forcedScanMode,
            QualityType? forcedQualityType, double? forcedElSpeed, double? oriScanElevationOffset);

        ScanParameter GetRangeScanParameter(SensorWindow window, Face scanFace, int numAz, int numEl, bool tiltCorrected, ScanMode? forcedScanMode,
            QualityType? forcedQualityType, RangeScanMode? rangeScanMode, double? forcedElSpeed, RangeFilter rangeFilter, bool applyTraceFilter, bool doubleScan = false);

        ScanParameter GetProfilerScanParameter(double centerEl, double deltaEl, int numEl, QualityType? forcedQualityType, double? forcedElSpeed, RangeFilter rangeFilter);

        Task<ScanStatistics> StartScan(ScanParameter scanParams, Progress progress, ICancellationTokenEx cancellationToken, IScanLineObserver dataSink);

        ImagingParameter GetImagingParameter(SensorWindow window, bool compressed, int width, int height, TimeSpan exposure, bool tiltCorrected,
            ImageWhiteBalance whiteBalance, ImagingMode imagingMode);

        Task StartImaging(ImagingParameter imagingParameters, Progress progress, ICancellationTokenEx cancellationToken,
            IObserver<IImageContainerWithPinholeModel> dataSink);

        ImagingExtCamParameter GetImagingExtCamParameter(SensorWindow window, TimeSpan exposure);

        Task StartImagingExtCam(ImagingExtCamParameter imagingParameters, Progress progress, ICancellationTokenEx cancellationToken,
            IObserver<IImageContainerWithFisheyeModel> dataSink);
    }

    public static class SensorControlExtensions
    {
        public static void WaitForState(this ISensorControl sensorControl, SensorControlState state, int timeoutMs, ICancellationTokenEx cancellationToken)
        {
            WaitUntil(() => sensorControl.State == state, "state " + state, timeoutMs, cancellationToken);
        }

        public static void WaitWhileState(this ISensorControl sensorControl, SensorControlState state, int timeoutMs, ICancellationTokenEx cancellationToken)
        {
            WaitUntil(() => sensorControl.State != state, "leaving state " + state, timeoutMs, cancellationToken);
        }

        /// <summary>Polls the condition until it holds; throws TimeoutException after timeoutMs.</summary>
        private static void WaitUntil(Func<bool> condition, string what, int timeoutMs, ICancellationTokenEx cancellationToken)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (cancellationToken != null) cancellationToken.ThrowIfCancellationRequested();
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }
}
