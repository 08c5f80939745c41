using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Host;
using Alrinor.Scanning.P20.Lancero;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>The plug-in started as the host starts it, over the stand-in devices, in a fresh scanner folder.</summary>
    public class PluginFixture : IDisposable
    {
        /// <summary>The process manager the plug-in connects to at its start (one per test process: its port is fixed).</summary>
        public static readonly ProcManService ProcMan = new ProcManService();

        /// <summary>
        /// The environment is set up before the devices and plug-in so they use the new folder. The
        /// camera offset is read through Plugin on each call, so it follows the plug-in after a
        /// Restart.
        /// </summary>
        public PluginFixture()
        {
            ScannerEnvironment.Initialize(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            Board = new BaseBoardDevice();
            SensorBoard = new SensorBoardDevice();
            Camera = new VectorCameraDevice();
            Plugin = new P20SensorPlugin(new LanceroDriver(SensorBoard), Camera);
            Camera.LookThrough(SensorBoard, () => Plugin.KinModule.CorrectionParameters.CameraOffset);
            CanonCameraDevice.Camera.MountOn(SensorBoard);
        }

        public BaseBoardDevice Board { get; private set; }

        public SensorBoardDevice SensorBoard { get; private set; }

        /// <summary>The internal camera's driver the test hands to the plug-in, as the host does.</summary>
        public VectorCameraDevice Camera { get; private set; }

        public P20SensorPlugin Plugin { get; private set; }

        /// <summary>Stops the plug-in and starts it again over the same devices and folders.</summary>
        public void Restart()
        {
            // The old plug-in is disposed before a new one opens the same devices and folders.
            Plugin.Dispose();
            // started off xunit's synchronization context: the test would wait for the base board's background workers
            Plugin = Task.Run(() => new P20SensorPlugin(new LanceroDriver(SensorBoard), Camera)).Result;
        }

        /// <summary>The sensor control, initialized and idle.</summary>
        public ISensorControl Initialized()
        {
            var control = Plugin.SensorControl;
            control.Initialize();
            // Initialization gets 20 s and must end in Idle, not in any other state.
            Assert.True(WaitFor(() => control.State != SensorControlState.Initializing, 20000));
            Assert.Equal(SensorControlState.Idle, control.State);
            return control;
        }

        /// <summary>Waits until the sensor control is idle and the head stands still, then for a fresh reading of the angle sensor (it keeps one 100 ms).</summary>
        public void WaitUntilSettled()
        {
            Assert.True(WaitFor(() => Plugin.SensorControl.State == SensorControlState.Idle && Plugin.AngleSensor.ElevationVelocity.Velocity.Radian == 0));
            // 150 ms is longer than the 100 ms the angle sensor keeps a reading.
            Thread.Sleep(150);
        }

        /// <summary>
        /// The condition is checked at least once, then every 20 ms. The method returns false once
        /// the timeout has passed with the condition still false.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public virtual void Dispose()
        {
            // The plug-in goes first because it still uses the devices.
            Plugin.Dispose();
            SensorBoard.Dispose();
            Board.Dispose();
        }
    }
}
