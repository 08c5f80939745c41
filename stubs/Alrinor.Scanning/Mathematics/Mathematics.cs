// Stand-in for the framework's mathematics (Alrinor.Scanning.Mathematics): angle conversions, checksums,
// matrices and camera models. CRCCalculator is declared here; the sensor area's developer fills it.
using System;

namespace Alrinor.Scanning.Mathematics
{
    public static class AngleFunctions
    {
        private const double ArcSecPerRadian = 180 * 3600 / Math.PI;

        public static double Deg2Rad(double degree) { return degree * Math.PI / 180; }

        public static double ArcSec2Rad(double arcSec) { return arcSec / ArcSecPerRadian; }

        public static double Rad2ArcSec(double radian) { return radian * ArcSecPerRadian; }
    }

    public static class AngleHelper
    {
        /// <summary>Normalised to [0, 2pi).</summary>
        public static double ConvertToUnsignedRadian(double radian)
        {
            double r = radian % (2 * Math.PI);
            return r < 0 ? r + 2 * Math.PI : r;
        }

        /// <summary>How far <paramref name="actual"/> still has to turn in the positive direction to reach <paramref name="expected"/>, in [0, 2pi).</summary>
        public static double RadianDiffInPosRotDir(double expected, double actual)
        {
            return ConvertToUnsignedRadian(expected - actual);
        }
    }

    public static class CRCCalculator
    {
        /// <summary>The sensor board's GeoCom CRC.</summary>
        public static ushort Crc16(byte[] data)
        {
            throw new NotImplementedException(); // the sensor area's developer fills this
        }

        public static byte Crc8(byte[] data)
        {
            throw new NotImplementedException(); // the sensor area's developer fills this
        }

        public static uint Crc32(byte[] buffer, int offset, int length)
        {
            throw new NotImplementedException(); // the sensor area's developer fills this
        }
    }

    public class Matrix
    {
        private readonly double[,] values;

        public Matrix(double[,] values)
        {
            this.values = values;
        }

        public double this[int row, int column] { get { return values[row, column]; } }
    }

    /// <summary>The fisheye camera model of the external camera.</summary>
    public class VCamera
    {
    }

    /// <summary>A pinhole camera's position and rotation.</summary>
    public class ExteriorOrientation
    {
        public ExteriorOrientation(double locationEasting, double locationNorthing, double locationHeight, double rotationOmega, double rotationPhi,
            double rotationKappa)
        {
            LocationEasting = locationEasting;
            LocationNorthing = locationNorthing;
            LocationHeight = locationHeight;
            RotationOmega = rotationOmega;
            RotationPhi = rotationPhi;
            RotationKappa = rotationKappa;
        }

        public double LocationEasting { get; private set; }
        public double LocationNorthing { get; private set; }
        public double LocationHeight { get; private set; }
        public double RotationOmega { get; private set; }
        public double RotationPhi { get; private set; }
        public double RotationKappa { get; private set; }
    }

    /// <summary>A pinhole camera's interior model.</summary>
    public class InteriorOrientation
    {
    }
}
