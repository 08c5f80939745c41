// Stand-in for the internal camera's driver (the framework's vector camera, IVectorCamera), which the host hands to
// the plug-in: it images the synthetic scene in the direction it is told it looks, through a lens of 17 degrees
// field of view with a little barrel distortion, onto an RGGB Bayer sensor.
using System;
using System.IO;
using System.Threading;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Hardware;

namespace Alrinor.Scanning.Devices
{
    public class VectorCameraDevice : IVectorCamera
    {
        public static readonly double FieldOfView = 17 * Math.PI / 180;
        public const double LensDistortion = -0.5;

        /// <summary>The exposure at which the brightest part of the scene just fills the sensor's range.</summary>
        public static readonly TimeSpan FullScaleExposure = TimeSpan.FromMilliseconds(10);

        private readonly float[] colorGains = { 1, 1, 1 };
        private StreamWriter log;
        private bool liveMode;

        public event EventHandler ImageAcquired;

        // The camera's state never changes here.
        public event EventHandler StateChanged { add { } remove { } }

        public ICameraStates State { get { return ICameraStates.Ready; } }

        public bool FittingCameraRight { get { return true; } }

        /// <summary>Where the camera looks (the host joins it to the head); the horizon at azimuth 0 unless set.</summary>
        public Func<SensorDirection> Direction { get; set; }

        /// <summary>Looks where the sensor board's mirror points, the camera's offset above the laser (radians) ahead.</summary>
        public void LookThrough(SensorBoardDevice board, Func<double> cameraOffset)
        {
            Direction = () =>
            {
                double az, el, x, y, z;
                board.GetAngles(out az, out el);
                board.LaserDirection(az, el + cameraOffset(), out x, out y, out z);
                return new SensorDirection(Math.Atan2(y, x), Math.Atan2(z, Math.Sqrt(x * x + y * y)));
            };
        }

        /// <summary>Exposes the sensor; a frame that would come after the timeout is not waited for.</summary>
        public TimeSpan GrabRawSnapShotImage(int width, TimeSpan exposureTime, CameraGains gains, Texture target, TimeSpan? timeout)
        {
            if (timeout.HasValue && exposureTime > timeout.Value)
                throw new TimeoutException("no frame within " + timeout.Value);
            Thread.Sleep(exposureTime);
            int height = target.Height, size = target.TextureFormat == Texture.Format.U12 ? 2 : 1, full = size == 2 ? 4095 : 255;
            var rgb = Render(width, height, 1);
            double[] scale = { gains.RedGain, gains.GreenGain, gains.BlueGain };
            double light = full * exposureTime.TotalMilliseconds / FullScaleExposure.TotalMilliseconds;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int channel = (y & 1) + (x & 1), value = (int)Math.Min(full, rgb[(y * width + x) * 3 + channel] * light * scale[channel]);
                    int at = target.PaddingBefore + (y * width + x) * size;
                    target.PixelStorage[at] = (byte)value;
                    if (size == 2) target.PixelStorage[at + 1] = (byte)(value >> 8);
                }
            }
            lock (colorGains)
            {
                if (log != null) log.WriteLine("{0:O} snapshot {1}x{2} exposure {3} ms", DateTime.Now, width, height, exposureTime.TotalMilliseconds);
            }
            var acquired = ImageAcquired;
            if (acquired != null) acquired(this, EventArgs.Empty);
            return exposureTime;
        }

        public void SetColorGain(float red, float green, float blue)
        {
            lock (colorGains)
            {
                colorGains[0] = red;
                colorGains[1] = green;
                colorGains[2] = blue;
            }
        }

        /// <summary>Fills the 24-bit BMP whose header starts the array: pixels from headerOffset on, rows padded to 4 bytes.</summary>
        public void GrabLiveImage(double zoom, double rotationAngle, TimeSpan exposureTime, byte[] bitmap, int headerOffset)
        {
            if (!liveMode) throw new InvalidOperationException("the camera is not in live-image mode");
            int width = BitConverter.ToInt32(bitmap, 18), rows = BitConverter.ToInt32(bitmap, 22), height = Math.Abs(rows);
            int stride = (width * 3 + 3) / 4 * 4;
            var rgb = Render(width, height, zoom, rotationAngle);
            double light = 255 * exposureTime.TotalMilliseconds / FullScaleExposure.TotalMilliseconds;
            lock (colorGains)
            {
                for (int y = 0; y < height; y++)
                {
                    int row = headerOffset + (rows < 0 ? y : height - 1 - y) * stride;
                    for (int x = 0; x < width * 3; x++)
                        bitmap[row + x] = (byte)Math.Min(255, rgb[y * width * 3 + x - x % 3 + 2 - x % 3] * light * colorGains[2 - x % 3]);
                }
            }
        }

        public void PrepareLiveImageMode()
        {
            liveMode = true;
        }

        public void CancelLiveImageMode()
        {
            liveMode = false;
        }

        public void StartLog(string path)
        {
            lock (colorGains) log = new StreamWriter(path, true) { AutoFlush = true };
        }

        public void StopLog()
        {
            lock (colorGains)
            {
                if (log != null) log.Dispose();
                log = null;
            }
        }

        private float[] Render(int width, int height, double zoom, double rotation = 0)
        {
            var direction = Direction != null ? Direction() : new SensorDirection(0, 0);
            double focal = width / 2.0 / Math.Tan(FieldOfView / 2) * zoom;
            return SyntheticScene.Render(direction.Az, direction.El, rotation, focal, LensDistortion, false, width, height);
        }
    }
}
