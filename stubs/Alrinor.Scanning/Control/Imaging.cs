// Stand-in for the framework's imaging parameters (Alrinor.Scanning.Control).
using System;
using Alrinor.Scanning.Data;

namespace Alrinor.Scanning.Control
{
    public enum ImagingMode { SingleImage = 0, ColorHDR = 1 }

    // Labels of the grabber's switches: distinct.
    public enum ImageWhiteBalance
    {
        None = 0, Custom = 1, DaylightISO7724 = 2, FluorescentLightISO7724 = 3, TungstenIncandescentISO7724 = 4, WhiteLightISO7724 = 5
    }

    /// <summary>Where one image is taken: a direction and face, and its place in the grid of positions.</summary>
    public class ImagePosition
    {
        public ImagePosition(SensorDirection direction, int azimuthPositionId, int elevationPositionId, int index, Face face)
        {
            Direction = direction;
            AzimuthPositionId = azimuthPositionId;
            ElevationPositionId = elevationPositionId;
            Face = face;
        }

        public SensorDirection Direction { get; private set; }
        public Face Face { get; private set; }
        public int AzimuthPositionId { get; private set; }
        public int ElevationPositionId { get; private set; }

        /// <summary>The image's name: its azimuth and elevation position ids.</summary>
        public string Name
        {
            get { return string.Format("Az{0}El{1}", AzimuthPositionId, ElevationPositionId); }
        }
    }

    public class ImagingParameter
    {
        public ImagingParameter(ImagePosition[] positions, BinaryType binaryType, bool compressed, int width, int height, TimeSpan exposure,
            bool tiltCorrected, ImageWhiteBalance whiteBalance, ImagingMode imagingMode)
        {
            Positions = positions;
            Compressed = compressed;
            Width = width;
            Height = height;
            Exposure = exposure;
            WhiteBalance = whiteBalance;
            ImagingMode = imagingMode;
        }

        public ImagePosition[] Positions { get; private set; }
        public ImagingMode ImagingMode { get; private set; }
        public ImageWhiteBalance WhiteBalance { get; private set; }
        public TimeSpan Exposure { get; private set; }
        public bool Compressed { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public class ImagingExtCamParameter
    {
        public ImagingExtCamParameter(ImagePosition[] positions, TimeSpan exposure, bool usePcWizParams)
        {
            Positions = positions;
            Exposure = exposure;
            UsePcWizParams = usePcWizParams;
        }

        public ImagePosition[] Positions { get; private set; }
        public TimeSpan Exposure { get; private set; }
        public bool UsePcWizParams { get; private set; }
    }
}
