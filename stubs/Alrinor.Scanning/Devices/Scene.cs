// Stand-in for the world the scanner measures: the inside of a box-shaped room around the instrument, shared by
// the sensor-board stand-in (single distances) and the PCIe stream stand-in (scan lines). Coordinates in metres,
// levelled, origin at the scanner's centre: x towards azimuth 0, y towards azimuth 90 degrees, z up.
using System;

namespace Alrinor.Scanning.Devices
{
    public class Scene
    {
        public const double WallXMin = -4.0, WallXMax = 6.0, WallYMin = -3.0, WallYMax = 5.0, Floor = -1.5, Ceiling = 2.5;

        // An open door in the wall at x = 6: no return through it.
        public const double DoorYMin = 1.0, DoorYMax = 2.0, DoorTop = 0.5;

        // A nadir object (when attached): a disc of this radius just below the scanner's centre.
        public const double NadirDepth = 0.044, NadirRadius = 0.05;

        /// <summary>Whether a nadir object is attached below the scanner.</summary>
        public bool NadirObject { get; set; }

        /// <summary>
        /// The range [m] along the unit direction (x, y, z), 0 when nothing returns; the intensity is the
        /// range finder's amplitude (0..2047 counts) from the surface's reflectivity and the angle of incidence.
        /// </summary>
        public double Range(double x, double y, double z, out double intensity)
        {
            intensity = 0;
            if (NadirObject && z < 0)
            {
                double t = NadirDepth / -z;
                if (t * Math.Sqrt(x * x + y * y) <= NadirRadius)
                {
                    intensity = 2047 * 0.9 * -z;
                    return t;
                }
            }
            double range = double.MaxValue, reflectivity = 0, cosine = 0;
            Hit(x, WallXMin, WallXMax, 0.6, ref range, ref reflectivity, ref cosine);
            Hit(y, WallYMin, WallYMax, 0.5, ref range, ref reflectivity, ref cosine);
            Hit(z, Floor, Ceiling, z < 0 ? 0.3 : 0.8, ref range, ref reflectivity, ref cosine);   // floor, ceiling
            if (x > 0 && range == WallXMax / x && range * y >= DoorYMin && range * y <= DoorYMax && range * z <= DoorTop) return 0;
            intensity = 2047 * reflectivity * cosine;
            return range;
        }

        /// <summary>Where the ray along one axis component meets the lower or upper plane, if nearer.</summary>
        private static void Hit(double component, double lower, double upper, double planeReflectivity, ref double range, ref double reflectivity, ref double cosine)
        {
            if (component == 0) return;
            double t = (component > 0 ? upper : lower) / component;
            if (t >= range) return;
            range = t;
            reflectivity = planeReflectivity;
            cosine = Math.Abs(component);
        }
    }
}
