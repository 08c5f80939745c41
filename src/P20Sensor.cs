/*
 * Drives one scanner sensor through an IGeoCom command channel, turning each nonzero return code
 * into a SensorException through HandleGeoComErrors after tracing diagnostics. The constructor
 * switches the laser pointer off and runs a version check, and many calls return fixed defaults
 * without sending commands while Validated is false. Scanning is split into
 * CalculateScanParamters, which queries timing, PrepareScan, which positions or initializes, and
 * Scan, which starts acquisition. Nullable override fields set through OverrideParameter reroute
 * these into a stop-mode path or replace angles, modes and speeds. Tilt, temperature and
 * sync-state reads are cached briefly under locks, and Timeout scopes a channel timeout change
 * that is undone on dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Mathematics;
using Alrinor.Scanning.Measurement;


namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// High Level Sensor API for P20
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    public class P20Sensor : ISensor, IOverrideableParams, INotifyPropertyChanged
    {
        #region Member variables and constants

        // return code if the WFD mainboard is not available
        private const short WfdMainboardNotAvailable = (short)ERROR_CODE.COM_RDWR_MAINCPU_ERROR;

        // elevation speed limit for short scans (rad/s)
        private const double MaxElevationSpeed = 314.1592653589793;

        // default elevation velocity in stop mode scans
        private const double DefaultStopModeElevationVelocity = 628.3185307179587;

        // instance of GeoCom class (ANSI)

        private IGeoCom _geoCom;

        /// <summary>
        /// All diagnostics go through this source. Several methods check
        /// Switch.ShouldTrace(Verbose) first, so the arguments are not formatted when verbose
        /// output is off.
        /// </summary>
        private readonly TraceSource _sensorTraceSource = new TraceSource("SENSOR");

        /// <summary>
        /// Supplies the temperature, elevation delta and range offset that
        /// UpdateSensorBoardFromKinModule forwards to the sensorboard.
        /// </summary>
        private readonly IPointKinModule _pointKinModule;

        /// <summary>
        /// Queried for HasFiberLaser, which picks the WFD component checked in Validate, the test
        /// used by CheckNadir and the major number in GetHWVersion.
        /// </summary>
        private readonly IFeatureManager _featureManager;
        /// <summary>
        /// May be null; Validate then skips every version check and reports success.
        /// </summary>
        private ILicenseManager _licenseManager;

        // overrides
        private double? _destinationAzimuth;
        /// <summary>
        /// Like the other override fields, null means not overridden; each is set through
        /// OverrideParameter and all are cleared together by ResetOverrides. A value here stops
        /// CalculateScanParamters from capping the speed for short scans, and in stop-mode
        /// PrepareScan it replaces the computed azimuth velocity.
        /// </summary>
        private double? _elevationSpeedOverride;
        /// <summary>
        /// Replaces DefaultStopModeElevationVelocity when the motors are spun up in stop mode.
        /// </summary>
        private double? _elevationVelocityOverride;
        /// <summary>
        /// Raw MOT_WFD_MODE number. When set, it replaces the mode derived from the quality type in
        /// CalculateScanParamters and the default of 10 in TriggerAngleDuration; it is cast without
        /// range checking.
        /// </summary>
        private int? _wfdModeFilter;
        /// <summary>
        /// Sent as the sin/cos flag of the trigger command in stop mode; false is sent when unset.
        /// </summary>
        private bool? _sinCosModeOverride;
        /// <summary>
        /// Replaces the trigger start angle in TestTriggerAngle and recenters the window in
        /// ScanInit.
        /// </summary>
        private double? _destinationElevation;
        /// <summary>
        /// Read only through DumpUSB, where unset counts as false.
        /// </summary>
        private bool? _dumpUsb;
        /// <summary>
        /// Read only through DumpImage, where unset counts as false.
        /// </summary>
        private bool? _dumpImage;
        /// <summary>
        /// When true, CalculateScanParamters, PrepareScan and Scan take the stop-mode path: motors
        /// driven by velocity commands plus a raw trigger command, instead of MOT_ScanInit and
        /// MOT_Scan.
        /// </summary>
        private bool? _useStoppModeScan;
        /// <summary>
        /// When true, ScanInit sends two extra fixed requests after a successful init.
        /// </summary>
        private bool? _laserSafetyOverride;

        /// <summary>
        /// Backing field; the property setter also raises AngleRingBoardTypesAvailable.
        /// </summary>
        private AngleRingBoardTypes _angleRingBoardTypes;

        /// <summary>
        /// Set by GetStatus when the board reports HWFailure, WFDFailure, Shutdown or Invalid. No
        /// member of this class clears it, so after a hardware or WFD failure every later GetStatus
        /// throws without querying the board.
        /// </summary>
        private SensorState? _failureState;
        /// <summary>
        /// Info word from the last status query; it becomes the inner exception message when
        /// GetStatus throws.
        /// </summary>
        private int _statusInfo;

        /// <summary>
        /// Time and value of the last sync-state query, null until the first one; guarded by
        /// _synchLocker.
        /// </summary>
        private Tuple<DateTime, bool> _lastSynchState;

        // Store last tilt measurements - to avoid busy errors, if request comes via different threads
        private readonly Dictionary<TiltMode, Tuple<DateTime, double, double, Tilt.Statuses>> _tiltResultLookup = new Dictionary<TiltMode, Tuple<DateTime, double, double, Tilt.Statuses>>();

        /// <summary>
        /// Per-sensor temperature cache reused for 60 seconds; the dictionary itself is the lock
        /// object.
        /// </summary>
        private readonly Dictionary<TemperatureSensorTypes, Tuple<DateTime, double>> _tempResultLookup = new Dictionary<TemperatureSensorTypes, Tuple<DateTime, double>>();

        /// <summary>
        /// The four reply regexes match the same reply frame and differ only in what the quoted
        /// params group accepts. This one needs three dot-separated digit groups, so a quoted 1.2.3
        /// matches and params is 1.2.3.
        /// </summary>
        private readonly Regex _versionRegex = new Regex("%R1P,(?<ComResp>\\d+),(?<transID>\\d+)(,(?<CRC>\\d+))?:(?<appResp>\\d+),(?<paramLength>\\d+),\"(?<params>\\d+\\.\\d+\\.\\d+)\"", RegexOptions.Compiled);
        /// <summary>
        /// params must be a whole, optionally negative number; callers run int.Parse on it, so a
        /// value beyond int range throws OverflowException.
        /// </summary>
        private readonly Regex _intRegex = new Regex("%R1P,(?<ComResp>\\d+),(?<transID>\\d+)(,(?<CRC>\\d+))?:(?<appResp>\\d+),(?<paramLength>\\d+),\"(?<params>-?\\d+)\"", RegexOptions.Compiled);

        /// <summary>
        /// Shared by ReadSBLog and ReadWFDLog, so the two log readers take turns and never
        /// interleave their chunk requests on the channel.
        /// </summary>
        private object _logLocker = new object();
        /// <summary>
        /// Guards _lastSynchState in GetSynchState.
        /// </summary>
        private readonly object _synchLocker = new object();

        /// <summary>
        /// params is any run of characters without a double quote, including an empty one.
        /// </summary>
        private readonly Regex _stringRegex = new Regex("%R1P,(?<ComResp>\\d+),(?<transID>\\d+)(,(?<CRC>\\d+))?:(?<appResp>\\d+),(?<paramLength>\\d+),\"(?<params>[^\"]*)\"", RegexOptions.Compiled);
        /// <summary>
        /// params accepts forms such as 12, .5 or -3.25; exponent notation and a trailing dot such
        /// as 5. do not match.
        /// </summary>
        private readonly Regex _doubleRegex = new Regex("%R1P,(?<ComResp>\\d+),(?<transID>\\d+)(,(?<CRC>\\d+))?:(?<appResp>\\d+),(?<paramLength>\\d+),\"(?<params>-?\\d*\\.?\\d+)\"", RegexOptions.Compiled);

        #endregion

        #region Construction/ destruction

        /// <summary>
        /// Creates a new sensor instance
        /// </summary>
        /// <param name="geoCom"></param>
        /// <param name="pointKinModule"></param>
        /// <param name="featureManager"></param>
        /// <param name="licenseManager">allows to disable some validations</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public P20Sensor(IGeoCom geoCom,
            IPointKinModule pointKinModule, IFeatureManager featureManager, ILicenseManager licenseManager)
        {
            // Fields are assigned before the try block because LaserPointerActive and Validate
            // both send commands through _geoCom and read the feature and license managers.
            _geoCom = geoCom;
            this._pointKinModule = pointKinModule;
            this._featureManager = featureManager;
            this._licenseManager = licenseManager;

            // validate when creating the P20 sensor class
            try
            {
                // Seeding the backing field with true makes the setter see a change, so it sends
                // an OFF command and the pointer starts in a known state whatever it was before.
                _laserPointer = true;
                LaserPointerActive = false;
                // Validated is still false while the pointer command above runs; if that command
                // fails, its SensorException lands in the catch below and validation is never
                // attempted.
                Validated = Validate();
            }
            catch (SensorException)
            {
                // Only SensorException is caught. Validate catches errors from its version reads
                // itself, so this mainly covers the laser pointer command; other exception types
                // escape the constructor.
                _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "Version validation threw and exception. One of the Components is probably corrupted!");
                Validated = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~P20Sensor()
        {
            // Dispose calls GC.SuppressFinalize, so this path runs only for instances that were
            // never disposed.
            Close();
        }

        /// <summary>
        /// Set all required parameters in the sensor simultaneously - to be called at start of scanning, and if changes occur during scanning
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSensorBoardFromKinModule()
        {
            // Returns without sending anything when validation failed, as several other calls do.
            if (!Validated)
            {
                return;
            }

            // Only the first three items are used; the Tilt and the fifth item are ignored here.
            // Example: a tuple starting (21.5, 0.0001, 0.002) sends temperature 21.5, elevation
            // offset 0.0001 and range offset 0.002.
            Tuple<double, double, double, Tilt, double> allParameters = _pointKinModule.GetAllParameters();
            var temperature = allParameters.Item1;
            var deltaElevation = allParameters.Item2;
            var range = allParameters.Item3;

            // Throws SensorException if the sensorboard rejects the values; the verbose trace
            // below runs only on success.
            UpdateKinParameters(temperature, deltaElevation, range);

            if (this._sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                this._sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "Sensorboard: Changed temperature to {0}C°, deltaElevation to {1}rad, rangeOffset to {2}m ",
                    temperature, deltaElevation, range);
            }
        }

        #endregion Construction/ destruction

        #region Private methods

        /// <summary>
        /// Throws an exception for the specified error code.
        /// Basically checking return code of all GeoCom commands
        /// </summary>
        /// <param name="rc">generic error code</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleGeoComErrors(short rc)
        {
            // Zero is the only success code; every other value ends in the throw at the end of
            // this method, after tracing.
            if(rc == 0)
            {
                return;
            }

            string message = "";
            // The readable text for the code goes into both the trace and the exception; the
            // return code of this lookup itself is ignored.
            _geoCom.COM_GetErrorText(rc, ref message);

            // The cases differ only in trace level and extra diagnostics: some also dump the
            // GeoCom history, the sensorboard log and the WFD log. The log readers call the
            // channel directly and check return codes themselves, so collecting diagnostics here
            // does not re-enter this method.
            switch(rc)
            {
                // The trace text labels these two codes as motor errors; both board logs are
                // captured at verbose level.
                case 1804:
                case 1805:
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "GEOCOM Error {0} - {1}", rc, message);
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "Motor Error {0}-{1} -> run RunIn method", rc, message);
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "SBLog:\n{0}", ReadSBLog());
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "WFDLog:\n{0}", ReadWFDLog());
                    break;
                // A timed-out command gets only the error line, with no further log requests on
                // the channel.
                case (short)ERROR_CODE.COM_TIMEDOUT:
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "GEOCOM Error {0} - {1}", rc, message);
                    break;
                // Traced as warnings rather than errors, but still thrown below like every nonzero
                // code.
                case 1812:
                case 1813:
                    _sensorTraceSource.TraceEvent(TraceEventType.Warning, 0, "GEOCOM Error {0} - {1}", rc, message);
                    break;
                // Communication and checksum failures also dump the channel's command history
                // before both logs.
                case (short)ERROR_CODE.COM_COMMUERROR:
                case (short)ERROR_CODE.COM_BCC_ERROR:
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "GEOCOM Error {0} - {1}", rc, message);
                    TraceGeoComHistory();
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "SBLog:\n{0}", ReadSBLog());
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "WFDLog:\n{0}", ReadWFDLog());
                    break;
                // RS_MAXNO dumps the command history but reads no board logs.
                case (short)ERROR_CODE.RS_MAXNO:
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "GEOCOM Error {0} - {1}", rc, message);
                    TraceGeoComHistory();
                    break;
                // Only the error line here; several WFD callers test for this code first and throw
                // their own plain Exception instead of reaching this method.
                case WfdMainboardNotAvailable:            // WFD Mainboard not supported
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "GEOCOM Error {0} - {1}", rc, message);
                    break;
                // Any code without its own case gets the error line and both board logs.
                default:
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "GEOCOM Error {0} - {1}", rc, message);
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "SBLog:\n{0}", ReadSBLog());
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "WFDLog:\n{0}", ReadWFDLog());
                    break;
            }

            // Callers rely on this throw: code after a HandleGeoComErrors call runs only when rc
            // was zero.
            throw new SensorException(rc, message);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TraceGeoComHistory()
        {
            // The history is fetched even when verbose tracing is off, because only TraceEvent
            // filters by level.
            var history = _geoCom.GeoComHistory(true);
            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "GeoCom History:\n{0}", history);
        }

        #endregion Private methods

        #region General status and ping methods

        /// <summary>
        /// This method is only used to verify the sensor
        /// connection. No arguments accepted, no return code
        /// expected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Ping()
        {
            // A round trip without payload; any failure surfaces as SensorException from the check
            // below.
            var rc = _geoCom.COM_NullProc_0();
            HandleGeoComErrors(rc);
        }

        #endregion

        #region Angle and tilt measurements

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetRawAngle(out double azimuthRaw, out double elevationRaw)
        {
            // No Validated check here, unlike GetOriAngle.
            var rawAngle = new TMC_HZ_V_ANG();
            var rc = _geoCom.TMC_GetRawAngle_2169(ref rawAngle);
            // 0x101 is handled softly: it is traced and both outputs are set to 0.0 without
            // throwing, so a caller cannot tell it from a real reading of zero. Every other
            // nonzero code throws.
            if(rc == 0x101)// GRC_ANG_ERROR
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "GetRawAngle: TMC_GetRawAngle returned GRC_ANG_ERROR {0}", rc);
                azimuthRaw = 0.0;
                elevationRaw = 0.0;
                return;
            }

            HandleGeoComErrors(rc);

            // dHz becomes the azimuth and dV the elevation.
            azimuthRaw = rawAngle.dHz;
            elevationRaw = rawAngle.dV;
            if(_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "GetRawAngle: AzRaw={0:F4} ElRaw={1:F4}", azimuthRaw, elevationRaw);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetOriAngle(out double azimuthOri, out double elevationOri)
        {
            // Without validation both angles are 0 and nothing is sent. WaitForAngle polls this
            // method, so it then sees the same delta twice and leaves after two readings.
            if (!Validated)
            {
                azimuthOri = 0;
                elevationOri = 0;
                return;
            }
            
            var originalAngle = new TMC_HZ_V_ANG();
            var rc = _geoCom.TMC_GetOriAngle_2170(ref originalAngle);
            // Same soft handling of 0x101 as GetRawAngle.
            if(rc == 0x101)// GRC_ANG_ERROR
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "GetOriAngle: TMC_GetOriAngle returned GRC_ANG_ERROR {0}", rc);
                azimuthOri = 0;
                elevationOri = 0;
                return;
            }

            HandleGeoComErrors(rc);

            azimuthOri = originalAngle.dHz;
            elevationOri = originalAngle.dV;
        }
        /// <summary>
        /// Stores an azimuth that replaces the destination in MoveToOri, the start angle in
        /// stop-mode PrepareScan and the window center basis in ScanInit; it stays in effect until
        /// ResetOverrides.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverrideMoveToAz(double destinationAzimuth)
        {
            _destinationAzimuth = destinationAzimuth;
        }

        /// <summary>
        /// The azimuth override wins over the argument, while the elevation argument is always used
        /// as given.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveToOri(double destinationAzimuthOri, double destinationElevationOri, AUT_POSMODE ePOSMode)
        {
            if (_destinationAzimuth.HasValue)
            {
                destinationAzimuthOri = _destinationAzimuth.Value;
            }
            // The scope covers the positioning call and its error check, so the previous channel
            // timeout is restored when the block exits, including when HandleGeoComErrors throws.
            using (Timeout(100))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "MoveToOri: AzOri={0:F4} ElOri={1:F4}", destinationAzimuthOri, destinationElevationOri);
                // ATR mode is fixed to AUT_NORMAL and the last argument to 0.
                HandleGeoComErrors(_geoCom.AUT_MakePositioning_9027(destinationAzimuthOri, destinationElevationOri, ePOSMode, AUT_ATRMODE.AUT_NORMAL, 0));
            }
        }

        #endregion

        #region laser pointer

        /// <summary>
        /// Cached pointer state. The setter sends a command only when the requested value differs
        /// and updates the cache only after the command succeeded, so a failed switch keeps the old
        /// value.
        /// </summary>
        private bool _laserPointer;

        public bool LaserPointerActive
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _laserPointer;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // check state
                if (_laserPointer == value)
                {
                    // Writing the current value is a no-op and costs no channel traffic.
                    return;
                }

                // switch laser on or off
                var rc = _geoCom.EDM_Laserpointer_1004(value ? ON_OFF_TYPE.ON : ON_OFF_TYPE.OFF);
                HandleGeoComErrors(rc);
                // Reached only when rc was zero, since the check above throws otherwise.
                _laserPointer = value;
            }
        }

        /// <summary>
        /// Check if laser is ready to measure
        /// </summary>
        /// <param name="remainingTime">output argument for remaining time (in ms)</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsLaserReady(out int remainingTime)
        {
            remainingTime = 0;
            return true;
        }

        #endregion

        #region Prepare Scan calculations

        /// <summary>
        /// A one-to-one table from QualityType to MOT_WFD_MODE. A quality type without a case
        /// throws InvalidEnumArgumentException, so a new QualityType value fails here until it gets
        /// a case. The WFD override can still replace the result in CalculateScanParamters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private MOT_WFD_MODE GetMotorWFDMode(QualityType qualityType)
        {
            switch (qualityType)
            {
                case QualityType.PreciseI10:
                    return MOT_WFD_MODE.I10;
                case QualityType.PreciseI40:
                    return MOT_WFD_MODE.I40;
                case QualityType.PreciseI160:
                    return MOT_WFD_MODE.I160;
                case QualityType.PreciseI20:
                    return MOT_WFD_MODE.I20;
                case QualityType.PreciseS160:
                    return MOT_WFD_MODE.S160;
                case QualityType.PreciseS640:
                    return MOT_WFD_MODE.S640;
                case QualityType.PreciseS5120:
                    return MOT_WFD_MODE.S5120;
                case QualityType.PreciseS80:
                    return MOT_WFD_MODE.S80;
                case QualityType.PreciseI20S:
                    return MOT_WFD_MODE.I20S;
                case QualityType.PreciseI80S:
                    return MOT_WFD_MODE.I80S;
                case QualityType.PreciseS320:
                    return MOT_WFD_MODE.S320;
                case QualityType.PreciseS2560:
                    return MOT_WFD_MODE.S2560;
                case QualityType.PreciseS10240:
                    return MOT_WFD_MODE.S10240;
                case QualityType.PreciseI10S:
                    return MOT_WFD_MODE.I10S;
                case QualityType.PreciseI160S:
                    return MOT_WFD_MODE.I160S;
                case QualityType.PreciseS40:
                    return MOT_WFD_MODE.S40;
                case QualityType.PreciseF100ASC:
                    return MOT_WFD_MODE.F100_ASC;
                case QualityType.PreciseI40HDR:
                    return MOT_WFD_MODE.I40_HDR;
                case QualityType.PreciseI160S100:
                    return MOT_WFD_MODE.I160S_100_KHZ;
                case QualityType.PreciseI160S200:
                    return MOT_WFD_MODE.I160S_200_KHZ;
                case QualityType.PreciseI160S125LSB:
                    return MOT_WFD_MODE.I160S_125_KHZ_2_LSB;
                case QualityType.PreciseI160S200LSB:
                    return MOT_WFD_MODE.I160S_200_KHZ_2_LSB;
                case QualityType.PreciseI160S250LSB:
                    return MOT_WFD_MODE.I160S_250_KHZ_2_LSB;
                case QualityType.PreciseI160S400LSB:
                    return MOT_WFD_MODE.I160S_400_KHZ_2_LSB;
                case QualityType.PreciseI160S300LS2:
                    return MOT_WFD_MODE.I160S_300_KHZ_2_LSB_2;
                case QualityType.PreciseI80:
                    return MOT_WFD_MODE.I80;
                case QualityType.PreciseI40S:
                    return MOT_WFD_MODE.I40S;
                case QualityType.PreciseF1:
                    return MOT_WFD_MODE.F_1_KHZ;
                case QualityType.PreciseF2:
                    return MOT_WFD_MODE.F_2_KHZ;
                case QualityType.PreciseF200LS:
                    return MOT_WFD_MODE.F200_LS;
                case QualityType.PreciseF250LS:
                    return MOT_WFD_MODE.F250_LS;
                case QualityType.PreciseF160:
                    return MOT_WFD_MODE.F160_KHZ;
                case QualityType.PreciseF320:
                    return MOT_WFD_MODE.F320_KHZ;
                case QualityType.PreciseF640:
                    return MOT_WFD_MODE.F640_KHZ;
                case QualityType.PreciseF40:
                    return MOT_WFD_MODE.F40_KHZ;
                case QualityType.PreciseF80:
                    return MOT_WFD_MODE.F80_KHZ;
                case QualityType.PreciseF100:
                    return MOT_WFD_MODE.F100_KHZ;
                default:
                    throw new InvalidEnumArgumentException("qualityType");
            }
        }

        /// <summary>
        /// Asks the sensorboard, through DeltaAngleCalculations, which elevation speed and timing
        /// it accepts for the window, then adds overlap line counts. The tuple holds the expected
        /// duration, the elevation rotation time, the front line count, the non-overlapping front
        /// and back counts from LinePosTransform, and the back line count.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Tuple<TimeSpan, double, int, int, int, int> CalculateScanParamters(double scanWindowDeltaAz,
            double scanWindowDeltaEl, int numAz, int numEl, double elevationSpeed, BinaryType binaryType,
            ScanMode scanMode, QualityType qualityType)
        {
            int frontScanLines = 0;
            int backScanLines = 0;

            double elevationRotationTime = 0;
            double acceptedElevationSpeed = 0;
            double expectedScanDuration = 0;

            // Stop mode skips the hardware query: the duration is a fixed 10 seconds, the rotation
            // time stays 0 and both line counts are 0, which then feed the overlap calculation.
            if (_useStoppModeScan.HasValue && _useStoppModeScan.Value)
            {
                expectedScanDuration = 10;
                frontScanLines = 0;
                backScanLines = 0;
            }
            else
            {
                double desiredElevationSpeed = elevationSpeed;

                // Both conversions throw for unsupported enum values before any command is sent.
                var mocScanMode = GetScanMode(scanMode);
                var mocWfdMode = GetMotorWFDMode(qualityType);

                // The override number is cast straight to the enum.
                if (_wfdModeFilter.HasValue)
                {
                    mocWfdMode = (MOT_WFD_MODE)_wfdModeFilter.Value;
                }

                // The first query only yields the accepted speed and a first duration; its line
                // counts are overwritten by later queries.
                double firstScanDuration = 0;
                DeltaAngleCalculations(scanWindowDeltaAz, scanWindowDeltaEl, numAz, numEl, desiredElevationSpeed, mocScanMode,
                    mocWfdMode, ref elevationRotationTime, ref acceptedElevationSpeed, ref firstScanDuration,
                    ref frontScanLines, ref backScanLines);
                
                // Adjust elevation speed if necessary for short scans
                if(!_elevationSpeedOverride.HasValue && acceptedElevationSpeed > MaxElevationSpeed && firstScanDuration < 5)
                {
                    // Reached when no speed override is set, the board accepted more than
                    // MaxElevationSpeed and the first duration is under 5 seconds. Example: an
                    // accepted 600 rad/s with a 3 s duration reruns the query at 314.159 rad/s,
                    // and that lower speed is also what the final query requests.
                    this._sensorTraceSource.TraceEvent(TraceEventType.Information, 0, "ScanInit: use normal speed due to short scan duration");

                    desiredElevationSpeed = MaxElevationSpeed;
                    // GetScanMode is evaluated again here; it yields the same value as
                    // mocScanMode.
                    DeltaAngleCalculations(scanWindowDeltaAz, scanWindowDeltaEl, numAz, numEl, desiredElevationSpeed, GetScanMode(scanMode),
                        mocWfdMode, ref elevationRotationTime, ref acceptedElevationSpeed, ref firstScanDuration,
                        ref frontScanLines, ref backScanLines);
                }

                // For the preprocessed and profile outputs the accepted speed is replaced by the
                // requested one and the rotation time recomputed from it. Example: 314.159 rad/s
                // gives 2π / 314.159 = 0.02 s.
                if (binaryType == BinaryType.PreProcessedRangeScan || binaryType == BinaryType.ProfileScan)
                {
                    acceptedElevationSpeed = desiredElevationSpeed;
                    elevationRotationTime = 2 * Math.PI / acceptedElevationSpeed;
                }

                // calculate scan duration
                DeltaAngleCalculations(scanWindowDeltaAz, scanWindowDeltaEl, numAz, numEl, desiredElevationSpeed,
                    mocScanMode, mocWfdMode, ref elevationRotationTime, ref acceptedElevationSpeed, ref expectedScanDuration,
                    ref frontScanLines, ref backScanLines);
            }

            // overlapping angle and lines
            var overlapValues = LinePosTransform.ApplyOverlapAngleAndExtraLines(scanWindowDeltaAz, numAz, backScanLines);

            // In normal mode the duration comes from the final query, in stop mode from the fixed
            // 10 seconds.
            TimeSpan scanDuration = TimeSpan.FromSeconds(expectedScanDuration);
            // The two overlap counts are cast to int; the board's front and back counts sit third
            // and last.
            return Tuple.Create(scanDuration, elevationRotationTime, frontScanLines, (int)overlapValues.NumOfNonOverlappingFrontLines, (int)overlapValues.NumOfNonOverlappingBackLines, backScanLines);
        }

        /// <summary>
        /// Maps the four supported scan modes; any other value throws NotImplementedException.
        /// DeltaAngleCalculations and ScanInit may still switch the result to PR1 when the window
        /// height is negative.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private MOT_SCAN_MODE GetScanMode(ScanMode scanMode)
        {
            switch (scanMode)
            {
                case ScanMode.ModePR3:
                    return MOT_SCAN_MODE.PR3;
                case ScanMode.ModePR1:
                    return MOT_SCAN_MODE.PR1;
                case ScanMode.ModePR2:
                    return MOT_SCAN_MODE.PR2;
                case ScanMode.ModePR4:
                    return MOT_SCAN_MODE.PR4;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Picks how the sensorboard reports angles from the output type: SC_SIN for preprocessed
        /// range scans, SC_COS for profile scans and plain angles for both raw types; other types
        /// throw NotImplementedException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private MOT_SC_ANGLE_MODE GetAngleMode(BinaryType value)
        {
            switch (value)
            {
                case BinaryType.PreProcessedRangeScan:
                    return MOT_SC_ANGLE_MODE.SC_SIN;
                case BinaryType.ProfileScan:
                    return MOT_SC_ANGLE_MODE.SC_COS;
                case BinaryType.RawScan:
                case BinaryType.RawScanWithOriInterlaceElevation:
                    return MOT_SC_ANGLE_MODE.SC_ANGLES;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Wraps MOT_ScanSpeed. The local values computed first only feed the trace; the ref
        /// arguments carry the board's accepted timing and line counts back to
        /// CalculateScanParamters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeltaAngleCalculations(double scanWindowDeltaAz, double scanWindowDeltaEl, int numAz, int numEl,
            double elevationSpeed, MOT_SCAN_MODE scanMode, MOT_WFD_MODE wfdMode, ref double elevationRotationTime,
            ref double acceptedElevationSpeed, ref double scanDuration, ref int frontScanLines, ref int backScanLines)
        {
            // Example: 314.159 rad/s gives 50 Hz, or 0.02 s per rotation; a height of 1.5708 rad
            // takes 0.005 s per line, and 1000 points per line means 200000 points per second.
            double frequency = elevationSpeed / (2 * Math.PI);
            double lineDuration = scanWindowDeltaEl / elevationSpeed;
            double measFrequency = numEl / lineDuration;
            uint frontLines = 0;
            uint backLines = 0;

            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "MOT_ScanSpeed: requested elSpeed={0:F5}rad/s rotTime={1:F5}s freq={2:F4}Hz measFreq={3:F5}Pts/s",
                elevationSpeed, 1 / frequency, frequency, measFrequency);

            // A negative height forces PR1 and makes height and speed positive before the call;
            // the trace above still shows the signed request.
            if (scanWindowDeltaEl < 0)
            {
                scanMode = MOT_SCAN_MODE.PR1;
                scanWindowDeltaEl = Math.Abs(scanWindowDeltaEl);
                elevationSpeed = Math.Abs(elevationSpeed);
            }

            // numAz and numEl are cast to uint, so a negative count becomes a very large unsigned
            // value.
            var rc = _geoCom.MOT_ScanSpeed_6081(scanWindowDeltaAz, scanWindowDeltaEl, (uint)numAz, (uint)numEl, elevationSpeed, scanMode, wfdMode,
                ref elevationRotationTime, ref acceptedElevationSpeed, ref scanDuration, ref frontLines, ref backLines);
            // The board returns unsigned line counts; they are cast to int and made non-negative.
            frontScanLines = Math.Abs((int)frontLines);
            backScanLines = Math.Abs((int)backLines);

            // Traced before the return code is checked, so rejected requests are logged together
            // with the values the call wrote back.
            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "MOT_ScanSpeed: width={0:F5} height={1:F5} lines={2} points={3} requested elSpeed={4:F5}rad/s scanMode={5}({6}) wfdMode={7} => accepted elTime={8:F5}s elSpeed={9:F5}rad/s scanDuration={10:F5}s FrontScanLines={11} BackScanLines={12}",
                scanWindowDeltaAz, scanWindowDeltaEl, numAz, numEl, elevationSpeed, scanMode, (int)scanMode, (int)wfdMode,
                elevationRotationTime, acceptedElevationSpeed, scanDuration, frontScanLines, backScanLines);

            HandleGeoComErrors(rc);
        }

        #endregion

        #region scanning

        /// <summary>
        /// Brings the hardware to the scan start. Stop mode drives the motors directly and waits
        /// for the start angle; normal mode traces sample estimates and calls ScanInit with the
        /// given rotation time.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PrepareScan(double scanWindowCenterAzOri, double scanWindowCenterElOri, double scanWindowDeltaAz, double scanWindowDeltaEl, int numAz, int numEl, int numberOfReturns,
            double elevationRotationTime, BinaryType binaryType, ScanMode scanMode, QualityType qualityType)
        {
            if (_useStoppModeScan.HasValue && _useStoppModeScan.Value)
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "PrepareScan: Spin up the motors");
                // Example: the default of 628.3185 gives a rotation time of 2π / 628.3185 = 0.01
                // s.
                double elevationVelocity = DefaultStopModeElevationVelocity;
                if (_elevationVelocityOverride.HasValue)
                {
                    elevationVelocity = _elevationVelocityOverride.Value;
                }

                // The azimuth velocity moves one azimuth step per elevation rotation. Example: a
                // width of 1 rad over 1000 lines gives a 0.001 rad step; with 0.01 s per rotation
                // the velocity is 0.001 / 0.01 = 0.1 rad/s. A line count of 0 makes the step
                // infinite.
                double azimuthStep = scanWindowDeltaAz / numAz;
                double rotationTime = 2 * Math.PI / elevationVelocity;
                double moveAzimuthAngle = azimuthStep / rotationTime;
                // The elevation speed override replaces this azimuth velocity directly, even
                // though the trace calls it an elevation value.
                if (_elevationSpeedOverride.HasValue)
                {
                    moveAzimuthAngle = _elevationSpeedOverride.Value;
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "PrepareScan: Elevation overridden to: {0} Hz", moveAzimuthAngle);
                }

                // Spin up the motors
                SetVelocity(0, elevationVelocity);
                // Blocks until the measured elevation velocity is within 5 of the target; there is
                // no timeout.
                WaitForVelocity(elevationVelocity);

                // Move down, Set speed. This is dependent on the scan line length.
                SetVelocity(-moveAzimuthAngle, elevationVelocity);
                // Azimuth runs at the negative velocity for 500 ms and is then held for 500 ms,
                // before the forward run below.
                Thread.Sleep(500);
                SetVelocity(0, elevationVelocity);
                Thread.Sleep(500);

                // move to start of scan window
                double destinationAzimuth = scanWindowCenterAzOri + scanWindowDeltaAz / 2.0;
                // The start angle is the window center plus half the width, normalized by
                // ConvertToUnsignedRadian.
                destinationAzimuth = AngleHelper.ConvertToUnsignedRadian(destinationAzimuth);

                // Here the azimuth override replaces the start angle outright, whereas ScanInit
                // treats it as a window edge and adds half the width.
                if (_destinationAzimuth.HasValue)
                {
                    destinationAzimuth = _destinationAzimuth.Value;
                }
                // Start moving back towards initial position
                SetVelocity(moveAzimuthAngle, elevationVelocity);
                // Returns once the azimuth stops approaching the target or comes within 0.01 of
                // it; both motors keep their velocities, and Scan then sends the trigger command.
                WaitForAngle(destinationAzimuth);
                return;
            }

            // These estimates only feed the trace. With a single point per line, (numEl - 1) is 0
            // and the traced spacing becomes infinite, without throwing.
            double elevationSpeed = scanWindowDeltaEl / elevationRotationTime;
            double sampleRate = (numEl - 1) / elevationSpeed;  // estimate of sample rate per second
            var angleSpacing = Mathematics.AngleFunctions.Rad2ArcSec(scanWindowDeltaEl / (numEl - 1));
            this._sensorTraceSource.TraceEvent(TraceEventType.Start, 0, "ScanInit: Sample Rate {0:F1}Pts/s Angle Spacing {1:F1}''", sampleRate, angleSpacing);

            // init scan, do not wait for read angles finished
            double scanDuration = 0; // out argument
            // The duration written through scanDuration is discarded here.
            ScanInit(scanWindowCenterAzOri, scanWindowCenterElOri, scanWindowDeltaAz, scanWindowDeltaEl, numAz, numEl,
            elevationRotationTime, GetScanMode(scanMode), GetMotorWFDMode(qualityType), GetAngleMode(binaryType), ref scanDuration);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Scan(double scanWindowCenterAzOri, double scanWindowCenterElOri, double scanWindowDeltaAz, double scanWindowDeltaEl,
                        int numAz, int numEl, int numberOfReturns, BinaryType binaryType)
        {
            // Stop mode sends the trigger command built by TriggerAngleDuration; otherwise
            // MOT_Scan starts the scan prepared by ScanInit.
            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "Scan: Data acquisition starts");

            if (_useStoppModeScan.HasValue && _useStoppModeScan.Value)
            {
                // initialize and start trigger generator
                TriggerAngleDuration(scanWindowCenterAzOri, scanWindowCenterElOri, scanWindowDeltaAz, scanWindowDeltaEl, numAz, numEl, numberOfReturns, binaryType);
            }
            else
            {
                //Start recording now we are in the correct position
                StartScan();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TriggerAngleDuration(double centerAzOri, double centerElOri, double scanWindowDeltaAz, double scanWindowDeltaEl,
            int numAz, int numEl, int numberOfReturns, BinaryType binaryType)
        {
            // Example: center 1.0 rad and height 0.5 rad give a start of 0.75 rad; 11 points per
            // line give an elevation step of 0.5 / 10 = 0.05 rad. With one point per line the
            // unsigned divisor is 0 and the step becomes infinite.
            double elAngleStart = AngleHelper.ConvertToUnsignedRadian(centerElOri - scanWindowDeltaEl/2);
            uint pointsPerLine = (uint)numEl;
            double deltaAngle = scanWindowDeltaEl/(pointsPerLine - 1);
            uint numberLines = (uint)numAz;

            // 10 is sent as the WFD mode unless the WFD override is set.
            int modeWfd = 10;
            if(_wfdModeFilter.HasValue)
            {
                modeWfd = _wfdModeFilter.Value;
            }

            bool modeSinCos = false;
            if(_sinCosModeOverride.HasValue)
            {
                modeSinCos = _sinCosModeOverride.Value;
            }

            // The WFD stage is bypassed for both raw output types and used only for preprocessed
            // and profile output.
            bool bypassWFD = true;
            if(binaryType == BinaryType.PreProcessedRangeScan || binaryType == BinaryType.ProfileScan)
            {
                bypassWFD = false;
            }

            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "ScanTest: StartElOri={0:F4} PointsPerLine={1} ElevationStep={2:F4} NumLines={3}",
                elAngleStart, pointsPerLine, deltaAngle, numberLines);
            // The second-face line count is fixed to 0 and USB output is enabled.
            TestTriggerAngle(elAngleStart, pointsPerLine, deltaAngle, numberLines, 0, true, bypassWFD, modeWfd, modeSinCos);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScanInit(double centerAzOri, double centerElOri, double windowWidth, double windowHeight, int numberLines, int numberPoints,
            double elevationRotationTime, MOT_SCAN_MODE scanMode, MOT_WFD_MODE wfdMode, MOT_SC_ANGLE_MODE angleMode, ref double scanDuration)
        {
            // Configures the sensorboard for a scan without starting it; StartScan issues the
            // start.
            using (Timeout(100))
            {
                // Same sign handling as DeltaAngleCalculations: a negative height forces PR1 and a
                // positive height.
                if (windowHeight < 0)
                {
                    scanMode = MOT_SCAN_MODE.PR1;
                    windowHeight = Math.Abs(windowHeight);
                }

                // With an azimuth override the center becomes override + width / 2, so the
                // override marks one window edge. Example: override 1.0 and width 0.4 give a
                // center of 1.2.
                if (_destinationAzimuth.HasValue)
                {
                    centerAzOri = AngleHelper.ConvertToUnsignedRadian(_destinationAzimuth.Value + windowWidth / 2);
                }

                // The elevation override is applied the same way against the height.
                if (_destinationElevation.HasValue)
                {
                    centerElOri = AngleHelper.ConvertToUnsignedRadian(_destinationElevation.Value + windowHeight / 2);
                }

                // PR4 sends one line fewer; Math.Abs keeps a count of 0 from becoming -1. Example:
                // 200 lines become 199, and 0 becomes 1.
                if (scanMode == MOT_SCAN_MODE.PR4)
                {
                    numberLines = Math.Abs(numberLines - 1);
                }

                // Counts are cast to uint; scanDuration is filled through ref.
                var rc = _geoCom.MOT_ScanInit_6082(centerAzOri, centerElOri, windowWidth, windowHeight, (uint)numberLines, (uint)numberPoints,
                    elevationRotationTime, scanMode, wfdMode, angleMode, ref scanDuration);

                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "MOT_ScanInit: centerAzOri={0:F5}rad centerElOri={1:F5}rad width={2:F5}rad height={3:F5}rad lines={4} points={5} elTime={6:F5}s scanMode={7}({8}) wfdMode={9} angleMode={10}({11}) => scanDuration={12:F5}s",
                    centerAzOri, centerElOri, windowWidth, windowHeight, numberLines, numberPoints, elevationRotationTime,
                    scanMode, (int)scanMode, (int)wfdMode, angleMode, (int)angleMode, scanDuration);

                // Four codes get their own messages as plain Exception, skipping
                // HandleGeoComErrors and its log dumps; every other code goes through it and
                // raises SensorException.
                if (rc == (short)ERROR_CODE.ERR_INITLASERNOTNADIR)
                {
                    throw new Exception("Laser was not at nadir during initalization");
                }
                if (rc == 1805)
                {
                    throw new Exception("Failed to reach elevation speed");
                }
                if (rc == 1811)
                {
                    throw new Exception("Motor blocked");
                }
                if (rc == (short)ERROR_CODE.ERR_INITLASERCALFAILED)
                {
                    throw new Exception("Laser calibration failed");
                }
                HandleGeoComErrors(rc);

                // The two fixed requests run only after a successful init and only when the laser
                // safety override is true; each reply is traced and each return code checked.
                if (_laserSafetyOverride.HasValue && _laserSafetyOverride.Value)
                {
                    string request = "%R1Q,1074,0:\"801,1\"";
                    string reply = string.Empty;
                    rc = _geoCom.COM_SendAndWait(request, ref reply);
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "LaserSafety Override: Request: {0} - Answer: {1}", request, reply);
                    HandleGeoComErrors(rc);

                    request = "%R1Q,1074,0:\"811,0\"";
                    reply = string.Empty;
                    rc = _geoCom.COM_SendAndWait(request, ref reply);
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "LaserSafety Override: Request: {0} - Answer: {1}", request, reply);
                    HandleGeoComErrors(rc);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartScan()
        {
            // Three codes are turned into specific plain Exception messages, the same wording
            // ScanInit uses; the rest go through HandleGeoComErrors.
            if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "MOT_Scan:");
            }

            using (Timeout(100))
            {
                var rc = _geoCom.MOT_Scan_6057();
                if (rc == (short)ERROR_CODE.ERR_INITLASERNOTNADIR)
                {
                    throw new Exception("Laser was not at nadir during initalization");
                }
                if (rc == 1805)
                {
                    throw new Exception("Failed to reach elevation speed");
                }
                if (rc == 1811)
                {
                    throw new Exception("Motor blocked");
                }
                HandleGeoComErrors(rc);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopScan()
        {
            // The stop command runs under a scoped timeout; CheckNadir also sends this command
            // right after its test init.
            using (Timeout(100))
            {
                if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
                {
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "StopScan:");
                }
                var rc = _geoCom.MOT_StopScan_6056();
                HandleGeoComErrors(rc);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PauseScan()
        {
            // Unlike StopScan and the resume calls, pause and halt run under the channel's current
            // timeout rather than a scoped one.
            if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "PauseScan:");
            }
            var rc = _geoCom.MOT_PauseScan_6053();
            HandleGeoComErrors(rc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HaltScan()
        {
            if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "HaltScan:");
            }
            var rc = _geoCom.MOT_HaltScan_6085();
            HandleGeoComErrors(rc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResumeInit(int frontLineNumber)
        {
            // frontLineNumber is cast to uint, so a negative value becomes a large unsigned
            // number.
            using (Timeout(100))
            {
                if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
                {
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "ResumeInit: front line number {0}", frontLineNumber);
                }
                var rc = _geoCom.MOT_ResumeInit_6054((uint)frontLineNumber);
                HandleGeoComErrors(rc);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResumeScan()
        {
            using (Timeout(100))
            {
                if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
                {
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "ResumeScan:");
                }
                var rc = _geoCom.MOT_ResumeScan_6055();
                HandleGeoComErrors(rc);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateKinParameters(double temperature, double elevationOffset, double rangeOffset)
        {
            // Temperature, elevation offset and range offset go to the sensorboard in one command;
            // UpdateSensorBoardFromKinModule sources them from the kin module.
            if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "TMC_UpdateKinParameters:");
            }
            var rc = _geoCom.TMC_UpdateKinParameters_2171(temperature, elevationOffset, rangeOffset);
            HandleGeoComErrors(rc);
        }

        #endregion

        #region Motor methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVelocity(double azVelocity, double elVelocity)
        {
            // Both axis velocities go out in one command: adValue0 carries azimuth and adValue1
            // elevation.
            var velocity = new MOT_COM_PAIR();
            velocity.adValue0 = azVelocity;
            velocity.adValue1 = elVelocity;

            short rc;
            var stopWatch = new TimeMeas();
            using (Timeout(100))
            {
                stopWatch.tic();
                rc = _geoCom.MOT_SetVelocity_6004(velocity);
                stopWatch.toc();
            }
            // The error check runs after the timeout scope has closed, so error-text lookups and
            // log reads in HandleGeoComErrors use the restored timeout.
            HandleGeoComErrors(rc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetSpeed(out double azVelocity, out double elVelocity)
        {
            // Outputs are zeroed first so they are defined before the call fills them by ref.
            azVelocity = 0;
            elVelocity = 0;
            var rc = _geoCom.MOT_GetSpeed_6049(ref azVelocity, ref elVelocity);
            HandleGeoComErrors(rc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WaitForVelocity(double expectedElVelocity)
        {
            // Polls every 500 ms and compares only the elevation velocity. A failing GetSpeed
            // throws out of the loop; otherwise there is no upper bound on waiting. Example:
            // expected 628.3 and read 600.0 give a delta of 28.3, so it sleeps and polls again.
            while (true)
            {
                double azVelocity, elVelocity;
                GetSpeed(out azVelocity, out elVelocity);
                double delta = Math.Abs(expectedElVelocity - elVelocity);
                if (delta < 5)
                {
                    return;
                }

                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "WaitForVelocity: delta El={0:F4}Hz", delta);
                Thread.Sleep(500);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WaitForAngle(double expectedOriAz)
        {
            // Null until the first reading, which only seeds the comparison, so at least two
            // readings are always taken.
            double? previousDelta = null;
            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "WaitForAngle: expected AzOri={0:F4}", expectedOriAz);

            while (true)
            {
                double azimuthOri, elevationOri;
                GetOriAngle(out azimuthOri, out elevationOri);
                // Only the magnitude of this difference is compared below.
                double delta = AngleHelper.RadianDiffInPosRotDir(expectedOriAz, azimuthOri);
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "WaitForAngle: delta Az={0:F4}", delta);

                if (previousDelta.HasValue)
                {
                    // stop as soon as we are no longer approaching the angle
                    if (!(Math.Abs(delta) < Math.Abs(previousDelta.Value)))
                    {
                        // Stopping when the distance no longer shrinks also covers overshoot.
                        // Example: deltas 0.30, 0.12, 0.02, 0.05 end at the fourth reading through
                        // break; deltas 0.30, 0.008 end at the second through return. Both
                        // outcomes leave without an exception.
                        break;
                    }
                    if (Math.Abs(delta) < 0.01)
                    {
                        return;
                    }
                }

                previousDelta = delta;
                // A 50 ms pause between readings sets the polling rate.
                Thread.Sleep(50);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TestTriggerAngle(double elTrgAngle, uint numberTrg, double deltaAngle, uint numberLinesFace1, uint numberLinesFace2,
            bool enableUsb, bool bypassWFD, long modeWFD, bool modeSinCos)
        {
            // The elevation override replaces the start angle itself, not a center as in ScanInit.
            if (_destinationElevation.HasValue)
            {
                elTrgAngle = _destinationElevation.Value;
            }

            // Invariant culture keeps the decimal separator a dot on any machine locale; angles
            // carry ten decimals and flags are sent as 1 or 0. Example: start 0.75, 11 points,
            // step 0.05, 100 lines, second face 0, USB on, bypass on, mode 10, sin/cos off yields
            // %R1Q,9096:0.7500000000,11,0.0500000000,100,0,1,1,10,0.
            string request = string.Format(CultureInfo.InvariantCulture, "%R1Q,9096:{0:F10},{1},{2:F10},{3},{4},{5},{6},{7},{8}",
                elTrgAngle, numberTrg, deltaAngle, numberLinesFace1, numberLinesFace2,
                enableUsb ? 1 : 0, bypassWFD ? 1 : 0, modeWFD, modeSinCos ? 1 : 0);
            string reply = "";

            _sensorTraceSource.TraceEvent(TraceEventType.Information, 0, "TestTriggerAngle: command {0}", request);
            // The raw request goes through COM_SendAndWait rather than a typed call; the reply is
            // traced before the return code is checked.
            var rc = _geoCom.COM_SendAndWait(request, ref reply);
            _sensorTraceSource.TraceEvent(TraceEventType.Information, 0, "TestTriggerAngle: reply {0}", reply);
            HandleGeoComErrors(rc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchAzMotorOnOff(bool switchOn)
        {
            // Does nothing when validation failed; otherwise sends 1 or 0 as the generic command
            // parameter.
            if (!Validated)
            {
                return;
            }

            string reply = "";
            string parameter = switchOn ? "1" : "0";
            var rc = _geoCom.CSV_ExecGeneric_5142(203, parameter, ref reply);
            HandleGeoComErrors(rc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAzMotorState()
        {
            if (!Validated)
            {
                // Returns 1 without a query when validation failed.
                return 1;
            }

            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(204, "8", ref reply);
            HandleGeoComErrors(rc);
            // The quoted integer is extracted with _intRegex; a reply in any other format throws.
            Match match = _intRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("Could not parse GeoCom response: " + reply);
            }
            return int.Parse(match.Result("${params}"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetElMotorVoltage()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(20, "10", ref reply);
            HandleGeoComErrors(rc);
            // Takes the text from the Voltage label to the end, drops the final character and
            // strips the label. Example: a reply ending in Voltage: 24.1 followed by a closing
            // quote yields 24.1, parsed with invariant culture.
            int index = reply.IndexOf("Voltage: ");
            if (index < 0)
            {
                throw new Exception("Could not parse GeoCom response: " + reply);
            }
            string voltage = reply.Substring(index);
            voltage = voltage.Substring(0, voltage.Length - 1).Replace("Voltage: ", string.Empty);
            return double.Parse(voltage, CultureInfo.InvariantCulture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVoltageSupply(bool externalSupplyAvailable, bool coldBatteries)
        {
            if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "SetVoltageSupply: {0}",
                    externalSupplyAvailable ? "ext supply" : coldBatteries ? "int battery cold" : "int battery");
            }
            // External supply takes precedence: coldBatteries matters only when
            // externalSupplyAvailable is false.
            var rc = _geoCom.MOT_SetVoltageSupply_6084(externalSupplyAvailable ? MOT_VOLTAGE_SUPPLY.EXTERNAL_SUPPLY
                : coldBatteries ? MOT_VOLTAGE_SUPPLY.INTERNAL_BATTERY_COLD : MOT_VOLTAGE_SUPPLY.INTERNAL_BATTERY);
            HandleGeoComErrors(rc);
        }

        #endregion

        #region Tilt calibration methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalibrateTiltSensorFineIndex(out double lenghtIndex, out double crossIndex)
        {
            // Outputs start as NaN and stay NaN when validation failed.
            lenghtIndex = double.NaN;
            crossIndex = double.NaN;

            if (!Validated)
            {
                return;
            }

            var rc = _geoCom.TMC_StartDetFineInclIdx_2175(6);
            // Return code 26 from the start command is the one treated as a start failure.
            if(rc == 26)
            {
                throw new Exception("Failed to start tilt calibration");
            }

            // Polling continues for up to one minute measured with DateTime.Now.
            TimeSpan waitTimeout = new TimeSpan(0, 1, 0); //1 minute
            DateTime start = DateTime.Now;
            do
            {
                rc = _geoCom.TMC_GetDetFineIncIdxResultIdx_2176(out lenghtIndex, out crossIndex);
                // Poll outcomes: 0 returns the indices; ERR_INCACC logs a warning and returns
                // whatever the call wrote; 13 or 1 keep polling; anything else throws. There is no
                // sleep between polls, so the loop queries as fast as the channel answers.
                if(rc == 0)
                {
                    return;
                }
                else if(rc == (short)ERROR_CODE.ERR_INCACC)
                {
                    string message = string.Empty;
                    _geoCom.COM_GetErrorText(rc, ref message);
                    _sensorTraceSource.TraceEvent(TraceEventType.Warning, 0, "GEOCOM Error {0} - {1}", rc, message);
                    return;
                }
                else if((rc == 13) || (rc == 1))
                {
                }
                else
                {
                    throw new Exception(string.Format("Tilt calibration failed: Error {0}", rc));
                }
            } while(!(DateTime.Now - start > waitTimeout));

            // Reached only after a full minute of polls answered with 13 or 1.
            throw new Exception("Tilt calibration timed out");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetTiltSensorFineIndices(out double lenghtIndex, out double crossIndex)
        {
            // Reads the stored indices; SetTiltSensorFineIndices writes a pair back with a
            // separate command.
            HandleGeoComErrors(_geoCom.TMC_GetInclineIndex_2071(out lenghtIndex, out crossIndex));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTiltSensorFineIndices(double lenghtIndex, double crossIndex)
        {
            HandleGeoComErrors(_geoCom.TMC_SetFineInclineIndex_2076(lenghtIndex, crossIndex));
        }

        #endregion

        #region tilt measurements

        /// <summary>
        /// Get tilt compensation raw values
        /// </summary>
        /// <param name="tiltMode">tilt measurement mode</param>
        /// <param name="length">long inclination in rad</param>
        /// <param name="cross">cross inclination in rad</param>
        /// <param name="status">tilt status</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetTiltData(TiltMode tiltMode, out double length, out double cross, out Tilt.Statuses status)
        {
            if (!Validated)
            {
                // Without validation a level, Ok reading is reported and nothing is sent.
                length = 0;
                cross = 0;
                status = Tilt.Statuses.Ok;
                return;
            }

            // The lock guards only the dictionary; the tilt query itself runs outside it.
            lock (_tiltResultLookup)
            {
                //  Don't update again if it has been updated very recently
                if (_tiltResultLookup.ContainsKey(tiltMode))
                {
                    var meas = _tiltResultLookup[tiltMode];
                    var delta = DateTime.Now - meas.Item1;
                    // A result younger than 400 ms is reused per mode. Example: a reading stored
                    // at t and requested at t+0.3 s returns the stored values; at t+0.4 s the
                    // sensor is queried again.
                    var updateAgain = delta.TotalMilliseconds >= 400;
                    if (!updateAgain)
                    {
                        length = meas.Item2;
                        cross = meas.Item3;
                        status = meas.Item4;
                        return;
                    }
                }
            }

            // Scan mode maps to the AUTOING program; an unknown mode throws before any command is
            // sent.
            TMC_SCN_INCLINE_PRG selectedMode;
            switch (tiltMode)
            {
                case TiltMode.Static:
                    selectedMode = TMC_SCN_INCLINE_PRG.STATIC;
                    break;
                case TiltMode.Dynamic:
                    selectedMode = TMC_SCN_INCLINE_PRG.DYNAMIC;
                    break;
                case TiltMode.Scan:
                    selectedMode = TMC_SCN_INCLINE_PRG.AUTOING;
                    break;
                default:
                    throw new NotImplementedException();
            }

            length = 0;
            cross = 0;
            var rc = _geoCom.TMC_GetTilt_2174(selectedMode, ref length, ref cross);
            // The return code is not passed to HandleGeoComErrors: success is Ok, a fixed set of
            // range and trigger codes is Warning, and every other code is Error, with length and
            // cross as the call left them.
            switch (rc)
            {
                case 0:
                    status = Tilt.Statuses.Ok;
                    break;
                case (short)ERROR_CODE.ERR_OUT_OF_RANGE:
                case 278:
                case 300:
                case 301:
                case 304:
                case (short)ERROR_CODE.ERR_INCTRIG:
                    status = Tilt.Statuses.Warning;
                    break;
                default:
                    status = Tilt.Statuses.Error;
                    break;
            }

            lock (_tiltResultLookup)
            {
                // Warning and Error results are cached as well, so a failing sensor is not queried
                // again for 400 ms.
                _tiltResultLookup[tiltMode] = Tuple.Create(DateTime.Now, length, cross, status);
            }
        }

        #endregion

        #region Advanced scanning methods

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close()
        {
            // After this, any member that uses _geoCom throws NullReferenceException. The
            // finalizer also calls this method.
            if (_geoCom != null)
                _geoCom.COM_End();
            _geoCom = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Closes the connection and ends the channel, and stops the finalizer from calling
            // Close later.
            GC.SuppressFinalize(this);
            if (_geoCom == null)
                return;
            _geoCom.COM_CloseConnection();
            _geoCom.COM_End();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open()
        {
            // Without validation only an error trace is written; no identity is read and
            // AngleRingBoardTypes keeps its default.
            if (!Validated)
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "Error in Sensor Open: Invalid Component Version");
                return;
            }

            // Reads and traces the identity of the sensorboard, the WFD mainboard and the angle
            // board, timing each call. Any exception is traced in the catch and not rethrown, so
            // callers learn of a failure only through the trace.
            try
            {
                // sensorboard
                var stopWatch = new TimeMeas();
                stopWatch.tic();
                var hwId = GetSB2HwId();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("Sensorboard2 '{0}' ({1}ms)", hwId, stopWatch.DeltaCountMs);

                stopWatch.tic();
                var articleNo = GetSB2ArticleNo();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("Sensorboard2 '{0}' ({1}ms)", articleNo, stopWatch.DeltaCountMs);

                stopWatch.tic();
                var hwVersion = GetSB2HwVer();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("Sensorboard2 '{0}' ({1}ms)", hwVersion, stopWatch.DeltaCountMs);

                stopWatch.tic();
                var traceId = GetSB2TraceId();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("Sensorboard2 '{0}' ({1}ms)", traceId, stopWatch.DeltaCountMs);

                stopWatch.tic();
                var prodDate = GetSB2ProdDate();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("Sensorboard2 '{0}' ({1}ms)", prodDate, stopWatch.DeltaCountMs);

                stopWatch.tic();
                var swVersionSB = GetSWVersionSB2();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("SB version: '{0}' ({1}ms)", swVersionSB, stopWatch.DeltaCountMs);

                // WFD Mainboard
                stopWatch.tic();
                var boardId = GetWFDBoardId();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("WFD BoardId: '{0}' ({1}ms)", boardId, stopWatch.DeltaCountMs);

                stopWatch.tic();
                var swVersionWFD = GetSWVersionWFD();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("WFD version: '{0}' ({1}ms)", swVersionWFD, stopWatch.DeltaCountMs);

                stopWatch.tic();
                var adpTempCoeff = GetADPTempCoeff();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("ADP temperature coefficient: '{0}' ({1}ms)", adpTempCoeff, stopWatch.DeltaCountMs);

                // Motor
                stopWatch.tic();
                var angleFpgaRevision = GetAngleFpgaRevision();
                stopWatch.toc();
                this._sensorTraceSource.TraceInformation("Angle FPGA revision: '{0}' ({1}ms)", angleFpgaRevision, stopWatch.DeltaCountMs);
                // Setting the property raises AngleRingBoardTypesAvailable when there are
                // subscribers.
                AngleRingBoardTypes = AngleRingBoardTypesHelper.CreateFromAngleFpgaRevision(angleFpgaRevision);

                // A state other than Ready is only traced; GetStatus itself throws for hardware or
                // WFD failure, which the catch below turns into a trace.
                var status = GetStatus();
                if(status != SensorState.Ready)
                {
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "SB not in Ready state: {0}", status);
                }
            }
            catch(Exception e)
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "Error in Sensor Open: {0}", e.ToString());
            }
            // The logs are read whether or not the block above failed.
            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "SBLog: {0}", ReadSBLog());
            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "WFDLog: {0}", ReadWFDLog());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool Validate()
        {
            // skip during production install
            if (_licenseManager == null)
            {
                // Without a license manager every version check is skipped.
                return true;
            }

            // skip during dev.
            if (_licenseManager.ProductionModeActive || _licenseManager.ScannerType == ScannerType.Dev)
            {
                // Production or Dev scanner type also skips the checks.
                return true;
            }

            // Compares the sensorboard and WFD software versions with VersionValidator. A mismatch
            // or any exception during the reads returns false, and the constructor stores the
            // result in Validated.
            try
            {
                var swVersionSB = GetSWVersionSB2();
                if (!VersionValidator.Validate(Component.Sensorboard, swVersionSB))
                {
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0,
                                                  "Invalid Sensorboard Version! Expected {0} but received {1}",
                                                  VersionValidator.GetExpectedVersion(Component.Sensorboard), swVersionSB);
                    return false;
                }

                // WFD Mainboard
                var swVersionWFD = GetSWVersionWFD();
                // Fiber-laser units are checked against a separate WFD component entry.
                Component expectedWfdMainboard = _featureManager.HasFiberLaser ? Component.WfdMainboardFl : Component.WfdMainboard;
                if (!VersionValidator.Validate(expectedWfdMainboard, swVersionWFD))
                {
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0,
                                                  "Invalid WFD Version! Expected {0} but received {1}",
                                                  VersionValidator.GetExpectedVersion(expectedWfdMainboard), swVersionWFD);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Assigned only in the constructor; many calls return defaults without sending commands
        /// while it is false.
        /// </summary>
        public bool Validated
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetTemperature(TemperatureSensorTypes sensorTypesType)
        {
            if (!Validated)
            {
                // Returns 20 without a query when validation failed.
                return 20;
            }

            lock (_tempResultLookup)
            {
                //  Don't update again if it has been updated very recently
                if (_tempResultLookup.ContainsKey(sensorTypesType))
                {
                    var meas = _tempResultLookup[sensorTypesType];
                    var delta = DateTime.Now - meas.Item1;
                    // Example: a reading taken at t is returned unchanged up to t+59.9 s; at t+60
                    // s the sensor is queried again.
                    var updateAgain = delta.TotalSeconds >= 60;
                    if (!updateAgain)
                    {
                        return meas.Item2;
                    }
                }
            }
            
            var temperature = -200.0;

            // The three board temperatures share one call that takes the enum value as the sensor
            // index; the WFD temperature uses a separate EDM call.
            switch (sensorTypesType)
            {
                case TemperatureSensorTypes.AngleSensorFront:
                    HandleGeoComErrors(_geoCom.CSV_GetTemp_5158((uint)TemperatureSensorTypes.AngleSensorFront, ref temperature));
                    break;
                case TemperatureSensorTypes.AngleSensorBack:
                    HandleGeoComErrors(_geoCom.CSV_GetTemp_5158((uint)TemperatureSensorTypes.AngleSensorBack, ref temperature));
                    break;
                case TemperatureSensorTypes.Sb:
                    HandleGeoComErrors(_geoCom.CSV_GetTemp_5158((uint)TemperatureSensorTypes.Sb, ref temperature));
                    break;
                case TemperatureSensorTypes.Wfd:
                    var response = _geoCom.EDM_GetTemp_1093(0, ref temperature);
                    // special error if the wfd is not available
                    if(response == WfdMainboardNotAvailable)
                    {
                        // A missing WFD board throws a plain Exception rather than
                        // SensorException, and nothing is cached.
                        throw new Exception("WFD Mainboard FL not available");
                    }
                    else
                    {
                        HandleGeoComErrors(response);                        
                    }
                    break;
                default:
                    throw new NotImplementedException();
            }

            lock (_tempResultLookup)
            {
                // Only successful readings reach the cache, since every failure above throws.
                _tempResultLookup[sensorTypesType] = Tuple.Create(DateTime.Now, temperature);
            }
            return temperature;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetDistance()
        {
            double distance = 0;
            // Measurement mode 1024; the WFD-not-available code gets its own exception, everything
            // else goes through HandleGeoComErrors.
            var rc = _geoCom.EDM_GetSingleDist_1094(1024, ref distance);
            if (rc == WfdMainboardNotAvailable)
            {
                throw new Exception("WFD Mainboard FL not available");
            }
            HandleGeoComErrors(rc);
            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "EDM_GetSingleDist: dist={0:F4}m", distance);
            return distance;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckNadir()
        {
            if (!Validated)
            {
                // Returns false without validation.
                return false;
            }

            // Fiber-laser units are checked by attempting a small scan init at the current azimuth
            // and stopping it again; other units check a single distance in mode 2 against a fixed
            // window.
            if (_featureManager.HasFiberLaser)
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Information, 0, "CheckNadir: ScanInit...");
                double scanDuration = 0;
                var angle = new TMC_HZ_V_ANG();
                angle.dHz = 0;
                var rc = _geoCom.TMC_GetOriAngle_2170(ref angle);
                HandleGeoComErrors(rc);

                rc = _geoCom.MOT_ScanInit_6082(angle.dHz, 0, 0.008, 0.008, 100, 100, 0.077817,
                    MOT_SCAN_MODE.PR3, MOT_WFD_MODE.S80, MOT_SC_ANGLE_MODE.SC_ANGLES, ref scanDuration);
                // The init return code is examined only after this stop, so the stop is sent
                // whether or not init succeeded; the stop's own return code is ignored.
                _geoCom.MOT_StopScan_6056();
                if (rc != 0)
                {
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "CheckNadir: failed - error {0}", rc);
                    return false;
                }
            }
            else
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Information, 0, "CheckNadir: GetSingleDist...");
                uint measureMode = 2;
                double distance = 0;
                var rc = _geoCom.EDM_GetSingleDist_1094(measureMode, ref distance);
                if (rc == WfdMainboardNotAvailable)
                {
                    throw new Exception("WFD Mainboard FL not available");
                }
                HandleGeoComErrors(rc);

                // The window is 0.034 to 0.054 m with both bounds accepted. Example: 0.044 passes;
                // 0.030 or 0.060 returns false with a warning.
                if (distance < 0.034 || distance > 0.054)
                {
                    _sensorTraceSource.TraceEvent(TraceEventType.Warning, 0, "CheckNadir: dist {0:F3}m of range", distance);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// GeoCom execute command
        /// </summary>
        /// <param name="request">request string</param>
        /// <param name="reply">reply string</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GeocomCommand(string request, out string reply)
        {
            // Sends a caller-built request as given and returns the raw reply; rc is traced before
            // it is checked, so failing requests still appear in the verbose trace.
            reply = "";
            var rc = _geoCom.COM_SendAndWait(request, ref reply);

            // Remove CRC if P20 returned one
            if (_geoCom is PxxGeoCom)
            {
                PxxGeoCom.RemoveCrcFromReply(reply);
            }

            if (this._sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "GeoCom request: {0} response: {1} rc: {2}", request, reply, rc);
            }

            HandleGeoComErrors(rc);
        }

        /// <summary>
        /// GeoCom execute command with a specific timeout
        /// </summary>
        /// <param name="request">request string</param>
        /// <param name="reply">reply string</param>
        /// <param name="timeout">timeout for the command</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GeocomCommand(string request, out string reply, int timeout)
        {
            reply = "";
            // The int timeout is narrowed to short; values above 32767 wrap.
            var rc = _geoCom.COM_SendAndWait(request, ref reply, (short)timeout);

            // Remove CRC if P20 returned one
            if (_geoCom is PxxGeoCom)
            {
                PxxGeoCom.RemoveCrcFromReply(reply);
            }

            if (this._sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "GeoCom request: {0} response: {1} rc: {2}", request, reply, rc);
            }

            HandleGeoComErrors(rc);
        }

        /*
         * Returns a disposable object that keeps the current GeoCom timeout and sets
         * a new one. Once the object goes out of scope the timeout is reset to the
         * previous value.
         * @param timeOut Timeout in millisconds to be used for any GeoCom command
         * @return Disposable object
         */

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IDisposable Timeout(int timeout)
        {
            // The returned scope stores the current channel timeout and sets the new one;
            // disposing it restores the stored value, so nested using blocks unwind in reverse
            // order. The int is narrowed to short.
            return new GeoComCommandTimeout(_geoCom, (short)timeout);
        }

        #endregion

        #region Property changed

        public event PropertyChangedEventHandler PropertyChanged;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnPropertyChanged(string propName)
        {
            // Nothing is raised when there are no subscribers.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
            }
        }

        #endregion

        #region Overrides

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverrideParameter(OverrideParams parameter, double value)
        {
            // Every override arrives as a double. Booleans use Convert.ToBoolean, so any nonzero
            // value means true; the WFD mode uses Convert.ToInt32, which rounds half to even, so
            // 2.5 becomes 2 and 3.5 becomes 4. Parameters without a case are ignored, and Reset
            // ignores the value.
            switch (parameter)
            {
                case OverrideParams.ElevationSpeed:
                    OverrideElevationSpeed(value);
                    break;
                case OverrideParams.ElevationVelocity:
                    OverrideElevationVelocity(value);
                    break;
                case OverrideParams.SinCosMode:
                    OverrideSinCosMode(Convert.ToBoolean(value));
                    break;
                case OverrideParams.WfdMode:
                    OverrideWfdMode(Convert.ToInt32(value));
                    break;
                case OverrideParams.MoveToAz:
                    OverrideMoveToAz(value);
                    break;
                case OverrideParams.MoveToEl:
                    OverrideMoveToEl(value);
                    break;
                case OverrideParams.Reset:
                    ResetOverrides();
                    break;
                case OverrideParams.DumpUsb:
                    OverrideDumpUSB(Convert.ToBoolean(value));
                    break;
                case OverrideParams.DumpImage:
                    OverrideDumpImage(Convert.ToBoolean(value));
                    break;
                case OverrideParams.StopModeScan:
                    OverrideStopModeScan(Convert.ToBoolean(value));
                    break;
                case OverrideParams.LaserSafety:
                    OverrideLaserSafety(Convert.ToBoolean(value));
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OverrideElevationSpeed(double value)
        {
            _elevationSpeedOverride = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OverrideElevationVelocity(double value)
        {
            _elevationVelocityOverride = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OverrideWfdMode(int value)
        {
            _wfdModeFilter = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OverrideSinCosMode(bool value)
        {
            _sinCosModeOverride = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResetOverrides()
        {
            // Clears every override field at once, returning all scan paths to their default
            // behaviour.
            _elevationSpeedOverride = null;
            _elevationVelocityOverride = null;
            _wfdModeFilter = null;
            _sinCosModeOverride = null;
            _destinationAzimuth = null;
            _destinationElevation = null;
            _laserSafetyOverride = null;
            _dumpUsb = null;
            _dumpImage = null;
            _useStoppModeScan = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OverrideMoveToEl(double value)
        {
            _destinationElevation = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverrideDumpUSB(bool enable)
        {
            _dumpUsb = enable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DumpUSB()
        {
            // Unset counts as false.
            return _dumpUsb.HasValue && _dumpUsb.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverrideDumpImage(bool enable)
        {
            _dumpImage = enable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DumpImage()
        {
            // Unset counts as false.
            return _dumpImage.HasValue && _dumpImage.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OverrideStopModeScan(bool value)
        {
            _useStoppModeScan = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OverrideLaserSafety(bool value)
        {
            _laserSafetyOverride = value;
        }

        #endregion

        #region Elevation offset and angle ring

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetElOffset(double elOffset)
        {
            // Ignored without any trace when validation failed.
            if (!Validated)
            {
                return;
            }

            if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "SetElOffset: {0:F4}", elOffset);
            }
            var rc = _geoCom.ANG_SetElOffset_3022(elOffset, BOOLE.FALSE);
            HandleGeoComErrors(rc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetElOffset()
        {
            double elOffset = 0;
            if (!Validated)
            {
                // Returns 0 without a query when validation failed.
                return elOffset;
            }

            // The value is traced before rc is checked, so a failed read still logs whatever
            // elOffset holds.
            var rc = _geoCom.ANG_GetElOffset_3023(ref elOffset);
            if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "GetElOffset: {0:F4}", elOffset);
            }
            HandleGeoComErrors(rc);
            return elOffset;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetAngleFpgaRevision()
        {
            string revision = null;
            // The reply is cut from the FPGA Revision label to its end, minus the final character;
            // the label stays in the result. A reply without the label makes IndexOf return -1 and
            // Substring throw ArgumentOutOfRangeException.
            var rc = _geoCom.ANG_ExecGeneric_3011(1, "", ref revision);
            HandleGeoComErrors(rc);
            revision = revision.Substring(revision.IndexOf("FPGA Revision: "));
            revision = revision.Substring(0, revision.Length - 1);
            return revision;
        }

        /// <summary>
        /// Raised from the AngleRingBoardTypes setter, which Open calls after reading the FPGA
        /// revision.
        /// </summary>
        public event AngleRingBoardTypesAvailableEventHandler AngleRingBoardTypesAvailable;

        public AngleRingBoardTypes AngleRingBoardTypes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _angleRingBoardTypes;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                // The field is stored before the event, so handlers that read the property see the
                // new value; without subscribers neither the trace nor the event happens.
                _angleRingBoardTypes = value;
                if (AngleRingBoardTypesAvailable != null)
                {
                    _sensorTraceSource.TraceInformation("Angle ring board types: az {0}, el {1}",
                        AngleRingBoardTypes.AzAngleRingBoardType, AngleRingBoardTypes.ElAngleRingBoardType);
                    AngleRingBoardTypesAvailable(new AngleRingBoardTypesMessage(_angleRingBoardTypes));
                }
            }
        }

        #endregion

        #region Sensorboard and WFD information

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Version GetSWVersionSB2()
        {
            short release = 0;
            short version = 0;
            short subVersion = 0;
            // The three shorts become major, minor and build of the Version; a negative value
            // makes the Version constructor throw ArgumentOutOfRangeException.
            var rc = _geoCom.COM_GetSWVersion_110(ref release, ref version, ref subVersion);
            HandleGeoComErrors(rc);
            return new Version(release, version, subVersion);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSB2HwId()
        {
            string reply = null;
            // Same cut-from-label pattern as GetAngleFpgaRevision: the result keeps the HWIdent
            // label and loses the reply's last character.
            var rc = _geoCom.CSV_ExecGeneric_5142(100, "", ref reply);
            HandleGeoComErrors(rc);
            reply = reply.Substring(reply.IndexOf("HWIdent: "));
            reply = reply.Substring(0, reply.Length - 1);
            return reply;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSB2HwVer()
        {
            string reply = null;
            // Same pattern with the HW Version label.
            var rc = _geoCom.CSV_ExecGeneric_5142(104, "", ref reply);
            HandleGeoComErrors(rc);
            reply = reply.Substring(reply.IndexOf("HW Version: "));
            reply = reply.Substring(0, reply.Length - 1);
            return reply;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSB2ArticleNo()
        {
            string reply = null;
            // Same pattern with the Article No label.
            var rc = _geoCom.CSV_ExecGeneric_5142(102, "", ref reply);
            HandleGeoComErrors(rc);
            reply = reply.Substring(reply.IndexOf("Article No: "));
            reply = reply.Substring(0, reply.Length - 1);
            return reply;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSB2TraceId()
        {
            string reply = null;
            // Same pattern with the Serial No label.
            var rc = _geoCom.CSV_ExecGeneric_5142(106, "", ref reply);
            HandleGeoComErrors(rc);
            reply = reply.Substring(reply.IndexOf("Serial No: "));
            reply = reply.Substring(0, reply.Length - 1);
            return reply;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSB2ProdDate()
        {
            string reply = null;
            // Same pattern with the Production Date label.
            var rc = _geoCom.CSV_ExecGeneric_5142(108, "", ref reply);
            HandleGeoComErrors(rc);
            reply = reply.Substring(reply.IndexOf("Production Date: "));
            reply = reply.Substring(0, reply.Length - 1);
            return reply;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetWFDBoardId()
        {
            string boardId = null;
            var rc = _geoCom.EDM_GetBoardId(ref boardId);
            // Shared by the WFD queries: the not-available code throws a plain Exception with a
            // fixed message before HandleGeoComErrors could raise SensorException.
            if (rc == WfdMainboardNotAvailable)
            {
                throw new Exception("WFD Mainboard FL not available");
            }
            HandleGeoComErrors(rc);
            return boardId;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Version GetSWVersionWFD()
        {
            short release = 0;
            short version = 0;
            short subVersion = 0;
            var rc = _geoCom.EDM_GetSWVersion_1054(ref release, ref version, ref subVersion);
            if (rc == WfdMainboardNotAvailable)
            {
                throw new Exception("WFD Mainboard FL not available");
            }
            HandleGeoComErrors(rc);
            return new Version(release, version, subVersion);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetADPTempCoeff()
        {
            int coefficient = 0;
            string value = "0";
            uint calibrationId = 3;
            // Calibration value 3 is read as text and converted with Convert.ToInt32, which uses
            // the current culture and throws FormatException for non-integer text.
            HandleGeoComErrors(_geoCom.EDM_GetCalValue_1105(calibrationId, ref value));
            coefficient = Convert.ToInt32(value);
            return coefficient;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Version GetHWVersion()
        {
            short opticalRevision = -1;
            var rc = _geoCom.EDM_GetOpticalRevision(ref opticalRevision);
            if (rc == WfdMainboardNotAvailable)
            {
                throw new Exception("WFD Mainboard FL not available");
            }
            HandleGeoComErrors(rc);
            // If the value is still -1 after the call, the optical revision becomes 0.
            if (opticalRevision == -1)
            {
                opticalRevision = 0;
            }

            short laserSafetySwitch = -1;
            rc = _geoCom.EDM_GetLaserSafetySwitch(ref laserSafetySwitch);
            if (rc == WfdMainboardNotAvailable)
            {
                throw new Exception("WFD Mainboard FL not available");
            }
            HandleGeoComErrors(rc);
            // Likewise a switch value still at -1 becomes 1.
            if (laserSafetySwitch == -1)
            {
                laserSafetySwitch = 1;
            }

            // Major is 2 for fiber-laser units and 1 otherwise. Example: optical revision 3 and
            // switch 1 on a fiber-laser unit give 2.3.1.
            int major = _featureManager.HasFiberLaser ? 2 : 1;
            var hwVersion = new Version(major, opticalRevision, laserSafetySwitch);
            return hwVersion;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Version GetOSVersion()
        {
            // Comes from the process-wide ScannerEnvironment instance rather than from the sensor.
            return ScannerEnvironment.Instance.WinImageVersion;
        }

        #endregion

        #region Logs

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReadSBLog()
        {
            var log = new StringBuilder();
            // Both log readers take the same lock, so calls from HandleGeoComErrors on different
            // threads wait instead of interleaving chunk reads.
            lock (_logLocker)
            {
                try
                {
                    var buffer = new StringBuilder();
                    // Each successful reply contributes the text between its first and last double
                    // quote; reading stops at the first nonzero code, an empty reply, or after
                    // 10000 chunks.
                    for (int i = 0; i < 10000; i++)
                    {
                        string reply = null;
                        var rc = _geoCom.CSV_ExecGeneric_5142(144, "", ref reply);
                        if (rc != 0 || reply.Length < 1)
                        {
                            break;
                        }
                        int start = reply.IndexOf('"');
                        int end = reply.LastIndexOf('"');
                        buffer.Append(reply.Substring(start + 1, end - start - 1));
                    }

                    do
                    {
                        string text = buffer.ToString();
                        // Lines are split on the literal eight-character text \x0d\x0a as it
                        // appears in the reply, not on real CR LF characters. Example: a buffer of
                        // A\x0d\x0aB\x0d\x0a yields the lines A and B.
                        int lineEnd = text.IndexOf("\\x0d\\x0a");
                        // When no separator is left, IndexOf gives -1 and the Remove or Substring
                        // call throws; the catch then ends parsing and the lines already appended
                        // are returned. An empty buffer throws the same way and gives an empty
                        // log.
                        buffer.Remove(0, lineEnd + 8);
                        log.AppendLine(text.Substring(0, lineEnd));
                    } while (buffer.Length > 1);
                }
                catch
                {
                    // reading the log is best effort
                }
            }
            return log.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReadWFDLog()
        {
            var log = new StringBuilder();
            lock (_logLocker)
            {
                try
                {
                    var buffer = new StringBuilder();
                    // Same chunk and line handling as ReadSBLog, with at most 1000 chunks; the
                    // command is named by the enum value's name.
                    for (int i = 0; i < 1000; i++)
                    {
                        string reply = string.Empty;
                        var rc = _geoCom.EDM_ExecGeneric_1074(EDM_DEBUGCMD.FUNC_ID_GETWFDLOG.ToString(), ref reply);
                        if (rc != 0 || reply.Length < 1)
                        {
                            break;
                        }
                        int start = reply.IndexOf('"');
                        int end = reply.LastIndexOf('"');
                        buffer.Append(reply.Substring(start + 1, end - start - 1));
                    }

                    do
                    {
                        string text = buffer.ToString();
                        int lineEnd = text.IndexOf("\\x0d\\x0a");
                        buffer.Remove(0, lineEnd + 8);
                        log.AppendLine(text.Substring(0, lineEnd));
                    } while (buffer.Length > 1);
                }
                catch
                {
                    // reading the log is best effort
                }
            }
            return log.ToString();
        }

        #endregion

        #region Sensor state

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Tuple<SensorState, int> GetStatusInfo()
        {
            if (!Validated)
            {
                // Reports Invalid with info -1 without a query when validation failed.
                return new Tuple<SensorState, int>(SensorState.Invalid, -1);
            }

            int status = 0;
            int info = 0;
            var rc = _geoCom.CSV_GetStatusInfo_5115(ref status, ref info);
            // A failing status query is only traced; status and info are still converted and
            // returned with whatever values they hold, so no exception leaves this method for that
            // case.
            try
            {
                HandleGeoComErrors(rc);
            }
            catch (Exception e)
            {
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "exception in GetStatusInfo {0}-{1}-{2}", e, e.InnerException, e.Message);
            }
            return new Tuple<SensorState, int>(ConvertStatus((SB_STATUS)status), info);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SensorState GetStatus()
        {
            // A recorded hardware or WFD failure makes every later call throw at once, without a
            // new query; the inner exception carries the last info value.
            if (_failureState.HasValue && _failureState.Value == SensorState.HWFailure)
            {
                throw new Exception("Sensorboard in state HWFailure", new Exception(_statusInfo.ToString()));
            }
            if (_failureState.HasValue && _failureState.Value == SensorState.WFDFailure)
            {
                throw new Exception("Sensorboard in state WFDFailure", new Exception(_statusInfo.ToString()));
            }

            var statusInfo = GetStatusInfo();
            var state = statusInfo.Item1;
            _statusInfo = statusInfo.Item2;

            // HWFailure and WFDFailure are recorded, logged with the board logs and thrown;
            // Shutdown and Invalid are only recorded and returned, which does not trigger the
            // early throws above.
            switch (state)
            {
                case SensorState.HWFailure:
                    _failureState = state;
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "Sensorboard returned HWFailure - ReadSBLog...\n{0}", ReadSBLog());
                    throw new Exception("Sensorboard returned state HWFailure", new Exception(_statusInfo.ToString()));
                case SensorState.WFDFailure:
                    _failureState = state;
                    _sensorTraceSource.TraceEvent(TraceEventType.Error, 0, "Sensorboard returned WFDFailure - ReadSBLog...\n{0}", ReadSBLog());
                    _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "Sensorboard returned WFDFailure - ReadWFDLog:...\n{0}", ReadWFDLog());
                    throw new Exception("Sensorboard returned state WFDFailure", new Exception(_statusInfo.ToString()));
                case SensorState.Shutdown:
                case SensorState.Invalid:
                    _failureState = state;
                    break;
            }
            return state;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SensorState ConvertStatus(SB_STATUS status)
        {
            // Codes without a case become Undefined rather than throwing.
            switch (status)
            {
                case SB_STATUS.READY:
                    return SensorState.Ready;
                case SB_STATUS.HW_FAILURE:
                    return SensorState.HWFailure;
                case SB_STATUS.WFD_FAILURE:
                    return SensorState.WFDFailure;
                case SB_STATUS.HALTED:
                    return SensorState.Halted;
                case SB_STATUS.INITIALIZING:
                    return SensorState.Initializing;
                case SB_STATUS.SCANNING:
                    return SensorState.Scanning;
                case SB_STATUS.PAUSED:
                    return SensorState.Paused;
                case SB_STATUS.SHUTDOWN:
                    return SensorState.Shutdown;
                default:
                    return SensorState.Undefined;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SensorState WaitForState(TimeSpan timeout, params SensorState[] states)
        {
            if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                // The verbose trace joins the wanted states with or, for example Ready or Halted.
                int remaining = states.Length - 1;
                var expectedStates = new StringBuilder();
                foreach (var state in states)
                {
                    expectedStates.Append(state.ToString());
                    if (remaining > 0)
                    {
                        expectedStates.Append(" or ");
                        remaining--;
                    }
                }
                _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "Wait until SB is {0} ...", expectedStates);
            }

            SensorState lastState = SensorState.Undefined;
            int pollIntervalMs = 100;
            // The poll count is the timeout divided by 100 ms, truncated. Example: 2 s gives 20
            // polls; a timeout under 100 ms gives none, so it throws at once. Time spent inside
            // GetStatus is not counted, so the real wait can run longer.
            int attempts = (int)(timeout.TotalMilliseconds / pollIntervalMs);
            for (int i = 0; i < attempts; i++)
            {
                // Exceptions from GetStatus, such as a recorded hardware failure, leave the wait
                // immediately.
                var currentState = GetStatus();
                lastState = currentState;
                if (states.Contains(currentState))
                {
                    if (_sensorTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
                    {
                        _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "Stop waiting, SB status is {0}", currentState);
                    }
                    return currentState;
                }
                Thread.Sleep(pollIntervalMs);
            }

            _sensorTraceSource.TraceEvent(TraceEventType.Verbose, 0, "WaitForState: after timeout the status is {0} ...", lastState);
            throw new Exception("WaitForReady timed out");
        }

        #endregion

        #region Synchronisation

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPpsBaudrate(int baudrate)
        {
            string reply = "";
            // The baud rate is sent as the decimal text of the int.
            string parameter = string.Format("{0}", baudrate);
            var rc = _geoCom.CSV_ExecGeneric_5142(120, parameter, ref reply);
            HandleGeoComErrors(rc);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetPpsBaudrate()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(121, "", ref reply);
            HandleGeoComErrors(rc);
            Match match = _intRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("Could not parse GeoCom response: " + reply);
            }
            return int.Parse(match.Result("${params}"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPpsUtcStartDate()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(123, "", ref reply);
            HandleGeoComErrors(rc);
            // Parsed with the dotted three-number pattern, so the value must arrive as three
            // dot-separated digit groups; anything else throws.
            Match match = _versionRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("Could not parse GeoCom response: " + reply);
            }
            return match.Result("${params}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetPpsUtcDate()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(135, "", ref reply);
            HandleGeoComErrors(rc);
            // Same dotted pattern as GetPpsUtcStartDate.
            Match match = _versionRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("Could not parse GeoCom response: " + reply);
            }
            return match.Result("${params}");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetSynchState()
        {
            BOOLE synchState = BOOLE.FALSE;
            lock (_synchLocker)
            {
                // A value younger than 500 ms is returned from the cache. Example: queried at t, a
                // call at t+0.4 s returns the cached value and one at t+0.5 s asks the board.
                if (_lastSynchState != null)
                {
                    var delta = DateTime.Now - _lastSynchState.Item1;
                    if (delta.TotalMilliseconds < 500)
                    {
                        return _lastSynchState.Item2;
                    }
                }
            }

            // The board query runs outside the lock; a failing query throws before the cache is
            // updated, so the previous value stays.
            var rc = _geoCom.CSV_GetSynchState_5172(ref synchState);
            HandleGeoComErrors(rc);

            lock (_synchLocker)
            {
                _lastSynchState = Tuple.Create(DateTime.Now, synchState == BOOLE.TRUE);
            }
            return _lastSynchState.Item2;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetSynchronisationCounter()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(150, "", ref reply);
            HandleGeoComErrors(rc);
            // The counter arrives as a quoted integer; any other reply format throws.
            Match match = _intRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("GetSynchronisationCounter - could not parse GeoCom response: " + reply);
            }
            return int.Parse(match.Result("${params}"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLastReceivedNmeaMessage()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(154, "", ref reply);
            HandleGeoComErrors(rc);
            // An empty reply gives an empty message; otherwise the quoted text is taken with
            // _stringRegex and the literal \x0d and \x0a escape texts are removed.
            if (reply.Length < 1)
            {
                return "";
            }
            Match match = _stringRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("GetLastReceivedNmeaMessage - could not parse GeoCom response: " + reply);
            }
            string message = match.Result("${params}");
            string cleanedMessage = message.Replace("\\x0d", "").Replace("\\x0a", "");
            return cleanedMessage;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetNmeaChecksumFailureCounter()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(153, "", ref reply);
            HandleGeoComErrors(rc);
            // Same quoted-integer parsing as the other counters.
            Match match = _intRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("GetChecksumFailureCounter - could not parse GeoCom response: " + reply);
            }
            return int.Parse(match.Result("${params}"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetNmeaWithoutPpsCounter()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(156, "", ref reply);
            HandleGeoComErrors(rc);
            // Same quoted-integer parsing as the other counters.
            Match match = _intRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("GetNmeaWithoutPpsPulseCounter - could not parse GeoCom response: " + reply);
            }
            return int.Parse(match.Result("${params}"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetTotalDriftInNs()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(157, "", ref reply);
            HandleGeoComErrors(rc);
            // Parsed with invariant culture, so the dot is the decimal separator.
            Match match = _doubleRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("GetTotalDriftInNs - could not parse GeoCom response: " + reply);
            }
            return double.Parse(match.Result("${params}"), CultureInfo.InvariantCulture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public double GetDriftInPpm()
        {
            string reply = "";
            var rc = _geoCom.CSV_ExecGeneric_5142(158, "", ref reply);
            HandleGeoComErrors(rc);
            // Same decimal parsing as GetTotalDriftInNs.
            Match match = _doubleRegex.Match(reply);
            if (!match.Success)
            {
                throw new Exception("GetDriftInPpm - could not parse GeoCom response: " + reply);
            }
            return double.Parse(match.Result("${params}"), CultureInfo.InvariantCulture);
        }

        #endregion

        #region Helper classes

        /// <summary>
        /// Scope object returned by Timeout: the constructor saves the current channel timeout
        /// before setting the new one, and Dispose writes the saved value back.
        /// </summary>
        class GeoComCommandTimeout : IDisposable
        {
            private short _previousTimeout;
            private IGeoCom _geoCom;
            [MethodImpl(MethodImplOptions.NoInlining)]
            public GeoComCommandTimeout(IGeoCom geoCom, short timeout)
            {
                // Reading must come before the set; in the other order the new timeout would be
                // stored as the one to restore.
                geoCom.COM_GetTimeOut(ref _previousTimeout);

                this._geoCom = geoCom;
                geoCom.COM_SetTimeOut(timeout);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Dispose()
            {
                this._geoCom.COM_SetTimeOut(_previousTimeout);
            }
        }

        #endregion
    }
}
