// Stand-in for the framework's bitmap image (Alrinor.Scanning.Measurement): a whole 24-bit BMP file in memory.
using Alrinor.Scanning.Algorithm;

namespace Alrinor.Scanning.Measurement
{
    public class BitmapImage
    {
        /// <summary>A negative height means top-down rows.</summary>
        public BitmapImage(int width, int height)
        {
            BitmapArray = new byte[ImageUtils.BmpHeaderSize + ImageUtils.BmpImageSize(width, height, 24)];
            ImageUtils.FillBmpHeader(BitmapArray, width, height, 24);
        }

        public byte[] BitmapArray { get; private set; }
    }
}
