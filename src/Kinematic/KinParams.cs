using System.IO;

namespace Alrinor.Scanning.P20.Kinematic
{
    /// <summary>
    /// The kinematic calibration of a P20 head, kept in kinParams.bin: the elevation index error (its value at the
    /// reference temperature and its change per degree), the range offset, the camera's axis relative to the
    /// laser's, and the custom white balance of the internal camera.
    /// </summary>
    public class KinParams
    {
        /// <summary>
        /// Written first in kinParams.bin. Reading refuses a file with any other value, so a change
        /// of layout needs a new value here.
        /// </summary>
        private const int FileVersion = 1;

        /// <summary>
        /// The nominal head: all offsets 0, reference temperature 20 degC, and white balance gains
        /// of 1, which leave colours unchanged.
        /// </summary>
        public KinParams()
        {
            ReferenceTemperature = 20;
            WBCustomRed = WBCustomGreen = WBCustomBlue = 1;
        }

        /// <summary>The elevation index error at the reference temperature [rad]: the mirror stands this much above the elevation motor's angle.</summary>
        public double ElevationOffset { get; set; }

        /// <summary>The change of the elevation index error per degree [rad/degC].</summary>
        public double ElevationOffsetPerDegree { get; set; }

        /// <summary>[degC]</summary>
        public double ReferenceTemperature { get; set; }

        /// <summary>What the range finder measures short [m].</summary>
        public double RangeOffset { get; set; }

        /// <summary>How far the camera's axis looks ahead of the laser's in elevation [rad].</summary>
        public double CameraOffset { get; set; }

        public double WBCustomRed { get; set; }

        public double WBCustomGreen { get; set; }

        public double WBCustomBlue { get; set; }

        /// <summary>
        /// The file holds the Int32 version, then eight doubles in the order below. A shorter file
        /// throws EndOfStreamException.
        /// </summary>
        public static KinParams ReadParamsFromFile(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                if (reader.ReadInt32() != FileVersion) throw new InvalidDataException("Unknown kinematic parameter file " + path);
                return new KinParams
                {
                    ElevationOffset = reader.ReadDouble(),
                    ElevationOffsetPerDegree = reader.ReadDouble(),
                    ReferenceTemperature = reader.ReadDouble(),
                    RangeOffset = reader.ReadDouble(),
                    CameraOffset = reader.ReadDouble(),
                    WBCustomRed = reader.ReadDouble(),
                    WBCustomGreen = reader.ReadDouble(),
                    WBCustomBlue = reader.ReadDouble(),
                };
            }
        }

        /// <summary>
        /// Writes in exactly the order ReadParamsFromFile reads, so the two lists must change
        /// together. An existing file is overwritten.
        /// </summary>
        public static void WriteParamsToFile(KinParams kinParams, string path)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(FileVersion);
                foreach (double value in new[] { kinParams.ElevationOffset, kinParams.ElevationOffsetPerDegree, kinParams.ReferenceTemperature,
                    kinParams.RangeOffset, kinParams.CameraOffset, kinParams.WBCustomRed, kinParams.WBCustomGreen, kinParams.WBCustomBlue })
                    writer.Write(value);
            }
        }
    }
}
