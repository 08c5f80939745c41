/*
 * Tests drive the external camera through the plug-in against CanonCameraDevice.Camera, one static
 * camera shared by every test. The tests set its properties (Tv, AE mode, EVF output), its plug
 * state and its failure flags directly. Because that camera outlives each test, Dispose clears the
 * failure flags, turns the mode dial back to manual and plugs it in again before the fixture is
 * disposed. Sink records each delivered picture with its decoded size and exposure, and records
 * completion, error and a cancellation that the test sets. TakePicture runs one shot on a pool
 * task and allows it 10 s.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Hardware.ExtCam;
using Alrinor.Scanning.P20.ExtCam;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>The external camera's jobs through the start, over the EDSDK stand-in's camera, and the camera rules.</summary>
    public class ExtCameraTests : PluginFixture
    {
        /// <summary>
        /// The same instance in every test, so any state set here carries over unless Dispose
        /// resets it.
        /// </summary>
        private static CanonCameraDevice Canon { get { return CanonCameraDevice.Camera; } }

        private class Sink : IObserver<IImageContainerWithFisheyeModel>, ICancellationTokenEx
        {
            public readonly List<Tuple<Size, TimeSpan, IImageContainerWithFisheyeModel>> Pictures = new List<Tuple<Size, TimeSpan, IImageContainerWithFisheyeModel>>();
            public bool Completed, Cancelled;
            public Exception Error;
            /// <summary>
            /// Cancellation is only what the test puts in Cancelled; ThrowIfCancellationRequested
            /// never throws and suspension is never requested.
            /// </summary>
            public bool IsCancellationRequested { get { return Cancelled; } }
            public bool IsSuspendRequested { get { return false; } }

            public void OnNext(IImageContainerWithFisheyeModel picture)
            {
                // Decodes the processed stream to record its pixel size, and keeps the container
                // itself for the model checks.
                using (var bitmap = new Bitmap(picture.ProcessedDataStream)) Pictures.Add(Tuple.Create(bitmap.Size, picture.ExposureTime, picture));
            }

            public void OnError(Exception error) { Error = error; }
            public void OnCompleted() { Completed = true; }
            public void ThrowIfCancellationRequested() { }
            public void WaitForResume() { }
        }

        public override void Dispose()
        {
            // Chained assignment clears all three failure flags.
            Canon.CaptureFails = Canon.TransferFails = Canon.AnswersAfterTransfer = false;
            Canon.Set(CanonCameraDevice.PropAEMode, CanonCameraDevice.ModeManual);
            Canon.PlugIn();
            base.Dispose();
        }

        [Fact]
        public void TheConnectedCameraIsReadyInManualMode()
        {
            var camera = Plugin.ExtCamera;
            Assert.True(camera.IsReady);
            Assert.Equal("Canon EOS 80D", camera.DeviceName);
            Assert.Equal(Canon.Serial, camera.SerialNumber);
            Assert.Equal(ExtCameraType.Full, camera.CameraType);
            Assert.True(camera.ManualMode);
        }

        [Fact]
        public void ImagingTakesACalibratedPictureWithTheExposureAtEachPosition()
        {
            // One semicolon-separated factory line for this camera's serial; the 611 in it is read
            // back as the focal length below.
            File.WriteAllText(Path.Combine(ScannerEnvironment.Instance.FactoryMachineConfigFolder, "extCamParams.txt"), Canon.Serial + ";true;factory;611;0;0;0.01\n");
            var control = Initialized();
            // A window at azimuth π/3 with 4 ms exposure.
            var parameter = control.GetImagingExtCamParameter(new SensorWindow(new SensorDirection(Math.PI / 3, 0), 0.1, 0), TimeSpan.FromMilliseconds(4));
            var sink = new Sink();
            control.StartImagingExtCam(parameter, new Progress(), sink, sink).Wait();
            Assert.True(sink.Completed);
            // Single fails unless exactly one picture came.
            var picture = sink.Pictures.Single();
            Assert.Equal(new Size(CanonCameraDevice.PictureWidth, CanonCameraDevice.PictureHeight), picture.Item1);
            Assert.Equal(TimeSpan.FromMilliseconds(4), picture.Item2);
            // 4 ms is sent as Tv 0x78.
            Assert.Equal(0x78u, Canon[CanonCameraDevice.PropTv]);
            Assert.True(picture.Item3.IsCamOriCalib);
            Assert.Equal(611, picture.Item3.VCamera.FocalLength);
            // For azimuth π/3, RKin[0,0] must be cos(π/3) = 0.5 to three places.
            Assert.Equal(Math.Cos(Math.PI / 3), picture.Item3.RKin[0, 0], 3);
            // The sink reports cancellation from the start, so the run must end within 20 s with
            // OperationCanceledException and without OnCompleted.
            var cancelled = new Sink { Cancelled = true };
            var run = control.StartImagingExtCam(parameter, new Progress(), cancelled, cancelled);
            Assert.True(WaitFor(() => run.IsCompleted, 20000));
            Assert.IsType<OperationCanceledException>(cancelled.Error);
            Assert.False(cancelled.Completed);
        }

        [Fact]
        public void LiveViewDeliversFramesUntilStopped()
        {
            var frames = new List<byte[]>();
            Plugin.ExtCamera.StartReadLifeImage(frame =>
            {
                // Frames arrive as MemoryStreams off the test thread; each is copied out under a
                // lock.
                lock (frames) frames.Add(((MemoryStream)frame).ToArray());
                return TimeSpan.FromMilliseconds(10);
            });
            Assert.True(WaitFor(() => frames.Count >= 3));
            Plugin.ExtCamera.StopReadLifeImage();
            using (var bitmap = new Bitmap(new MemoryStream(frames[0]))) Assert.Equal(new Size(CanonCameraDevice.LiveWidth, CanonCameraDevice.LiveHeight), bitmap.Size);
            // After stopping, the EVF output device reads 0.
            Assert.Equal(0u, Canon[CanonCameraDevice.PropEvfOutputDevice]);
            // a frame the viewer can no longer take ends the live view as an SDK error: the camera is given up
            Exception paramsError = null;
            int changes = 0;
            Plugin.ExtCamera.CameraChanged += (s, e) =>
            {
                // Record.Exception keeps an assertion failure inside the handler from being raised
                // on the camera's thread; it is checked on the test thread below.
                paramsError = Record.Exception(() => Assert.Null(Plugin.ExtCamera.ExtCameraParams()));
                Interlocked.Increment(ref changes);
            };
            Plugin.ExtCamera.StartReadLifeImage(frame => { throw new ObjectDisposedException("viewer"); });
            Assert.True(WaitFor(() => changes > 0));
            Assert.False(Plugin.ExtCamera.IsReady);
            Assert.Null(paramsError);
        }

        [Fact]
        public void TheTvTableChoosesTheNearestShutterSpeed()
        {
            // Exposures in ticks of 100 ns: 2500 = 0.25 ms, 30000 = 3 ms, 10000000 = 1 s, 20000000
            // = 2 s and 1300 = 0.13 ms, each with the Tv code it must map to.
            var expected = new Dictionary<long, uint> { { 2500, 0x98 }, { 30000, 0x7B }, { 10000000, 0x38 }, { 20000000, 0x30 }, { 1300, 0xA0 } };
            foreach (var pair in expected)
            {
                Plugin.ExtCamera.SetExposure(new CameraSetting(TimeSpan.FromTicks(pair.Key), ImagingMode.SingleImage));
                Assert.Equal(pair.Value, Canon[CanonCameraDevice.PropTv]);
            }
        }

        [Fact]
        public void TheCameraFollowsBeingUnpluggedPluggedInAndItsModeDial()
        {
            var camera = Plugin.ExtCamera;
            int changes = 0;
            camera.CameraChanged += (s, e) => Interlocked.Increment(ref changes);
            Canon.Unplug();
            Assert.True(WaitFor(() => !camera.IsReady));
            Assert.Null(camera.SerialNumber);
            Canon.PlugIn();
            Assert.True(WaitFor(() => camera.IsReady));
            Assert.Equal(Canon.Serial, camera.SerialNumber);
            Canon.Set(CanonCameraDevice.PropAEMode, CanonCameraDevice.ModeProgram);
            Assert.True(WaitFor(() => !camera.ManualMode));
            Assert.False(camera.ExtCameraParams().ManualExposure);
            // Unplugging, plugging in and the mode change must together raise at least four
            // CameraChanged events.
            Assert.True(changes >= 4);
            // the mode dial turned just before the cable is pulled: the mode can no longer be read when its event comes
            var gate = new ManualResetEventSlim();
            // Holds each later CameraChanged up to 5 s, so the mode change and the unplug below
            // happen while that event is still pending.
            camera.CameraChanged += (s, e) => gate.Wait(5000);
            Canon.Set(CanonCameraDevice.PropAEMode, CanonCameraDevice.ModeManual);
            Assert.True(WaitFor(() => camera.ManualMode));
            Canon.Set(CanonCameraDevice.PropAEMode, CanonCameraDevice.ModeProgram);
            Canon.Unplug();
            gate.Set();
            Assert.True(WaitFor(() => !camera.IsReady));
            Canon.PlugIn();
            // After plugging in again, the mode is read afresh and must be Program.
            Assert.True(WaitFor(() => camera.IsReady && !camera.ManualMode));
        }

        [Fact]
        public void EachShotEndsWithItsPictureOrAnEmptyOne()
        {
            // A camera that still answers after the transfer must yield a non-empty picture.
            Canon.AnswersAfterTransfer = true;
            Assert.NotEqual(0, TakePicture().Length);
            Canon.AnswersAfterTransfer = false;
            Canon.CaptureFails = true;
            int before = Canon.PicturesTaken;
            Assert.Equal(0, TakePicture().Length);
            // A failing capture gives an empty stream and takes no picture on the camera.
            Assert.Equal(before, Canon.PicturesTaken);
            Canon.CaptureFails = false;
            Canon.TransferFails = true;
            Assert.Equal(0, TakePicture().Length);
            // A CanonExtCamera that never connected gives an empty picture and type None.
            using (var notConnected = new CanonExtCamera())
            {
                var picture = new P20ExtCamImageContainer(6000, 4000);
                notConnected.TakePicture(new CameraSetting(TimeSpan.FromMilliseconds(4), ImagingMode.SingleImage), picture);
                Assert.Equal(0, picture.ProcessedDataStream.Length);
                Assert.Equal(ExtCameraType.None, notConnected.CameraType);
            }
        }

        /// <summary>A picture through the external camera, which must come within 10 s.</summary>
        private Stream TakePicture()
        {
            var picture = Plugin.ExtCamera.CreateImageContainer(6000, 4000);
            // On a pool task, so a hanging shot fails the wait after 10 s instead of blocking the
            // test.
            var shot = Task.Run(() => Plugin.ExtCamera.TakePicture(new CameraSetting(TimeSpan.FromMilliseconds(4), ImagingMode.SingleImage), picture));
            Assert.True(WaitFor(() => shot.IsCompleted, 10000));
            return picture.ProcessedDataStream;
        }
    }
}
