// Stand-in for the framework's bitmap image (Alrinor.Scanning.Measurement): a whole 24-bit BMP file in memory.
using Alrinor.Scanning.Algorithm;

namespace Alrinor.Scanning.Measurement
{
    public class BitmapImage
    {
        /// <summary>A negative height means top-down rows.</summary>
        public BitmapImage(int width, int height)
        {
            int size = ImageUtils.BmpHeaderSize + (width * 24 + 31) / 32 * 4 * System.Math.Abs(height);
            BitmapArray = new byte[size];
            ImageUtils.FillBmpHeader(BitmapArray, width, height, 24);
        }

        public byte[] BitmapArray { get; private set; }
    }
}
