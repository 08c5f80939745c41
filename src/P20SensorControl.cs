/*
 * Drives a scanning instrument through the injected sensor, kinematic module, camera, tilt, angle
 * and power interfaces. It turns sensor-frame directions into axis (Ori) directions and moves the
 * head there, builds ScanParameter and imaging parameter objects, runs scans, and runs image
 * captures. Every operation is gated on the single _state field, which only SetState writes;
 * SetState raises PropertyChanged and records LastError, and once Faulted no later SetState call
 * changes anything. A scan runs computeLines on a long-running task, while one worker thread per
 * processor walks each of ten line containers through Raw, Decoded, Corrected, Filtered,
 * Compressed and ReadyToArchive under a lock on the container array. Internal-camera imaging pairs
 * a positioning loop with a capture task and processing threads that share queues of image
 * containers, while external-camera imaging captures a fixed set of azimuth positions one after
 * another.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Hardware.ExtCam;
using Alrinor.Scanning.Mathematics;
using Alrinor.Scanning.Measurement;
using Alrinor.Scanning.P20.Kinematic;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Controls the P20 sensor: movement, scanning and imaging
    /// </summary>
    public class P20SensorControl : ISensorControl, INotifyPropertyChanged, IDisposable, IOverrideableParams
    {
        /// <summary>
        /// Longest wait for the encoder to be free (s_readyForNextImageEvent) and for the
        /// ImageAcquired signal after an asynchronous capture. When either wait expires, the image
        /// concerned is pushed back as a retry and the run goes on rather than failing.
        /// </summary>
        static readonly TimeSpan s_imageCaptureTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Limit for each positioning attempt passed to waitCameraPositioning. That method polls in
        /// 2 s steps and makes three attempts before imaging is stopped with a timeout.
        /// </summary>
        static readonly TimeSpan s_imagePositionTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// How long the positioning loop waits for a processing thread to hand back a free image
        /// container. If none comes back in time, _imagingExit is set and the run ends with a
        /// TimeoutException recorded as the fault.
        /// </summary>
        static readonly TimeSpan s_imageProccessorTimeout = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Static, so one event is shared by every instance. onImageReady sets it when the grabber
        /// raises ImageAcquired, and each imaging run resets it before its first position. Because
        /// it is an AutoResetEvent, each Set releases exactly one waiter.
        /// </summary>
        static readonly AutoResetEvent s_newImageAcquired = new AutoResetEvent(false);
        /// <summary>
        /// Also static, and it starts signalled. startCaptureInEncoder clears it before an
        /// asynchronous capture and sets it again once that capture is queued or has failed. The
        /// positioning loop waits on it, so it never assigns a new capture while one is still
        /// running.
        /// </summary>
        static readonly ManualResetEvent s_readyForNextImageEvent = new ManualResetEvent(true);
        /// <summary>
        /// Only lines whose spatial index is a multiple of this value are traced, for example 0, 50
        /// and 100. This keeps verbose logs short for scans with thousands of lines.
        /// </summary>
        public const int LineLoggingStep = 50;
        /// <summary>
        /// Number of azimuth head positions. prioritizeImagePositions treats azimuth position ids
        /// as places on a ring of this size and wraps with modulo.
        /// </summary>
        const int HeadPositionCount = P20KinModuleThreadSafe.CameraAzimuthPositions;


        #region fields

        /// <summary>
        /// Tracing for worker threads and line-buffer status changes. It is also given to every
        /// scan line container as its Tracer.
        /// </summary>
        readonly TraceSource _traceScanLineProcessing = new TraceSource("SCANLINEPROCESSING");
        readonly TraceSource _traceSensorControl = new TraceSource("SENSORCTRL");

        /// <summary>
        /// Hardware access. Moves, scan preparation, scan start, pause, resume, stop, laser pointer
        /// and diagnostics all go through this object.
        /// </summary>
        readonly ISensor _sensor;
        /// <summary>
        /// Byte stream that carries the raw scan lines. It is opened for each scan leg and read one
        /// line at a time by computeLines; it is finalized and closed on pause or abort and closed
        /// again at the end.
        /// </summary>
        readonly ISensorStream _sensorStream;
        /// <summary>
        /// Converts between sensor-frame and axis directions for laser and camera. It also supplies
        /// correction parameters, image positions and camera models, and raises the temperature and
        /// parameter events that init wires to the sensor board.
        /// </summary>
        readonly P20KinModuleThreadSafe _p20KinModuleThreadSafe;
        /// <summary>
        /// Source of the time stamps stored in line containers, image containers and tilt records.
        /// </summary>
        readonly ITimeBase _timeBase;
        /// <summary>
        /// Gives the scanner type used for quality calculation and feature-table lookups, and
        /// validates the baseboard version in Initialize.
        /// </summary>
        readonly ILicenseManager _licenseManager;
        /// <summary>
        /// Gives the maximum supported range and the API-support flag used when building scan
        /// parameters and corrected line containers.
        /// </summary>
        readonly IFeatureManager _featureManager;
        /// <summary>
        /// Internal camera grabber. It creates image containers, captures into them, reports camera
        /// gains and raises ImageAcquired.
        /// </summary>
        readonly IImageGrabber _imageGrabber;
        /// <summary>
        /// During a scan it receives a tilt override from every line header, and the override is
        /// removed after the scan loop. Its current Tilt value is also stored with every captured
        /// image.
        /// </summary>
        readonly ITiltSensor _tiltSensor;
        /// <summary>
        /// Current axis direction of the head. It is read for axis locking, homing, and reading
        /// back where the laser or camera actually points.
        /// </summary>
        readonly IAngleSensor _angleSensor;
        /// <summary>
        /// Power-source states that updateVoltageSupply turns into the internal and external supply
        /// flags for the sensor.
        /// </summary>
        readonly IPowerManagement _powerManagement;

        /// <summary>
        /// External camera. It may be null, which GetExtCamSerial and GetExtCamName check before
        /// use.
        /// </summary>
        readonly IExtCamera _extCamera;
        /// <summary>
        /// Time of the last GetCameraDirection trace entry, used to limit that trace to one entry
        /// every five seconds.
        /// </summary>
        DateTime _lastlog = DateTime.MinValue;

        /// <summary>
        /// Running totals over all scans of this instance. They are only incremented and traced;
        /// nothing here resets them.
        /// </summary>
        public int CountTotalBufferOverflow;
        public int CountTotalLineSynchErr;
        public int CountTotalSbPauseRequest;

        /// <summary>
        /// Backing field of State; only SetState writes it.
        /// </summary>
        SensorControlState _state;

        /// <summary>
        /// Used for Dumping all scanned Lines
        /// </summary>
        StreamDumper _dumper;
        /// <summary>
        /// Stop flag for the scan workers. initWorkerThreads clears it before starting threads, and
        /// terminateWorkerThreads sets it under the pipeline lock. getNextLineForProcessing returns
        /// null as soon as it sees it set.
        /// </summary>
        bool _stopAfterCurrentImage;

        /// <summary>
        /// Lines that are in a processing status and not currently held by a thread, keyed by
        /// spatial index. This lets a worker look up the neighbours of line n as n-1 and n+1. A
        /// line leaves the set while a thread works on it and comes back through releaseScanLineTo.
        /// </summary>
        SortedDictionary<int, P20ScanLineContainerBase> _spatialSortedLines; // sorted by LineSpatialIndex
        /// <summary>
        /// Containers holding no line. The main scan loop takes the first one to read the next line
        /// into.
        /// </summary>
        List<P20ScanLineContainerBase> _freeLines;
        /// <summary>
        /// All ten containers of the current scan. The array is also the lock and Monitor object of
        /// the whole line pipeline, and it is null outside a scan.
        /// </summary>
        P20ScanLineContainerBase[] _scanLineContainers;

        /// <summary>
        /// Used for Imaging Thread Synchonisation
        /// </summary>
        Queue<P20ImageContainer> _freeContainer;
        /// <summary>
        /// Captured images waiting for a processing thread. Access is locked on the queue itself,
        /// and every enqueue and dequeue pulses it.
        /// </summary>
        Queue<P20ImageContainer> _readyForProcessingContainers;
        /// <summary>
        /// Positions still to capture, as (position index, isRetry). The initial pushes go in
        /// reverse, so index 0 is popped first. Retries pushed later sit on top and are captured
        /// before the remaining positions.
        /// </summary>
        ConcurrentStack<Tuple<int, bool>> _capturingQueue;
        /// <summary>
        /// Cancelled in the finally block of ImagingIntCam. Processing threads then return once the
        /// ready queue is empty.
        /// </summary>
        CancellationTokenSource _stopWorkerThreads;
        /// <summary>
        /// Counts GetLaserDirection calls so that only every hundredth call is traced.
        /// </summary>
        int _noOfDirectionRequests;

        /// <summary>
        /// Overridden parameters
        /// </summary>
        bool? _overrideOriLimDevelopment;
        /// <summary>
        /// When set, CreateCorrectedScanLineContainer builds the fixed-range container types with
        /// this value. OverrideOriLimits sets it and a reset clears it.
        /// </summary>
        double? _fixedRange;
        /// <summary>
        /// When set, each corrected line container gets ConfigureIntensityAdjustment with this
        /// value. When null, the container's own default stays.
        /// </summary>
        bool? _performIntensityAdjustment;
        bool? _overrideOriLimElOffset;
        double? _overrideOriLimElOffsetDevelopment;
        /// <summary>
        /// When true, a ColorHDR imaging run asks the grabber to log under a name built from the
        /// current hour and minute, and stops the log at the end.
        /// </summary>
        bool? _logVcamHdrImage;
        /// <summary>
        /// Set when camera positioning fails or no free container is returned in time. The finally
        /// block of ImagingIntCam then discards the remaining positions and faults with a
        /// TimeoutException.
        /// </summary>
        bool _imagingExit;
        /// <summary>
        /// Index of the image most recently handed to the grabber. It is -1 before the first
        /// capture of a run, and enqueueImageCaptureTask ignores that value.
        /// </summary>
        int _captureIndex;

        #endregion

        #region constructors

        /// <summary>
        /// Stores the collaborators, then calls init. init hooks the power-source and kin-module
        /// events and pushes the current kinematic parameters to the sensor board once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public P20SensorControl(ISensor sensor,
                                ISensorStream sensorStream,
                                IImageGrabber imageGrabber,
                                P20KinModuleThreadSafe kinModule,
                                ITimeBase timeBase,
                                ILicenseManager licenseManager,
                                IFeatureManager featureManager,
                                ITiltSensor tiltSensor,
                                IAngleSensor angleSensor,
                                IPowerManagement powerManagement,
                                IExtCamera canonCamera)
        {
            _sensor = sensor;
            _sensorStream = sensorStream;
            _p20KinModuleThreadSafe = kinModule;
            _timeBase = timeBase;
            _licenseManager = licenseManager;
            _featureManager = featureManager;
            _imageGrabber = imageGrabber;
            _tiltSensor = tiltSensor;
            _angleSensor = angleSensor;
            _powerManagement = powerManagement;

            _extCamera = canonCamera;

            // init subscribes methods of _sensor and _p20KinModuleThreadSafe, so it must run after
            // both fields are assigned.
            init();
        }

        /// <summary>
        /// The body is empty; the event subscriptions made by init remain in place after this call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
        }

        #endregion

        #region methods

        /// <summary>
        /// Only allowed in Uninitialized. If sensor or baseboard validation fails, the control goes
        /// straight to Faulted, with an inner exception naming the detailed fault. Otherwise it
        /// enters Initializing and finishes on a background task, so callers must watch State or
        /// PropertyChanged to learn when Idle is reached.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            assertInState(SensorControlState.Uninitialized);
            if (!_sensor.Validated || !_licenseManager.ValidateBaseboardVersion())
            {
                SetState(SensorControlState.Faulted, new Exception("Firmware validation Failed", new Exception(Control.DetailedFaultedState.FirmwareValidationFailed.ToString())));
                return;
            }
            SetState(SensorControlState.Initializing);

            // The fault continuation is attached before Start. An exception from SetElOffset is
            // only traced through onInitializeFaulted, while one from MoveToHomePosition has
            // already set Faulted before it reaches the continuation.
            var task = new Task(OnInitialized);
            task.ContinueWith(onInitializeFaulted, TaskContinuationOptions.OnlyOnFaulted);
            task.Start();
        }

        /// <summary>
        /// Writes the elevation offset to the sensor and brings the elevation axis to its home
        /// angle, and only then declares Idle. Because StartScan demands Idle, no scan can start
        /// before homing has finished.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void OnInitialized()
        {
            _sensor.SetElOffset(_p20KinModuleThreadSafe.DeltaElevation.SignedCircle.Radian);
            MoveToHomePosition();
            SetState(SensorControlState.Idle);
            _traceSensorControl.TraceInformation("SensorControl Idle");
        }

        /// <summary>
        /// Hooks the handlers that keep the sensor board in step with the rest of the system.
        /// Power-source changes recompute the supply flags, and temperature or kinematic-parameter
        /// changes call the board update. The final call pushes the current parameters at once, so
        /// the board is current even if no event fires later.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void init()
        {
            _powerManagement.ActivePowerSource.ValueChanged -= onActivePowerSourceChanged;   // once, when a raw scan restores the events
            _powerManagement.ActivePowerSource.ValueChanged += onActivePowerSourceChanged;
            // These two subscriptions pair with detachKinModuleEvents. A raw scan removes them at
            // its start, and its finally block calls init to add them back.
            _p20KinModuleThreadSafe.TemperatureChanged += _sensor.UpdateSensorBoardFromKinModule;
            _p20KinModuleThreadSafe.KinParamsChanged += _sensor.UpdateSensorBoardFromKinModule;
            _sensor.UpdateSensorBoardFromKinModule();
        }

        /// <summary>
        /// While these handlers are detached, temperature or parameter changes in the kin module no
        /// longer reach the sensor board. Raw scans use this so the board keeps the values that
        /// were set when the scan started.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void detachKinModuleEvents()
        {
            _p20KinModuleThreadSafe.TemperatureChanged -= _sensor.UpdateSensorBoardFromKinModule;
            _p20KinModuleThreadSafe.KinParamsChanged -= _sensor.UpdateSensorBoardFromKinModule;
        }

        /// <summary>
        /// Sends the kin module's current temperature (the first item of GetAllParameters), the
        /// given elevation offset and a range offset of zero to the board in one call. computeLines
        /// uses it only for RawScanWithOriInterlaceElevation scans with an offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdateSensorBoardOnce(double deltaElevation)
        {
            var setup = _p20KinModuleThreadSafe.GetAllParameters();
            var temperature = setup.Item1;
            _sensor.UpdateKinParameters(temperature, deltaElevation, 0);

            if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0,
                    "UpdateSensorBoardOnce: Changed temperature to {0}C°, deltaElevation to {1}rad, rangeOffset to {2}m ",
                    temperature, deltaElevation, 0d);
        }

        /// <summary>
        /// Waits until the laser diode is ready
        /// </summary>
        /// <param name="cancelation">cancelation token</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WaitForLaserReady(ICancellationTokenEx cancelation)
        {
            // Polls until IsLaserReady succeeds, sleeping between polls for the interval the
            // sensor returns. The token is checked through ThrowIfCancellationRequested at the top
            // of every pass, so a cancel is noticed before the next poll.
            for (; ; /*Ever*/)
            {
                cancelation.ThrowIfCancellationRequested();

                int millisecondsTimeout;
                if (_sensor.IsLaserReady(out millisecondsTimeout))
                {
                    break;
                }
                Thread.Sleep(millisecondsTimeout);
            }
        }


        /// <summary>
        /// Converts a sensor-frame direction at the given range into an axis direction through the
        /// laser-and-tilt backward transform. It can then keep the current azimuth or elevation
        /// axis, and moves there. WaitForPositionInRange chooses the SYNCHRON positioning mode.
        /// Synchronous decides whether this call blocks, or whether a background task moves while
        /// State shows Rotating.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveLaser(SensorDirection direction, Face face, Distance range, MoveModes mode)
        {
            bool wait = mode.HasFlag(MoveModes.WaitForPositionInRange);
            bool sync = mode.HasFlag(MoveModes.Synchronous);
            bool lockAz = mode.HasFlag(MoveModes.LockAz);
            bool lockEl = mode.HasFlag(MoveModes.LockEl);

            if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                _traceSensorControl.TraceInformation("MoveLaser: {0} Face={1} Range={2}", direction, face, range);

            // Direction and range are combined into a vector for the backward transform, and only
            // the resulting direction is kept. The face argument selects which side of the
            // instrument the target is reached with.
            var oriDirection = _p20KinModuleThreadSafe.LaserAndTiltBackward(SensorVector.FromAzElDist(direction.Az, direction.El, range.Meters), face).Direction;
            if (lockAz || lockEl)
            {
                // A locked axis takes the angle the angle sensor reports now, so the commanded
                // angle for that axis equals its current reading. For example, LockEl with a
                // computed elevation of 10° and a current axis elevation of 95° commands 95°.
                var laserOriDirection = _angleSensor.LaserOriDirection.Value;

                if (lockAz)
                {
                    oriDirection = new OriDirection(laserOriDirection.Az, oriDirection.El);
                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                    {
                        _traceSensorControl.TraceInformation("MoveLaser: Az axis locked at AzOri={0}", oriDirection.Az.UnsignedCircle);
                    }
                }

                if (lockEl)
                {
                    oriDirection = new OriDirection(oriDirection.Az, laserOriDirection.El);
                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                    {
                        _traceSensorControl.TraceInformation("MoveLaser: El axis locked at ElOri={0}", oriDirection.El.UnsignedCircle);
                    }
                }
            }

            // wait and sync are independent: wait selects the positioning mode passed to the
            // sensor, and sync selects a blocking move or a background move.
            moveToOriDirection(oriDirection, wait ? AUT_POSMODE.SYNCHRON : AUT_POSMODE.ASYNCHRON, sync);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveLaser(SensorDirection direction, Face face, MoveModes mode)
        {
            // Overload for callers without a range; the backward transform uses 100 m.
            MoveLaser(direction, face, Distance.FromMeters(100), mode);
        }

        /// <summary>
        /// Same flow as MoveLaser but through the camera-and-tilt backward transform. Locked axes
        /// still take their angle from LaserOriDirection, the same axis reading MoveLaser uses,
        /// because both end in moveToOriDirection for the same axes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveCamera(SensorDirection direction, Face face, double range, MoveModes mode)
        {
            bool wait = mode.HasFlag(MoveModes.WaitForPositionInRange);
            bool sync = mode.HasFlag(MoveModes.Synchronous);
            bool lockAz = mode.HasFlag(MoveModes.LockAz);
            bool lockEl = mode.HasFlag(MoveModes.LockEl);

            if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
            {
                DebugHelper.PrintMemInfo();
                _traceSensorControl.TraceInformation("MoveCamera: {0} Face={1} Range={2}m", direction, face, range);
            }

            var oriDirection = _p20KinModuleThreadSafe.CameraAndTiltBackward(SensorVector.FromAzElDist(direction.Az, direction.El, range), face).Direction;
            if (lockAz || lockEl)
            {
                var currentOriDirection = _angleSensor.LaserOriDirection.Value;
                _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "MoveCamera: Current Ori direction {0}", currentOriDirection);

                if (lockAz)
                {
                    oriDirection = new OriDirection(currentOriDirection.Az, oriDirection.El);
                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                    {
                        _traceSensorControl.TraceInformation("MoveCamera: Az axis locked at AzOri={0}", oriDirection.Az.UnsignedCircle);
                    }
                }

                if (lockEl)
                {
                    oriDirection = new OriDirection(oriDirection.Az, currentOriDirection.El);
                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                    {
                        _traceSensorControl.TraceInformation("MoveCamera: El axis locked at ElOri={0}", oriDirection.El.UnsignedCircle);
                    }
                }

                DebugHelper.PrintMemInfo();
            }

            moveToOriDirection(oriDirection, wait ? AUT_POSMODE.SYNCHRON : AUT_POSMODE.ASYNCHRON, sync);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveCamera(SensorDirection direction, Face face, MoveModes mode)
        {
            // Overload for callers without a range; the camera transform uses 100 m.
            MoveCamera(direction, face, 100, mode);
        }

        /// <summary>
        /// Allowed in every listed state; Uninitialized and ScanningPrepared are not listed and
        /// throw. It lets an asynchronous move leave Rotating, waits for the sensor to be Idle or
        /// Stopped within 5 s, and drives the elevation axis to the home angle when it is more than
        /// 50 arcseconds away. Azimuth is kept. Any failure sets Faulted and is rethrown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MoveToHomePosition()
        {
            assertInState(SensorControlState.Initializing,
                          SensorControlState.Idle,
                          SensorControlState.RangeFinding,
                          SensorControlState.Imaging,
                          SensorControlState.ImagingPaused,
                          SensorControlState.ImagingPausing,
                          SensorControlState.ImagingResuming,
                          SensorControlState.Scanning,
                          SensorControlState.ScanningResuming,
                          SensorControlState.ScanningAborted,
                          SensorControlState.ScanningPaused,
                          SensorControlState.ScanningPausing,
                          SensorControlState.Cancelling,
                          SensorControlState.Faulted,
                          SensorControlState.Rotating,
                          SensorControlState.Stopped);

            // Lets an asynchronous move started by moveToOriDirection finish and leave the
            // Rotating state before the home move is issued, with a limit of 20000.
            this.WaitWhileState(SensorControlState.Rotating, 20000, null);

            if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                _traceSensorControl.TraceInformation("MoveToHomePosition");

            try
            {
                _sensor.WaitForState(TimeSpan.FromSeconds(5), SensorState.Idle, SensorState.Stopped);
                var laserOriDirection = _angleSensor.LaserOriDirection.Value;
                // Home elevation is 3π/2 plus 1°, which is 271° on the unsigned circle, about
                // 4.7298 rad.
                var homeEl = 3.0 / 2.0 * Math.PI + AngleFunctions.Deg2Rad(1);
                // The 50 arcsecond tolerance, about 0.000242 rad, avoids a move when the axis is
                // already close. For example, an axis at 271.01° is 36″ away and is left alone,
                // while one at 270.9° is 360″ away and is moved.
                if (System.Math.Abs(laserOriDirection.El.UnsignedCircle.Radian - homeEl) > AngleFunctions.ArcSec2Rad(50))
                {
                    var desired = new OriDirection(laserOriDirection.Az, Angle.FromRadian(homeEl));
                    // A synchronous call with BEST_REPLACEMENT_SYNCHRON: the method returns only
                    // after the move, and State is not switched to Rotating.
                    moveToOriDirection(desired, AUT_POSMODE.BEST_REPLACEMENT_SYNCHRON, true);
                }
            }
            catch (Exception exception)
            {
                SetState(SensorControlState.Faulted, exception);
                throw;
            }
        }


        /// <summary>
        /// Both angles go to the sensor as unsigned-circle radians. The synchronous branch blocks
        /// in MoveToOri and leaves State untouched. The asynchronous branch sets Rotating unless
        /// Faulted and returns at once. Later it ends in Idle (requested as RangeFinding), or in
        /// Faulted if the move throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void moveToOriDirection(OriDirection desiredDirection, AUT_POSMODE posMode, bool synchronous)
        {
            double az = desiredDirection.Az.UnsignedCircle.Radian;
            double el = desiredDirection.El.UnsignedCircle.Radian;

            if (synchronous)
            {
                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "MoveToOriDirection: to Synchronously {0}", desiredDirection);

                _sensor.MoveToOri(az, el, posMode);

                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "MoveToOriDirection: Moved Synchronously to {0}", desiredDirection);
            }
            else
            {
                if (State != SensorControlState.Faulted)
                {
                    SetState(SensorControlState.Rotating);
                }
                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "MoveToOriDirection: Asynchronously to {0}", desiredDirection);

                // az, el and posMode are captured by the lambda, so the task uses the values
                // computed above even if the caller moves on.
                var task = new Task(() => _sensor.MoveToOri(az, el, posMode));
                // Success continuation. Requesting RangeFinding ends in Idle, because SetState
                // rewrites that state, so waiters on Rotating see Idle after a completed move.
                task.ContinueWith(t =>
                {
                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                        _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "MoveToOriDirection: Moved Asynchronously to {0}", desiredDirection);
                    SetState(SensorControlState.RangeFinding);
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
                // Both fault continuations run on failure: the first traces the task's exception,
                // and the second moves the control to Faulted with the task's AggregateException.
                task.ContinueWith(traceMoveFailed, TaskContinuationOptions.OnlyOnFaulted);
                task.ContinueWith(onMoveFailed, TaskContinuationOptions.OnlyOnFaulted);
                task.Start();
            }
        }

        /// <summary>
        /// Sets continuous axis velocities directly on the sensor without changing State.
        /// StopRotate sets both back to zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rotate(double azVelocity, double elVelocity)
        {
            _sensor.SetVelocity(azVelocity, elVelocity);
        }

        /// <summary>
        /// Returns the last error
        /// </summary>
        public Exception LastError
        {
            // Set only inside SetState. It holds the exception of the last transition SetState
            // applied; a transition without an exception clears an earlier one.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get;
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set;
        }

        /// <summary>
        /// informs about the current state of the sensor control
        /// </summary>
        public SensorControlState State
        { [MethodImpl(MethodImplOptions.NoInlining)] get { return _state; } }

        /// <summary>
        /// Is used to set the current state
        /// while calling the Property changed event
        /// </summary>
        /// <param name="newState"></param>
        /// <param name="ex"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void SetState(SensorControlState newState, Exception ex = null)
        {
            // A request for the current state does nothing, not even a PropertyChanged
            // notification or a LastError update.
            if (State == newState)
            {
                return;
            }
            // Faulted is final. Every later request is dropped, including Idle and Faulted with a
            // new exception, so LastError keeps the first fault.
            if (State == SensorControlState.Faulted)
            {
                return;
            }

            // Only the trace is written here. The exception is stored further down with every
            // other transition.
            if (newState == SensorControlState.Faulted)
            {
                _traceSensorControl.TraceEvent(TraceEventType.Critical, 0, "SensorControl went to Faulted newState, because of {0}", ex);
            }

            // RangeFinding is never stored; it becomes Idle. A completed asynchronous move
            // therefore shows up to callers as a return to Idle.
            if (newState == SensorControlState.RangeFinding)
            {
                newState = SensorControlState.Idle;
            }
            if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "State Changed from {0} To {1}", State, newState);

            _state = newState;
            // Handlers are notified after _state is written, so a handler that reads State sees
            // the new value or a later one.
            OnPropertyChanged("State");

            // LastError follows each applied transition: an exception is stored, and with no
            // exception a previous error is cleared. A SensorException is replaced by a plain
            // exception with the same message, whose inner exception holds the error code
            // formatted with the invariant culture.
            if (LastError != null || ex != null)
            {
                var scanEx = ex as SensorException;
                if (scanEx != null)
                {
                    var errorCode = scanEx.ErrorCode;
                    ex = new Exception(ex.Message, new Exception(errorCode.ToString(CultureInfo.InvariantCulture)));
                }
                LastError = ex;
            }
            // Raised on every applied transition, even when LastError stayed null.
            OnPropertyChanged("LastError");
        }

        /// <summary>
        /// Throws InvalidOperationException unless State equals the given state. The "new state" in
        /// the message is the required state, not a requested change.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void assertInState(SensorControlState newState)
        {
            if (State != newState)
            {
                throw new InvalidOperationException(string.Format("Invalid State for this operation. old state: {0} new state: {1}", State, newState));
            }
        }

        /// <summary>
        /// Passes when State equals any listed state. With an empty list it always throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void assertInState(params SensorControlState[] states)
        {
            if (states.Any(state => State == state))
            {
                return;
            }

            throw new InvalidOperationException(string.Format("Invalid State for this operation: old state: {0} new state: {1}", State, states));
        }

        #region NewScanIterface

        /// <summary>
        /// Generates a scan parameter object for a raw scan
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScanParameter GetRawScanParameter(
            double centerAz, double centerEl,
            double deltaAz, double deltaEl,
            int numAz, int numEl,
            ScanMode? forcedScanMode,
            QualityType? forcedQualityType,
            double? forcedElSpeed,
            double? oriScanElevationOffset)
        {

            // Unless forced, raw scans use PointMode, Highest_Resolution and an elevation speed of
            // 200π. The rotation-time formula below would turn that into 2π / 200π = 0.01 per
            // turn.
            ScanMode scanMode = ScanMode.PointMode;
            if (forcedScanMode.HasValue)
                scanMode = forcedScanMode.Value;

            QualityType qualityType = QualityType.Highest_Resolution;
            if (forcedQualityType.HasValue)
                qualityType = forcedQualityType.Value;

            double elSpeed = 2 * 100 * Math.PI;
            if (forcedElSpeed.HasValue)
            {
                elSpeed = forcedElSpeed.Value;
            }

            // The supply flags are updated first, so the sensor has the current supply state when
            // it calculates the scan parameters.
            updateVoltageSupply();
            // An elevation offset selects the interlaced raw binary type. computeLines then sends
            // that offset to the board once and detaches the kin-module events for the scan.
            var binaryType = oriScanElevationOffset.HasValue ? BinaryType.RawScanWithOriInterlaceElevation : BinaryType.RawScan;
            // The sensor returns six items: estimated scan time, elevation rotation time, and the
            // counts of front, non-overlapping front, non-overlapping back and back lines.
            var paramsTuple = _sensor.CalculateScanParamters(deltaAz, deltaEl, numAz, numEl, elSpeed, binaryType, scanMode, qualityType);
            var scanTime = paramsTuple.Item1;
            var elRotationTime = paramsTuple.Item2;
            var front = paramsTuple.Item3;
            var nonOverlappingFront = paramsTuple.Item4;
            var nonOverlappingBack = paramsTuple.Item5;
            var back = paramsTuple.Item6;

            // Two returns per point only when FirstAndLast_Strongest is forced. Every other case,
            // including the default quality, records one return.
            var numberOfReturns = 1;
            if (forcedQualityType.HasValue && forcedQualityType.Value == QualityType.FirstAndLast_Strongest)
            {
                numberOfReturns = 2;
            }

            // A forced elevation speed replaces the sensor's rotation time with one turn divided
            // by the speed; for example, 100π gives 0.02. The NaN range filter with its flag off
            // applies no range limit, and raw scans are never tilt corrected.
            return new ScanParameter(
                window: new OriWindow(
                    new OriDirection(Angle.FromRadian(centerAz), Angle.FromRadian(centerEl)),
                    Angle.FromRadian(deltaAz),
                    Angle.FromRadian(deltaEl)),
                numOfRequestedAz: numAz,
                numOfFrontScanLines: front,
                numOfNonOverlappingFrontScanLines: nonOverlappingFront,
                numOfNonOverlappingBackScanLines: nonOverlappingBack,
                numOfBackScanLines: back,
                numOfScanLinesEl: numEl,
                numberOfReturns: numberOfReturns,
                tiltCorrected: false,
                scanMode: scanMode,
                qualityType: qualityType,
                binaryType: binaryType,
                estiamtedScanTime: scanTime,
                elevationRotationTime: forcedElSpeed.HasValue ? (2 * Math.PI / forcedElSpeed.Value) : elRotationTime,
                minMaxFilter: new RangeFilter(Double.NaN, Double.NaN, false),
                applyTraceFilter: false,
                oriScanElevationOffset: oriScanElevationOffset);
        }

        /// <summary>
        /// Sets the correct power supply values in hw model as accroding to used power source
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void updateVoltageSupply()
        {
            // Internal supply is simply whether the internal laser source is active. External
            // supply is true when the USB or the RedBox source is both active and cold; for
            // example, an active but not cold USB source with an inactive RedBox gives false. It
            // runs before each scan-time calculation, at scan start, and on every
            // active-power-source change.
            var pmInternal = _powerManagement.PowerSourceInfos[PowerSourceId.LaserInternal];
            var pmUSB = _powerManagement.PowerSourceInfos[PowerSourceId.LaserUsb];
            var pmRedBox = _powerManagement.PowerSourceInfos[PowerSourceId.RedBox];

            var supplyInternal = pmInternal.Active;
            var supplyExternal = (pmUSB.Active && pmUSB.Cold) || (pmRedBox.Active && pmRedBox.Cold);

            _sensor.SetVoltageSupply(supplyInternal, supplyExternal);
        }

        /// <summary>
        /// Method to generate Scan Parameter for a preprocessed range scan
        /// </summary>
        /// <param name="window">sensor window</param>
        /// <param name="scanFace">face to scan with</param>
        /// <param name="numAz">azimuth lines for scan</param>
        /// <param name="numEl">elevation lines for scan</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScanParameter GetRangeScanParameter(SensorWindow window, Face scanFace, int numAz, int numEl, bool tiltCorrected, ScanMode? forcedScanMode, QualityType? forcedQualityType, RangeScanMode? rangeScanMode, double? forcedElSpeed, RangeFilter rangeFilter, bool applyTraceFilter, bool doubleScan = false)
        {
            // Default scan mode is PointMode. When no quality is forced, the licensed scanner
            // type's quality calculation picks one from a resolution given by
            // RangeScan.GetResolution for 10 m, the window's elevation span and numEl, paired with
            // a 10 m distance.
            ScanMode scanMode = forcedScanMode.HasValue ? forcedScanMode.Value : ScanMode.PointMode;
            var resolution = new AngularResolution(Distance.FromMeters(RangeScan.GetResolution(10, window.DeltaEl, numEl)), Distance.FromMeters(10));

            var scannerType = _licenseManager.ScannerType;

            var calculation = QualityCalulationsFactory.Create(scannerType);

            var qualityType = forcedQualityType.HasValue ? forcedQualityType.Value : calculation.GetQualityType(toolLength: 1, resolution: resolution, rangeScanMode: rangeScanMode ?? RangeScanMode.Default);

            double elSpeed = 2 * 100 * Math.PI;
            if (forcedElSpeed.HasValue)
            {
                elSpeed = forcedElSpeed.Value;
            }

            // Only a double scan whose azimuth span covers the whole circle, as judged by
            // IsTargetAll with a tolerance of 1e-6, is forced into the elevation-normal form.
            var forceElevationNormal = doubleScan && LinePosTransform.IsTargetAll(window.DeltaAz, 1e-6);
            if (forceElevationNormal)
            {
                // force in elevation normal state to archive a symetric solution with overlapping center
                var correction = window.DeltaAz / 2.0;
                // The azimuth span is doubled and the centre shifted by half the original span,
                // and numAz is doubled so the line density stays the same. For example, a 2π span
                // centred at π becomes a 4π span centred at 2π with twice the azimuth lines.
                window = new SensorWindow(new SensorDirection(window.Center.Az + correction, window.Center.El), window.DeltaAz * 2, window.DeltaEl);
                numAz *= 2;
            }

            // The centre uses the tilt-aware backward transform only when tilt correction is
            // requested; otherwise the plain kinematic backward transform is used.
            var center = tiltCorrected ? _p20KinModuleThreadSafe.LaserAndTiltBackward(window.Center, scanFace) : _p20KinModuleThreadSafe.KinLaserBackward(window.Center, scanFace);

            // CropOriWindow adapts the axis window to numEl and the elevation-normal flag. All
            // timing below is calculated for the cropped window, not the requested one.
            var oriWindow = P20SensorControlHelper.CropOriWindow(new OriWindow(center, Angle.FromRadian(window.DeltaAz), Angle.FromRadian(window.DeltaEl)), numEl, forceElevationNormal);

            updateVoltageSupply();
            var paramsTuple = _sensor.CalculateScanParamters(oriWindow.DeltaAz.Radian, oriWindow.DeltaEl.Radian, numAz, numEl, elSpeed, BinaryType.PreProcessedRangeScan, scanMode, qualityType);
            var scanTime = paramsTuple.Item1;
            var elRotationTime = paramsTuple.Item2;
            var front = paramsTuple.Item3;
            var nonOverlappingFront = paramsTuple.Item4;
            var nonOverlappingBack = paramsTuple.Item5;
            var back = paramsTuple.Item6;

            var numberOfReturns = 1;
            if (forcedQualityType.HasValue && forcedQualityType.Value == QualityType.FirstAndLast_Strongest)
            {
                numberOfReturns = 2;
            }

            // Requested limits are clamped to the range 0 to MaxRangeSupported. For example, with
            // MaxRangeSupported 120, a requested minimum of 150 and maximum of 200 give 120 for
            // both. Without a requested filter, a device not marked IsMaxRangeSupported still gets
            // a 0 to MaxRangeSupported filter switched on.
            if (rangeFilter.ApplyRangeFilter)
            {
                var maxRangeLimit = Math.Max(Math.Min(_featureManager.MaxRangeSupported, rangeFilter.MaxRange), 0);
                var minRangeLimit = Math.Max(Math.Min(maxRangeLimit, rangeFilter.MinRange), 0.0);
                rangeFilter = new RangeFilter(minRangeLimit, maxRangeLimit, true);
            }
            else if (!_featureManager.IsMaxRangeSupported)
            {
                rangeFilter = new RangeFilter(0, _featureManager.MaxRangeSupported, true);
            }

            ScanParameter firstIter = new ScanParameter(
                window: oriWindow,
                numOfRequestedAz: numAz,
                numOfFrontScanLines: front,
                numOfNonOverlappingFrontScanLines: nonOverlappingFront,
                numOfNonOverlappingBackScanLines: nonOverlappingBack,
                numOfBackScanLines: back,
                numOfScanLinesEl: numEl,
                numberOfReturns: numberOfReturns,
                tiltCorrected: tiltCorrected,
                scanMode: scanMode,
                qualityType: qualityType,
                binaryType: BinaryType.PreProcessedRangeScan,
                estiamtedScanTime: scanTime,
                elevationRotationTime: forcedElSpeed.HasValue ? (2 * Math.PI / forcedElSpeed.Value) : elRotationTime,
                minMaxFilter: rangeFilter,
                applyTraceFilter: applyTraceFilter,
                oriScanElevationOffset: null);

            // The first ScanParameter decides whether the window is extended. If it is, the timing
            // is calculated again for its ScanWindow and ScanNumEl, while the requested window and
            // numEl passed on stay unchanged.
            if (!firstIter.HasExtendedWindow)
                return firstIter;

            // second iteration for extended area
            paramsTuple = _sensor.CalculateScanParamters(firstIter.ScanWindow.DeltaAz.Radian, firstIter.ScanWindow.DeltaEl.Radian, numAz, firstIter.ScanNumEl, elSpeed, BinaryType.PreProcessedRangeScan, scanMode, qualityType);
            scanTime = paramsTuple.Item1;
            elRotationTime = paramsTuple.Item2;
            front = paramsTuple.Item3;
            nonOverlappingFront = paramsTuple.Item4;
            nonOverlappingBack = paramsTuple.Item5;
            back = paramsTuple.Item6;

            // Built the same way as the first iteration, with only the timing and line counts
            // taken from the extended window.
            var finalIter = new ScanParameter(
                window: oriWindow,
                numOfRequestedAz: numAz,
                numOfFrontScanLines: front,
                numOfNonOverlappingFrontScanLines: nonOverlappingFront,
                numOfNonOverlappingBackScanLines: nonOverlappingBack,
                numOfBackScanLines: back,
                numOfScanLinesEl: numEl,
                numberOfReturns: numberOfReturns,
                tiltCorrected: tiltCorrected,
                scanMode: scanMode,
                qualityType: qualityType,
                binaryType: BinaryType.PreProcessedRangeScan,
                estiamtedScanTime: scanTime,
                elevationRotationTime: forcedElSpeed.HasValue ? (2 * Math.PI / forcedElSpeed.Value) : elRotationTime,
                minMaxFilter: rangeFilter,
                applyTraceFilter: applyTraceFilter,
                oriScanElevationOffset: null);
            return finalIter;
        }

        /// <summary>
        /// Generates a scan parameter object for Profile scanning/tiling
        /// </summary>
        /// <param name="centerEl"></param>
        /// <param name="deltaEl"></param>
        /// <param name="numEl"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScanParameter GetProfilerScanParameter(double centerEl, double deltaEl, int numEl, QualityType? forcedQualityType, double? forcedElSpeed, RangeFilter rangeFilter)
        {
            // Profile scans always use azimuth 0 on Face1 for the centre, a 10° azimuth width,
            // SurfaceMode, one return, 100 requested azimuth lines and no front or back lines. Of
            // the sensor's calculation, only the rotation time is used.
            QualityType qualityType = QualityType.Highest_Resolution;
            if (forcedQualityType.HasValue)
                qualityType = forcedQualityType.Value;

            double elSpeed = 2 * 100 * Math.PI;
            if (forcedElSpeed.HasValue)
            {
                elSpeed = forcedElSpeed.Value;
            }

            var center = _p20KinModuleThreadSafe.LaserAndTiltBackward(new SensorDirection(0, centerEl), Face.Face1);

            var oriWindow = P20SensorControlHelper.CropOriWindow(new OriWindow(center, Angle.FromDegree(10), Angle.FromRadian(deltaEl)), numEl, false);

            // Timing is requested for a 270° azimuth span and 100 lines, independent of the 10°
            // window. Only Item2, the elevation rotation time, is kept.
            var paramsTuple = _sensor.CalculateScanParamters(Angle.FromDegree(270).UnsignedCircle.Radian, oriWindow.DeltaEl.UnsignedCircle.Radian, 100, numEl, elSpeed, BinaryType.ProfileScan, ScanMode.SurfaceMode, qualityType);
            var elRotationTime = paramsTuple.Item2;

            // Same clamping as in GetRangeScanParameter: limits are bounded by 0 and
            // MaxRangeSupported, and a device without full range support always gets a filter.
            if (rangeFilter.ApplyRangeFilter)
            {
                var maxRangeLimit = Math.Max(Math.Min(_featureManager.MaxRangeSupported, rangeFilter.MaxRange), 0);
                var minRangeLimit = Math.Max(Math.Min(maxRangeLimit, rangeFilter.MinRange), 0.0);
                rangeFilter = new RangeFilter(minRangeLimit, maxRangeLimit, true);
            }
            else if (!_featureManager.IsMaxRangeSupported)
            {
                rangeFilter = new RangeFilter(0, _featureManager.MaxRangeSupported, true);
            }

            // The estimated time is TimeSpan.MaxValue. Because the mode is SurfaceMode,
            // computeLines sets no expected last line, so a profile scan runs until it is
            // cancelled or stopped.
            return new ScanParameter(
                window: oriWindow,
                numOfRequestedAz: 100,
                numOfFrontScanLines: 0,
                numOfNonOverlappingFrontScanLines: 0,
                numOfNonOverlappingBackScanLines: 0,
                numOfBackScanLines: 0,
                numOfScanLinesEl: numEl,
                numberOfReturns: 1,
                tiltCorrected: false,
                scanMode: ScanMode.SurfaceMode,
                qualityType: qualityType,
                binaryType: BinaryType.ProfileScan,
                estiamtedScanTime: TimeSpan.MaxValue,
                elevationRotationTime: forcedElSpeed.HasValue ? (2 * Math.PI / forcedElSpeed.Value) : elRotationTime,
                minMaxFilter: rangeFilter,
                applyTraceFilter: false,
                oriScanElevationOffset: null);
        }

        /// <summary>
        /// Invokes the scanning process
        /// </summary>
        /// <param name="scanParams">the scan parameters created by GetScanParam()</param>
        /// <param name="dataSink">the method that is called with the scan lines</param>
        /// <param name="progress">progress data</param>
        /// <param name="cancellationToken">allows the scan process to be cancelled or paused</param>
        /// <returns>a task object holding a reference to the scan process</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<ScanStatistics> StartScan(ScanParameter scanParams, Progress progress, ICancellationTokenEx cancellationToken, IScanLineObserver dataSink)
        {
            // A null sink is rejected before any state change. The call then requires Idle and
            // sets Scanning synchronously, so a second StartScan fails at once even before the
            // first task runs.
            if (dataSink == null)
            {
                throw new ArgumentNullException("dataSink");
            }
            assertInState(SensorControlState.Idle);
            SetState(SensorControlState.Scanning);

            // The scan runs on a dedicated long-running thread at AboveNormal priority. The
            // original priority is restored even if computeLines throws.
            var scanTask = new Task<ScanStatistics>(() =>
            {
                var originalPriority = Thread.CurrentThread.Priority;
                try
                {
                    Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                    var stats = computeLines(scanParams, progress, cancellationToken, dataSink);
                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                        _traceSensorControl.TraceInformation("Lines scanned total:{0}/front:{1}/back:{2} Archived:{3}", stats.NumberOfScannedLines, stats.NumberOfScannedFrontLines, stats.NumberOfScannedBackLines, stats.NumberOfArchivedLines);
                    return stats;
                }
                finally
                {
                    Thread.CurrentThread.Priority = originalPriority;
                }
            }, TaskCreationOptions.LongRunning);

            // onScanFaulted sets Faulted with the inner exception. The returned task still faults,
            // so the caller sees the same exception.
            scanTask.ContinueWith(onScanFaulted, TaskContinuationOptions.OnlyOnFaulted);

            scanTask.Start();
            return scanTask;
        }

        /// <summary>
        /// Starts one processLines thread per logical processor, all sharing the same ten
        /// containers. The stop flag must be cleared first: terminateWorkerThreads leaves it set
        /// after a scan, and a worker that saw it would return at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private Thread[] initWorkerThreads(ScanParameter scanParams)
        {
            var cpuCnt = Environment.ProcessorCount;
            var workerThreadArray = new Thread[cpuCnt];
            _stopAfterCurrentImage = false;

            for (int i = 0; i < cpuCnt; i++)
            {
                // Threads created this way are foreground threads, so they keep running until
                // terminateWorkerThreads stops and joins them.
                var thread = new Thread(() => processLines(scanParams))
                {
                    Name = string.Format("Scanning Worker Thread{0}", i)
                };
                thread.Start();

                workerThreadArray[i] = thread;
            }

            return workerThreadArray;
        }

        /// <summary>
        /// Sets the stop flag and wakes every waiter under the pipeline lock, so workers blocked in
        /// getNextLineForProcessing see it and get null. A worker busy with a line finishes that
        /// stage first. Then every live thread is joined. computeLines calls this twice on a normal
        /// run, and the second call finds the threads already finished.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void terminateWorkerThreads(Thread[] workerThreadArray)
        {
            lock (_scanLineContainers)
            {
                _stopAfterCurrentImage = true;
                Monitor.PulseAll(_scanLineContainers);
            }

            foreach (var thread in workerThreadArray)
            {
                if (thread.IsAlive)
                {
                    _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Waiting for worker thread: {0:X8}", thread.ManagedThreadId);
                    thread.Join();
                    _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Stopped worker thread: {0:X8}", thread.ManagedThreadId);
                }
            }
        }

        /// <summary>
        /// Builds dump file paths under location with a time stamp of year, month, day, hour,
        /// minute and second joined by dashes, without zero padding. Each disabled kind keeps a
        /// null path and is passed to StreamDumper that way. computeLines enables only the replay
        /// dump, and only when the sensor asks for it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private StreamDumper setupDump(string location, string binaryType, bool saveReplay, bool isPreProcessed, bool saveDecodedData, bool saveCorrectedCartData, bool saveCorrectedData, bool saveTraceFilteredData)
        {
            string replayfile = null;
            string decodesDataFile = null;
            string correctedCartfile = null;
            string correctedFile = null;
            string traceFilteredFile = null;

            var currentDate = DateTime.Now;
            var time = string.Format("{0}-{1}-{2}-{3}-{4}-{5}", currentDate.Year, currentDate.Month,
                                     currentDate.Day, currentDate.Hour, currentDate.Minute,
                                     currentDate.Second);

            if (saveReplay)
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // Only the replay file name carries the assembly version, as
                // v<major>-<minor>-<build>.
                var strVersion = string.Format("v{0}-{1}-{2}", version.Major, version.Minor, version.Build);

                // Parts are joined with a backslash, so location "F:" gives
                // F:\ReplayFile_<type>_<time>_v<major>-<minor>-<build>.bin.
                replayfile = location + "\\ReplayFile_" + binaryType + "_" + time + "_" + strVersion + ".bin";
            }
            if (saveDecodedData)
            {
                decodesDataFile = location + "\\DecodedData_" + binaryType + "_" + time + ".bin";
            }
            if (saveCorrectedCartData)
            {
                // The corrected and trace-filtered names put the binary type after the time stamp,
                // unlike the replay and decoded names.
                correctedCartfile = location + "\\CorrectedCartData__" + time + binaryType + ".bin";
            }
            if (saveCorrectedData)
            {
                correctedFile = location + "\\CorrectedData__" + time + binaryType + ".bin";
            }
            if (saveTraceFilteredData)
            {
                traceFilteredFile = location + "\\TraceFilteredData__" + time + binaryType + ".bin";
            }

            // The pre-processed flag selects the pre-processed replay and decoded-polar formats.
            // The corrected and trace-filtered formats do not depend on it.
            var dumper = new StreamDumper(replayfile, isPreProcessed ? StreamDumper.DumpFileType.PreProcessedReplayDump : StreamDumper.DumpFileType.ReplayDump,
                                          decodesDataFile, isPreProcessed ? StreamDumper.DumpFileType.DecodedPreProcessedPolar : StreamDumper.DumpFileType.DecodedRawPolar,
                                          correctedCartfile, StreamDumper.DumpFileType.CorrectedCart,
                                          correctedFile, StreamDumper.DumpFileType.CorrectedPolar,
                                          traceFilteredFile, StreamDumper.DumpFileType.TraceFilteredPolar);

            _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Dump: Replay:{0} Decoded:{1} CorrectedCart:{2} Corrected:{3}", (replayfile == null) ? "None" : replayfile,
                                           (decodesDataFile == null) ? "None" : decodesDataFile,
                                           (correctedCartfile == null) ? "None" : correctedCartfile,
                                           (correctedFile == null) ? "None" : correctedFile,
                                           (traceFilteredFile == null) ? "None" : traceFilteredFile);
            return dumper;
        }

        /// <summary>
        /// Runs one scan on the calling thread. It sets up dumping and ten line containers, starts
        /// the workers, prepares and starts the sensor, then loops as a state machine on State
        /// until every expected line is read and archived, or the scan is cancelled or stopped.
        /// Only this loop reads lines into free containers and hands ReadyToArchive containers to
        /// the sink; workers do all stages in between. The finally block stops the sensor, homes,
        /// joins workers, closes the stream and frees the containers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ScanStatistics computeLines(ScanParameter scanParams, Progress progress, ICancellationTokenEx cancellationToken, IScanLineObserver dataSink)
        {
            Thread[] workerThreadArray = null;
            int lastLineSynchErrIndex = 0; // for debug only
            int lastBufferOverflowIndex = 0; // for debug only
            int lastSbPauseRequestIndex = 0; // for debug only
            // Added to each line's 18-bit time index so indices keep counting past the wrap. Each
            // header that shows 0x3FFFF raises it by 2^18 = 262144 for the lines after it.
            int resumeBase = 0;

            // Lines handed to the sink. Compared with nextTimeIdx, the count of lines accepted
            // from the stream, it shows whether lines are still in the pipeline.
            int successfulArchivedLines = 0;
            int nextTimeIdx = 0;
            // Accepted lines by direction. nextFront - 1 is the overlap index given to the sensor
            // when a scan resumes.
            int nextFront = 0, nextBack = 0;

            try
            {
                // Create Dumping Streams (for replay of scan)
                var saveReplayFile = _sensor.DumpUSB();
                var isPreProcessed = scanParams.BinaryType == BinaryType.PreProcessedRangeScan;

                // The dumper is created even when every path is null, because the loop and the
                // containers write to it without checking.
                _dumper = setupDump("F:", scanParams.BinaryType.ToString(), saveReplayFile, isPreProcessed, false, false, false, false);

                // The header gets overlapping and non-overlapping counts separately; overlapping
                // front = front - non-overlapping front. For example, 1000 front lines with 980
                // non-overlapping gives 20.
                _dumper.CreateHeader(scanParams.ScanWindow, scanParams.NumOfNonOverlappingFrontScanLines, scanParams.NumOfFrontScanLines - scanParams.NumOfNonOverlappingFrontScanLines, scanParams.NumOfNonOverlappingBackScanLines,
                    scanParams.NumOfBackScanLines - scanParams.NumOfNonOverlappingBackScanLines, scanParams.ScanNumEl, scanParams.NumberOfReturns);

                // setup data structures before worker threads start!
                initDataStructures(scanParams, _dumper);

                // From here on workers are running, and the finally block is responsible for
                // joining them on every later exit.
                workerThreadArray = initWorkerThreads(scanParams);

                try
                {
                    // The sensor must reach Idle within 5 s. Otherwise the control faults and
                    // throws a new exception carrying the original's inner exception rather than
                    // the original itself.
                    _sensor.WaitForState(TimeSpan.FromSeconds(5), SensorState.Idle);
                }
                catch (Exception ex)
                {
                    Alrinor.TraceSourceExtensions.TraceException(_traceSensorControl, ex);
                    SetState(SensorControlState.Faulted, ex);
                    throw new Exception("HW level error occured", ex.InnerException);
                }

                _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Scan{0}: {1} NumAz={2} NumEl={3}", scanParams.BinaryType == BinaryType.RawScan ? "Raw" : "Ori", scanParams.Window, scanParams.NumOfFrontScanLines + scanParams.NumOfBackScanLines, scanParams.ScanNumEl);
                SetState(SensorControlState.Scanning);  // set this early, so pause request during this scan step does not return immediately
                updateVoltageSupply();

                // Raw scans detach the kin-module events for the whole scan. Only the interlaced
                // variant then writes its elevation offset to the board once. The finally block
                // calls init to restore the events.
                if (scanParams.BinaryType == BinaryType.RawScan || scanParams.BinaryType == BinaryType.RawScanWithOriInterlaceElevation)
                {
                    detachKinModuleEvents();
                    if (scanParams.BinaryType == BinaryType.RawScanWithOriInterlaceElevation)
                    {
                        if (scanParams.OriScanElevationOffset.HasValue)
                        {
                            UpdateSensorBoardOnce(scanParams.OriScanElevationOffset.Value);
                        }
                    }
                }

                // PrepareScan gets unsigned-circle centre angles and the window deltas.
                // Cancellation is checked after it but before the stream opens. A cancel at that
                // point reports OnError, returns all-zero statistics and leaves cleanup to the
                // finally block.
                _sensor.PrepareScan(scanParams.ScanWindow.Center.Az.UnsignedCircle.Radian, scanParams.ScanWindow.Center.El.UnsignedCircle.Radian,
                    scanParams.ScanWindow.DeltaAz.Radian, scanParams.ScanWindow.DeltaEl.Radian,
                    scanParams.NumOfRequestedAz, scanParams.ScanNumEl, scanParams.NumberOfReturns,
                    scanParams.ElevationRotationTime, scanParams.BinaryType, scanParams.ScanMode, scanParams.QualityType);

                // test cancellation flag
                if (cancellationToken.IsCancellationRequested)
                {
                    _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Cancel scan (1)...");
                    dataSink.OnError(new OperationCanceledException());
                    SetState(SensorControlState.Idle);
                    return new ScanStatistics(successfulArchivedLines, nextTimeIdx, nextFront, nextBack);
                }
                // The stream is opened before Scan is issued. ScanningPrepared is the only state
                // in which the loop reads and archives lines.
                _sensorStream.Open();
                SetState(SensorControlState.ScanningPrepared);
                _sensor.Scan(scanParams.ScanWindow.Center.Az.UnsignedCircle.Radian, scanParams.ScanWindow.Center.El.UnsignedCircle.Radian,
                    scanParams.ScanWindow.DeltaAz.Radian, scanParams.ScanWindow.DeltaEl.Radian,
                    scanParams.NumOfRequestedAz, scanParams.ScanNumEl, scanParams.NumberOfReturns, scanParams.BinaryType);

                // Every read expects exactly this many bytes, derived from the elevation count and
                // the number of returns. A shorter read is handled as a stream fault below.
                var rawLineSize = SensorStreamFormat.CalculateRawLineSize(scanParams.ScanNumEl, scanParams.NumberOfReturns);
                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "SensorStream line size {0}B", rawLineSize);

                // In SurfaceMode the number of lines is open, so done is only set by a cancel or
                // stop. Otherwise done becomes true once front plus back lines have been accepted,
                // for example 600 + 600 = 1200.
                int? expectedLastLine = null;
                if (ScanMode.SurfaceMode != scanParams.ScanMode)
                {
                    expectedLastLine = scanParams.NumOfFrontScanLines + scanParams.NumOfBackScanLines;
                }

                try
                {
                    // The loop starts only after the sensor reports Rotating within 5 s; otherwise
                    // the control faults as above.
                    _sensor.WaitForState(TimeSpan.FromSeconds(5), SensorState.Rotating);
                }
                catch (Exception ex)
                {
                    Alrinor.TraceSourceExtensions.TraceException(_traceSensorControl, ex);
                    SetState(SensorControlState.Faulted, ex);
                    throw new Exception("HW level error occured", ex.InnerException);
                }

                var done = false;
                var linesPending = false;

                // Runs while lines are still to be read (not done) or accepted lines are not yet
                // archived (linesPending), so the pipeline is drained after reading ends.
                while (!done || linesPending)
                {
                    // check state
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // A cancel request overrides whatever state the loop is in. The Cancelling
                        // case below stops the sensor and ends the loop without draining lines
                        // still in the pipeline.
                        _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Cancelling scan...");
                        SetState(SensorControlState.Cancelling);
                    }
                    switch (State)
                    {
                        // The sensor was asked to pause in ScanningPrepared. Here the stream is
                        // flushed for up to 10 s, and the next pass closes it and waits for
                        // resume.
                        case SensorControlState.ScanningPausing:
                            {
                                progress.SetControlFlags(Progress.ControlFlags.None);
                                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Before pause the last front line index was:{0} last back line index was:{1}", nextFront - 1, nextBack - 1);

                                _sensorStream.FinalizeStream(TimeSpan.FromSeconds(10));
                                SetState(SensorControlState.ScanningPaused);
                                break;
                            }
                        // Normal scanning state. A suspend request pauses the sensor; otherwise
                        // one container is serviced per pass, either a free one to read into or a
                        // ready one to archive.
                        case SensorControlState.ScanningPrepared:
                            {
                                if (cancellationToken.IsSuspendRequested)
                                {
                                    progress.SetControlFlags(Progress.ControlFlags.None);
                                    _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Pausing scan...");
                                    try
                                    {
                                        _sensor.PauseScan();
                                    }
                                    catch (Exception ex)
                                    {
                                        Alrinor.TraceSourceExtensions.TraceException(_traceSensorControl, ex);
                                        SetState(SensorControlState.Faulted, ex);
                                        throw new Exception("HW level error occured", ex.InnerException);
                                    }
                                    SetState(SensorControlState.ScanningPausing);
                                }
                                else
                                {
                                    progress.SetControlFlags(Progress.ControlFlags.AllowCancellation | Progress.ControlFlags.TaskProgressIsNumerable);

                                    // read the next line as long as not all lines are read, otherwise archive the processed lines
                                    var lineContainer = getNextFreeScanLine(!done);
                                    // getNextFreeScanLine returns a ReadyToArchive line before a
                                    // free one. Once done is true it no longer hands out free
                                    // containers, so only archiving continues until linesPending
                                    // turns false.
                                    switch (lineContainer.Status)
                                    {
                                        case P20ScanLineContainerBase.BufferStatuses.Free:
                                            // Taken before the blocking read, so it marks when the
                                            // loop started waiting for this line.
                                            lineContainer.TimeStampBegin = _timeBase.GetTimeStamp();
                                            int actualBytes;
                                            try
                                            {
                                                // Reads up to rawLineSize bytes into the container's
                                                // unaligned buffer and waits at most 30 s. A timeout
                                                // frees the container and cancels the scan.
                                                actualBytes = _sensorStream.ReadScanLine(lineContainer.UnalignedBuffer.Pointer, rawLineSize, TimeSpan.FromSeconds(30));
                                            }
                                            catch (TimeoutException ex)
                                            {
                                                _traceSensorControl.TraceEvent(TraceEventType.Error, 0, ex.Message);
                                                setStatus(lineContainer, P20ScanLineContainerBase.BufferStatuses.Free);
                                                SetState(SensorControlState.Cancelling);
                                                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                                                {
                                                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "SensorBoard log\n{0}", _sensor.ReadSBLog());
                                                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "SensorBoard WFDLog:\n{0}", _sensor.ReadWFDLog());
                                                }
                                                break;
                                            }
                                            // Every read is written to the replay dump, including
                                            // short or unsynchronised lines that are discarded
                                            // below.
                                            _dumper.WriteRawStream(lineContainer.UnalignedBuffer.Buffer, actualBytes);

                                            // stream errors
                                            var validLineSize = rawLineSize == actualBytes;
                                            var correctSensorLine = false;
                                            var bufferOverflow = false;
                                            var lineSynchOk = false;
                                            if (!validLineSize)
                                            {
                                                _sensorStream.GetStreamStatistics(out var isStreamRunning, out var maxBufferUsage, out var bufferUsage, out bufferOverflow, out var streamErrorOccurred);
                                                if (bufferOverflow)
                                                {
                                                    _traceSensorControl.TraceEvent(TraceEventType.Warning, 0, "Sensor stream buffer overflow...");
                                                    CountTotalBufferOverflow++;
                                                    lastBufferOverflowIndex++;
                                                }
                                                if (streamErrorOccurred)
                                                {
                                                    _traceSensorControl.TraceEvent(TraceEventType.Error, 0, "Sensor stream broke... expected {0} bytes, but got only {1} bytes", rawLineSize, actualBytes);
                                                    correctSensorLine = true;
                                                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                                                    {
                                                        _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "SensorBoard log\n{0}", _sensor.ReadSBLog());
                                                        _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "SensorBoard WFDLog:\n{0}", _sensor.ReadWFDLog());
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                lineSynchOk = lineContainer.CheckSensorStreamSynchron();

                                                if (!lineSynchOk)
                                                {
                                                    CountTotalLineSynchErr++;
                                                    lastLineSynchErrIndex++;
                                                    _traceSensorControl.TraceEvent(TraceEventType.Warning, 0, "Line Synchron match failed...");
                                                }
                                            }

                                            // Every short read ends up here, because lineSynchOk
                                            // stays false on that path; so does a full read that
                                            // fails the synchron check. A stream error waits for
                                            // the sensor to stop and maps its final state. Error
                                            // throws, LaserUserButtonPressed reports
                                            // PrismDetectedException and stops, and Stopped
                                            // aborts. Overflow or synchron failures pause the
                                            // sensor and abort. An abort is later resumed
                                            // automatically.
                                            if (correctSensorLine || bufferOverflow || !lineSynchOk)
                                            {
                                                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                                                {
                                                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Last front line index was:{0} Last back line index was:{1}", nextFront - 1, nextBack - 1);
                                                }
                                                setStatus(lineContainer, P20ScanLineContainerBase.BufferStatuses.Free);
                                                if (correctSensorLine)
                                                {
                                                    SensorState sensorState;
                                                    try
                                                    {
                                                        sensorState = _sensor.WaitForState(TimeSpan.FromSeconds(10), SensorState.Stopped, SensorState.Error, SensorState.LaserUserButtonPressed);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Alrinor.TraceSourceExtensions.TraceException(_traceSensorControl, ex);
                                                        SetState(SensorControlState.Faulted, ex);
                                                        throw new Exception("HW level error occured", ex.InnerException);
                                                    }
                                                    if (sensorState == SensorState.Error)
                                                    {
                                                        throw new Exception("Scan aborted, because of laser safety violation.");
                                                    }
                                                    else if (sensorState == SensorState.LaserUserButtonPressed)
                                                    {
                                                        dataSink.OnError(new PrismDetectedException());
                                                        SetState(SensorControlState.Stopped);
                                                    }
                                                    else
                                                    {
                                                        SetState(SensorControlState.ScanningAborted);
                                                    }
                                                }
                                                else
                                                {
                                                    try
                                                    {
                                                        _sensor.PauseScan();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Alrinor.TraceSourceExtensions.TraceException(_traceSensorControl, ex);
                                                        SetState(SensorControlState.Faulted, ex);
                                                        throw new Exception("HW level error occured", ex.InnerException);
                                                    }
                                                    SetState(SensorControlState.ScanningAborted);
                                                }
                                                break;
                                            }

                                            // decode sensor stream header
                                            lineContainer.DecodeSensorStreamHeader();
                                            // The wrap is tested before the base is applied, so
                                            // the line that carries 0x3FFFF keeps the old base and
                                            // only the lines after it get the raised one.
                                            var overflowTimeStamp = lineContainer.LineTimeIndex == 0x3FFFF;
                                            lineContainer.SetLineTimeIndexBase(resumeBase);
                                            if (overflowTimeStamp)
                                            {
                                                resumeBase += ((1 << 18));
                                            }

                                            // Each line header updates the tilt sensor. The
                                            // squared length inclination plus the squared cross
                                            // inclination is compared with a fixed threshold to
                                            // mark the tilt Valid or FovExceeded. A header without
                                            // valid tilt publishes an Invalid tilt. The override
                                            // is removed after the loop.
                                            if (lineContainer.TiltValid)
                                            {
                                                double radial = lineContainer.InclLenOriAtAz0
                                                                * lineContainer.InclLenOriAtAz0 +
                                                                lineContainer.InclCroOriAtAz0 *
                                                                lineContainer.InclCroOriAtAz0;
                                                var newTilt = new Tilt(
                                                    radial < 0.003383961103876949 ? Tilt.Statuses.Valid : Tilt.Statuses.FovExceeded,
                                                    _timeBase.GetTimeStamp(), lineContainer.InclLenOriAtAz0, lineContainer.InclCroOriAtAz0, 0);
                                                _tiltSensor.OverrideTilt(newTilt);
                                            }
                                            else
                                            {
                                                var newTilt = new Tilt(Tilt.Statuses.Invalid, _timeBase.GetTimeStamp(), 0, 0, 0);
                                                _tiltSensor.OverrideTilt(newTilt);
                                            }

                                            // SurfaceMode uses the time index directly as spatial
                                            // index. Only index 0 is first in space, and no line
                                            // is ever marked last.
                                            if (scanParams.ScanMode == ScanMode.SurfaceMode)
                                            {
                                                var timeIdx = lineContainer.LineTimeIndex;
                                                var front = 0 == timeIdx;
                                                lineContainer.SetLineSpatialData(timeIdx, front, false, lineContainer.BackLine);
                                            }
                                            else
                                            {
                                                // Other modes map time order to spatial order
                                                // through LinePosTransform, starting with the back
                                                // move when the window centre lies on Face2. onBack
                                                // equal to 2 marks a back line. First and last in
                                                // space are spatial 0 and totalLines - 1, for
                                                // example 1199 for 1200 lines.
                                                var totalLines = scanParams.NumOfFrontScanLines +
                                                                 scanParams.NumOfBackScanLines;

                                                var firstPointStartsBackMove = scanParams.Window.Center.Face ==
                                                                               Face.Face2;
                                                int spatialIndex =
                                                    LinePosTransform.LineTimeIndexToSpatialIndex(
                                                        lineContainer.LineTimeIndex, totalLines,
                                                        scanParams.NumOfBackScanLines,
                                                        firstPointStartsBackMove, out var front,
                                                        out var onBack);
                                                var firstLineInSpace = 0 == spatialIndex;
                                                var lastLineInSpace = spatialIndex + 1 == totalLines;

                                                lineContainer.SetLineSpatialData(spatialIndex,
                                                                                 firstLineInSpace, lastLineInSpace,
                                                                                 2 == onBack);
                                            }

                                            // Per-line tracing is limited to every
                                            // LineLoggingStep-th spatial index.
                                            var doTracing = (0 == lineContainer.LineSpatialIndex % LineLoggingStep);
                                            if (doTracing && _traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                                                _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Acquired line timeIdx:{0}/spatialIdx:{1}", lineContainer.LineTimeIndex, lineContainer.LineSpatialIndex);

                                            lineContainer.DecodeSensorStreamFooter();

                                            // Set once header and footer are decoded. Body
                                            // decoding happens later on a worker, so this does not
                                            // cover it.
                                            lineContainer.TimeStampEnd = _timeBase.GetTimeStamp();

                                            if (doTracing && _traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                                            {
                                                _sensorStream.GetStreamStatistics(out bool isRunning, out double max, out double value, out bufferOverflow, out bool streamError);
                                                _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Processing line {0} of {1}. Stream ({2}), buffer usage {3:F1}% max:{4:F1}%", nextTimeIdx, (expectedLastLine.HasValue) ? expectedLastLine.ToString() : "?", isRunning ? "running" : "stoped", value * 100, max * 100);
                                                DebugHelper.PrintMemInfo();
                                            }

                                            if (lineContainer.FirstLineAfterResume && _traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                                                _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "First line after resume. timeIdx:{0}/spatialIdx:{1} after resume", lineContainer.LineTimeIndex, lineContainer.LineSpatialIndex);

                                            // drop this line if it has been scanned earlier
                                            var lastLineBefore = nextTimeIdx - 1;
                                            // Lines at or below the last accepted time index are
                                            // repeats, as can happen after a resume that restarts
                                            // at the overlap line. For example, with nextTimeIdx
                                            // 500, a line with index 499 is freed without being
                                            // counted.
                                            if (lineContainer.LineTimeIndex <= lastLineBefore)
                                            {
                                                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                                                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Throwing away duplicated line timeIdx:{0}/spatialIdx:{1}", lineContainer.LineTimeIndex, lineContainer.LineSpatialIndex);
                                                setStatus(lineContainer, P20ScanLineContainerBase.BufferStatuses.Free);
                                            }
                                            else
                                            {
                                                // A forward jump, meaning missing lines, is only
                                                // traced as critical. The line is still accepted,
                                                // and nextTimeIdx advances by one rather than to the
                                                // line's index.
                                                if (lineContainer.LineTimeIndex != nextTimeIdx)
                                                {
                                                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Critical))
                                                        _traceSensorControl.TraceEvent(TraceEventType.Critical, 0, "Line time index mismatch. expected timeIdx:{0}, real timeIdx:{1}", nextTimeIdx, lineContainer.LineTimeIndex);
                                                }

                                                // Raw status puts the line into the sorted set and
                                                // wakes the workers. From here only workers touch it
                                                // until it reaches ReadyToArchive.
                                                setStatus(lineContainer, P20ScanLineContainerBase.BufferStatuses.Raw);
                                                nextTimeIdx++;
                                                if (lineContainer.BackLine)
                                                    nextBack++;
                                                else
                                                    nextFront++;
                                                linesPending = true;

                                                if (expectedLastLine.HasValue)
                                                    done = (nextTimeIdx == expectedLastLine.Value);
                                            }

                                            break;
                                        // The processed stream is rewound so the sink reads it
                                        // from the start. The container goes back to the free list
                                        // right after OnNextLine returns and is reused for a later
                                        // line, so the sink must be done with it by then.
                                        case P20ScanLineContainerBase.BufferStatuses.ReadyToArchive:
                                            lineContainer.ProcessedDataStream.Position = 0;
                                            dataSink.OnNextLine(lineContainer);

                                            if ((lineContainer.LineSpatialIndex % LineLoggingStep == 0) &&
                                                _traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                                                _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Archived line timeIdx:{0}/spatialIdx:{1}",
                                                                               lineContainer.LineTimeIndex, lineContainer.LineSpatialIndex);

                                            successfulArchivedLines++;
                                            setStatus(lineContainer, P20ScanLineContainerBase.BufferStatuses.Free);

                                            progress.SetTaskProgress(successfulArchivedLines);

                                            // linesPending stays true until every accepted line is
                                            // archived. For example, 1200 accepted and 1198
                                            // archived keeps the loop running after done.
                                            linesPending = nextTimeIdx != successfulArchivedLines;
                                            break;
                                        default:
                                            throw new NotSupportedException("Main thread shall not process this type of scanline");
                                    }
                                }
                                break;
                            }
                        // The stream is closed while paused, and WaitForResume blocks this thread.
                        // After it returns, the resuming state reopens the stream and restarts the
                        // sensor.
                        case SensorControlState.ScanningPaused:
                            {
                                _sensorStream.Close();
                                progress.SetControlFlags((Progress.ControlFlags.AllowCancellation | Progress.ControlFlags.AllowSuspend));

                                _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Waiting for Scan resume");
                                cancellationToken.WaitForResume();
                                SetState(SensorControlState.ScanningResuming);
                                break;
                            }
                        // After an overflow, synchron failure or stream fault, the stream is
                        // flushed and closed, and the loop resumes the scan without any caller
                        // action.
                        case SensorControlState.ScanningAborted:
                            {
                                progress.SetControlFlags(Progress.ControlFlags.AllowCancellation);
                                _sensorStream.FinalizeStream(TimeSpan.FromSeconds(10));
                                _sensorStream.Close();
                                SetState(SensorControlState.ScanningResuming);
                                break;
                            }
                        // The sensor is told to resume at the last accepted front line, nextFront
                        // - 1, which is -1 when no front line was accepted yet. Repeated lines are
                        // then dropped by the time-index check above.
                        case SensorControlState.ScanningResuming:
                            {
                                var overlap = nextFront - 1;
                                _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Resuming scan at front line index {0}", overlap);
                                _sensorStream.Open();

                                try
                                {
                                    _sensor.ResumeInit(overlap);
                                    _sensor.ResumeScan();
                                }
                                catch (Exception ex)
                                {
                                    Alrinor.TraceSourceExtensions.TraceException(_traceSensorControl, ex);
                                    SetState(SensorControlState.Faulted, ex);
                                    throw new Exception("HW level error occured", ex.InnerException);
                                }
                                SetState(SensorControlState.ScanningPrepared);
                                progress.SetControlFlags(Progress.ControlFlags.AllowCancellation | Progress.ControlFlags.TaskProgressIsNumerable);
                                break;
                            }
                        // The sensor is stopped and the loop ends at once. Lines still in the
                        // pipeline are not delivered, and the workers are ended afterwards.
                        case SensorControlState.Cancelling:
                        case SensorControlState.Stopped:
                            {
                                progress.SetControlFlags(Progress.ControlFlags.None);
                                try
                                {
                                    _sensor.StopScan();
                                }
                                catch (Exception ex)
                                {
                                    Alrinor.TraceSourceExtensions.TraceException(_traceSensorControl, ex);
                                    SetState(SensorControlState.Faulted, ex);
                                    throw new Exception("HW level error occured", ex.InnerException);
                                }
                                done = true;
                                linesPending = false;
                                break;
                            }
                        default:
                            // Any state not handled above ends the scan with an exception,
                            // including Faulted set by a worker, unless getNextFreeScanLine has
                            // already thrown for it.
                            throw new InvalidOperationException(string.Format("{0} state shall never occur in the scanning loop", State));
                    }
                }
                // Done!
                progress.SetControlFlags(Progress.ControlFlags.None);
                // OnCompleted is skipped only after a stop caused by the user button, where
                // OnError has already been called. A cancelled scan still completes the sink.
                if (State != SensorControlState.Stopped)
                {
                    dataSink.OnCompleted();
                }

                // Removes the tilt override that the line headers kept setting.
                _tiltSensor.OverrideTilt(null);
                terminateWorkerThreads(workerThreadArray);

                // A normal completion leaves State at ScanningPrepared and a cancel leaves
                // Cancelling; both return to Idle just below.
                switch (State)
                {
                    case SensorControlState.ScanningPrepared:
                        if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                            _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Scanning finished.");
                        break;
                    case SensorControlState.Cancelling:
                        if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                            _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Scanning cancelled.");
                        break;
                }
                progress.SetControlFlags(Progress.ControlFlags.None);
                SetState(SensorControlState.Idle);
            }
            catch (Exception ex)
            {
                // Traced and rethrown unchanged. StartScan's continuation then moves the control
                // to Faulted with this exception.
                _traceSensorControl.TraceEvent(TraceEventType.Critical, 0, ex.Message);
                _traceSensorControl.TraceEvent(TraceEventType.Critical, 0, ex.StackTrace);

                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                    _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Scanning aborted.");
                throw;
            }
            finally
            {
                // On normal completion this is the only StopScan call. After a cancel or stop it
                // repeats the call the loop already made.
                try
                {
                    _sensor.StopScan();
                }
                catch
                {
                    // ignored to keep original exception in outer catch
                }
                // Idle has to be set before homing, because MoveToHomePosition rejects
                // ScanningPrepared, the state an exception usually leaves behind.
                if (State != SensorControlState.Faulted)
                {
                    SetState(SensorControlState.Idle);
                }
                // Restores the kin-module subscriptions removed at scan start.
                if (scanParams.BinaryType == BinaryType.RawScan || scanParams.BinaryType == BinaryType.RawScanWithOriInterlaceElevation)
                {
                    // restore normal update event from kin module
                    init();
                }
                // A homing failure after the scan faults the control but is caught here, so an
                // exception already propagating is not replaced.
                try
                {
                    MoveToHomePosition();
                }
                catch (Exception e)
                {
                    SetState(SensorControlState.Faulted, e);
                }

                // Second call. It also covers exits that skipped the first call, and finds the
                // threads finished otherwise.
                terminateWorkerThreads(workerThreadArray);

                try
                {
                    _sensorStream.Close();
                }
                catch (Exception e)
                {
                    SetState(SensorControlState.Faulted, e);
                }


                // Disposes all ten containers. The workers have been joined before, so no thread
                // still holds one.
                destructDataStructures();

                // Disposed only after the workers have finished writing decoded and corrected data
                // to it.
                _dumper.Dispose();
                _dumper = null;

                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                {
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Last LineSynch:{0} BufferOverflow:{1} PauseRequest:{2}", lastLineSynchErrIndex, lastBufferOverflowIndex, lastSbPauseRequestIndex);
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Total LineSynch:{0} BufferOverflow:{1} PauseRequest:{2}", CountTotalLineSynchErr, CountTotalBufferOverflow, CountTotalSbPauseRequest);
                }
            }
            return new ScanStatistics(successfulArchivedLines, nextTimeIdx, nextFront, nextBack);
        }



        /// <summary>
        /// Body of every scan worker thread. Each thread builds its own correction parameters, tilt
        /// correction and streaming kinematics from the kin module's CorrectionParameters, starting
        /// with an out-of-range tilt. It then repeatedly takes one line, advances it by exactly one
        /// stage and hands it back, until getNextLineForProcessing returns null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void processLines(ScanParameter scanParams)
        {
            if (_traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Started");

            var correctionParam = new KinematicsCorrectionParameters(_p20KinModuleThreadSafe.CorrectionParameters);
            var tiltModuleWithBidirectionalThreadSafeTiltInput = new RayPointTiltCorrection(correctionParam);
            var kinematics = new RayStreamingKinematic(correctionParam, tiltModuleWithBidirectionalThreadSafeTiltInput);
            kinematics.TiltModule.Tilt = Tilt.OutOfRange;

            // Neighbour lines reserved together with a Corrected line for trace filtering: at most
            // two, the previous and the next line.
            var workerThreadMultiBackMoveBuffer = new List<P20ScanLineContainerBase>(2);

            P20ScanLineContainerBase currentLine = null;
            try
            {
                while (true) // exit if termination condition fulfilled
                {
                    // Ask for work...
                    currentLine = getNextLineForProcessing(workerThreadMultiBackMoveBuffer);

                    // Null means stop; the kinematics are disposed on this path.
                    if (currentLine == null)
                    {
                        if (kinematics != null)
                        {
                            kinematics.Dispose();
                        }
                        if (_traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                            _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Exits", System.Threading.Thread.CurrentThread.Name);
                        break;
                    }

                    var doTracing = 0 == currentLine.LineSpatialIndex % LineLoggingStep;
                    if (doTracing && _traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                        _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Processes scanLineSlot {0} status:{1} LineNo:{2}", Array.IndexOf(_scanLineContainers, currentLine), currentLine.Status, currentLine.LineSpatialIndex);

                    // Each case does one stage and sets the next status. setStatus puts the line
                    // back into the sorted set, where any worker, not necessarily this one, takes
                    // the next stage. Compressed lines only change status here, without further
                    // work.
                    switch (currentLine.Status)
                    {
                        case P20ScanLineContainerBase.BufferStatuses.Raw:
                            {
                                // Decode stream body.
                                if (doTracing && _traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                                    _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Decoding line body for lineContainer {0}...", currentLine.LineSpatialIndex);
                                currentLine.DecodeSensorStreamBody();

                                _dumper.WriteDecodedStream(currentLine);

                                if (doTracing && _traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                                    _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Range limiter filtering line {0}...", currentLine.LineSpatialIndex);
                                // Range limiting runs on the decoded body, before kinematic
                                // correction.
                                currentLine.LimiterRangeFiltering(kinematics);

                                setStatus(currentLine, P20ScanLineContainerBase.BufferStatuses.Decoded);
                                break;
                            }
                        case P20ScanLineContainerBase.BufferStatuses.Decoded:
                            {
                                if (doTracing && _traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                                    _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Correcting line {0}...", currentLine.LineSpatialIndex);
                                currentLine.CorrectLine(kinematics);

                                _dumper.WriteCorrectedStream(currentLine);

                                setStatus(currentLine, P20ScanLineContainerBase.BufferStatuses.Corrected);
                                break;
                            }
                        case P20ScanLineContainerBase.BufferStatuses.Corrected:
                            {
                                if (doTracing && _traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                                    _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Trace Filtering line {0}...", currentLine.LineSpatialIndex);
                                // Trace filtering reads the reserved neighbours. Passing them to
                                // setStatus returns them to the set with their status unchanged,
                                // and the list is cleared for the next line.
                                currentLine.TraceRangeFiltering(kinematics, workerThreadMultiBackMoveBuffer);
                                setStatus(currentLine, P20ScanLineContainerBase.BufferStatuses.Filtered, workerThreadMultiBackMoveBuffer);
                                workerThreadMultiBackMoveBuffer.Clear();
                                break;
                            }
                        case P20ScanLineContainerBase.BufferStatuses.Filtered:
                            {
                                if (doTracing && _traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                                    _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Compressing line {0}...", currentLine.LineSpatialIndex);
                                currentLine.CompressLine();
                                setStatus(currentLine, P20ScanLineContainerBase.BufferStatuses.Compressed);
                                break;
                            }
                        case P20ScanLineContainerBase.BufferStatuses.Compressed:
                            {
                                if (doTracing && _traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose))
                                    _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Line {0} is ready to archive...", currentLine.LineSpatialIndex);
                                setStatus(currentLine, P20ScanLineContainerBase.BufferStatuses.ReadyToArchive);
                                break;
                            }
                        default:
                            throw new NotSupportedException("Worker thread shall not process this type of scanline");
                    }
                }
            }
            catch (Exception ex)
            {
                _traceScanLineProcessing.TraceEvent(TraceEventType.Error, 0, "{0}\n{1}\n{2}", ex.GetType(), ex.Message, ex.StackTrace);
                SetState(SensorControlState.Faulted, ex);   // the line is lost: the scan loop ends with the error
            }
            finally
            {
                // On the way out, the line held at the moment of failure and any reserved
                // neighbours are released as Free, so the main loop gets the containers back.
                // After a normal exit both are empty.
                if (currentLine != null)
                {
                    setStatus(currentLine, P20ScanLineContainerBase.BufferStatuses.Free);
                }
                foreach (var lineContainer in workerThreadMultiBackMoveBuffer)
                {
                    if (lineContainer != null)
                    {
                        setStatus(lineContainer, P20ScanLineContainerBase.BufferStatuses.Free);
                    }
                }
            }
        }

        /// <summary>
        /// Always creates ten containers, all Free, with the sorted set empty; so at most ten lines
        /// are in flight at once. The container type follows the binary type and whether the scan
        /// uses extended range. Raw containers have the trace filter off and only the limiter
        /// filter configured. Profile and pre-processed scans share
        /// CreateCorrectedScanLineContainer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void initDataStructures(ScanParameter scanParameter, StreamDumper dumper)
        {
            _scanLineContainers = new P20ScanLineContainerBase[10];
            _spatialSortedLines = new SortedDictionary<int, P20ScanLineContainerBase>();
            _freeLines = new List<P20ScanLineContainerBase>(10);
            //create execution container
            var isExtendedRangeScan = scanParameter.IsExtendedRangeScan();
            for (int i = 0; i < _scanLineContainers.Length; i++)
            {
                P20ScanLineContainerBase container;
                switch (scanParameter.BinaryType)
                {
                    case BinaryType.RawScan:
                    case BinaryType.RawScanWithOriInterlaceElevation:
                        P20RawScanLineContainer rawLineContainer = isExtendedRangeScan
                            ? new LongRangeRawScanLineContainer(scanParameter.ScanNumEl, scanParameter.NumberOfReturns)
                            : new P20RawScanLineContainer(scanParameter.ScanNumEl, scanParameter.NumberOfReturns);
                        rawLineContainer.ConfigureTraceRangeFilter(false, scanParameter.QualityType);
                        rawLineContainer.ConfigureLimiterRangeFilter(scanParameter.MinMaxFilter);
                        container = rawLineContainer;
                        break;
                    case BinaryType.ProfileScan:
                        container = CreateCorrectedScanLineContainer(scanParameter, isExtendedRangeScan);
                        break;
                    case BinaryType.PreProcessedRangeScan:
                        container = CreateCorrectedScanLineContainer(scanParameter, isExtendedRangeScan);
                        break;
                    default:
                        throw new NotSupportedException(string.Format("Binary Type {0} is not supported", scanParameter.BinaryType));
                }

                // Every container shares the scan's tracer and dumper, so workers write dump data
                // through the same StreamDumper.
                container.Tracer = _traceScanLineProcessing;
                container.StreamDumper = dumper;

                _scanLineContainers[i] = container;
                _freeLines.Add(container);

                // Only the first container's configuration is logged, since all ten are built with
                // the same parameters.
                if (i == 0 && _traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                    _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Scan Line configuration: {0}", container);
            }
        }

        /// <summary>
        /// Chooses a long-range or a normal container, each in a fixed-range variant when
        /// _fixedRange is set. The API flag is on for profile scans, when the feature table of the
        /// licensed scanner type enables it, or when the feature manager supports it. Intensity
        /// adjustment is configured only when it was overridden.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private P20ScanLineContainerBase CreateCorrectedScanLineContainer(ScanParameter scanParameter, bool isExtendedRangeScan)
        {
            P20CorrectedScanLineContainer aLineContainer;
            if (isExtendedRangeScan)
            {
                aLineContainer = _fixedRange.HasValue
                    ? new LongFixedRangeCorrectedScanLineContainer(scanParameter.ScanNumEl, scanParameter.NumberOfReturns, _fixedRange.Value)
                    : new LongRangeCorrectedScanLineContainer(scanParameter.ScanNumEl, scanParameter.NumberOfReturns);
            }
            else // normal range container
            {
                aLineContainer = _fixedRange.HasValue
                    ? new P20FixedRangeCorrectedScanLineContainer(scanParameter.ScanNumEl, scanParameter.NumberOfReturns, _fixedRange.Value)
                    : new P20CorrectedScanLineContainer(scanParameter.ScanNumEl, scanParameter.NumberOfReturns);
            }

            bool doTraceFilterProcessing = scanParameter.ApplyTraceFilter;

            aLineContainer.ConfigureAPIEnable(scanParameter.BinaryType == BinaryType.ProfileScan || Measurement.FeatureTableHelper.Get(_licenseManager.ScannerType).HasApiEnabled || _featureManager.IsApiEnabledSupported);
            aLineContainer.ConfigureTraceRangeFilter(doTraceFilterProcessing, scanParameter.QualityType);
            aLineContainer.ConfigureLimiterRangeFilter(scanParameter.MinMaxFilter);
            aLineContainer.ConfigureTiltCorrection(scanParameter.TiltCorrected);
            aLineContainer.ConfigureExtendedRangePointRemoval(scanParameter.HasExtendedWindow);
            if (_performIntensityAdjustment.HasValue)
            {
                aLineContainer.ConfigureIntensityAdjustment(_performIntensityAdjustment.Value);
            }
            return aLineContainer;
        }

        /// <summary>
        /// Disposes every container and sets the three pipeline fields to null. The pipeline,
        /// including its lock object, is usable only between initDataStructures and this call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void destructDataStructures()
        {
            foreach (P20ScanLineContainerBase scanLineContainer in _scanLineContainers)
            {
                scanLineContainer.Dispose();
            }

            _freeLines = null;
            _spatialSortedLines = null;
            _scanLineContainers = null;
        }

        /// <summary>
        /// Get Next free scanline
        /// </summary>
        /// <param name="checkNextUsage">if set, a free scanline may be returned</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private P20ScanLineContainerBase getNextFreeScanLine(bool checkNextUsage)
        {
            // Used only by the main scan loop. Under the pipeline lock it throws if a worker has
            // set Faulted. Otherwise it returns the lowest-index ReadyToArchive line or, if
            // allowed, the first free container, removing the result from its collection. Failing
            // both, it waits for a pulse; after 5 s without one it traces and wakes all waiters,
            // then checks again.
            lock (_scanLineContainers)
            {
                for (; ; /*Ever*/)
                {
                    if (State == SensorControlState.Faulted)
                    {
                        // LastError holds the worker's exception here and becomes the inner
                        // exception.
                        throw new Exception("Scan line processing failed", LastError);
                    }
                    foreach (var line in _spatialSortedLines.Values)
                    {
                        if (P20ScanLineContainerBase.BufferStatuses.ReadyToArchive == line.Status)
                        {
                            activateScanLine(line);
                            return line;
                        }
                    }

                    // checkNextUsage is false once all expected lines are read, so from then on
                    // only archiving can satisfy the call.
                    if (checkNextUsage && _freeLines.Count > 0)
                    {
                        var nextScanLine = _freeLines.First();
                        activateScanLine(nextScanLine);
                        return nextScanLine;
                    }
                    //Will be pulsed by status changed or globally if terminating threads (worker Thread termination)
                    if (!Monitor.Wait(_scanLineContainers, 5000))
                    {
                        _traceSensorControl.TraceEvent(TraceEventType.Error, 0, "Deadlock detected");
                        Monitor.PulseAll(_scanLineContainers);
                    }
                }
            }
        }


        /// <summary>
        /// Worker side of the pipeline. It walks the lines in spatial order and returns the first
        /// one whose next stage can run now, removing it and any reserved neighbours from the set
        /// so no other worker takes them. It returns null once the stop flag is set; otherwise it
        /// waits, without a timeout, for a pulse.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private P20ScanLineContainerBase getNextLineForProcessing(List<P20ScanLineContainerBase> multiBackMove)
        {
            lock (_scanLineContainers)
            {
                while (!_stopAfterCurrentImage)
                {
                    foreach (var line in _spatialSortedLines.Values)
                    {
                        switch (line.Status)
                        {
                            case P20ScanLineContainerBase.BufferStatuses.Raw:
                                activateScanLine(line);
                                return line;
                            case P20ScanLineContainerBase.BufferStatuses.Decoded:
                                activateScanLine(line);
                                return line;
                            case P20ScanLineContainerBase.BufferStatuses.Corrected:
                                if (line.FirstLineInSpace && line.LastLineInSpace)
                                {
                                    activateScanLine(line);
                                    return line;
                                }
                                if (line.FirstLineInSpace)
                                {
                                    P20ScanLineContainerBase nextNeighbour;
                                    // The first line always has spatial index 0, so its neighbour
                                    // is index 1.
                                    if (_spatialSortedLines.TryGetValue(1, out nextNeighbour) && (P20ScanLineContainerBase.BufferStatuses.Corrected == nextNeighbour.Status
                                                                                                  || P20ScanLineContainerBase.BufferStatuses.Filtered == nextNeighbour.Status
                                                                                                  || P20ScanLineContainerBase.BufferStatuses.Compressed == nextNeighbour.Status
                                                                                                  || P20ScanLineContainerBase.BufferStatuses.ReadyToArchive == nextNeighbour.Status))
                                    {
                                        multiBackMove.Add(nextNeighbour);
                                        activateScanLine(line, multiBackMove);
                                        return line;
                                    }
                                }
                                else if (line.LastLineInSpace)
                                {
                                    P20ScanLineContainerBase previousNeighbour;
                                    if (_spatialSortedLines.TryGetValue(line.LineSpatialIndex - 1, out previousNeighbour) && (P20ScanLineContainerBase.BufferStatuses.Corrected == previousNeighbour.Status
                                                                                                                              || P20ScanLineContainerBase.BufferStatuses.Filtered == previousNeighbour.Status
                                                                                                                              || P20ScanLineContainerBase.BufferStatuses.Compressed == previousNeighbour.Status
                                                                                                                              || P20ScanLineContainerBase.BufferStatuses.ReadyToArchive == previousNeighbour.Status))
                                    {
                                        multiBackMove.Add(previousNeighbour);
                                        activateScanLine(line, multiBackMove);
                                        return line;
                                    }
                                }
                                else
                                {
                                    P20ScanLineContainerBase previous;
                                    if (_spatialSortedLines.TryGetValue(line.LineSpatialIndex - 1, out previous))
                                    {
                                        if (P20ScanLineContainerBase.BufferStatuses.Corrected == previous.Status
                                            || P20ScanLineContainerBase.BufferStatuses.Filtered == previous.Status
                                            || P20ScanLineContainerBase.BufferStatuses.Compressed == previous.Status
                                            || P20ScanLineContainerBase.BufferStatuses.ReadyToArchive == previous.Status)
                                        {
                                            P20ScanLineContainerBase next;

                                            if (_spatialSortedLines.TryGetValue(line.LineSpatialIndex + 1, out next))
                                            {
                                                if (P20ScanLineContainerBase.BufferStatuses.Corrected == next.Status
                                                        || P20ScanLineContainerBase.BufferStatuses.Filtered == next.Status
                                                        || P20ScanLineContainerBase.BufferStatuses.Compressed == next.Status
                                                        || P20ScanLineContainerBase.BufferStatuses.ReadyToArchive == next.Status)
                                                {
                                                    multiBackMove.Add(previous);
                                                    multiBackMove.Add(next);
                                                    activateScanLine(line, multiBackMove);
                                                    return line;
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            case P20ScanLineContainerBase.BufferStatuses.Filtered:
                                activateScanLine(line);
                                return line;
                            case P20ScanLineContainerBase.BufferStatuses.Compressed:
                                // A compressed line moves on only when its
                                // NumberOfFilterNeighboursNeedMe counter is zero; otherwise it
                                // stays in the set and is checked again after the next pulse.
                                if (line.NumberOfFilterNeighboursNeedMe == 0)
                                {
                                    activateScanLine(line);
                                    return line;
                                }
                                break;
                        }
                    }
                    // Woken by any line entering the sorted set, or by terminateWorkerThreads.
                    Monitor.Wait(_scanLineContainers);
                }
            }
            return null;
        }

        /// <summary>
        /// Takes a line out of the collection its status places it in, and does the same for any
        /// neighbours. Both callers already hold the pipeline lock, which this needs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void activateScanLine(P20ScanLineContainerBase scanLineContainer, List<P20ScanLineContainerBase> multiBackMove = null)
        {
            deactivateScanLine(scanLineContainer);
            if (multiBackMove != null)
            {
                foreach (var otherLine in multiBackMove)
                {
                    deactivateScanLine(otherLine);
                }
            }
        }

        /// <summary>
        /// Free lines leave the free list, and lines in any processing status leave the sorted set
        /// by spatial index. A status outside these cases leaves both collections untouched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void deactivateScanLine(P20ScanLineContainerBase line)
        {
            switch (line.Status)
            {
                case P20ScanLineContainerBase.BufferStatuses.Free:
                    _freeLines.Remove(line);
                    break;
                case P20ScanLineContainerBase.BufferStatuses.Raw:
                case P20ScanLineContainerBase.BufferStatuses.Decoded:
                case P20ScanLineContainerBase.BufferStatuses.Corrected:
                case P20ScanLineContainerBase.BufferStatuses.Filtered:
                case P20ScanLineContainerBase.BufferStatuses.Compressed:
                case P20ScanLineContainerBase.BufferStatuses.ReadyToArchive:
                    _spatialSortedLines.Remove(line.LineSpatialIndex);
                    break;
            }
        }

        /// <summary>
        /// Single entry point for status changes from the main loop and the workers; the pipeline
        /// lock is held around the whole release.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void setStatus(P20ScanLineContainerBase line, P20ScanLineContainerBase.BufferStatuses newStatus, List<P20ScanLineContainerBase> multiBackMove = null)
        {
            lock (_scanLineContainers)
            {
                releaseStatus(line, newStatus, multiBackMove);
            }
        }

        /// <summary>
        /// Neighbours keep their current status and are only put back into their collection.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void releaseStatus(P20ScanLineContainerBase line, P20ScanLineContainerBase.BufferStatuses newStatus, List<P20ScanLineContainerBase> multiBackMove = null)
        {
            releaseScanLineTo(line, newStatus);
            if (multiBackMove != null)
            {
                foreach (var otherLine in multiBackMove)
                {
                    releaseScanLineTo(otherLine, otherLine.Status);
                }
            }
        }

        /// <summary>
        /// Writes the status and adds the line to the collection that matches it. Only lines
        /// entering the sorted set pulse the waiters; freeing a line does not, so a main loop
        /// waiting for a free container wakes on the next status change or its 5 s timeout.
        /// SortedDictionary.Add throws if the same spatial index is already present.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void releaseScanLineTo(P20ScanLineContainerBase line, P20ScanLineContainerBase.BufferStatuses newStatus)
        {
            line.Status = newStatus;
            if (_traceScanLineProcessing.Switch.ShouldTrace(TraceEventType.Verbose) && (line.LineSpatialIndex % LineLoggingStep == 0))
                _traceScanLineProcessing.TraceEvent(TraceEventType.Verbose, 0, "Has released scanLine lineNo:{0} with new status:{1}", line.LineSpatialIndex, line.Status);

            switch (line.Status)
            {
                case P20ScanLineContainerBase.BufferStatuses.Free:
                    _freeLines.Add(line);
                    break;
                case P20ScanLineContainerBase.BufferStatuses.Raw:
                case P20ScanLineContainerBase.BufferStatuses.Decoded:
                case P20ScanLineContainerBase.BufferStatuses.Corrected:
                case P20ScanLineContainerBase.BufferStatuses.Filtered:
                case P20ScanLineContainerBase.BufferStatuses.Compressed:
                case P20ScanLineContainerBase.BufferStatuses.ReadyToArchive:
                    _spatialSortedLines.Add(line.LineSpatialIndex, line);
                    Monitor.PulseAll(_scanLineContainers);
                    break;
            }
        }

        #endregion

        #region Imaging

        /// <summary>
        /// sorts the ImagePositions based on the head mount hardware
        /// </summary>
        /// <param name="positions">positions to order</param>
        /// <returns>priority ordered positions</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ImagePosition[] prioritizeImagePositions(ImagePosition[] positions)
        {
            // Sorts by azimuth id, then elevation id, and groups per azimuth id. Each group keeps
            // its elevation order in the final result.
            var orderedPositions = positions.OrderBy(x => x.AzimuthPositionId).ThenBy(x => x.ElevationPositionId).ToArray();

            // Every azimuth group is tried as the start of a walk around a ring of
            // HeadPositionCount ids.
            var startedAtZeroOrderedPositionsWithIndex = orderedPositions.GroupBy(p => p.AzimuthPositionId).ToDictionary(p => p.Key);

            Tuple<double, List<IGrouping<int, ImagePosition>>> minSmoothness = null;
            foreach (var zeroIdx in startedAtZeroOrderedPositionsWithIndex)
            {
                var travelingSum = 0.0;
                List<IGrouping<int, ImagePosition>> result = null;
                // The walk steps through ids from the start modulo HeadPositionCount, skips ids
                // without positions, and sums the forward distance between consecutive groups. For
                // example, on an 8-id ring with groups at 6, 7 and 1: start 6 gives 1 + 2 = 3,
                // start 7 gives 2 + 5 = 7, start 1 gives 5 + 1 = 6, so the order 6, 7, 1 wins.
                for (int i = 0; i < HeadPositionCount; i++)
                {
                    var next = (zeroIdx.Key + i) % HeadPositionCount;
                    IGrouping<int, ImagePosition> orderedGroup;
                    if (!startedAtZeroOrderedPositionsWithIndex.TryGetValue(next, out orderedGroup))
                    {
                        continue;
                    }

                    if (result == null)
                    {
                        result = new List<IGrouping<int, ImagePosition>>();
                    }
                    else
                    {
                        travelingSum += (next - result.Last().Key + HeadPositionCount) % HeadPositionCount;
                    }
                    result.Add(orderedGroup);
                }

                // the sequence with the smallest travelling distance wins
                if (minSmoothness == null || minSmoothness.Item1 > travelingSum)
                {
                    // The comparison is strict, so among equal sums the candidate tried first is
                    // kept.
                    minSmoothness = Tuple.Create(travelingSum, result);
                }
            }

            // Requires at least one position; with none, minSmoothness stays null here.
            ImagePosition[] sorted = minSmoothness.Item2.SelectMany(p => p).ToArray();
            return sorted;
        }

        /// <summary>
        /// Retrives and calculates image capture parameters
        /// according to given input and configuration
        /// </summary>
        /// <param name="window">sensor window</param>
        /// <param name="width">Image width</param>
        /// <param name="height">Image height</param>
        /// <param name="tiltCorrected"> should the image be tilt corrected</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ImagingParameter GetImagingParameter(SensorWindow window, bool compressed, int width, int height
            , TimeSpan exposure, bool tiltCorrected, ImageWhiteBalance whiteBalance, ImagingMode imagingMode)
        {
            // Positions come from the kin module for the window and are reordered by
            // prioritizeImagePositions, which fixes the capture order.
            var positions = _p20KinModuleThreadSafe.GetImagePositions(window);
            positions = prioritizeImagePositions(positions);

            BinaryType binaryType;
            // ColorHDR uses the VCam SYUV formats and every other mode uses the Bayer formats. The
            // compressed flag picks the compressed or the 10-bit variant.
            if (imagingMode == ImagingMode.ColorHDR)
            {
                binaryType = compressed ? BinaryType.CompressedVcamSYUV : BinaryType.Compressed10BitVcamSYUV;
            }
            else
            {
                binaryType = compressed ? BinaryType.CompressedBayer : BinaryType.Compressed10BitBayer;
            }

            return new ImagingParameter(positions, binaryType, compressed, width, height, exposure, tiltCorrected, whiteBalance, imagingMode);
        }

        /// <summary>
        /// Retrives and calculates external Fisheye Camera image capture parameters
        /// according to given input and configuration
        /// </summary>
        /// <param name="window">sensor window</param>
        /// <param name="exposure">exposure time</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ImagingExtCamParameter GetImagingExtCamParameter(SensorWindow window, TimeSpan exposure)
        {
            // Six fixed Face1 positions at elevation 0, 60° apart in azimuth; every id equals the
            // azimuth step.
            var positions = new[]
            {
                new ImagePosition(new SensorDirection(Angle.FromDegree(0), Angle.FromDegree(0))    , 0, 0, 0, Face.Face1),
                new ImagePosition(new SensorDirection(Angle.FromDegree(60), Angle.FromDegree(0))   , 1, 0, 1, Face.Face1),
                new ImagePosition(new SensorDirection(Angle.FromDegree(120), Angle.FromDegree(0))  , 2, 0, 2, Face.Face1),
                new ImagePosition(new SensorDirection(Angle.FromDegree(180), Angle.FromDegree(0))  , 3, 0, 3, Face.Face1),
                new ImagePosition(new SensorDirection(Angle.FromDegree(240), Angle.FromDegree(0))  , 4, 0, 4, Face.Face1),
                new ImagePosition(new SensorDirection(Angle.FromDegree(300), Angle.FromDegree(0))  , 5, 0, 5, Face.Face1)
            };

            // A position is kept when a 70° span centred on its azimuth overlaps the window's
            // azimuth span on the circle. For example, a window centred at 90° spanning 20° keeps
            // 60° and 120°, because 60±35 reaches 95° and 120±35 reaches 85°, and drops the other
            // four.
            var maxOmegaFovAngleExtCam = Angle.FromDegree(70);
            var azSpan = AngleSpan.FromCenterAndSpan(Angle.FromRadian(window.Center.Az), Angle.FromRadian(window.DeltaAz));
            var filteredPositions = positions.Where(a =>
                AngleSpan.HasCircleOverlap(azSpan,
                    AngleSpan.FromCenterAndSpan(Angle.FromRadian(a.Direction.Az), maxOmegaFovAngleExtCam))).ToArray();

            return new ImagingExtCamParameter(filteredPositions, exposure, false);
        }

        /// <summary>
        /// Invokes the ExtCamera imaging process
        /// </summary>
        /// <param name="imagingParameters">the imaging parameters created by GetImagingExtCamParameter()</param>
        /// <param name="progress">progress data</param>
        /// <param name="cancellationToken">allows the imaging process to be cancelled or paused</param>
        /// <param name="dataSink">the method that is called with the images</param>
        /// <returns>a task object holding a reference to the imaging process</returns>    
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task StartImagingExtCam(ImagingExtCamParameter imagingParameters, Progress progress, ICancellationTokenEx cancellationToken, IObserver<IImageContainerWithFisheyeModel> dataSink)
        {
            // A null sink is rejected. The caller then blocks until Idle with a limit of 20000,
            // and the laser pointer is switched off for the run and restored afterwards.
            if (dataSink == null)
            {
                throw new ArgumentNullException("dataSink");
            }

            this.WaitForState(SensorControlState.Idle, 20000, cancellationToken);

            var isLpOn = _sensor.LaserPointerActive;
            if (isLpOn)
            {
                _sensor.LaserPointerActive = false;
            }
            progress.SetControlFlags(Progress.ControlFlags.None);

            // The task sets Imaging, then Idle. If it faults, the exception goes to the sink's
            // OnError, and this continuation does not change State.
            var task = new Task(() =>
            {
                var originalPriority = Thread.CurrentThread.Priority;
                try
                {
                    Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                    SetState(SensorControlState.Imaging);
                    imagingExtCam(imagingParameters, progress, cancellationToken, dataSink);
                    SetState(SensorControlState.Idle);
                }
                finally
                {
                    Thread.CurrentThread.Priority = originalPriority;
                    _sensor.LaserPointerActive = isLpOn;
                }
            }, TaskCreationOptions.LongRunning);
            task.ContinueWith(t => dataSink.OnError(t.Exception.InnerException), TaskContinuationOptions.OnlyOnFaulted);
            task.Start();
            return task;
        }


        /// <summary>
        /// Captures the external-camera positions one after another into one reused container and
        /// passes it to the sink after each shot, so the sink must be done with it before OnNext
        /// returns. Each position checks cancel and suspend, moves the laser synchronously with
        /// elevation locked, reads back the real direction, takes the picture and attaches the
        /// fisheye model. The head goes home after the loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void imagingExtCam(ImagingExtCamParameter imagingParameters, Progress progress, ICancellationTokenEx cancellationToken, IObserver<IImageContainerWithFisheyeModel> dataSink)
        {
            DebugHelper.PrintMemInfo();
            if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Image Positions:");
                var positions = imagingParameters.Positions;
                for (int positionIndex = 0; positionIndex < positions.Count(); positionIndex++)
                {
                    DebugHelper.PrintMemInfo();
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "{0} {1}", positionIndex, positions[positionIndex]);
                }
            }

            P20ExtCamImageContainer container;
            // The container size follows the camera type, and unknown types get 5000 × 5000.
            switch (_extCamera.CameraType)
            {
                case ExtCameraType.Mirrorless:
                    container = (P20ExtCamImageContainer)_extCamera.CreateImageContainer(6960, 4640);
                    break;
                case ExtCameraType.Full:
                    container = (P20ExtCamImageContainer)_extCamera.CreateImageContainer(6000, 4000);
                    break;
                case ExtCameraType.Cut:
                    container = (P20ExtCamImageContainer)_extCamera.CreateImageContainer(5472, 3648);
                    break;
                case ExtCameraType.Mini:
                    container = (P20ExtCamImageContainer)_extCamera.CreateImageContainer(5184, 3456);
                    break;
                default:
                    container = (P20ExtCamImageContainer)_extCamera.CreateImageContainer(5000, 5000);
                    break;
            }

            // The container is created before the readiness check. An unready camera reports
            // OnError and sets Cancelling, and this return comes before the try block, so no
            // homing takes place on this path.
            if (!_extCamera.IsReady)
            {
                _traceSensorControl.TraceEvent(TraceEventType.Warning, 0, "Camera disconnected or not ready");
                progress.SetControlFlags(Progress.ControlFlags.None);
                SetState(SensorControlState.Cancelling);
                dataSink.OnError(new Exception("Camera disconnected or not ready"));
                return;
            }
            progress.SetControlFlags(Progress.ControlFlags.AllowCancellation | Progress.ControlFlags.TaskProgressIsNumerable);
            try
            {
                for (int index = 0; index < imagingParameters.Positions.Length; index++)
                {
                    var myPos = imagingParameters.Positions[index];
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0,
                        "Imaging {0}: Starting image AzIdx:{1} ElIdx:{2}", index, myPos.AzimuthPositionId, myPos.ElevationPositionId);

                    // A cancel reports OperationCanceledException to the sink and leaves through
                    // the finally block, so the head still goes home.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        progress.SetControlFlags(Progress.ControlFlags.None);
                        SetState(SensorControlState.Cancelling);
                        dataSink.OnError(new OperationCanceledException());
                        return;
                    }

                    // A suspend is served at once. The run passes through Pausing and Paused,
                    // blocks in WaitForResume, then goes through Resuming back to Imaging, with
                    // the progress flags set for each phase.
                    if (cancellationToken.IsSuspendRequested)
                    {
                        progress.SetControlFlags(Progress.ControlFlags.None);
                        SetState(SensorControlState.ImagingPausing);
                        progress.SetControlFlags(Progress.ControlFlags.AllowCancellation | Progress.ControlFlags.AllowSuspend);
                        SetState(SensorControlState.ImagingPaused);
                        cancellationToken.WaitForResume();
                        SetState(SensorControlState.ImagingResuming);
                        progress.SetControlFlags(Progress.ControlFlags.None);
                        SetState(SensorControlState.Imaging);
                        progress.SetControlFlags(Progress.ControlFlags.AllowCancellation | Progress.ControlFlags.TaskProgressIsNumerable);
                    }

                    // prepare container
                    container.ImageIndex = index;
                    container.Name = myPos.Name;

                    // LockEl keeps the current elevation axis, so only azimuth moves between these
                    // positions.
                    MoveLaser(myPos.Direction, myPos.Face, MoveModes.WaitForPositionInRange | MoveModes.Synchronous | MoveModes.LockEl);

                    // The stored centre and face come from the angle sensor after the move, not
                    // from the requested position.
                    var center = GetLaserDirection(out var face);
                    container.Center = center;
                    container.Face = face;

                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                    {
                        DebugHelper.PrintMemInfo();
                        _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Imaging {0}: Camera on its place.", index);
                    }

                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
                        _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Imaging {0}: Capturing image {1} of {2}", index, index + 1, imagingParameters.Positions.Length);
                    container.TimeStampBegin = _timeBase.GetTimeStamp();
                    var cameraProperties = _extCamera.ExtCameraParams();
                    // With manual exposure on the camera, the requested exposure is used;
                    // otherwise zero is passed and stored.
                    var exposureTime = cameraProperties.ManualExposure ? imagingParameters.Exposure : TimeSpan.FromSeconds(0);

                    _extCamera.TakePicture(new CameraSetting(exposureTime, ImagingMode.SingleImage), container);

                    var oriDirection = _angleSensor.LaserOriDirection.Value;
                    var extCamParams = _p20KinModuleThreadSafe.ExtCamParams;

                    var serial = _extCamera.SerialNumber;

                    // Calibration records are matched by the camera serial number: one with
                    // IsCamOriCalib and one without. UsePcWizParams forces the record without it.
                    // Otherwise the calibrated record is preferred and the other is the fallback.
                    // With no match, extCamParam is null and is passed on as it is.
                    var extCamParamsSerial = extCamParams.FirstOrDefault(a => a.SerialNumber.Equals(serial) && a.IsCamOriCalib);
                    var extCamOriTransformSerial = extCamParams.FirstOrDefault(a => a.SerialNumber.Equals(serial) && !a.IsCamOriCalib);

                    ExtCamParams extCamParam;
                    if (imagingParameters.UsePcWizParams)
                    {
                        extCamParam = extCamOriTransformSerial;
                    }
                    else
                    {
                        extCamParam = extCamParamsSerial ?? extCamOriTransformSerial;
                    }
                    ExtCamFisheyeImageOrientation bundle = _p20KinModuleThreadSafe.ExtCameraFisheyeModel(oriDirection, extCamParam);
                    container.VCamera = bundle.VCam;
                    container.RKin = bundle.RKin;
                    container.IsCamOriCalib = bundle.IsCamOriCalib;

                    container.ExposureTime = exposureTime;
                    container.Gains = _imageGrabber.CameraGains;

                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                    {
                        DebugHelper.PrintMemInfo();
                        _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0,
                            "Imaging {0}: Picture taken {1}x{2} exposition:{3}",
                            index, container.Width, container.Height, container.ExposureTime);
                    }

                    container.Tilt = _tiltSensor.Tilt.Value;

                    dataSink.OnNext(container);
                    // Progress counts images delivered to the sink.
                    progress.SetTaskProgress(progress.TaskProgress + 1);
                }

                dataSink.OnCompleted();
            }
            catch (Exception)
            {
                // A failure while the camera is no longer ready is reported to the sink as a
                // disconnect, and the task then completes normally. Any other failure is rethrown
                // and faults the task.
                if (!_extCamera.IsReady)
                {
                    _traceSensorControl.TraceEvent(TraceEventType.Warning, 0, "Camera has been disconneted");
                    progress.SetControlFlags(Progress.ControlFlags.None);
                    SetState(SensorControlState.Cancelling);
                    dataSink.OnError(new Exception("Camera has been disconnected"));
                }
                else
                {
                    throw;
                }
            }
            finally
            {
                MoveToHomePosition();
            }
        }

        /// <summary>
        /// Invokes the imaging process
        /// </summary>
        /// <param name="imagingParameters">the imaging parameters created by GetImagingParameter()</param>
        /// <param name="progress">progress data</param>
        /// <param name="cancellationToken">allows the imaging process to be cancelled or paused</param>
        /// <param name="dataSink">the method that is called with the images</param>
        /// <returns>a task object holding a reference to the imaging process</returns>

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task StartImaging(ImagingParameter imagingParameters, Progress progress, ICancellationTokenEx cancellationToken, IObserver<IImageContainerWithPinholeModel> dataSink)
        {
            // Same setup as StartImagingExtCam, but a fault sets Faulted with the inner exception
            // instead of calling the sink.
            if (dataSink == null)
            {
                throw new ArgumentNullException("dataSink");
            }

            this.WaitForState(SensorControlState.Idle, 20000, cancellationToken);

            var isLpOn = _sensor.LaserPointerActive;
            if (isLpOn)
            {
                _sensor.LaserPointerActive = false;
            }
            progress.SetControlFlags(Progress.ControlFlags.None);

            var task = new Task(() =>
            {
                var originalPriority = Thread.CurrentThread.Priority;
                try
                {
                    Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
                    SetState(SensorControlState.Imaging);
                    ImagingIntCam(imagingParameters, progress, cancellationToken, dataSink);
                    SetState(SensorControlState.Idle);
                }
                finally
                {
                    Thread.CurrentThread.Priority = originalPriority;
                    _sensor.LaserPointerActive = isLpOn;
                }
            }, TaskCreationOptions.LongRunning);
            task.Start();
            task.ContinueWith(t => SetState(SensorControlState.Faulted, t.Exception != null ? t.Exception.InnerException : new Exception("scanImageTask exception"))
                               , TaskContinuationOptions.OnlyOnFaulted);
            return task;
        }

        /// <summary>
        /// Code of imaging process. Input for progress shows internal progress steps
        /// </summary>
        /// <param name="imagingParameters"></param>
        /// <param name="progress"></param>
        /// <param name="cancellationToken"></param>
        /// <param name="dataSink"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [Obfuscation(Feature = "controlflow", Exclude = true)]
        private void ImagingIntCam(ImagingParameter imagingParameters, Progress progress, ICancellationTokenEx cancellationToken, IObserver<IImageContainerWithPinholeModel> dataSink)
        {
            // Main loop of internal-camera imaging. Positions are popped from _capturingQueue, the
            // head is moved, a free container is taken and a capture is started, either on this
            // thread or on the capture task. Captured containers go to
            // _readyForProcessingContainers, where processing threads finish and deliver them and
            // return them to _freeContainer. Failed captures come back as retries. The finally
            // block stops everything and disposes the containers.
            _imagingExit = false;
            // -1 means no capture has been started in this run, and enqueueImageCaptureTask
            // ignores negative indices.
            _captureIndex = -1;

            if (_logVcamHdrImage.HasValue && _logVcamHdrImage.Value && imagingParameters.ImagingMode == ImagingMode.ColorHDR)
            {
                string vcamLogName = String.Format("VCAM_{0:hhmm}", DateTime.Now);
                _imageGrabber.StartLog(vcamLogName);
            }

            // One processing thread is started per container below, so the container count is also
            // the thread count.
            var containers = createExecutionContainer(imagingParameters);

            _freeContainer = new Queue<P20ImageContainer>(containers);
            _readyForProcessingContainers = new Queue<P20ImageContainer>(containers.Length);
            _capturingQueue = new ConcurrentStack<Tuple<int, bool>>();
            // Pushing from the last index down leaves index 0 on top, so positions are captured in
            // the prioritised order.
            for (int index = imagingParameters.Positions.Length; index > 0; index--)
            {
                _capturingQueue.Push(new Tuple<int, bool>(index - 1, false));
            }

            _stopWorkerThreads = new CancellationTokenSource();
            CancellationTokenSource imagingCancellationTokenSource = new CancellationTokenSource();
            Exception exception = null;
            // Processing thread body. The first exception recorded by any thread is kept for the
            // finally block. On any exit the thread cancels imagingCancellationTokenSource and
            // pulses _freeContainer, so a positioning loop waiting for a container wakes and sees
            // the cancellation.
            var worker = new Action(() =>
            {
                try
                {
                    this.processCapturedImages(imagingParameters, progress, dataSink);
                }
                catch (Exception ex)
                {
                    DebugHelper.PrintMemInfo();
                    if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Error))
                        _traceSensorControl.TraceEvent(TraceEventType.Error, 0, "Image Scanning: Processing thread crashed.\n{0}", ex);

                    if (exception == null)
                    {
                        exception = ex;
                    }
                }
                finally
                {
                    imagingCancellationTokenSource.Cancel();
                    lock (_freeContainer)
                    {
                        Monitor.Pulse(_freeContainer);
                    }
                }
            });
            var imageProcessingThreads = createWorkerThreads(worker, containers.Length);
            progress.SetControlFlags(Progress.ControlFlags.AllowCancellation | Progress.ControlFlags.TaskProgressIsNumerable);
            _imageGrabber.WhiteBalance = imagingParameters.WhiteBalance;
            // A first capture into containers[0], with up to five retries, is made before the
            // event handler is attached and before any move. That container is not queued for
            // processing.
            _imageGrabber.CaptureImage(containers[0], imagingParameters.Exposure, 5);
            // From here on every acquired image sets s_newImageAcquired, which the asynchronous
            // path below waits on.
            _imageGrabber.ImageAcquired += onImageReady;
            Nullable<int> lastAzGroup = null;
            s_newImageAcquired.Reset();
            P20ImageContainer imageContainer = null;
            var movingCameraExit = new CancellationTokenSource();
            var autoEvent = new AutoResetEvent(false);

            // Capture task. It waits on autoEvent in 500 ms slices so it notices movingCameraExit,
            // and each signal starts an asynchronous capture of imageContainer as last assigned by
            // the loop. It runs until the finally block cancels movingCameraExit.
            var captureImageThread = new Task(() =>
            {
                do
                {
                    if (autoEvent.WaitOne(500) && imageContainer != null)
                    {
                        startCaptureInEncoder(imagingParameters, imageContainer, false);
                    }
                }
                while (!movingCameraExit.IsCancellationRequested);
            }, movingCameraExit.Token, TaskCreationOptions.LongRunning);
            try
            {
                captureImageThread.Start();
                // Runs until the stack is empty, and a retry pushed by a failed capture keeps it
                // going. A break on cancel, timeout or processing failure leaves early.
                do
                {
                    Tuple<int, bool> currentPosFlagPair;
                    bool hasPositions = _capturingQueue.TryPop(out currentPosFlagPair);
                    if (hasPositions)
                    {
                        var posIndex = currentPosFlagPair.Item1;
                        bool isRetry = currentPosFlagPair.Item2;
                        var currentPos = imagingParameters.Positions[posIndex];
                        if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                            _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Image Scanning {0}: Starting image AzIdx:{1} ElIdx:{2}", posIndex, currentPos.AzimuthPositionId, currentPos.ElevationPositionId);

                        // A cancel leaves the loop in Cancelling without reporting anything to the
                        // sink. StartImaging then sets Idle unless an exception was recorded.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            progress.SetControlFlags(Progress.ControlFlags.None);
                            SetState(SensorControlState.Cancelling);
                            break;
                        }

                        // Unlike external-camera imaging, pausing waits until the ready queue is
                        // empty, meaning every captured image has been taken by a processing
                        // thread, and only then reports Paused.
                        if (cancellationToken.IsSuspendRequested)
                        {
                            progress.SetControlFlags(Progress.ControlFlags.None);
                            SetState(SensorControlState.ImagingPausing);
                            //wait for all images to be processed and delivered
                            lock (_readyForProcessingContainers)
                            {
                                while (_readyForProcessingContainers.Count != 0)
                                {
                                    Monitor.Wait(_readyForProcessingContainers);
                                }
                            }

                            progress.SetControlFlags(Progress.ControlFlags.AllowCancellation | Progress.ControlFlags.AllowSuspend);
                            SetState(SensorControlState.ImagingPaused);
                            cancellationToken.WaitForResume();
                            SetState(SensorControlState.ImagingResuming);

                            progress.SetControlFlags(Progress.ControlFlags.None);
                            SetState(SensorControlState.Imaging);
                            progress.SetControlFlags(Progress.ControlFlags.AllowCancellation | Progress.ControlFlags.TaskProgressIsNumerable);
                        }

                        // The same azimuth group means only elevation has to move. lastAzGroup
                        // stores the index of the position that started the group, not the azimuth
                        // id.
                        bool isSameAzGroup = lastAzGroup.HasValue && imagingParameters.Positions[lastAzGroup.Value].AzimuthPositionId == currentPos.AzimuthPositionId;

                        // Up to three positioning attempts of at most s_imagePositionTimeout each.
                        // If all fail, imaging ends with a timeout.
                        var cameraOk = waitCameraPositioning(posIndex, currentPos, isSameAzGroup, s_imagePositionTimeout, 3);
                        if (!cameraOk)
                        {
                            _imagingExit = true;
                            break;
                        }
                        // Centre and face are read back after the move and stored with the image,
                        // as in the external-camera path.
                        var center = GetCameraDirection(out var face);

                        if (!isSameAzGroup)
                        {
                            lastAzGroup = posIndex;
                        }

                        if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                        {
                            var title = isSameAzGroup ? "Image Scanning {0}: AzGroup continues. Requested AzIdx:{1} ElIdx:{2} SenDir:({3} face{4}) Real SenDir:{5} face:{6}" :
                                                   "Image Scanning {0}: AzGroup start. Requested AzIdx:{1} ElIdx:{2} SenDir:({3} face{4}) Real SenDir:({5} face{6})";
                            _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, title, posIndex, currentPos.AzimuthPositionId, currentPos.ElevationPositionId, currentPos.Direction, currentPos.Face, center, face);

                            _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Image Scanning {0}: Camera on its place.", posIndex);
                        }

                        // Waits once for a free container. A timeout sets _imagingExit and leaves.
                        // A cancelled imagingCancellationTokenSource, meaning a processing thread
                        // has ended, also leaves.
                        lock (_freeContainer)
                        {
                            if (_freeContainer.Count == 0)
                            {
                                _imagingExit = !Monitor.Wait(_freeContainer, s_imageProccessorTimeout);
                                if (_imagingExit)
                                {
                                    _traceSensorControl.TraceEvent(TraceEventType.Error, 0, "Image Scanning {0}: Wait for free containers timed out.", posIndex);
                                    break;
                                }
                            }
                            if (imagingCancellationTokenSource.IsCancellationRequested)
                            {
                                break;
                            }

                            // imageContainer is shared with the capture task, which reads it when
                            // autoEvent is set.
                            imageContainer = _freeContainer.Dequeue();
                        }
                        imageContainer.ImageIndex = posIndex;
                        imageContainer.Name = currentPos.Name;

                        imageContainer.Center = center;
                        imageContainer.Face = face;
                        // Waits until no asynchronous capture is in progress. On timeout the
                        // capture last started (_captureIndex) is queued as a retry, and this
                        // position carries on regardless.
                        if (!s_readyForNextImageEvent.WaitOne(s_imageCaptureTimeout))
                        {
                            _traceSensorControl.TraceEvent(TraceEventType.Error, 0, "Image Scanning {0}: Image capture timed out.", _captureIndex);
                            enqueueImageCaptureTask(_captureIndex);
                        }

                        // Retries and the last position are captured on this thread with up to
                        // five grabber attempts, so the loop cannot end before its final image is
                        // queued. Otherwise the capture task makes one attempt while this thread
                        // waits for ImageAcquired and then moves to the next position.
                        if (isRetry || _capturingQueue.IsEmpty)
                        {
                            // capture synchronously
                            startCaptureInEncoder(imagingParameters, imageContainer, true);
                        }
                        else
                        {
                            autoEvent.Set();

                            // If ImageAcquired does not arrive in time, this position is queued
                            // again as a retry.
                            if (!s_newImageAcquired.WaitOne(s_imageCaptureTimeout))
                            {
                                _traceSensorControl.TraceEvent(TraceEventType.Error, 0, "Image Scanning {0}: Image acquisiton timed out.", posIndex);
                                enqueueImageCaptureTask(posIndex);
                            }
                            else
                            {
                                _traceSensorControl.TraceEvent(TraceEventType.Information, 0,
                                                               "Image Scanning {0}: Image acquired.", posIndex);
                            }
                        }
                    }
                }
                while (!_capturingQueue.IsEmpty);
            }
            finally
            {
                // A positioning or container timeout discards the remaining positions and replaces
                // any recorded processing exception with a TimeoutException.
                if (_imagingExit)
                {
                    _capturingQueue.Clear();

                    exception = new TimeoutException("Imaging timed out");
                }
                // Shutdown order: stop the capture task, detach the event, home the head, then ask
                // the processing threads to stop and wake them. They drain the ready queue and
                // exit before the containers are disposed.
                movingCameraExit.Cancel();

                _imageGrabber.ImageAcquired -= onImageReady;
                if (_logVcamHdrImage.HasValue && _logVcamHdrImage.Value && imagingParameters.ImagingMode == ImagingMode.ColorHDR)
                {
                    _imageGrabber.StopLog();
                }

                MoveToHomePosition();
                _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Joining worker threads");

                _stopWorkerThreads.Cancel();

                lock (_readyForProcessingContainers)
                {
                    Monitor.PulseAll(_readyForProcessingContainers);
                }
                foreach (var thread in imageProcessingThreads)
                {
                    thread.Join();
                }

                _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Worker threads joined");

                _freeContainer.Clear();
                _freeContainer = null;
                _readyForProcessingContainers.Clear();
                _readyForProcessingContainers = null;
                _capturingQueue.Clear();
                _capturingQueue = null;
                foreach (var container in containers)
                {
                    container.Dispose();
                }
                // Faulted is set only for a recorded processing failure or a timeout. A cancelled
                // run ends without an exception, and StartImaging then sets Idle.
                if (exception != null)
                {
                    SetState(SensorControlState.Faulted, exception);
                }

                DebugHelper.GcAll(100);
            }
        }


        /// <summary>
        /// Runs moveCamera on a pool task and polls its completion event in 2 s steps up to
        /// timeout, which is raised to at least 2 s. If an attempt times out, the next attempt
        /// first homes and starts the move again, up to retries attempts in total. For example,
        /// timeout 30 s and 3 retries allow 15 polls per attempt and about 90 s before false is
        /// returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool waitCameraPositioning(int index, ImagePosition target, bool sameAzGroup, TimeSpan timeout, int retries)
        {
            bool result = false;
            var moveCameraEvent = new ManualResetEvent(false);
            var sleepTimeStep = TimeSpan.FromSeconds(2);
            if (timeout < sleepTimeStep)
            {
                timeout = sleepTimeStep;
            }
            var move = new Action(() =>
            {
                moveCameraEvent.Reset();
                moveCamera(target, sameAzGroup);
                moveCameraEvent.Set();
            });
            int retry = 0;
            do
            {
                if (retry > 0)
                {
                    // Every attempt after the first starts from the home elevation.
                    MoveToHomePosition();
                }
                Task.Factory.StartNew(move);
                var elapsed = TimeSpan.Zero;
                while (elapsed < timeout)
                {
                    if (moveCameraEvent.WaitOne(sleepTimeStep))
                    {
                        result = true;
                        break;
                    }
                    elapsed = elapsed + sleepTimeStep;
                    _traceSensorControl.TraceEvent(TraceEventType.Warning, 0, "Moving camera elapsedTime: {0:F0} sec", elapsed.TotalSeconds);
                }
                if (elapsed >= timeout)
                {
                    _traceSensorControl.TraceEvent(TraceEventType.Error, 0, "Image Scanning {0}: Move camera timed out - Retry {1}", index, retry);
                    ++retry;
                }
            } while (!result && retry < retries);
            return result;
        }

        /// <summary>
        /// Within an azimuth group only elevation moves, with azimuth locked. A new group first
        /// turns to the target azimuth at sensor elevation 0, then moves elevation with azimuth
        /// locked, so azimuth turns always happen at elevation 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void moveCamera(ImagePosition target, bool sameAzGroup)
        {
            if (sameAzGroup)
            {
                MoveCamera(target.Direction, target.Face, MoveModes.WaitForPositionInRange | MoveModes.Synchronous | MoveModes.LockAz);
            }
            else
            {
                MoveCamera(new SensorDirection(target.Direction.Az, 0), target.Face, MoveModes.WaitForPositionInRange | MoveModes.Synchronous);
                MemoryHelper.CheckMemory(true, 0);
                MoveCamera(target.Direction, target.Face, MoveModes.WaitForPositionInRange | MoveModes.Synchronous | MoveModes.LockAz);
            }
        }

        /// <summary>
        /// Uses the grabber's recommended container count, doubled for every mode except ColorHDR.
        /// For example, a recommendation of 3 gives 3 containers for ColorHDR and 6 otherwise, with
        /// the same number of processing threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        P20ImageContainer[] createExecutionContainer(ImagingParameter imagingParameters)
        {
            int numberOfContainer = _imageGrabber.RecommendedNumberOfImageContainers;
            if (imagingParameters.ImagingMode != ImagingMode.ColorHDR)
            {
                numberOfContainer *= 2;
            }

            var containers = new P20ImageContainer[numberOfContainer];
            for (int index = 0; index < containers.Length; index++)
            {
                containers[index] = (P20ImageContainer)_imageGrabber.CreateImageContainer(imagingParameters.Compressed, imagingParameters.ImagingMode == ImagingMode.ColorHDR, imagingParameters.Width, imagingParameters.Height);
            }
            return containers;
        }

        /// <summary>
        /// Starts numberOfWorkerThreads foreground threads that all run the same worker delegate,
        /// named by their index.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Thread[] createWorkerThreads(Action worker, int numberOfWorkerThreads)
        {
            var threads = new Thread[numberOfWorkerThreads];
            for (int index = 0; index < threads.Length; index++)
            {
                threads[index] = new Thread(() => worker())
                {
                    Name = "imageProcessingThreads[" + index + "]",
                };
                threads[index].Start();
            }
            return threads;
        }

        /// <summary>
        /// Processing thread loop. It waits for a captured container and computes the pinhole model
        /// from the container's recorded centre and face. It processes the image with retries on
        /// OutOfMemoryException, hands it to the sink and returns the container to the free queue.
        /// It returns only when the ready queue is empty and stop was requested, so queued images
        /// are still processed during shutdown.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void processCapturedImages(ImagingParameter imagingParameters, Progress p, IObserver<IImageContainerWithPinholeModel> dataSink)
        {
            int sumQueueLoad = 0;
            int maxQueueLoad = 0;
            while (true)
            {
                P20ImageContainer container;
                lock (_readyForProcessingContainers)
                {
                    while (_readyForProcessingContainers.Count == 0)
                    {
                        if (_stopWorkerThreads.IsCancellationRequested)
                        {
                            return;
                        }
                        Monitor.Wait(_readyForProcessingContainers);
                    }
                    // The queue length before each dequeue feeds the maximum and average load
                    // statistics. The average is divided by the number of positions, not by the
                    // number of dequeues.
                    var queueLoad = _readyForProcessingContainers.Count;

                    if (queueLoad > maxQueueLoad)
                    {
                        maxQueueLoad = queueLoad;
                    }
                    sumQueueLoad = sumQueueLoad + queueLoad;

                    container = _readyForProcessingContainers.Dequeue();
                    // Pulses so a pausing loop waiting for an empty queue checks again.
                    Monitor.PulseAll(_readyForProcessingContainers);
                }

                // Item1 is the external orientation and Item2 the internal one.
                var bundle = _p20KinModuleThreadSafe.CameraPinholeModel(container.Center, container.Face, imagingParameters.Width, imagingParameters.Height);
                container.InternalOri = bundle.Item2;
                container.ExternalOri = bundle.Item1;

                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0,
                        "Image Scanning {0}: Processing image start - ExtOri {1:F6} {2:F6} {3:F6} {4:F6} {5:F6} {6:F6}",
                        container.ImageIndex,
                        container.ExternalOri.LocationEasting, container.ExternalOri.LocationNorthing, container.ExternalOri.LocationHeight,
                        container.ExternalOri.RotationOmega, container.ExternalOri.RotationPhi, container.ExternalOri.RotationKappa);

                DebugHelper.PrintMemInfo();

                var retryCount = 0;

                while (true)
                {
                    try
                    {
                        DebugHelper.PrintMemInfo();
                        container.ProcessCapturedImage();
                    }
                    catch (OutOfMemoryException)
                    {
                        // Five retries after the first failure, each preceded by a memory check.
                        // The sixth failure is rethrown and ends this thread, which cancels the
                        // imaging run.
                        if (retryCount++ < 5)
                        {
                            _traceSensorControl.TraceEvent(TraceEventType.Error, 0, "Image Scanning {0}: Processing image was out of memory - retry: {1}", container.ImageIndex, retryCount);
                            MemoryHelper.CheckMemory(true, 0);
                        }
                        else
                        {
                            throw;
                        }

                        continue;
                    }
                    break;
                }
                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                {
                    DebugHelper.PrintMemInfo();
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Image Scanning {0}: Processing image end", container.ImageIndex);
                }
                container.TimeStampEnd = _timeBase.GetTimeStamp();

                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                {
                    DebugHelper.PrintMemInfo();
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Image Scanning {0}: Image archiving started. Size:{1}kB", container.ImageIndex, container.ProcessedDataStream.Length / 1024);
                }

                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                {
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Image scan statistics");
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Max Queue load:{0} images", maxQueueLoad);
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Avg. Queue load:{0} images", (double)sumQueueLoad / imagingParameters.Positions.Length);
                }

                // After OnNext the container goes back to the free queue and is reused for another
                // position, so the sink must be done with it by then.
                dataSink.OnNext(container);

                if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "Image Scanning {0}: Image archiving finished.", container.ImageIndex);
                lock (_freeContainer)
                {
                    _freeContainer.Enqueue(container);
                    Monitor.PulseAll(_freeContainer);
                }
                // Progress is shared by all processing threads, so its updates are locked on it.
                lock (p)
                {
                    p.SetTaskProgress(p.TaskProgress + 1);
                }
                DebugHelper.PrintMemInfo();
            }
        }

        /// <summary>
        /// Signals the positioning loop, which waits for this after handing a capture to the
        /// capture task.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void onImageReady(object sender, EventArgs e)
        {
            s_newImageAcquired.Set();
        }

        /// <summary>
        /// Captures into container and queues it for processing. The asynchronous path keeps
        /// s_readyForNextImageEvent reset while capturing and makes one attempt. On failure it
        /// queues the position as a retry and returns the container to the free queue instead of
        /// throwing. The synchronous path makes up to five attempts and lets exceptions propagate
        /// to the positioning loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void startCaptureInEncoder(ImagingParameter imagingParameters, P20ImageContainer container, bool synchronous)
        {
            if (!synchronous)
            {
                s_readyForNextImageEvent.Reset();
            }
            if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
            {
                DebugHelper.PrintMemInfo();
                _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "Image Scanning {0}: Capturing image {1} of {2}, sync = {3}", container.ImageIndex, container.ImageIndex + 1, imagingParameters.Positions.Length, synchronous);
            }

            container.TimeStampBegin = _timeBase.GetTimeStamp();
            try
            {
                var maxNrOfRetries = synchronous ? 5 : 1;
                // Recorded before capture, so a timeout in the positioning loop can requeue the
                // image in progress.
                _captureIndex = container.ImageIndex;
                _imageGrabber.CaptureImage(container, imagingParameters.Exposure, maxNrOfRetries);
            }
            catch (Exception)
            {
                if (synchronous)
                {
                    throw;
                }
                enqueueImageCaptureTask(container.ImageIndex);
                lock (_freeContainer)
                {
                    _freeContainer.Enqueue(container);
                    Monitor.PulseAll(_freeContainer);
                }
                s_readyForNextImageEvent.Set();
                return;
            }


            container.Gains = _imageGrabber.CameraGains;

            if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
                _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0,
                    "Image Scanning {0}: Image Captured {1}x{2} exposition:{3}",
                    container.ImageIndex, imagingParameters.Width, imagingParameters.Height, imagingParameters.Exposure);

            container.Tilt = _tiltSensor.Tilt.Value;

            // The ready queue is pulsed so an idle processing thread picks the container up at
            // once.
            lock (_readyForProcessingContainers)
            {
                _readyForProcessingContainers.Enqueue(container);
                Monitor.PulseAll(_readyForProcessingContainers);
            }
            if (!synchronous)
            {
                s_readyForNextImageEvent.Set();
            }
        }

        /// <summary>
        /// Pushes (index, true), so the position is captured next and synchronously. Negative
        /// indices are ignored. A retry already on the stack is not pushed twice, because Tuple
        /// compares by value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void enqueueImageCaptureTask(int potitionIndex)
        {
            if (potitionIndex < 0)
            {
                return;
            }

            var tuple = new Tuple<int, bool>(potitionIndex, true);
            if (!_capturingQueue.Contains(tuple))
            {
                _capturingQueue.Push(tuple);
            }
        }

        /// <summary>
        /// Runs a CheckImage over the first eight lines of a Bayer buffer (four line pairs) and
        /// returns true when it judges the image corrupt.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool checkImageQuality(byte[] bayerBuffer, int bayerWidth)
        {
            var check = new CheckImage(4);
            check.Process(bayerBuffer, bayerWidth);
            return check.IsCorrupt;
        }

        /// <summary>
        /// Histogram test on the start of a Bayer image. Pixel values are sorted into 16 bins per
        /// colour by their top four bits, and each bin's share of that colour's pixels is checked
        /// against a per-bin upper and lower limit. More than MaxCount violations in total mark the
        /// image corrupt. Count and IsCorrupt are only meaningful after Process.
        /// </summary>
        public class CheckImage
        {
            internal int _width;
            internal int _lines;

            internal int[] _histR;
            internal int[] _histG;
            internal int[] _histB;

            internal int _lengthR;
            internal int _lengthG;
            internal int _lengthB;

            internal int _countR;
            internal int _countG;
            internal int _countB;

            /// <summary>
            /// summary of failed intensity bins of red, green and blue image bins
            /// </summary>
            public int Count { [MethodImpl(MethodImplOptions.NoInlining)] get { return _countR + _countG + _countB; } }

            /// <summary>
            /// three colored test
            /// </summary>
            public bool IsCorrupt
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    // Four or more violations count as corrupt, since Count must exceed MaxCount,
                    // which is 3.
                    if (Count > MaxCount)
                    {
                        return true;
                    }
                    return false;
                }
            }

            /// <summary>
            /// Default constructor builds a check with 4 lines inspected and all three bayer colors
            /// </summary>
            /// <param name="lines"></param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public CheckImage(int lines = 4)
            {
                // lines counts line pairs because the Bayer pattern alternates two kinds of line,
                // so the default 4 inspects 8 lines. _containers is already 16 here, since field
                // initializers run before the constructor body.
                _lines = lines * 2;
                _histR = new int[_containers];
                _histG = new int[_containers];
                _histB = new int[_containers];
            }

            /// <summary>
            /// number of high level bits bitshifted before intensity intervall check
            /// </summary>
            internal readonly int _shift = 4;

            /// <summary>
            /// number of intervalls the intensity is inspected for each color
            /// </summary>
            internal readonly int _containers = 16;

            /// <summary>
            /// maximum amount of pixels of the line that have to be member of the a intensity intervall
            /// </summary>
            internal readonly double[] _maxR = new[] { 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09, 0.09 };
            /// <summary>
            /// Green is allowed up to 60% in bins 6 to 8 and 20% in bin 13; every other green bin
            /// allows 8%.
            /// </summary>
            internal readonly double[] _maxG = new[] { 0.08, 0.08, 0.08, 0.08, 0.08, 0.08, 0.6, 0.6, 0.6, 0.08, 0.08, 0.08, 0.08, 0.2, 0.08, 0.08 };
            /// <summary>
            /// Blue bins 6 to 8 allow 100%, so they can never exceed their limit; every other blue
            /// bin allows 2%.
            /// </summary>
            internal readonly double[] _maxB = new[] { 0.02, 0.02, 0.02, 0.02, 0.02, 0.02, 1, 1, 1, 0.02, 0.02, 0.02, 0.02, 0.02, 0.02, 0.02 };

            /// <summary>
            /// minimum amount of pixels of the line that have to be member of the a intensity intervall
            /// </summary>
            internal readonly double[] _minR = new[] { 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04, 0.04 };
            /// <summary>
            /// The all-zero minimums mean green and blue are never counted as too low; only red has
            /// a minimum, 4% per bin.
            /// </summary>
            internal readonly double[] _minG = new double[16];
            internal readonly double[] _minB = new double[16];

            /// <summary>
            /// Sum limit of failed intensity bins
            /// </summary>
            public readonly int MaxCount = 3;

            /// <summary>
            /// parses the intensity histograms of the first lines
            /// checks intensity histograms against limits
            /// </summary>
            /// <param name="bayerBuffer">bayerPattern</param>
            /// <param name="width">Width of the buffer in coulmns</param>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool Process(byte[] bayerBuffer, int width)
            {
                // Resets every counter first, so one instance can be reused. It reads _lines lines
                // of width bytes from the start of the buffer, which must hold at least _lines ×
                // width bytes. Even lines alternate red and green, odd lines green and blue. For
                // example, width 4 and 8 lines give 8 red, 16 green and 8 blue samples.
                _width = width;
                for (int i = 0; i < _containers; i++)
                {
                    _histR[i] = 0;
                    _histG[i] = 0;
                    _histB[i] = 0;
                }
                _lengthR = 0;
                _lengthG = 0;
                _lengthB = 0;

                _countR = 0;
                _countG = 0;
                _countB = 0;
                int ptrB = 0;
                for (int line = 0; line < _lines; line++)
                {
                    if (line % 2 == 0) // even lines begin with red; odd with blue
                    {
                        for (int column = 0; column < _width; column++)
                        {
                            // A byte shifted right by 4 gives 0 to 15, one bin per value of the
                            // top four bits; for example, 200 falls into bin 12.
                            int slot = (bayerBuffer[ptrB++] >> _shift);
                            if (column % 2 == 0)
                            {
                                _histR[slot]++;
                                _lengthR++;
                            }
                            else
                            {
                                _histG[slot]++;
                                _lengthG++;
                            }
                        }
                    }
                    else
                    {
                        for (int column = 0; column < _width; column++)
                        {
                            int slot = (bayerBuffer[ptrB++] >> _shift);
                            if (column % 2 == 0)
                            {
                                _histG[slot]++;
                                _lengthG++;
                            }
                            else
                            {
                                _histB[slot]++;
                                _lengthB++;
                            }
                        }
                    }
                }

                // Each bin can add one for too many samples and one for too few. For example, with
                // 1000 red samples, a bin holding 100 exceeds 0.09 × 1000 = 90 and adds one, and a
                // bin holding 30 is below 40 and also adds one.
                for (var i = 0; i < _containers; i++)
                {
                    if (_histR[i] > _maxR[i] * _lengthR) _countR += 1;
                    if (_histG[i] > _maxG[i] * _lengthG) _countG += 1;
                    if (_histB[i] > _maxB[i] * _lengthB) _countB += 1;
                    if (_histR[i] < _minR[i] * _lengthR) _countR += 1;
                    if (_histG[i] < _minG[i] * _lengthG) _countG += 1;
                    if (_histB[i] < _minB[i] * _lengthB) _countB += 1;
                }

                return IsCorrupt;
            }
        }
        #endregion

        #region LaserControl

        /// <summary>
        /// Method which detects if a nadir object has been connected
        /// </summary>
        /// <returns>True if a nadir object has been detected</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckNadir()
        {
            return _sensor.CheckNadir();
        }

        /// <summary>
        /// Gets the Laser Direction
        /// </summary>
        /// <param name="face">Face of Laser</param>
        /// <returns>Laser sensor direction</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SensorDirection GetLaserDirection(out Face face)
        {
            // Uses a 100 m range for the forward transform.
            return GetLaserDirection(Distance.FromMeters(100), out face);
        }

        /// <summary>
        /// True when the axis elevation lies within 5° of π/2 or 3π/2, for example 268° or 92°. The
        /// bounds are exclusive, so exactly 85° or 95° does not count.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool isLaserViewingStraightDown(double el)
        {
            double tolerance = Mathematics.AngleFunctions.Deg2Rad(5);
            return (((el > (Math.PI / 2) - tolerance) && (el < (Math.PI / 2) + tolerance))
                    || ((el > (3 * Math.PI / 2) - tolerance) && (el < (3 * Math.PI / 2) + tolerance)));
        }

        /// <summary>
        /// Obtains a laser direction using a given distance
        /// </summary>
        /// <param name="distance">Distance between sensor and object</param>
        /// <param name="face">Face of Laser</param>
        /// <returns>Sensor direction of laser</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SensorDirection GetLaserDirection(Distance distance, out Face face)
        {
            // Reads the current axis direction and runs the laser-and-tilt forward transform at
            // the given range; Item2 of the result is the face.
            var oriDirection = _angleSensor.LaserOriDirection.Value;
            var vector = _p20KinModuleThreadSafe.LaserAndTiltForward(OriVector.FromDirectionAndRange(oriDirection, distance));
            var sensorDirection = vector.Item1.Direction;
            face = vector.Item2;

            // OriDirection has a singularity at +-90° elevation
            if (isLaserViewingStraightDown(oriDirection.El.UnsignedCircle.Radian))
            {
                // Near vertical, the axis angles are returned directly as the sensor direction,
                // while the face still comes from the transform.
                sensorDirection = new SensorDirection(oriDirection.Az.UnsignedCircle.Radian, oriDirection.El.UnsignedCircle.Radian);
            }

            // The counter grows on every call, and only calls 0, 100, 200 and so on are traced.
            if (_noOfDirectionRequests++ % 100 == 0 && _traceSensorControl.Switch.ShouldTrace(TraceEventType.Information))
            {
                _traceSensorControl.TraceEvent(TraceEventType.Information, 0, "GetLaserDirection: AzOri={0} ElOri={1} => AzSen={2} ElSen={3} Face={4}",
                    oriDirection.Az, oriDirection.El, sensorDirection.Az, sensorDirection.El, face);
            }
            return sensorDirection;
        }

        /// <summary>
        /// Gets the camera Sensor direction
        /// </summary>
        /// <param name="face">Face of laser</param>
        /// <returns>Sensor direction of camera</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SensorDirection GetCameraDirection(out Face face)
        {
            // Uses a 100 m range for the forward transform.
            return GetCameraDirection(100.0, out face);
        }

        /// <summary>
        /// Obtains the camera sensor direction
        /// </summary>
        /// <param name="distance">Distance between direction and laser</param>
        /// <param name="face">Face of laser</param>
        /// <returns>Sensor direction of camera</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SensorDirection GetCameraDirection(double distance, out Face face)
        {
            // Same axis reading as the laser version, but through the camera forward transform and
            // without the near-vertical replacement.
            var oriDirection = _angleSensor.LaserOriDirection.Value;
            var vector = _p20KinModuleThreadSafe.CameraAndTiltForward(OriVector.FromDirectionAndRange(oriDirection, Distance.FromMeters(distance)));
            var sensorDirection = vector.Item1.Direction;
            face = vector.Item2;

            if (_traceSensorControl.Switch.ShouldTrace(TraceEventType.Verbose))
            {
                // Limited to one trace entry every five seconds.
                if ((DateTime.Now - _lastlog).TotalSeconds > 5)
                {
                    _lastlog = DateTime.Now;
                    _traceSensorControl.TraceEvent(TraceEventType.Verbose, 0, "GetCameraDirection: {0} => {1} Face:{2}", oriDirection, sensorDirection, face);
                }
            }

            return sensorDirection;
        }

        #endregion


        /// <summary>
        /// Creates an array of n distance values at the given direction
        /// </summary>
        /// <param name="direction"></param>
        /// <param name="face"></param>
        /// <param name="numSamples"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SensorVector[] GetDistance(SensorDirection direction, Face face, int numSamples, ICancellationTokenEx cancellationToken)
        {
            // Moves the laser synchronously, waiting for position, then takes numSamples range
            // readings. Every result carries the requested direction, not a measured one.
            // numSamples 0 gives an empty array after the move.
            MoveLaser(direction, face, MoveModes.Synchronous | MoveModes.WaitForPositionInRange);
            var result = new SensorVector[numSamples];
            for (int a = 0; a < numSamples; a++)
            {
                result[a] = new SensorVector(direction, _sensor.GetDistance());
            }

            return result;
        }

        #region Overrider

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Version GetHardwareRevision()
        {
            return _sensor.GetHWVersion();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool GetSynchState()
        {
            return _sensor.GetSynchState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetSynchInfo(out int synchronisationCounter, out string lastReceivedNmeaMessage, out int nmeaChecksumFailureCounter, out int nmeaWithoutPpsCounter, out double totalDriftInNs, out double driftInPpm)
        {
            // Each value is a separate sensor call.
            synchronisationCounter = _sensor.GetSynchronisationCounter();
            lastReceivedNmeaMessage = _sensor.GetLastReceivedNmeaMessage();
            nmeaChecksumFailureCounter = _sensor.GetNmeaChecksumFailureCounter();
            nmeaWithoutPpsCounter = _sensor.GetNmeaWithoutPpsCounter();
            totalDriftInNs = _sensor.GetTotalDriftInNs();
            driftInPpm = _sensor.GetDriftInPpm();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetExtCamSerial()
        {
            // Returns an empty string when there is no camera or it is not ready; GetExtCamName
            // does the same.
            if (_extCamera == null || !_extCamera.IsReady)
            {
                return "";
            }
            return _extCamera.SerialNumber;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetExtCamName()
        {
            if (_extCamera == null || !_extCamera.IsReady)
            {
                return "";
            }
            return _extCamera.DeviceName;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers whose target implements ISynchronizeInvoke are called through BeginInvoke, so
        /// they run on their own thread and do not block. All other handlers run synchronously on
        /// the thread that changed the state, which can be a scan worker, a move task or an imaging
        /// thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
            {
                var args = new PropertyChangedEventArgs(propName);
                foreach (var item in PropertyChanged.GetInvocationList().Cast<PropertyChangedEventHandler>())
                {
                    var synch = item.Target as ISynchronizeInvoke;
                    if (synch != null)
                        synch.BeginInvoke(item, new object[] { this, args });
                    else
                        item(this, args);
                }
            }
        }

        #endregion

        #endregion

        #region IOverrideableParams Members

        /// <summary>
        /// Set the overrider value.
        /// </summary>
        /// <param name="parameter">overrider</param>
        /// <param name="value">value to override with.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OverrideParameter(OverrideParams parameter, double value)
        {
            // The double also carries boolean flags: Convert.ToBoolean makes any non-zero value
            // true, for example 1.0 or -2.5, and 0.0 false. Unknown parameters are ignored.
            switch (parameter)
            {
                case OverrideParams.Development:
                    OverrideDevelopment(Convert.ToBoolean(value));
                    break;
                case OverrideParams.OriLim:
                    OverrideOriLimits(value);
                    break;
                case OverrideParams.OriLimElOffsetEnabled:
                    OverrideOriLimElOffset(Convert.ToBoolean(value));
                    break;
                case OverrideParams.OriLimElOffset:
                    OverrideOriLimElOffset(value);
                    break;
                case OverrideParams.ApplyIntensityCorrection:
                    OverrideIntensityAdjustment(Convert.ToBoolean(value));
                    break;
                case OverrideParams.LogVCamImage:
                    LogVCamHdrImage(Convert.ToBoolean(value));
                    break;
                case OverrideParams.ResetOverrides:
                    resetOverridingParameters();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Clears every override to null, so later scans and imaging runs use their defaults again.
        /// Containers that already exist keep their settings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void resetOverridingParameters()
        {
            _overrideOriLimDevelopment = null;
            _fixedRange = null;
            _overrideOriLimElOffset = null;
            _overrideOriLimElOffsetDevelopment = null;
            _performIntensityAdjustment = null;
            _logVcamHdrImage = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OverrideDevelopment(bool enable)
        {
            _overrideOriLimDevelopment = enable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OverrideOriLimits(double limit)
        {
            // Read by CreateCorrectedScanLineContainer when the next scan's containers are built.
            _fixedRange = limit;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OverrideIntensityAdjustment(bool enable)
        {
            // Applied to corrected line containers built for the next scan.
            _performIntensityAdjustment = enable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OverrideOriLimElOffset(bool enable)
        {
            _overrideOriLimElOffset = enable;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void OverrideOriLimElOffset(double limit)
        {
            _overrideOriLimElOffsetDevelopment = limit;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LogVCamHdrImage(bool enable)
        {
            // Checked at the start and end of each ColorHDR imaging run.
            _logVcamHdrImage = enable;
        }

        #endregion

        #region SCLAM Image Test

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopRotate()
        {
            // Stops an axis motion started with Rotate by setting both velocities to zero.
            _sensor.SetVelocity(0, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CalibrateTiltSensorFineIndex(out double lenghtIndex, out double crossIndex)
        {
            // The tilt fine-index calls pass straight through to the sensor without changing
            // State.
            _sensor.CalibrateTiltSensorFineIndex(out lenghtIndex, out crossIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetTiltSensorFineIndices(out double lenghtIndex, out double crossIndex)
        {
            _sensor.GetTiltSensorFineIndices(out lenghtIndex, out crossIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTiltSensorFineIndices(double lenghtIndex, double crossIndex)
        {
            _sensor.SetTiltSensorFineIndices(lenghtIndex, crossIndex);
        }

        #endregion

        #region Eventhandler

        [MethodImpl(MethodImplOptions.NoInlining)]
        void onInitializeFaulted(Task task)
        {
            // Traces the failed initialization task. State is left as it is, unless
            // MoveToHomePosition has already set Faulted.
            Alrinor.TraceSourceExtensions.TraceFaultedTask(_traceSensorControl, task, "Initialize Failed");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onActivePowerSourceChanged(Measurement.PowerSourceSelectedId a, Measurement.PowerSourceSelectedId b)
        {
            // Any change of the active power source recomputes the supply flags sent to the
            // sensor, also while a scan is running.
            updateVoltageSupply();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void traceMoveFailed(Task obj)
        {
            // Trace half of the asynchronous move's fault handling; onMoveFailed runs as well.
            Alrinor.TraceSourceExtensions.TraceFaultedTask(_traceSensorControl, obj, "MoveToOriDirection failed");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void onMoveFailed(Task obj)
        {
            // Stores the task's AggregateException itself, not its inner exception, as LastError.
            SetState(SensorControlState.Faulted, obj.Exception);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void onScanFaulted(Task<ScanStatistics> t)
        {
            // Uses the inner exception of the faulted scan task, so LastError shows the scan's own
            // exception. The fallback covers a missing Exception.
            SetState(SensorControlState.Faulted, t.Exception != null ? t.Exception.InnerException : new Exception("scanTask exception"));
        }

        #endregion

    }
}
