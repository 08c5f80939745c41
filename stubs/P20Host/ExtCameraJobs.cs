using System;
using System.IO;
using System.Threading;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Hardware.ExtCam;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        /// <summary>extcam info | image CAZ DAZ [EXPOSURE_MS] | live N | exposure MS: the external (Canon) camera.</summary>
        private static void ExtCam(string[] args)
        {
            var camera = plugin.ExtCamera;
            switch (Arg(args, 0, "info|image|live|exposure"))
            {
                case "info":
                    Console.WriteLine("{0}, serial {1}, ready {2}, type {3}, manual mode {4}", camera.DeviceName, camera.SerialNumber, camera.IsReady, camera.CameraType, camera.ManualMode);
                    var properties = camera.ExtCameraParams();
                    if (properties != null)
                        Console.WriteLine("calibrated {0} (orientation {1}, by {2}), manual exposure {3}", properties.Calibrated, properties.IsCamOriCalib, properties.UserName, properties.ManualExposure);
                    break;
                case "image":
                    ExtCamImage(args);
                    break;
                case "live":
                    int wanted = (int)Number(args, 1, "N"), frames = 0;
                    var done = new ManualResetEvent(false);
                    camera.StartReadLifeImage(frame =>
                    {
                        if (frames == wanted) return TimeSpan.FromMilliseconds(40);
                        string name = string.Format("extcam-live-{0}.jpg", frames);
                        using (var file = File.Create(CallerPath(name))) frame.CopyTo(file);
                        Console.WriteLine("{0}: {1} bytes", name, frame.Length);
                        if (++frames == wanted) done.Set();
                        return TimeSpan.FromMilliseconds(40);
                    });
                    done.WaitOne(TimeSpan.FromSeconds(30));
                    camera.StopReadLifeImage();
                    Console.WriteLine("{0} live frames", frames);
                    break;
                case "exposure":
                    camera.SetExposure(new CameraSetting(Milliseconds(args, 1, "MS"), ImagingMode.SingleImage));
                    uint tv = CanonCameraDevice.Camera[CanonCameraDevice.PropTv].Value;
                    Console.WriteLine("camera's shutter speed: Tv 0x{0:X2} = {1:F4} ms", tv, CanonCameraDevice.TvExposure(tv).TotalMilliseconds);
                    break;
                default:
                    throw new ArgumentException("extcam info|image|live|exposure");
            }
        }

        private static void ExtCamImage(string[] args)
        {
            var window = new SensorWindow(new SensorDirection(Radian(args, 1, "CAZ"), 0), Radian(args, 2, "DAZ"), 0);
            var exposure = args.Length > 3 ? Milliseconds(args, 3, "EXPOSURE_MS") : TimeSpan.Zero;
            var control = Initialized();
            var parameter = control.GetImagingExtCamParameter(window, exposure);
            Console.WriteLine("{0} image positions", parameter.Positions.Length);
            var images = new ImageSink<IImageContainerWithFisheyeModel>(image =>
            {
                string name = WriteImage(image, "extcam");
                Console.WriteLine("{0}: {1} at Az {2:F3} deg, El {3:F3} deg, {4}, {5} bytes, exposure {6} ms", name, image.Name, Degrees(image.Center.Az),
                    Degrees(image.Center.El), image.Face, image.ProcessedDataStream.Length, image.ExposureTime.TotalMilliseconds);
                Console.WriteLine("  head rotation RKin [{0:F4} {1:F4} 0; {2:F4} {3:F4} 0; 0 0 1], camera {4}, orientation calibrated {5}", image.RKin[0, 0], image.RKin[0, 1],
                    image.RKin[1, 0], image.RKin[1, 1], image.VCamera == null ? "not calibrated" : string.Format("focal length {0:F1} px/rad, omega {1:F3} phi {2:F3} kappa {3:F3} deg",
                    image.VCamera.FocalLength, Degrees(image.VCamera.Omega), Degrees(image.VCamera.Phi), Degrees(image.VCamera.Kappa)), image.IsCamOriCalib);
            });
            control.StartImagingExtCam(parameter, new Progress(), images, images).Wait();
            if (images.Error != null) throw images.Error;
            Console.WriteLine("{0} pictures, sensor control {1}", images.Count, control.State);
        }
    }
}
