using System;
using System.Collections.Generic;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Mathematics;

namespace Alrinor.Scanning.P20.Kinematic
{
    /// <summary>
    /// The internal camera's part of the kinematic module: where images are taken, the camera's pinhole model, and
    /// turning a raw RGGB Bayer image into a lens-corrected colour image.
    /// </summary>
    public partial class P20KinModuleThreadSafe
    {
        /// <summary>The head's azimuth positions for images; the camera's nominal field of view (square) and radial distortion.</summary>
        public const int CameraAzimuthPositions = 26;
        /// <summary>
        /// The pinhole focal length is width / 2 / tan(8.5 degrees), about 3346 pixels for an image
        /// 1000 pixels wide.
        /// </summary>
        public static readonly double CameraFieldOfView = 17 * Math.PI / 180;
        /// <summary>
        /// A normalized radius r is sampled at r * (1 + k * r^2), with k = -0.5.
        /// </summary>
        public const double CameraLensDistortion = -0.5;

        /// <summary>
        /// The image positions whose field of view meets the window: azimuths in 26 steps round the circle, elevations in
        /// the same steps from the nadir to the zenith (ids from 0 at the lowest row).
        /// </summary>
        public ImagePosition[] GetImagePositions(SensorWindow window)
        {
            // The step is 2pi/26, about 13.85 degrees. The window's elevation band is its centre
            // plus or minus half its height.
            double step = 2 * Math.PI / CameraAzimuthPositions, bottom = window.Center.El - window.DeltaEl / 2, top = window.Center.El + window.DeltaEl / 2;
            var azimuthSpan = AngleSpan.FromCenterAndSpan(Angle.FromRadian(window.Center.Az), Angle.FromRadian(window.DeltaAz));
            // rows = floor(6.5) = 6, so rows run from -6 to 6: 13 rows covering about -83 to +83
            // degrees.
            int rows = (int)(Math.PI / 2 / step);
            var positions = new List<ImagePosition>();
            for (int row = -rows; row <= rows; row++)
            {
                // Skips rows whose field of view lies wholly below or wholly above the window.
                if (row * step + CameraFieldOfView / 2 < bottom || row * step - CameraFieldOfView / 2 > top) continue;
                for (int column = 0; column < CameraAzimuthPositions; column++)
                {
                    // Overlap is tested on the circle, so a window across azimuth 0 still meets
                    // columns on both sides of it.
                    if (!AngleSpan.HasCircleOverlap(azimuthSpan, AngleSpan.FromCenterAndSpan(Angle.FromRadian(column * step), Angle.FromRadian(CameraFieldOfView)))) continue;
                    var direction = new SensorDirection(column * step, row * step);
                    // The row is shifted by rows so the lowest row is 0. The id is the running
                    // count, which keeps ids dense and unique.
                    positions.Add(new ImagePosition(direction, column, row + rows, positions.Count, Face.Face1));
                }
            }
            return positions.ToArray();
        }

        /// <summary>
        /// The pinhole model of an image centred on <paramref name="center"/>: the camera at the scanner's origin, looking
        /// along the direction (x right, y up, looking along -z; rotations omega, phi, kappa about x, y, z), upside down in
        /// face 2; the focal length [pixels] of the field of view, the principal point in the middle.
        /// </summary>
        public Tuple<ExteriorOrientation, InteriorOrientation> CameraPinholeModel(SensorDirection center, Face face, int width, int height)
        {
            // flip negates the camera's x axis in face 2, turning the image upside down.
            double ca = Math.Cos(center.Az), sa = Math.Sin(center.Az), ce = Math.Cos(center.El), se = Math.Sin(center.El), flip = face == Face.Face1 ? 1 : -1;
            // Only the matrix elements the three angles need: omega uses r12 and r22, phi uses
            // r02, and kappa uses r01 and r00.
            double r00 = flip * sa, r01 = -flip * se * ca, r02 = -ce * ca, r12 = -ce * sa, r22 = -se;
            var exterior = new ExteriorOrientation(0, 0, 0, Math.Atan2(-r12, r22), Math.Asin(r02), Math.Atan2(-r01, r00));
            // Same focal length as the rectification uses. The principal point sits at the image
            // centre in pixels.
            return Tuple.Create(exterior, new InteriorOrientation(width / 2.0 / Math.Tan(CameraFieldOfView / 2), width / 2.0, height / 2.0));
        }

        /// <summary>
        /// Debayers the raw RGGB image (U8 or U12) into the colour texture (RGB or RGBA16) after its padding, bilinearly,
        /// and with <paramref name="rectify"/> removes the lens's radial distortion.
        /// </summary>
        public void ImageDebayeringAndRectification(Texture destination, Texture source, bool rectify)
        {
            int width = source.Width, height = source.Height;
            // A U12 sample takes two little-endian bytes, a U8 sample one byte.
            bool wide = source.TextureFormat == Texture.Format.U12;
            var rgb = new int[width * height * 3];
            var count = new int[3];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int at = (y * width + x) * 3;
                    count[0] = count[1] = count[2] = 0;
                    for (int v = Math.Max(0, y - 1); v <= Math.Min(height - 1, y + 1); v++)
                    {
                        for (int u = Math.Max(0, x - 1); u <= Math.Min(width - 1, x + 1); u++)
                        {
                            // RGGB layout: even row and even column is red (0), mixed parity is
                            // green (1), and odd row and odd column is blue (2).
                            int channel = (v & 1) + (u & 1), sample = source.PaddingBefore + (v * width + u) * (wide ? 2 : 1);
                            rgb[at + channel] += wide ? source.PixelStorage[sample] | source.PixelStorage[sample + 1] << 8 : source.PixelStorage[sample];
                            count[channel]++;
                        }
                    }
                    // Every neighbourhood holds each colour at least once, even the 2x2 ones at
                    // corners, so count is never 0. This needs an image at least 2 by 2.
                    for (int channel = 0; channel < 3; channel++) rgb[at + channel] /= count[channel];
                }
            }
            double focal = width / 2.0 / Math.Tan(CameraFieldOfView / 2);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double sx = x, sy = y;
                    if (rectify)
                    {
                        // Normalized coordinates of pixel centres. With k = -0.5, u = 0.4 is
                        // sampled at 0.4 * 0.92 = 0.368.
                        double u = (x + 0.5 - width / 2.0) / focal, v = (y + 0.5 - height / 2.0) / focal, scale = 1 + CameraLensDistortion * (u * u + v * v);
                        // Clamped to the image so the bilinear lookup stays inside it.
                        sx = Math.Min(width - 1, Math.Max(0, u * scale * focal + width / 2.0 - 0.5));
                        sy = Math.Min(height - 1, Math.Max(0, v * scale * focal + height / 2.0 - 0.5));
                    }
                    // Capping x0 at width - 2 keeps x0 + 1 in the image. At the last column fx
                    // becomes 1 and picks that column.
                    int x0 = Math.Min((int)sx, width - 2), y0 = Math.Min((int)sy, height - 2);
                    double fx = sx - x0, fy = sy - y0;
                    for (int channel = 0; channel < 3; channel++)
                    {
                        int at = (y0 * width + x0) * 3 + channel, row = width * 3;
                        double value = (rgb[at] * (1 - fx) + rgb[at + 3] * fx) * (1 - fy) + (rgb[at + row] * (1 - fx) + rgb[at + row + 3] * fx) * fy;
                        // U12 values from 0 to 4095 are scaled by 16 into the 16-bit range, so
                        // 4095 becomes 65520.
                        SetSample(destination, y * width + x, channel, wide ? value * 16 : value);
                    }
                    // RGBA16 alpha is always opaque.
                    if (wide) SetSample(destination, y * width + x, 3, 65535);
                }
            }
        }

        /// <summary>Multiplies each pixel's red, green and blue by the 3x3 matrix; source and destination may be one texture.</summary>
        public void ImageColorCorrection(Texture destination, Texture source, Matrix colorMatrix)
        {
            // All three channels are read before any is written, which is why destination may be
            // the source texture.
            var pixel = new double[3];
            for (int i = 0; i < source.Width * source.Height; i++)
            {
                for (int channel = 0; channel < 3; channel++) pixel[channel] = GetSample(source, i, channel);
                for (int channel = 0; channel < 3; channel++)
                    SetSample(destination, i, channel, colorMatrix[channel, 0] * pixel[0] + colorMatrix[channel, 1] * pixel[1] + colorMatrix[channel, 2] * pixel[2]);
            }
        }

        // Colour textures: RGB is 8-bit blue, green, red; RGBA16 16-bit little-endian red, green, blue, alpha.
        private static int SampleOffset(Texture texture, int pixel, int channel)
        {
            // RGB stores channels reversed, so red (channel 0) is at byte 2 of each pixel.
            return texture.TextureFormat == Texture.Format.RGB ? texture.PaddingBefore + pixel * 3 + 2 - channel : texture.PaddingBefore + pixel * 8 + channel * 2;
        }

        private static double GetSample(Texture texture, int pixel, int channel)
        {
            int at = SampleOffset(texture, pixel, channel);
            return texture.TextureFormat == Texture.Format.RGB ? texture.PixelStorage[at] : texture.PixelStorage[at] | texture.PixelStorage[at + 1] << 8;
        }

        private static void SetSample(Texture texture, int pixel, int channel, double value)
        {
            int at = SampleOffset(texture, pixel, channel);
            // Clamped to the format's range and rounded, so negative matrix results become 0 and
            // overflow saturates.
            int sample = (int)Math.Round(Math.Max(0, Math.Min(texture.TextureFormat == Texture.Format.RGB ? 255 : 65535, value)));
            texture.PixelStorage[at] = (byte)sample;
            if (texture.TextureFormat != Texture.Format.RGB) texture.PixelStorage[at + 1] = (byte)(sample >> 8);
        }
    }
}
