/*
 * Checks the P20 sensor's board-level jobs through the plugin by comparing each result with what
 * the sensor board holds, replies or was sent. Tests steer the board's replies through its
 * properties, such as tilt, WFD availability, temperatures or injected faults, and then expect the
 * matching status, value or exception. Where pollers on the plugin's board would interfere, a test
 * opens a second SensorBoardDevice on COM3 with its own PxxGeoCom(3) and P20Sensor. That sensor is
 * disposed before the using block releases the board. Calibrated is shared: it runs the tilt
 * fine-index calibration, checks the indices and returns the board's log.
 */
using System;
using System.Linq;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Hardware;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>The sensor-level jobs through the start, over the stand-in sensor board.</summary>
    public class SensorJobTests : PluginFixture
    {
        [Fact]
        public void TheSensorReportsTheBoardsVersionsIdsAndAngleRingBoards()
        {
            var sensor = Plugin.Sensor;
            Assert.True(sensor.Validated);
            Assert.Equal(SensorBoard.SensorboardVersion, sensor.GetSWVersionSB2());
            Assert.Equal(SensorBoard.WfdVersion, sensor.GetSWVersionWFD());
            Assert.Equal("HWIdent: SB2-P20-A", sensor.GetSB2HwId());
            Assert.Equal("5A31C07E", sensor.GetWFDBoardId());
            Assert.Equal(125, sensor.GetADPTempCoeff());
            Assert.Equal(new Version(1, 0, 0), sensor.GetHWVersion());
            Assert.Equal(AngleRingBoardType.D_971_D1201058, sensor.AngleRingBoardTypes.AzAngleRingBoardType);
            Assert.Equal(AngleRingBoardType.B_971_D1200383, sensor.AngleRingBoardTypes.ElAngleRingBoardType);
            Assert.False(Plugin.FeatureManager.HasEpcRingBoard);   // the licence manager heard of them

            string log = Calibrated();
            Assert.Contains("tilt index calibration started", log);
            Assert.Equal(log, sensor.ReadSBLog());   // read from its start each time
            Assert.Contains("WFD boot", sensor.ReadWFDLog());
        }

        private string Calibrated()
        {
            double length, cross;
            // The calibration must find the board's true fine indices exactly. Setting them back
            // and reading them again returns the same cross index.
            Plugin.Sensor.CalibrateTiltSensorFineIndex(out length, out cross);
            Assert.Equal(SensorBoardDevice.TrueTiltIndexL, length, 12);
            Assert.Equal(SensorBoardDevice.TrueTiltIndexQ, cross, 12);
            Plugin.Sensor.SetTiltSensorFineIndices(length, cross);
            Plugin.Sensor.GetTiltSensorFineIndices(out length, out cross);
            Assert.Equal(SensorBoardDevice.TrueTiltIndexQ, cross, 12);
            return Plugin.Sensor.ReadSBLog();
        }

        [Fact]
        public void TheLaserPointerAnglesAndMotorsFollowTheBoard()
        {
            Plugin.Sensor.LaserPointerActive = true;
            Assert.True(SensorBoard.LaserPointer);
            Plugin.Sensor.LaserPointerActive = false;
            Assert.False(SensorBoard.LaserPointer);

            // The velocities are 0.5 for azimuth and 2 for elevation, and the angle sensor reports
            // the elevation velocity without waiting.
            Plugin.MotorControl.SetVelocities(new AngularVelocity(Angle.FromRadian(0.5)), new AngularVelocity(Angle.FromRadian(2)));
            Assert.Equal(2, Plugin.AngleSensor.ElevationVelocity.Velocity.Radian, 9);
            double az, el;
            SensorBoard.GetAngles(out az, out el);
            Assert.Equal(az, Plugin.AngleSensor.LaserOriDirection.Value.Az.Radian, 1);
            Plugin.MotorControl.DeactivateAzMotor();
            Assert.False(SensorBoard.AzMotorOn);
            // The board switches the motor off at once, while the control's flag follows only
            // after polling.
            Assert.True(WaitFor(() => !Plugin.MotorControl.IsAzMotorActive.Value));
            Assert.Equal(24.0, Plugin.MotorControl.GetElMotorVoltage(), 6);
        }

        [Fact]
        public void TiltStatusesFollowTheBoardsReturnCodes()
        {
            double length, cross;
            Tilt.Statuses status;
            Plugin.Sensor.GetTiltData(TiltMode.Static, out length, out cross, out status);
            Assert.Equal(Tilt.Statuses.Ok, status);
            SensorBoard.TiltX = 0.1;   // beyond the sensor's range: values with a warning
            Plugin.Sensor.GetTiltData(TiltMode.Dynamic, out length, out cross, out status);
            Assert.Equal(Tilt.Statuses.Warning, status);
            SensorBoard.TiltSensorAvailable = false;
            Plugin.Sensor.GetTiltData(TiltMode.Scan, out length, out cross, out status);
            Assert.Equal(Tilt.Statuses.Error, status);
            // After the error the tilt value is still present but not valid.
            Assert.False(Plugin.TiltSensor.Tilt.Value.Valid || Plugin.TiltSensor.Tilt.Value == null);
        }

        [Fact]
        public void TemperaturesAreReadAndTheKinematicsFollowTheTurret()
        {
            Assert.Equal(36.5, Plugin.Sensor.GetTemperature(TemperatureSensorTypes.Sb));
            Assert.Equal(41.2, Plugin.Sensor.GetTemperature(TemperatureSensorTypes.Wfd));
            Assert.Equal(36.5, Plugin.TemperatureSensor.TurretTemperature.Value.Celsius);
            Assert.Equal(36.5, Plugin.KinModule.GetAllParameters().Item1);
        }

        [Fact]
        public void TheFanFollowsTheHeatSinkAndOverTemperatureWithoutFanShutsDown()
        {
            var management = Plugin.TemperatureManagement;
            Assert.Equal(0, management.FanIntensity.Value);   // heat sink at 31.5 degC
            Board[BaseBoardDevice.RegHeatSinkTemperature] = 4200;
            Plugin.TemperatureSensor.HeatSinkTemperature.ForceRefresh();
            // With the heat sink register at 4200, the intensity becomes 1 + (int)(99.0 / 4 * 2) =
            // 1 + 49 = 50. The same value is written to the fan register.
            Assert.Equal(1 + (int)(99.0 / 4 * 2), management.FanIntensity.Value);
            Assert.Equal(1 + (int)(99.0 / 4 * 2), Board[BaseBoardDevice.RegFanIntensity]);

            // a hot turret (another sensor board) with the fan switched off by hand: the system shuts down
            using (var hotBoard = new SensorBoardDevice("COM3"))
            {
                hotBoard.Temperatures[2] = 85;
                var sensor = new P20Sensor(new PxxGeoCom(3), Plugin.KinModule, Plugin.FeatureManager, Plugin.LicenseManager);
                // This separate TemperatureManagement reads the hot sensor but shares the plugin's
                // power management, whose ShutDownInitiated event the test watches.
                var hot = new TemperatureManagement(Plugin.BaseBoard, new Sensor.TemperatureSensor(sensor, Plugin.BaseBoard), Plugin.PowerManagement);
                bool shutDown = false;
                Plugin.PowerManagement.ShutDownInitiated += () => shutDown = true;
                // A value of 85 in the board's temperature slot 2 puts the system out of range at
                // once.
                Assert.True(hot.OutOfTemperatureRange.Value);
                hot.OverrideParameter(OverrideParams.AutomaticFanIntensityRegulation, 0);
                hot.OverrideParameter(OverrideParams.FanIntensity, 2);
                // With automatic regulation off and the fan forced to 2, the shutdown must start
                // within WaitFor's limit of 8000.
                Assert.True(WaitFor(() => shutDown, 8000));
                sensor.Dispose();
            }
        }

        [Fact]
        public void PpsAndSynchronisationAreReadFromTheBoard()
        {
            Plugin.PpsControl.PpsBaudrate = Baudrate.Baudrate4800;
            // Setting the baud rate sends a request that the board records. Only its ending is
            // checked.
            Assert.Contains(SensorBoard.Received, r => r.EndsWith(":120,4,\"4800\""));
            // The PPS date must be today's UTC date in dd.MM.yyyy form.
            Assert.Equal(DateTime.UtcNow.ToString("dd.MM.yyyy"), Plugin.PpsControl.PpsUtcDate);
            Assert.True(Plugin.Sensor.GetSynchState());
            Assert.StartsWith("$GPZDA,", Plugin.Sensor.GetLastReceivedNmeaMessage());
            Assert.Equal(0.021, Plugin.Sensor.GetDriftInPpm());
            string reply;
            // A raw GeoCom request is passed to the board, and its reply is returned unchanged.
            Plugin.Sensor.GeocomCommand("%R1Q,5158,0:1", out reply);
            Assert.Equal("%R1P,0,0:0,32", reply);
        }

        [Fact]
        public void BoardErrorsBecomeSensorExceptions()
        {
            SensorBoard.WfdAvailable = false;
            // With the WFD unavailable, the board's error comes back as a plain Exception carrying
            // this message.
            Assert.Equal("WFD Mainboard FL not available", Assert.Throws<Exception>(() => Plugin.Sensor.GetSWVersionWFD()).Message);
            SensorBoard.WfdAvailable = true;
            // The direction points at the far wall 1.5 to the side, where the scene gives no
            // return, so the distance job fails with ERR_IVRESULT.
            Plugin.Sensor.MoveToOri(Math.Atan2(1.5, Scene.WallXMax), 0, AUT_POSMODE.SYNCHRON);   // through the door
            Assert.Equal((int)ERROR_CODE.ERR_IVRESULT, Assert.Throws<SensorException>(() => Plugin.Sensor.GetDistance()).ErrorCode);

            // on a board of its own (no pollers between the tries): a positioning the board refuses each time, then Dispose after Close
            using (var board = new SensorBoardDevice("COM3"))
            {
                var geoCom = new PxxGeoCom(3);
                var sensor = new P20Sensor(geoCom, Plugin.KinModule, Plugin.FeatureManager, Plugin.LicenseManager);
                // The board rejects the next three requests by CRC, so the move fails with
                // COM_BCC_ERROR instead of succeeding on a retry.
                for (int i = 0; i < 3; i++) board.InjectFault(GeoComFault.RequestCrcRejected);
                Assert.Equal((int)ERROR_CODE.COM_BCC_ERROR, Assert.Throws<SensorException>(() => sensor.MoveToOri(1, 4, AUT_POSMODE.SYNCHRON)).ErrorCode);
                // Close comes before Dispose, and then the connection is closed, all while the
                // board is still open.
                sensor.Close();
                sensor.Dispose();
                geoCom.COM_CloseConnection();
            }
        }
    }
}
