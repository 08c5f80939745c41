using System;

namespace Alrinor.Scanning.P20.Kinematic
{
    /// <summary>
    /// Turns instrument-frame directions into levelled ones and back with the instrument's tilt: the tilt's
    /// inclinations along and across the line of sight at its azimuth give the inclinations of the instrument's
    /// x axis (tx) and y axis (ty); levelling turns about y by -tx, then about x by ty. An invalid tilt leaves
    /// directions as they are.
    /// </summary>
    public class RayPointTiltCorrection
    {
        private double cosX = 1, sinX, cosY = 1, sinY;
        private Tilt tilt = Tilt.OutOfRange;

        public RayPointTiltCorrection(KinematicsCorrectionParameters correctionParameters)
        {
            CorrectionParameters = correctionParameters;
        }

        public KinematicsCorrectionParameters CorrectionParameters { get; private set; }

        public Tilt Tilt
        {
            get { return tilt; }
            set
            {
                // A null tilt counts as OutOfRange, which leaves all rotation angles at 0.
                tilt = value ?? Tilt.OutOfRange;
                double tx = 0, ty = 0;
                if (tilt.Valid)
                {
                    // Rotates the inclinations by the tilt's azimuth onto the x and y axes. At
                    // azimuth 0, tx is the longitudinal and ty the cross inclination.
                    tx = tilt.InclinationLongitudinal * Math.Cos(tilt.Azimuth) - tilt.InclinationCross * Math.Sin(tilt.Azimuth);
                    ty = tilt.InclinationLongitudinal * Math.Sin(tilt.Azimuth) + tilt.InclinationCross * Math.Cos(tilt.Azimuth);
                }
                cosX = Math.Cos(tx);
                sinX = Math.Sin(tx);
                cosY = Math.Cos(ty);
                sinY = Math.Sin(ty);
            }
        }

        public void Level(ref double x, ref double y, ref double z)
        {
            // Turns about x by ty first, then about y. Unlevel inverts these steps in reverse
            // order, so the two methods must change together.
            double y1 = y * cosY - z * sinY, z1 = y * sinY + z * cosY;
            double x1 = x * cosX - z1 * sinX;
            z = x * sinX + z1 * cosX;
            x = x1;
            y = y1;
        }

        public void Unlevel(ref double x, ref double y, ref double z)
        {
            // Undoes the turn about y first, then the turn about x.
            double x1 = x * cosX + z * sinX, z1 = -x * sinX + z * cosX;
            z = -y * sinY + z1 * cosY;
            y = y * cosY + z1 * sinY;
            x = x1;
        }
    }
}
