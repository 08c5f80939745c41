using System;
using Alrinor.Scanning.Mathematics;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.P20.Kinematic
{
    /// <summary>
    /// A scan worker's kinematics over the aligned line vectors (KinBufferElements floats apart): decodes line
    /// bodies (SensorStreamFormat), corrects points with the calibration and the tilt (in place), filters ranges
    /// and compresses lines. A range of 0 is a point without return.
    /// </summary>
    public class RayStreamingKinematic : IDisposable
    {
        /// <summary>Floats per vector: at least elevations * returns + 30, a multiple of 4.</summary>
        public const int KinBufferElements = 65536;

        /// <summary>The range finder's amplitude at full scale.</summary>
        public const float AmplitudeFullScale = 2047;

        // The WFD modes (QualityType's Precise values in order): I integrating, S sampling, F fast.
        private const string ModeKinds = "IIIISSSSIISSSIISFIIIIIIIIIIFFFFFFFFFF";
        /// <summary>
        /// An angle step of 2pi/2^24 is about 3.7e-7 rad. A 3-byte range reaches about 167.8 m at
        /// 0.01 mm, or 671 m at 0.04 mm.
        /// </summary>
        private const double AngleUnit = 2 * Math.PI / (1 << 24), RangeUnit = 1e-5, LongRangeUnit = 4e-5;

        public RayStreamingKinematic(KinematicsCorrectionParameters correctionParameters, RayPointTiltCorrection tiltModule)
        {
            CorrectionParameters = correctionParameters;
            TiltModule = tiltModule;
        }

        public RayPointTiltCorrection TiltModule { get; private set; }

        public KinematicsCorrectionParameters CorrectionParameters { get; private set; }

        public void Dispose()
        {
        }

        /// <summary>Reads cos az, sin az, cos el, sin el (motor angles) and range from vectors 0-4; writes the corrected, levelled x, y, z into vectors 0-2.</summary>
        public unsafe void LaserForwardAndTiltCorrection(int count, float* xyzIn, float* xyzOut)
        {
            const int k = KinBufferElements;
            // The offset's cosine and sine are computed once per line. Those of el + offset come
            // from angle addition on the buffer's values.
            double cosOffset = Math.Cos(CorrectionParameters.ElevationOffset), sinOffset = Math.Sin(CorrectionParameters.ElevationOffset);
            for (int i = 0; i < count; i++)
            {
                double cosAz = xyzIn[i], sinAz = xyzIn[k + i], cosEl = xyzIn[2 * k + i], sinEl = xyzIn[3 * k + i], range = xyzIn[4 * k + i];
                double cosMirror = cosEl * cosOffset - sinEl * sinOffset;
                double x = cosMirror * cosAz, y = cosMirror * sinAz, z = sinEl * cosOffset + cosEl * sinOffset;
                TiltModule.Level(ref x, ref y, ref z);
                // A range of 0 (no return) stays 0, so the point lands at the origin rather than
                // at the range offset.
                range = range > 0 ? range + CorrectionParameters.RangeOffset : 0;
                xyzOut[i] = (float)(x * range);
                xyzOut[k + i] = (float)(y * range);
                xyzOut[2 * k + i] = (float)(z * range);
            }
        }

        /// <summary>x, y, z in vectors 0-2 into azimuth [0, 2pi), elevation [-pi/2, pi/2] and range, in place.</summary>
        public unsafe void Cartesian2Polar(int count, float* xyz)
        {
            const int k = KinBufferElements;
            for (int i = 0; i < count; i++)
            {
                // All three values are read before any write, because the output overwrites the
                // input in place.
                double x = xyz[i], y = xyz[k + i], z = xyz[2 * k + i], horizontal = Math.Sqrt(x * x + y * y);
                xyz[i] = (float)AngleHelper.ConvertToUnsignedRadian(Math.Atan2(y, x));
                xyz[k + i] = (float)Math.Atan2(z, horizontal);
                xyz[2 * k + i] = (float)Math.Sqrt(horizontal * horizontal + z * z);
            }
        }

        /// <summary>The range finder's amplitudes as intensities in [0, 1].</summary>
        public unsafe void AdjustIntensity(int count, float* intensityIn, float* intensityOut)
        {
            // Amplitudes of 2047 and above become 1; negative amplitudes become 0.
            for (int i = 0; i < count; i++) intensityOut[i] = Math.Min(1f, Math.Max(0f, intensityIn[i] / AmplitudeFullScale));
        }

        /// <summary>Points outside [minRange, maxRange] lose their return.</summary>
        public unsafe void LimiterRangeFilter(int count, float* range, float* intensity, float minRange, float maxRange)
        {
            for (int i = 0; i < count; i++)
            {
                // Points already without a return (range 0) are left as they are.
                if (range[i] > 0 && (range[i] < minRange || range[i] > maxRange))
                {
                    range[i] = 0;
                    intensity[i] = 0;
                }
            }
        }

        /// <summary>
        /// A point keeps its range when the same point of the previous or next line lies within the threshold of
        /// the quality's noise (plus 1 % of the range); an isolated point (a spike or mixed pixel) loses its return.
        /// </summary>
        public unsafe void TraceRangeFilter(int count, QualityType qualityType, float* previousRange, float* range, float* nextRange, float* filteredRange)
        {
            // The quality type's numeric value indexes ModeKinds, so it must be less than the
            // string's length.
            char kind = ModeKinds[(int)qualityType];
            // For example, sampling mode (S) at range 20 gives a threshold of 0.05 + 0.2 = 0.25.
            float noise = kind == 'I' ? 0.02f : kind == 'S' ? 0.05f : 0.10f;
            for (int i = 0; i < count; i++)
            {
                float threshold = noise + 0.01f * range[i];
                bool kept = Math.Abs(range[i] - previousRange[i]) <= threshold || Math.Abs(range[i] - nextRange[i]) <= threshold;
                filteredRange[i] = kept ? range[i] : 0;
            }
        }

        /// <summary>A trigonometric line body into 8 vectors: cos az, sin az, cos el, sin el, range, intensity, status, extended status.</summary>
        public static unsafe void DecodeSensorStreamBody(int numElevations, int numReturns, byte* body, float* firstVector)
        {
            int n = numElevations * numReturns;
            uint* source = (uint*)body, destination = (uint*)firstVector;
            // Copied as raw 32-bit words, so floats and status bits pass unchanged. Each packed
            // plane of n values lands in its own vector.
            for (int plane = 0; plane < SensorStreamFormat.BodyPlanes; plane++)
                for (int i = 0; i < n; i++) destination[plane * KinBufferElements + i] = source[plane * n + i];
        }

        /// <summary>A line body into 6 vectors: azimuth, elevation (motor angles, [0, 2pi)), range, intensity, status, extended status.</summary>
        public static unsafe void DecodeSensorStreamBodyToAngles(int numElevations, int numReturns, bool trigonometric, byte* body, float* firstVector)
        {
            const int k = KinBufferElements;
            int n = numElevations * numReturns;
            // The body holds either four float planes (cos and sin of az and el) or two double
            // planes (az and el). Both take 16n bytes.
            float* trig = (float*)body;
            double* angles = (double*)body;
            for (int i = 0; i < n; i++)
            {
                // atan2(sin, cos) is wrapped into [0, 2pi).
                firstVector[i] = (float)(trigonometric ? AngleHelper.ConvertToUnsignedRadian(Math.Atan2(trig[n + i], trig[i])) : angles[i]);
                firstVector[k + i] = (float)(trigonometric ? AngleHelper.ConvertToUnsignedRadian(Math.Atan2(trig[3 * n + i], trig[2 * n + i])) : angles[n + i]);
            }
            // In either layout, range, intensity, status and extended status start at word 4n and
            // go to vectors 2 to 5.
            uint* source = (uint*)body + 4 * n, destination = (uint*)firstVector + 2 * k;
            for (int plane = 0; plane < 4; plane++)
                for (int i = 0; i < n; i++) destination[plane * k + i] = source[plane * n + i];
        }

        /// <summary>
        /// Corrected points in 11 bytes: azimuth and elevation + pi in 2pi/2^24, range in 0.01 mm (24 bits), intensity
        /// in 1/65535; a point without return has range 0 (and with detailedInvalidPoints keeps its angles).
        /// </summary>
        public static unsafe byte* CompressLineBody(int numElevations, int numReturns, bool detailedInvalidPoints, float* az, float* el, float* range,
            float* intensity, uint* status, uint* statusExt, byte* destination)
        {
            return Compress(numElevations * numReturns, detailedInvalidPoints, false, RangeUnit, az, el, range, intensity, status, destination);
        }

        /// <summary>As CompressLineBody, the range in 0.04 mm for the long-range scanner.</summary>
        public static unsafe byte* CompressLineBodyLongRange(int numElevations, int numReturns, bool detailedInvalidPoints, float* az, float* el, float* range,
            float* intensity, uint* status, uint* statusExt, byte* destination)
        {
            return Compress(numElevations * numReturns, detailedInvalidPoints, false, LongRangeUnit, az, el, range, intensity, status, destination);
        }

        /// <summary>Raw points (motor angles) in 11 bytes: azimuth and elevation in 2pi/2^24, range in 0.01 mm, amplitude; no return: range 0.</summary>
        public static unsafe byte* CompressLineBodyHighRes(int numElevations, int numReturns, float* az, float* el, float* range, float* intensity,
            uint* status, uint* statusExt, byte* destination)
        {
            return Compress(numElevations * numReturns, true, true, RangeUnit, az, el, range, intensity, status, destination);
        }

        /// <summary>As CompressLineBodyHighRes, the range in 0.04 mm.</summary>
        public static unsafe byte* CompressLineBodyHighResLongRange(int numElevations, int numReturns, float* az, float* el, float* range, float* intensity,
            uint* status, uint* statusExt, byte* destination)
        {
            return Compress(numElevations * numReturns, true, true, LongRangeUnit, az, el, range, intensity, status, destination);
        }

        /// <summary>The points' records: levelled elevations are written + pi, raw ones as they are; intensities in 1/65535, raw amplitudes as they are.</summary>
        private static unsafe byte* Compress(int count, bool keepAnglesOfInvalidPoints, bool raw, double rangeUnit, float* az, float* el, float* range,
            float* intensity, uint* status, byte* destination)
        {
            // Levelled elevations in [-pi/2, pi/2] are shifted by pi so the unsigned 24-bit field
            // can hold them.
            double elevationShift = raw ? 0 : Math.PI, intensityScale = raw ? 1 : 65535;
            for (int i = 0; i < count; i++)
            {
                // Valid means a positive range and status bit 0 clear.
                bool valid = range[i] > 0 && (status[i] & 1) == 0;
                bool angles = valid || keepAnglesOfInvalidPoints;
                // Each record is 3 + 3 + 3 + 2 = 11 bytes. Angles of invalid points are written as
                // 0 unless kept.
                destination = Write(destination, angles ? Math.Round(AngleHelper.ConvertToUnsignedRadian(az[i]) / AngleUnit) : 0, 3);
                destination = Write(destination, angles ? Math.Round((el[i] + elevationShift) / AngleUnit) : 0, 3);
                destination = Write(destination, valid ? Math.Round(range[i] / rangeUnit) : 0, 3);
                // An intensity of 1 becomes 65535. Raw amplitudes up to 2047 fit the 2 bytes
                // unchanged.
                destination = Write(destination, valid ? Math.Round(intensity[i] * intensityScale) : 0, 2);
            }
            return destination;
        }

        private static unsafe byte* Write(byte* destination, double value, int bytes)
        {
            // Clamped to [0, 2^(8*bytes) - 1] so large values saturate instead of wrapping. For
            // example, 200 m at 0.01 mm becomes 16777215.
            ulong bits = (ulong)Math.Min(Math.Max(value, 0), (1UL << (8 * bytes)) - 1);
            // Written little-endian, low byte first.
            for (int i = 0; i < bytes; i++) *destination++ = (byte)(bits >> (8 * i));
            return destination;
        }
    }
}
