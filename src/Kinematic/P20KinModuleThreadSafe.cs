/*
 * Converts between levelled sensor directions and the motors' angles for the laser and the camera,
 * using a calibration and a head temperature kept under one lock and a tilt taken from TiltSensor.
 * Every transform first takes a snapshot through Calibration, so a concurrent change of parameters
 * or temperature never mixes within one call. Backward unlevels the direction by the tilt, solves
 * the motor angles and subtracts the range offset, and Forward does the reverse and adds it back.
 * Setting the parameters or a new temperature raises its event after the lock is released.
 */
using System;
using System.IO;

namespace Alrinor.Scanning.P20.Kinematic
{
    /// <summary>
    /// The P20 head's kinematics, safe to use from several threads: the calibration (KinParams, read from the
    /// machine configuration), the head's temperature and the instrument's tilt; transforms between sensor
    /// directions (levelled azimuth and elevation seen from a face, and a distance) and the motors' Ori angles
    /// for the laser and the camera (KinematicsCorrectionParameters holds the model, RayPointTiltCorrection the tilt).
    /// </summary>
    public partial class P20KinModuleThreadSafe : IPointKinModule
    {
        private const string KinParamsFile = "kinParams.bin";
        private readonly object sync = new object();
        private KinParams kinParams;
        private Temperature temperature;

        /// <summary>Reads the calibration from the user's machine configuration, else the factory's, else uses the nominal head.</summary>
        public P20KinModuleThreadSafe()
        {
            // The user's file wins over the factory's; with neither, KinParams' defaults (zero
            // offsets, reference 20 degC) give the nominal head.
            string user = Path.Combine(ScannerEnvironment.Instance.UserMachineConfigFolder, KinParamsFile);
            string factory = Path.Combine(ScannerEnvironment.Instance.FactoryMachineConfigFolder, KinParamsFile);
            kinParams = File.Exists(user) ? KinParams.ReadParamsFromFile(user) : File.Exists(factory) ? KinParams.ReadParamsFromFile(factory) : new KinParams();
            // Starting at the reference temperature makes the elevation index error equal
            // KinParams.ElevationOffset until a temperature is set.
            temperature = Temperature.FromCelsius(kinParams.ReferenceTemperature);
        }

        public event Action TemperatureChanged;

        public event Action KinParamsChanged;

        public KinParams CorrectionParameters
        {
            get { lock (sync) return kinParams; }
            set
            {
                lock (sync) kinParams = value;
                // Raised outside the lock, so handlers run without holding sync; it fires even
                // when the same object is set again.
                KinParamsChanged?.Invoke();
            }
        }

        /// <summary>The head's temperature, which the calibration follows.</summary>
        public Temperature Temperature
        {
            get { lock (sync) return temperature; }
            set
            {
                lock (sync)
                {
                    // An equal temperature returns early and raises no TemperatureChanged.
                    if (temperature.Equals(value)) return;
                    temperature = value;
                }
                TemperatureChanged?.Invoke();
            }
        }

        /// <summary>Where the transforms "AndTilt" take the instrument's tilt from.</summary>
        public ITiltSensor TiltSensor { get; set; }

        /// <summary>The elevation index error at the head's temperature.</summary>
        public Angle DeltaElevation
        {
            get { return Angle.FromRadian(Calibration().ElevationOffset); }
        }

        public Tuple<double, double, double, Tilt, double> GetAllParameters()
        {
            var calibration = Calibration();
            return Tuple.Create(calibration.Temperature.Celsius, calibration.ElevationOffset, calibration.RangeOffset, CurrentTilt(), calibration.KinParams.CameraOffset);
        }

        public OriVector LaserAndTiltBackward(SensorVector vector, Face face)
        {
            return Backward(vector, face, CurrentTilt(), false);
        }

        public OriDirection LaserAndTiltBackward(SensorDirection direction, Face face)
        {
            // The direction is solved with distance 0 and only its angles are kept.
            return Backward(new SensorVector(direction, 0), face, CurrentTilt(), false).Direction;
        }

        public OriDirection KinLaserBackward(SensorDirection direction, Face face)
        {
            // Tilt.OutOfRange makes the tilt correction leave directions unchanged, so only the
            // calibration applies.
            return Backward(new SensorVector(direction, 0), face, Tilt.OutOfRange, false).Direction;
        }

        public OriVector CameraAndTiltBackward(SensorVector vector, Face face)
        {
            return Backward(vector, face, CurrentTilt(), true);
        }

        public Tuple<SensorVector, Face> LaserAndTiltForward(OriVector vector)
        {
            return Forward(vector, false);
        }

        public Tuple<SensorVector, Face> CameraAndTiltForward(OriVector vector)
        {
            return Forward(vector, true);
        }

        private KinematicsCorrectionParameters Calibration()
        {
            lock (sync)
            {
                // A fresh model per call from one locked read of kinParams and temperature; the
                // error is offset + perDegree * (T - reference), e.g. 0.001 + 0.00001 * (30 - 20)
                // = 0.0011 rad.
                var calibration = new KinematicsCorrectionParameters(kinParams);
                calibration.ChangeTemperature(temperature, false);
                return calibration;
            }
        }

        private Tilt CurrentTilt()
        {
            // Read once so a concurrent change of TiltSensor cannot slip between the null check
            // and its use; no sensor or no reading gives Tilt.OutOfRange.
            var tiltSensor = TiltSensor;
            return tiltSensor == null ? Tilt.OutOfRange : tiltSensor.Tilt.Value ?? Tilt.OutOfRange;
        }

        private OriVector Backward(SensorVector vector, Face face, Tilt tilt, bool camera)
        {
            var calibration = Calibration();
            var tiltCorrection = new RayPointTiltCorrection(calibration) { Tilt = tilt };
            double az = vector.Direction.Az, el = vector.Direction.El;
            double x = Math.Cos(el) * Math.Cos(az), y = Math.Cos(el) * Math.Sin(az), z = Math.Sin(el);
            tiltCorrection.Unlevel(ref x, ref y, ref z);
            var direction = calibration.Backward(x, y, z, face, camera ? calibration.KinParams.CameraOffset : 0);
            // The range finder measures short by RangeOffset, so the motor-side range is the
            // distance minus it, the inverse of Forward adding it.
            return OriVector.FromDirectionAndRange(direction, Distance.FromMeters(vector.Distance - calibration.RangeOffset));
        }

        private Tuple<SensorVector, Face> Forward(OriVector vector, bool camera)
        {
            var calibration = Calibration();
            var tiltCorrection = new RayPointTiltCorrection(calibration) { Tilt = CurrentTilt() };
            double offset = camera ? calibration.KinParams.CameraOffset : 0, x, y, z;
            calibration.Forward(vector.Direction.Az.Radian, vector.Direction.El.Radian, offset, out x, out y, out z);
            tiltCorrection.Level(ref x, ref y, ref z);
            // Atan2 with a non-negative horizontal part keeps the elevation in [-pi/2, pi/2]; the
            // azimuth is brought into [0, 2pi).
            var direction = new SensorDirection(Angle.FromRadian(Math.Atan2(y, x)).UnsignedCircle.Radian, Math.Atan2(z, Math.Sqrt(x * x + y * y)));
            // The face follows the motor elevation: at 100 degrees with zero offsets the cosine is
            // negative, so Face2, and the levelled elevation is 80 degrees towards the opposite
            // azimuth.
            return Tuple.Create(new SensorVector(direction, vector.Range.Meters + calibration.RangeOffset), calibration.FaceOf(vector.Direction.El.Radian, offset));
        }
    }
}
