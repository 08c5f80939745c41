using System;

namespace Alrinor.Scanning.P20.Kinematic
{
    /// <summary>
    /// The kinematic calibration at a temperature, and the head's model: the motors turn the head by the azimuth and
    /// the mirror by the elevation, and the laser leaves the mirror at elevation + the elevation index error
    /// (the camera a further camera offset ahead). Directions are in the instrument frame: x towards azimuth 0,
    /// y towards azimuth 90 degrees, z along the vertical axis. A mirror beyond the zenith (cos &lt; 0) looks out of
    /// face 2, to the opposite azimuth.
    /// </summary>
    public class KinematicsCorrectionParameters
    {
        public KinematicsCorrectionParameters(KinParams kinParams)
        {
            KinParams = kinParams;
            // Starts at the reference temperature, where ElevationOffset equals
            // KinParams.ElevationOffset.
            ChangeTemperature(Temperature.FromCelsius(kinParams.ReferenceTemperature), false);
        }

        public KinParams KinParams { get; private set; }

        public Temperature Temperature { get; private set; }

        /// <summary>The elevation index error at the temperature [rad].</summary>
        public double ElevationOffset { get; private set; }

        public double RangeOffset
        {
            get { return KinParams.RangeOffset; }
        }

        /// <summary>Applies the calibration for the temperature (there are no corrected points kept to change).</summary>
        public bool ChangeTemperature(Temperature temperature, bool changePoints)
        {
            Temperature = temperature;
            // Linear in temperature. For example, 1e-4 rad plus 2e-6 rad/degC, with a 20 degC
            // reference, gives 1.2e-4 rad at 30 degC.
            ElevationOffset = KinParams.ElevationOffset + KinParams.ElevationOffsetPerDegree * (temperature.Celsius - KinParams.ReferenceTemperature);
            return true;
        }

        /// <summary>The instrument-frame direction of the laser (cameraOffset 0) or the camera for the motor angles.</summary>
        public void Forward(double az, double el, double cameraOffset, out double x, out double y, out double z)
        {
            double mirror = el + ElevationOffset + cameraOffset;
            x = Math.Cos(mirror) * Math.Cos(az);
            y = Math.Cos(mirror) * Math.Sin(az);
            z = Math.Sin(mirror);
        }

        /// <summary>The motor angles that point the laser (cameraOffset 0) or the camera along the instrument-frame direction from the face.</summary>
        public OriDirection Backward(double x, double y, double z, Face face, double cameraOffset)
        {
            // The elevation comes from atan2 over the horizontal length, so the direction need not
            // be a unit vector.
            double az = Math.Atan2(y, x), el = Math.Atan2(z, Math.Sqrt(x * x + y * y));
            if (face == Face.Face2)
            {
                // In face 2 the mirror is past the zenith, so the azimuth turns by pi and the
                // elevation reflects about pi/2 (0.3 rad becomes about 2.84 rad).
                az += Math.PI;
                el = Math.PI - el;
            }
            // Both motor angles are wrapped into the unsigned circle after the offsets are
            // removed.
            return new OriDirection(Angle.FromRadian(az).UnsignedCircle, Angle.FromRadian(el - ElevationOffset - cameraOffset).UnsignedCircle);
        }

        /// <summary>The face the mirror looks out of at the motor elevation.</summary>
        public Face FaceOf(double el, double cameraOffset)
        {
            // A cosine of exactly 0, with the mirror at the zenith, counts as face 1.
            return Math.Cos(el + ElevationOffset + cameraOffset) >= 0 ? Face.Face1 : Face.Face2;
        }
    }
}
