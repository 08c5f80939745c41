// Stand-in for the framework's mathematics (Alrinor.Scanning.Mathematics): angle conversions, checksums,
// matrices and camera models.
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

    /// <summary>
    /// Checksums: the GeoCom CRC is CRC-16/ARC (the sensor board stand-in checks it the same way); the compressed
    /// scan lines carry CRC-8 (polynomial 0x07) of the block size and CRC-32 (IEEE) of the block.
    /// </summary>
    public static class CRCCalculator
    {
        public static ushort Crc16(byte[] data)
        {
            int crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return (ushort)crc;
        }

        public static byte Crc8(byte[] data)
        {
            int crc = 0;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++) crc = (crc & 0x80) != 0 ? (crc << 1) ^ 0x07 : crc << 1;
            }
            return (byte)crc;
        }

        public static uint Crc32(byte[] buffer, int offset, int length)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(new ReadOnlySpan<byte>(buffer, offset, length));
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

    /// <summary>The fisheye (equidistant) camera model of the external camera: focal length and its rotation on the head.</summary>
    public class VCamera
    {
        public VCamera(double focalLength, double omega, double phi, double kappa)
        {
            FocalLength = focalLength;
            Omega = omega;
            Phi = phi;
            Kappa = kappa;
        }

        /// <summary>Pixels per radian off the axis.</summary>
        public double FocalLength { get; private set; }
        public double Omega { get; private set; }
        public double Phi { get; private set; }
        public double Kappa { get; private set; }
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

    /// <summary>A pinhole camera's interior model, in pixels.</summary>
    public class InteriorOrientation
    {
        public InteriorOrientation(double focalLength, double principalPointX, double principalPointY)
        {
            FocalLength = focalLength;
            PrincipalPointX = principalPointX;
            PrincipalPointY = principalPointY;
        }

        public double FocalLength { get; private set; }
        public double PrincipalPointX { get; private set; }
        public double PrincipalPointY { get; private set; }
    }
}
