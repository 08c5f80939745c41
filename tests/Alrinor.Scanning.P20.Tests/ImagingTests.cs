/*
 * Tests run the internal camera through the plug-in and compare the results with SyntheticScene
 * rendered at the same direction. They cover the imaging job, the live image, colour measurement,
 * white balance, image position planning, debayering, encoding and capture retry. SceneAt turns
 * the rendered RGB into 0–255 levels scaled by the expected share of the exposure, so the checks
 * allow a tolerance. Sink decodes each delivered image and keeps its name, centre pixel and size
 * under a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.P20.Kinematic;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>The internal camera's jobs through the start, over the camera stand-in, and the image rules they rest on.</summary>
    public class ImagingTests : PluginFixture
    {
        /// <summary>
        /// The tests pass an exposure share of 0.8 with this 8 ms, and 0.4 with 4 ms.
        /// </summary>
        private static readonly TimeSpan Exposure = TimeSpan.FromMilliseconds(8);

        private class Sink : IObserver<IImageContainerWithPinholeModel>, ICancellationTokenEx
        {
            public readonly List<Tuple<string, Color, Size>> Images = new List<Tuple<string, Color, Size>>();
            public bool IsCancellationRequested { get { return false; } }
            public bool IsSuspendRequested { get { return false; } }

            public void OnNext(IImageContainerWithPinholeModel image)
            {
                using (var bitmap = new Bitmap(image.ProcessedDataStream))
                    lock (Images) Images.Add(Tuple.Create(image.Name, bitmap.GetPixel(bitmap.Width / 2, bitmap.Height / 2), bitmap.Size));
            }

            public void OnError(Exception error) { }
            public void OnCompleted() { }
            public void ThrowIfCancellationRequested() { }
            public void WaitForResume() { }
        }

        private static Color SceneAt(SensorDirection direction, double exposureShare)
        {
            var rgb = SyntheticScene.Render(direction.Az, direction.El, 0, 1, 0, false, 1, 1);
            // Each channel is multiplied by 255 and the share, truncated and capped at 255; for
            // example 0.5 at share 0.8 gives 102.
            Func<int, int> level = i => (int)Math.Min(255, rgb[i] * 255 * exposureShare);
            return Color.FromArgb(level(0), level(1), level(2));
        }

        [Fact]
        public void ImagingTakesOneImageOfTheScenePerPositionOfTheWindow()
        {
            var control = Initialized();
            var window = new SensorWindow(new SensorDirection(0.6, 0.1), 0.1, 0.2);   // two azimuth columns, two rows
            // 96×96 images at 8 ms.
            var parameter = control.GetImagingParameter(window, true, 96, 96, Exposure, false, ImageWhiteBalance.None, ImagingMode.SingleImage);
            var sink = new Sink();
            control.StartImaging(parameter, new Progress(), sink, sink).Wait();
            Assert.Equal(SensorControlState.Idle, control.State);
            Assert.Equal(4, parameter.Positions.Length);
            // The names are compared as sorted lists, so delivery order does not matter but each
            // position must deliver exactly one image.
            Assert.Equal(parameter.Positions.Select(p => p.Name).OrderBy(n => n), sink.Images.Select(i => i.Item1).OrderBy(n => n));
            foreach (var image in sink.Images)
            {
                Assert.Equal(new Size(96, 96), image.Item3);
                var expected = SceneAt(parameter.Positions.Single(p => p.Name == image.Item1).Direction, 0.8);
                // The centre pixel may differ from the scene by up to 40 per channel.
                Assert.InRange(image.Item2.R, expected.R - 40, expected.R + 40);
                Assert.InRange(image.Item2.G, expected.G - 40, expected.G + 40);
                Assert.InRange(image.Item2.B, expected.B - 40, expected.B + 40);
            }
        }

        private LiveImage TakeLiveImage(ImageWhiteBalance whiteBalance)
        {
            var grabber = Plugin.ImageGrabber;
            // Live mode is prepared before the container is made and cancelled after the capture.
            grabber.PrepareLiveImageMode();
            var live = grabber.CreateLiveImageContainer();
            // 8 ms × 1000 gives 8000, so this property takes microseconds.
            live.ExposureTime = Exposure.TotalMilliseconds * 1000;
            live.WhiteBalance = whiteBalance;
            grabber.CaptureLiveImage(live);
            grabber.CancelLiveImageMode();
            return live;
        }

        [Fact]
        public void TheLiveImageIsABitmapOfTheSceneWithItsWhiteBalance()
        {
            Camera.Direction = () => new SensorDirection(0.3, 0.1);
            var plain = TakeLiveImage(ImageWhiteBalance.None).Data;
            var tungsten = TakeLiveImage(ImageWhiteBalance.TungstenIncandescentISO7724).Data;
            var gains = Plugin.ImageGrabber.CameraGains;
            using (var bitmap = new Bitmap(new MemoryStream(plain)))
            {
                // Each row of 320 × 3 = 960 bytes needs no padding.
                Assert.Equal(new Size(320, 240), bitmap.Size);
                var expected = SceneAt(Camera.Direction(), 0.8);
                var centre = bitmap.GetPixel(160, 120);
                Assert.InRange(centre.R, expected.R - 30, expected.R + 30);
                Assert.InRange(centre.B, expected.B - 30, expected.B + 30);
            }
            // Byte offset of row 120, column 160 after the 54-byte header: 54 + (120·320 + 160)·3
            // = 115734. At +2 is red and at +0 is blue, since 24-bit bitmaps store blue, green,
            // red.
            int at = 54 + (120 * 320 + 160) * 3;
            // Tungsten's red and blue are the plain values times the grabber's gains, within 1.5.
            Assert.Equal(plain[at + 2] * gains.RedGain, tungsten[at + 2], 1.5);
            Assert.Equal(plain[at] * gains.BlueGain, tungsten[at], 1.5);
        }

        [Fact]
        public void MeasuredColourGrowsWithTheExposure()
        {
            Camera.Direction = () => new SensorDirection(0.47, 0.1);   // the next hue starts 3 degrees to the left
            var shorter = Plugin.ImageGrabber.MeasureColor(TimeSpan.FromMilliseconds(2), 64);
            var longer = Plugin.ImageGrabber.MeasureColor(TimeSpan.FromMilliseconds(4), 64);
            Assert.True(shorter.Red > 10 && shorter.Green > 10 && shorter.Blue > 10);
            // Doubling the exposure from 2 to 4 ms must double the measured colour, within 1.5.
            Assert.Equal(2 * shorter.Red, longer.Red, 1.5);
            Assert.Equal(2 * shorter.Blue, longer.Blue, 1.5);
            var middle = SceneAt(Camera.Direction(), 0.4);   // the field in the middle of the 4 ms frame, not beside it
            Assert.InRange(longer.Red, middle.R - 3, middle.R + 3);
            Assert.InRange(longer.Green, middle.G - 3, middle.G + 3);
            Assert.InRange(longer.Blue, middle.B - 3, middle.B + 3);
        }

        [Fact]
        public void WhiteBalanceSetsTheGainsImagesAreTakenWith()
        {
            Camera.Direction = () => new SensorDirection(0.3, 0.1);
            // Custom gains are red 2, green 1 and blue 0.5, which the measurements below must
            // show.
            Plugin.KinModule.CorrectionParameters = new KinParams { WBCustomRed = 2, WBCustomGreen = 1, WBCustomBlue = 0.5 };
            var none = Plugin.ImageGrabber.MeasureColor(TimeSpan.FromMilliseconds(4), 64);
            Plugin.ImageGrabber.WhiteBalance = ImageWhiteBalance.Custom;
            Assert.Equal(2, Plugin.ImageGrabber.CameraGains.RedGain);
            var custom = Plugin.ImageGrabber.MeasureColor(TimeSpan.FromMilliseconds(4), 64);
            Assert.Equal(2 * none.Red, custom.Red, 1.5);
            Assert.Equal(none.Green, custom.Green, 1.5);
            Assert.Equal(0.5 * none.Blue, custom.Blue, 1.5);
        }

        [Fact]
        public void ImagePositionsCoverTheWindowWithTheFieldOfView()
        {
            var windows = new[]
            {
                new SensorWindow(new SensorDirection(0.02, 0.0), 0.5, 0.4), new SensorWindow(new SensorDirection(3.0, -0.8), 0.01, 0.01),
                new SensorWindow(new SensorDirection(Math.PI, 0.5), 2 * Math.PI, 1.2),
            };
            // A point counts as covered when it lies within half the field of view of a position
            // in both azimuth and elevation.
            double half = P20KinModuleThreadSafe.CameraFieldOfView / 2;
            foreach (var window in windows)
            {
                var positions = Plugin.KinModule.GetImagePositions(window);
                // Samples the window in steps of 0.05 of its size from edge to edge; SignedCircle
                // wraps the azimuth difference, so windows crossing 0 or 2π are handled.
                for (double u = -0.5; u <= 0.5; u += 0.05)
                {
                    for (double v = -0.5; v <= 0.5; v += 0.05)
                    {
                        double az = window.Center.Az + u * window.DeltaAz, el = window.Center.El + v * window.DeltaEl;
                        Assert.Contains(positions, p => Math.Abs(Angle.FromRadian(p.Direction.Az - az).SignedCircle.Radian) <= half && Math.Abs(p.Direction.El - el) <= half);
                    }
                }
            }
            var dome = Plugin.KinModule.GetImagePositions(new SensorWindow(new SensorDirection(0, 0), 2 * Math.PI, Math.PI));
            // A full dome must use every azimuth position id.
            Assert.Equal(P20KinModuleThreadSafe.CameraAzimuthPositions, dome.Select(p => p.AzimuthPositionId).Distinct().Count());
        }

        [Fact]
        public void DebayeringGivesTheColoursOfAKnownBayerPatternInBitmapOrder()
        {
            // 6×4 raw images with 512 bytes before the pixels; the 12-bit one stores each pixel in
            // two bytes, low byte first.
            var raw = new Texture(Texture.Format.U8, 6, 4, 0, 512);
            var raw12 = new Texture(Texture.Format.U12, 6, 4, 0, 512);
            for (int i = 0; i < 24; i++)
            {
                // The value depends on row and column parity: even row and even column 200, odd
                // column or odd row alone 100, both odd 50.
                int value = new[] { 200, 100, 100, 50 }[(i / 6 % 2) * 2 + i % 2];
                raw.PixelStorage[512 + i] = (byte)value;
                // Scaled to 12 bits: 200 × 16 = 3200 = 0x0C80 is stored as 0x80, 0x0C.
                raw12.PixelStorage[512 + 2 * i] = (byte)(value * 16);
                raw12.PixelStorage[513 + 2 * i] = (byte)(value * 16 >> 8);
            }
            var rgb = new Texture(Texture.Format.RGB, 6, 4, 54, 0);
            var rgba = new Texture(Texture.Format.RGBA16, 6, 4, 54, 0);
            Plugin.KinModule.ImageDebayeringAndRectification(rgb, raw, false);
            Plugin.KinModule.ImageDebayeringAndRectification(rgba, raw12, true);
            for (int i = 0; i < 24; i++)
            {
                // Every pixel must come out as red 200, green 100, blue 50, stored in bitmap order
                // as 50, 100, 200.
                Assert.Equal(new byte[] { 50, 100, 200 }, rgb.PixelStorage.Skip(54 + 3 * i).Take(3));
                // The 16-bit output lists red, green, blue, then alpha 65535; 3200 is scaled to
                // 200 × 256 = 51200.
                Assert.Equal(new[] { 200 * 256, 100 * 256, 50 * 256, 65535 }, Enumerable.Range(0, 4).Select(c => (int)BitConverter.ToUInt16(rgba.PixelStorage, 54 + 8 * i + 2 * c)));
            }
        }

        [Fact]
        public void EachImageTypeIsEncodedAsItsBinaryType()
        {
            var grabber = Plugin.ImageGrabber;
            var expected = new Dictionary<BinaryType, byte[]>
            {
                { BinaryType.Bitmap, new byte[] { (byte)'B', (byte)'M' } }, { BinaryType.Jpeg, new byte[] { 0xFF, 0xD8 } },
                { BinaryType.Jpegsf, null }, { BinaryType.Jpegsfi, new byte[] { (byte)'I', (byte)'I', 0xBC, 0x01 } },
            };
            foreach (bool hdr in new[] { false, true })
            {
                foreach (bool compressed in new[] { false, true })
                {
                    using (var image = (P20ImageContainer)grabber.CreateImageContainer(compressed, hdr, 64, 48))
                    {
                        grabber.CaptureImage(image, Exposure);
                        image.ProcessCapturedImage();
                        var data = new MemoryStream();
                        image.ProcessedDataStream.CopyTo(data);
                        var magic = expected[image.BinaryDataType];
                        // Without a signature to check, the data must be 64 × 48 × 2 = 6144 bytes.
                        if (magic == null) Assert.Equal(64 * 48 * 2, data.Length);
                        else Assert.Equal(magic, data.ToArray().Take(magic.Length));
                        // Only the non-HDR images are decoded as bitmaps.
                        if (!hdr)
                            using (var bitmap = new Bitmap(data)) Assert.Equal(new Size(64, 48), bitmap.Size);
                    }
                }
            }
        }

        [Fact]
        public void ACaptureThatTimesOutIsRetriedAndThenFails()
        {
            int acquired = 0;
            Plugin.ImageGrabber.ImageAcquired += (s, e) => acquired++;
            using (var image = (P20ImageContainer)Plugin.ImageGrabber.CreateImageContainer(false, false, 64, 48))
            {
                // A 9 s exposure with 3 attempts must throw, and the 8 ms capture after it still
                // succeeds, so ImageAcquired fires once in all.
                Assert.Throws<Exception>(() => Plugin.ImageGrabber.CaptureImage(image, TimeSpan.FromSeconds(9), 3));
                Plugin.ImageGrabber.CaptureImage(image, Exposure, 3);
            }
            Assert.Equal(1, acquired);
        }
    }
}
