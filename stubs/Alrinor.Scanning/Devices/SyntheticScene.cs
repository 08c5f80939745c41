// Stand-in for the world the scanner's cameras see: a room whose walls carry a colour wheel (one hue per 30 degrees
// of azimuth, in 2-degree tiles) with a grid line every 10 degrees, a white ceiling and a grey checkered floor. The camera stand-ins
// render it through their lenses.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Alrinor.Scanning.Devices
{
    public static class SyntheticScene
    {
        /// <summary>
        /// The scene's colours (0..1 per channel, R G B) as a camera looking at viewAz/viewEl (radians)
        /// sees them (azimuth counter-clockwise from above, so it falls to the image's right): focal length in pixels, radial lens
        /// distortion k1, fisheye (equidistant) or pinhole projection.
        /// </summary>
        public static float[] Render(double viewAz, double viewEl, double roll, double focal, double k1, bool fisheye, int width, int height)
        {
            var rgb = new float[width * height * 3];
            double ca = Math.Cos(viewAz), sa = Math.Sin(viewAz), ce = Math.Cos(viewEl), se = Math.Sin(viewEl);
            double cr = Math.Cos(roll), sr = Math.Sin(roll);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    double xu = (x + 0.5 - width / 2.0) / focal, yu = (height / 2.0 - y - 0.5) / focal, xd = xu, yd = yu;
                    for (int i = 0; i < 3; i++)
                    {
                        double s = 1 + k1 * (xu * xu + yu * yu);
                        xu = xd / s;
                        yu = yd / s;
                    }
                    double u = xu * cr - yu * sr, v = xu * sr + yu * cr, w = 1, r = Math.Sqrt(u * u + v * v);
                    if (fisheye && r > 0)
                    {
                        w = r < Math.PI ? Math.Cos(r) : -1;
                        u = Math.Sin(Math.Min(r, Math.PI)) * u / r;
                        v = Math.Sin(Math.Min(r, Math.PI)) * v / r;
                    }
                    double dx = w * ce * ca + u * sa - v * se * ca, dy = w * ce * sa - u * ca - v * se * sa, dz = w * se + v * ce;
                    Colour(Math.Atan2(dy, dx), Math.Atan2(dz, Math.Sqrt(dx * dx + dy * dy)), rgb, (y * width + x) * 3);
                }
            }
            return rgb;
        }

        private static void Colour(double az, double el, float[] rgb, int at)
        {
            double azDeg = (az * 180 / Math.PI + 360) % 360, elDeg = el * 180 / Math.PI;
            double r, g, b;
            if (elDeg > 50)
            {
                r = g = b = 0.9;
            }
            else if (elDeg < -35)
            {
                r = g = b = ((int)Math.Floor(azDeg / 15) + (int)Math.Floor(elDeg / 5)) % 2 == 0 ? 0.6 : 0.3;
            }
            else
            {
                double h = Math.Floor(azDeg / 30) / 6, tile = ((int)Math.Floor(azDeg / 2) + (int)Math.Floor(elDeg / 2)) % 2 == 0 ? 1 : 0.8;
                r = tile * (0.5 + 0.4 * Math.Cos(Math.PI * h));
                g = tile * (0.5 + 0.4 * Math.Cos(Math.PI * (h - 2.0 / 3)));
                b = tile * (0.5 + 0.4 * Math.Cos(Math.PI * (h - 4.0 / 3)));
            }
            if (Math.Abs(azDeg / 10 - Math.Round(azDeg / 10)) < 0.04 || Math.Abs(elDeg / 10 - Math.Round(elDeg / 10)) < 0.04)
            {
                r *= 0.2;
                g *= 0.2;
                b *= 0.2;
            }
            rgb[at] = (float)r;
            rgb[at + 1] = (float)g;
            rgb[at + 2] = (float)b;
        }

        /// <summary>A JPEG file of rendered colours scaled by <paramref name="brightness"/>.</summary>
        public static byte[] Jpeg(float[] rgb, int width, int height, double brightness)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            using (var jpeg = new MemoryStream())
            {
                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                var row = new byte[data.Stride];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width * 3; x++)
                        row[x] = (byte)Math.Min(255, 255 * brightness * rgb[y * width * 3 + x - x % 3 + 2 - x % 3]);
                    System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
                }
                bitmap.UnlockBits(data);
                bitmap.Save(jpeg, ImageFormat.Jpeg);
                return jpeg.ToArray();
            }
        }
    }
}
