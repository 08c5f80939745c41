// Stand-in for the framework's image algorithms (Alrinor.Scanning.Algorithm): the BMP header and the JPEG-XR
// codec. The codec's encoder is declared here; the imaging area's developer fills it.
using System;
using Alrinor.Scanning.Data;

namespace Alrinor.Scanning.Algorithm
{
    public static class ImageUtils
    {
        public const int BmpHeaderSize = 54;

        /// <summary>
        /// Writes a BMP file header and BITMAPINFOHEADER (54 bytes) at offset 0; the pixels follow, rows padded to
        /// 4 bytes. A negative height means top-down rows.
        /// </summary>
        public static void FillBmpHeader(byte[] buffer, int width, int height, int bitsPerPixel)
        {
            int imageSize = (width * bitsPerPixel + 31) / 32 * 4 * Math.Abs(height);
            Array.Clear(buffer, 0, BmpHeaderSize);
            buffer[0] = (byte)'B';
            buffer[1] = (byte)'M';
            Put(buffer, 2, BmpHeaderSize + imageSize);
            Put(buffer, 10, BmpHeaderSize);
            Put(buffer, 14, 40);
            Put(buffer, 18, width);
            Put(buffer, 22, height);
            buffer[26] = 1;
            buffer[28] = (byte)bitsPerPixel;
            Put(buffer, 34, imageSize);
        }

        private static void Put(byte[] buffer, int offset, int value)
        {
            BitConverter.GetBytes(value).CopyTo(buffer, offset);
        }
    }

    /// <summary>The shared JPEG-XR encoder; DisposeInstance drops it (image containers call it from their finalizer).</summary>
    public class JpegXRCodec
    {
        private static readonly object Sync = new object();
        private static JpegXRCodec instance;

        public static JpegXRCodec GetInstance()
        {
            lock (Sync) return instance ?? (instance = new JpegXRCodec());
        }

        public static void DisposeInstance()
        {
            lock (Sync) instance = null;
        }

        public void EncodeThreadSafe(Texture source, byte[] destination, out int encodedBytes)
        {
            throw new NotImplementedException(); // the imaging area's developer fills this
        }
    }
}
