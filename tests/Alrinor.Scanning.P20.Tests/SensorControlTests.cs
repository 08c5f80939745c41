/*
 * Exercises the P20 sensor control's jobs against the sensor board through the plugin, reading
 * each result back from the board, the angle sensor or the control itself. Most tests begin with
 * Initialized and then move, measure or override. AssertLaserAt polls the laser direction, because
 * the angle sensor holds a reading for a while after a move. The last test builds its own control
 * on a second board whose firmware is not validated, to check the Faulted state.
 */
using System;
using System.Linq;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.P20.Kinematic;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>The sensor control's jobs through the start, over the stand-in sensor board.</summary>
    public class SensorControlTests : PluginFixture
    {
        private void AssertLaserAt(double az, double el, Face face)
        {
            // read and direction are filled inside the polling lambda. If WaitFor gives up, the
            // assertions below still check the last reading taken.
            Face read = Face.Face1;
            SensorDirection direction = null;
            WaitFor(() =>   // the angle sensor keeps a reading for 100 ms
            {
                direction = Plugin.SensorControl.GetLaserDirection(Distance.FromMeters(100), out read);
                // The direction is read again until both angles are within 5e-7 of the target.
                return Math.Abs(direction.Az - az) < 5e-7 && Math.Abs(direction.El - el) < 5e-7;
            });
            Assert.Equal(face, read);
            Assert.Equal(az, direction.Az, 6);
            Assert.Equal(el, direction.El, 6);
        }

        [Fact]
        public void InitializingSetsTheElevationOffsetAndMovesHome()
        {
            Assert.Equal(36.5, SensorBoard.KinTemperature);   // the kinematics' parameters reach the board as they change
            Plugin.KinModule.CorrectionParameters = new KinParams { ElevationOffset = 0.001, RangeOffset = 0.002 };
            // The range offset reaches the board as soon as the parameters are set, before
            // initialising. The elevation offset is checked only after Initialized.
            Assert.Equal(0.002, SensorBoard.RangeOffset, 12);
            Initialized();
            Assert.Equal(0.001, SensorBoard.ElevationOffset, 12);
            double az, el;
            SensorBoard.GetAngles(out az, out el);
            // After moving home, the board's elevation is 1.5π plus one degree.
            Assert.Equal(1.5 * Math.PI + Math.PI / 180, el, 9);
        }

        [Fact]
        public void MovesReadBackTheDirectionForEitherFaceAndLockedAxesStay()
        {
            Plugin.KinModule.CorrectionParameters = new KinParams { ElevationOffset = 0.001, CameraOffset = 0.2 };
            var control = Initialized();
            Plugin.TiltSensor.OverrideTilt(new Tilt(Tilt.Statuses.Valid, 0, 0.0003, -0.0002, 0));
            control.MoveLaser(new SensorDirection(1.0, 0.3), Face.Face2, Distance.FromMeters(10), MoveModes.Synchronous | MoveModes.WaitForPositionInRange);
            AssertLaserAt(1.0, 0.3, Face.Face2);
            // The azimuth motor's angle after the first move is kept, to compare it after the
            // LockAz move.
            double motorAz = Plugin.AngleSensor.LaserOriDirection.Value.Az.Radian;
            control.MoveLaser(new SensorDirection(2.0, -0.2), Face.Face1, Distance.FromMeters(10), MoveModes.Synchronous | MoveModes.WaitForPositionInRange | MoveModes.LockAz);
            // The sleep outlasts the angle sensor's 100 ms hold, so the next reading is a fresh
            // one.
            System.Threading.Thread.Sleep(150);
            Assert.Equal(motorAz, Plugin.AngleSensor.LaserOriDirection.Value.Az.Radian, 9);   // the azimuth motor kept its angle

            control.MoveCamera(new SensorDirection(0.5, 0.1), Face.Face1, 10, MoveModes.Continuous);
            WaitUntilSettled();
            Face face;
            var camera = control.GetCameraDirection(10, out face);
            Assert.Equal(0.5, camera.Az, 6);
            Assert.Equal(0.1, camera.El, 6);
        }

        [Fact]
        public void DistancesAreTheRoomsAndTheNadirObjectIsFound()
        {
            var control = Initialized();
            var vectors = control.GetDistance(new SensorDirection(0, 0), Face.Face1, 3, null);
            Assert.Equal(3, vectors.Length);
            // All three distances along azimuth 0 equal the scene's far wall in x to four digits.
            Assert.All(vectors, v => Assert.Equal(Scene.WallXMax, v.Distance, 4));
            // Pointing almost straight down, the distance is expected to be -Scene.Floor to three
            // digits.
            Assert.Equal(-Scene.Floor, control.GetDistance(new SensorDirection(2, -Math.PI / 2 + 0.001), Face.Face1, 1, null)[0].Distance, 3);

            Assert.False(control.CheckNadir());
            SensorBoard.Scene.NadirObject = true;
            // CheckNadir turns true only after the scene has a nadir object and the sensor has
            // moved home.
            control.MoveToHomePosition();
            Assert.True(control.CheckNadir());
        }

        [Fact]
        public void RotationServiceReadingsAndOverridesReachTheBoard()
        {
            var control = Initialized();
            control.Rotate(0.1, 3);
            // The rotation velocity reaches the angle sensor asynchronously, so it is polled.
            Assert.True(WaitFor(() => Plugin.AngleSensor.ElevationVelocity.Velocity.Radian == 3));
            control.StopRotate();
            Assert.Equal(new Version(1, 0, 0), control.GetHardwareRevision());
            Assert.True(control.GetSynchState());
            double length, cross;
            control.SetTiltSensorFineIndices(2e-5, 3e-5);
            control.GetTiltSensorFineIndices(out length, out cross);
            Assert.Equal(3e-5, cross, 12);

            ((IOverrideableParams)Plugin.Sensor).OverrideParameter(OverrideParams.MoveToAz, 2.5);
            control.MoveLaser(new SensorDirection(1.0, 0.3), Face.Face1, Distance.FromMeters(10), MoveModes.Synchronous | MoveModes.WaitForPositionInRange);
            AssertLaserAt(2.5, 0.3, Face.Face1);
        }

        [Fact]
        public void FaultedIsFinalAndOperationsCheckTheState()
        {
            // Before Initialize, the control refuses jobs with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Plugin.SensorControl.MoveToHomePosition());   // not initialized
            // This second board on COM3 reports SensorboardVersion 1.0.0, and the sensor on it is
            // not validated.
            using (var oldBoard = new SensorBoardDevice("COM3") { SensorboardVersion = new Version(1, 0, 0) })
            {
                var sensor = new P20Sensor(new PxxGeoCom(3), Plugin.KinModule, Plugin.FeatureManager, Plugin.LicenseManager);
                Assert.False(sensor.Validated);
                var control = new P20SensorControl(sensor, null, null, Plugin.KinModule, new P20TimeBase(), Plugin.LicenseManager, Plugin.FeatureManager,
                    Plugin.TiltSensor, Plugin.AngleSensor, Plugin.PowerManagement, null);
                // Initialize does not throw here. The failed validation leaves the control
                // Faulted, with the reason in LastError.
                control.Initialize();
                Assert.Equal(SensorControlState.Faulted, control.State);
                Assert.Equal("Firmware validation Failed", control.LastError.Message);
                // A move while Faulted neither throws nor leaves that state, but a second
                // Initialize does throw.
                control.MoveLaser(new SensorDirection(1.0, 0.3), Face.Face1, Distance.FromMeters(10), MoveModes.Continuous);
                Assert.Equal(SensorControlState.Faulted, control.State);
                Assert.Throws<InvalidOperationException>(() => control.Initialize());
                // The sensor is disposed inside the using block, so it goes before its board.
                sensor.Dispose();
            }
        }
    }
}
