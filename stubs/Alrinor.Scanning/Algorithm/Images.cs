// Stand-in for the framework's image algorithms (Alrinor.Scanning.Algorithm): the BMP header and the JPEG-XR
// codec, which hands the encoding on to jxrlib's encoder (Debian package libjxr-tools).
using System;
using System.Diagnostics;
using System.IO;
using Alrinor.Scanning.Data;

namespace Alrinor.Scanning.Algorithm
{
    public static class ImageUtils
    {
        public const int BmpHeaderSize = 54;

        /// <summary>The pixels' size, rows padded to 4 bytes.</summary>
        public static int BmpImageSize(int width, int height, int bitsPerPixel)
        {
            return (width * bitsPerPixel + 31) / 32 * 4 * Math.Abs(height);
        }

        /// <summary>
        /// Writes a BMP file header and BITMAPINFOHEADER (54 bytes) at offset 0; the pixels follow, rows padded to
        /// 4 bytes. A negative height means top-down rows.
        /// </summary>
        public static void FillBmpHeader(byte[] buffer, int width, int height, int bitsPerPixel)
        {
            int imageSize = BmpImageSize(width, height, bitsPerPixel);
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

    /// <summary>
    /// The shared JPEG-XR encoder (quality 0.9; RGB and RGBA16 textures, alpha dropped); DisposeInstance drops it (image
    /// containers call it from their finalizer).
    /// </summary>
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
            bool wide = source.TextureFormat == Texture.Format.RGBA16;
            string name = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), pnm = name + ".pnm", jxr = name + ".jxr";
            try
            {
                var header = System.Text.Encoding.ASCII.GetBytes(string.Format("P6\n{0} {1}\n{2}\n", source.Width, source.Height, wide ? 65535 : 255));
                var pixels = new byte[header.Length + source.Width * source.Height * (wide ? 6 : 3)];
                header.CopyTo(pixels, 0);
                for (int i = 0, at = header.Length; i < source.Width * source.Height * 3; i++)
                {
                    int channel = i % 3, pixel = source.PaddingBefore + i / 3 * (wide ? 8 : 3);
                    if (!wide) pixels[at++] = source.PixelStorage[pixel + 2 - channel];
                    else
                    {
                        pixels[at++] = source.PixelStorage[pixel + channel * 2];
                        pixels[at++] = source.PixelStorage[pixel + channel * 2 + 1];
                    }
                }
                File.WriteAllBytes(pnm, pixels);
                using (var encoder = Process.Start(new ProcessStartInfo("JxrEncApp", "-q 0.9 -i " + pnm + " -o " + jxr) { UseShellExecute = false, RedirectStandardOutput = true }))
                {
                    encoder.StandardOutput.ReadToEnd();
                    encoder.WaitForExit();
                    if (encoder.ExitCode != 0) throw new InvalidOperationException("JxrEncApp failed: " + encoder.ExitCode);
                }
                byte[] encoded = File.ReadAllBytes(jxr);
                encoded.CopyTo(destination, 0);
                encodedBytes = encoded.Length;
            }
            finally
            {
                File.Delete(pnm);
                File.Delete(jxr);
            }
        }
    }
}
