// Stand-in for the framework's data types (Alrinor.Scanning.Data, and the image container of Alrinor.Scanning):
// binary and image types, textures, scan-line and image containers.
using System;
using System.IO;
using Alrinor.Scanning.Mathematics;

namespace Alrinor.Scanning
{
    /// <summary>One image of an imaging job: its encoded data, where it was taken and how.</summary>
    public interface IImageContainer
    {
        Data.BinaryType BinaryDataType { get; }
        Stream ProcessedDataStream { get; }
        int Width { get; }
        int Height { get; }
        int ImageIndex { get; set; }
        string Name { get; set; }
        SensorDirection Center { get; set; }
        Face Face { get; set; }
        TimeSpan ExposureTime { get; set; }
    }
}

namespace Alrinor.Scanning.Data
{
    public enum BinaryType
    {
        RawScan = 0, RawScanWithOriInterlaceElevation = 1, PreProcessedRangeScan = 2, ProfileScan = 3,
        Bitmap = 10, Jpeg = 11, Jpegsf = 12, Jpegsfi = 13, ClassificationMaps = 14,
        CompressedBayer = 20, Compressed10BitBayer = 21, CompressedVcamSYUV = 22, Compressed10BitVcamSYUV = 23
    }

    // SDR/HDR are the grabber's names for the 8-bit and 12-bit images.
    public enum ImageType
    {
        Uncompressed = 0, Compressed = 1, ImageUncompressed12Bit = 2, ImageCompressed12Bit = 3, ExtCam = 4,
        SDR = Uncompressed, SDR_Compressed = Compressed, HDR = ImageUncompressed12Bit, HDR_Compressed = ImageCompressed12Bit
    }

    /// <summary>
    /// An image in one byte array: PaddingBefore bytes (paddingLeft + paddingTop, e.g. room for a BMP header), the pixels
    /// row after row, PaddingAfter bytes (none). Samples: U8 one byte; U12 16-bit little-endian; RGB bytes in BMP order
    /// (blue, green, red); RGBA16 and R16G16B16A16 16-bit little-endian red, green, blue, alpha.
    /// </summary>
    public class Texture
    {
        public enum Format { U8 = 0, U12 = 1, RGB = 2, RGBA16 = 3, R16G16B16A16 = 4 }

        private static readonly int[] BytesPerPixel = { 1, 2, 3, 8, 8 };

        public Texture(Format format, int width, int height, int paddingLeft, int paddingTop)
        {
            TextureFormat = format;
            Width = width;
            Height = height;
            PaddingBefore = paddingLeft + paddingTop;
            PixelStorage = new byte[PaddingBefore + width * height * BytesPerPixel[(int)format] + PaddingAfter];
        }

        public Format TextureFormat { get; private set; }
        public byte[] PixelStorage { get; private set; }
        public int PaddingBefore { get; private set; }
        public int PaddingAfter { get { return 0; } }
        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    public interface IScanLineContainer
    {
        System.IO.Stream ProcessedDataStream { get; }

        int LineTimeIndex { get; }

        int LineSpatialIndex { get; }

        Measurement.IDecompressedLine PreviewScanLine { get; }
    }

    public interface IImageContainerWithPinholeModel : IImageContainer, IDisposable
    {
        InteriorOrientation InternalOri { get; }
        ExteriorOrientation ExternalOri { get; }
    }

    public interface IImageContainerWithFisheyeModel : IImageContainer
    {
        VCamera VCamera { get; }
        Matrix RKin { get; }
        bool IsCamOriCalib { get; }
    }
}
