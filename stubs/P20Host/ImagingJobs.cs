using System;
using System.IO;
using System.Linq;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Hardware;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        private static readonly TimeSpan ImageExposure = TimeSpan.FromMilliseconds(8);

        /// <summary>image CAZ CEL DAZ DEL [bmp|jpeg|raw12|jxr] [hdr]: the internal camera's images over the window (degrees), a file each.</summary>
        private static void Image(string[] args)
        {
            string format = args.Length > 4 ? args[4] : "bmp";
            bool compressed = format == "jpeg" || format == "jxr", hdr = format == "raw12" || format == "jxr" || args.Contains("hdr");
            var window = new SensorWindow(new SensorDirection(Radian(args, 0, "CAZ"), Radian(args, 1, "CEL")), Radian(args, 2, "DAZ"), Radian(args, 3, "DEL"));
            var control = Initialized();
            var parameter = control.GetImagingParameter(window, compressed, 1920, 1920, ImageExposure, false, ImageWhiteBalance.None,
                hdr ? ImagingMode.ColorHDR : ImagingMode.SingleImage);
            Console.WriteLine("{0} image positions", parameter.Positions.Length);
            var images = new ImageSink<IImageContainerWithPinholeModel>(image =>
            {
                string name = WriteImage(image, "image");
                Console.WriteLine("{0}: {1} at Az {2:F3} deg, El {3:F3} deg, {4}, {5}x{6}, {7} bytes", name, image.Name, Degrees(image.Center.Az),
                    Degrees(image.Center.El), image.Face, image.Width, image.Height, image.ProcessedDataStream.Length);
                var exterior = image.ExternalOri;
                Console.WriteLine("  exterior orientation: at ({0:F3}, {1:F3}, {2:F3}) m, omega {3:F3} deg, phi {4:F3} deg, kappa {5:F3} deg; focal length {6:F1} px",
                    exterior.LocationEasting, exterior.LocationNorthing, exterior.LocationHeight, Degrees(exterior.RotationOmega),
                    Degrees(exterior.RotationPhi), Degrees(exterior.RotationKappa), image.InternalOri.FocalLength);
            });
            control.StartImaging(parameter, new Progress(), images, images).Wait();
            Console.WriteLine("{0} images, sensor control {1}", images.Count, control.State);
        }

        /// <summary>The host's side of an imaging job: it takes the images one by one (never cancels or pauses).</summary>
        private class ImageSink<T> : IObserver<T>, ICancellationTokenEx where T : IImageContainer
        {
            private readonly Action<T> take;

            public ImageSink(Action<T> take)
            {
                this.take = take;
            }

            public int Count { get; private set; }
            public Exception Error { get; private set; }
            public bool IsCancellationRequested { get { return false; } }
            public bool IsSuspendRequested { get { return false; } }

            public void OnNext(T image)
            {
                lock (this)
                {
                    take(image);
                    Count++;
                }
            }

            public void OnError(Exception error)
            {
                Error = error;
            }

            public void OnCompleted()
            {
            }

            public void ThrowIfCancellationRequested()
            {
            }

            public void WaitForResume()
            {
            }
        }

        /// <summary>Writes the image's data as IMAGE-INDEX.EXT (by its binary type) where the host was started; returns the file's name.</summary>
        private static string WriteImage(IImageContainer image, string prefix)
        {
            var extensions = new[] { BinaryType.Bitmap, BinaryType.Jpeg, BinaryType.Jpegsf, BinaryType.Jpegsfi };
            int type = Array.IndexOf(extensions, image.BinaryDataType);
            string name = string.Format("{0}-{1}.{2}", prefix, image.ImageIndex, type < 0 ? "jpg" : new[] { "bmp", "jpg", "raw", "jxr" }[type]);
            using (var file = File.Create(CallerPath(name))) image.ProcessedDataStream.CopyTo(file);
            image.ProcessedDataStream.Position = 0;
            return name;
        }

        /// <summary>live-image [EXPOSURE_MS]: one live image (320x240) into live.bmp.</summary>
        private static void LiveImage(string[] args)
        {
            var grabber = plugin.ImageGrabber;
            grabber.PrepareLiveImageMode();
            var live = grabber.CreateLiveImageContainer();
            live.ExposureTime = (args.Length > 0 ? Number(args, 0, "EXPOSURE_MS") : ImageExposure.TotalMilliseconds) * 1000;
            grabber.CaptureLiveImage(live);
            grabber.CancelLiveImageMode();
            File.WriteAllBytes(CallerPath("live.bmp"), live.Data);
            Console.WriteLine("live.bmp: {0}x{1}, {2} bytes", BitConverter.ToInt32(live.Data, 18), Math.Abs(BitConverter.ToInt32(live.Data, 22)), live.Data.Length);
        }

        /// <summary>A time in milliseconds, to the tick (TimeSpan.FromMilliseconds rounds to whole milliseconds here).</summary>
        private static TimeSpan Milliseconds(string[] args, int index, string name)
        {
            return TimeSpan.FromTicks((long)(Number(args, index, name) * TimeSpan.TicksPerMillisecond));
        }

        /// <summary>measure-color EXPOSURE_MS FIELD: the mean red, green and blue over the middle FIELD x FIELD pixels.</summary>
        private static void MeasureColor(string[] args)
        {
            var color = plugin.ImageGrabber.MeasureColor(Milliseconds(args, 0, "EXPOSURE_MS"), (int)Number(args, 1, "FIELD"));
            Console.WriteLine("red {0:F1}, green {1:F1}, blue {2:F1}", color.Red, color.Green, color.Blue);
        }

        /// <summary>white-balance MODE: sets the white balance; prints the camera's gains.</summary>
        private static void WhiteBalance(string[] args)
        {
            var grabber = plugin.ImageGrabber;
            grabber.WhiteBalance = (ImageWhiteBalance)Enum.Parse(typeof(ImageWhiteBalance), Arg(args, 0, string.Join("|", Enum.GetNames(typeof(ImageWhiteBalance)))), true);
            var gains = grabber.CameraGains;
            Console.WriteLine("white balance {0}: gains red {1:F4}, green {2:F4}, blue {3:F4}", grabber.WhiteBalance, gains.RedGain, gains.GreenGain, gains.BlueGain);
        }
    }
}
