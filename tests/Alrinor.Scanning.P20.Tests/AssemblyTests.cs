/*
 * Drives the plugin's assembly control and a few neighbouring plugin parts, then checks the side
 * effect as well as the value returned. The side effect may be a register or frame on the base
 * board, a setting on the sensor board, a file on disk or a process-manager request. Plugin and
 * the board objects come from the PluginFixture base. Tests that scan or aim call Initialized()
 * first. Effects that happen later on another thread are polled for with WaitFor rather than
 * asserted at once.
 */
using System;
using System.IO;
using System.Linq;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Host;
using Alrinor.Scanning.P20.Kinematic;
using Alrinor.SensorCommonStubDyn;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>The display, the touch panel and the assembly service's jobs through the start.</summary>
    public class AssemblyTests : PluginFixture
    {
        /// <summary>
        /// Shorthand for the plugin's assembly control, which most tests here call.
        /// </summary>
        private AssemblySensorControl Assembly
        {
            get { return Plugin.AssemblySensorControl; }
        }

        [Fact]
        public void BrightnessGoesUpToTheDisplaysNextLevelAndItsLowestStepReadsAsOff()
        {
            // Brightness rounds up to the next level. 33 lies between 30 and 40, so it becomes 40.
            // 150 is above 100, so it is ignored and 40 stays. 2 goes up to 5, which GetBrightness
            // reports as 0.
            var display = Plugin.DisplayControl;
            display.SetBrightness(33);   // levels 0, 5, 10, 20, 30, 40, ... 100
            Assert.Equal(40, display.GetBrightness());
            display.SetBrightness(150);   // above the highest level: left as it is
            Assert.Equal(40, display.GetBrightness());
            display.SetBrightness(2);     // 5 % at least, which reads as 0
            Assert.Equal(0, display.GetBrightness());
        }

        [Fact]
        public void TheTouchTestPassesOnlyAfterTheCalibrationToolRan()
        {
            PanelTools.Install();
            // Removing the calibration file makes the touch test start uncalibrated, so it fails
            // with 1.
            File.Delete(PanelTools.CalibrationFile);
            Assert.Equal(1, Assembly.RunExternalProgram(ProgramType.TouchTest));
            Plugin.TouchPanel.Calibrate();
            // The file appears only after Calibrate has run the tool, so the test polls for it;
            // its content is then checked verbatim.
            Assert.True(WaitFor(() => File.Exists(PanelTools.CalibrationFile)));
            Assert.Equal("-q4 -Cal -i20", File.ReadAllText(PanelTools.CalibrationFile).Trim());
            Assert.Equal(0, Plugin.TouchPanel.RunTouchTest());
        }

        [Fact]
        public void TheVcomScreenRunsOnceUntilKilled()
        {
            PanelTools.Install();
            Assert.Equal(-1, Assembly.RunExternalProgram(ProgramType.KillTpirProgram));   // none started
            Assert.Equal(0, Assembly.RunExternalProgram(ProgramType.StartTpirProgram));
            // A second start while the screen program still runs is refused with -1, so at most
            // one instance runs until it is killed.
            Assert.Equal(-1, Assembly.RunExternalProgram(ProgramType.StartTpirProgram));
            Assert.Equal(0, Assembly.RunExternalProgram(ProgramType.KillTpirProgram));
        }

        [Fact]
        public void GeoComRequestsAndTheLaserPointerReachTheSensorBoard()
        {
            string reply;
            // The reply's last field for sub-parameter 2 is 36.5, the same value GetTemperature
            // reports for the geodata sensor head. The overload with a further argument (5)
            // answers sub-parameter 1 with 32.
            Assembly.GeocomCommand("%R1Q,5158,0:2", out reply);
            Assert.Equal("%R1P,0,0:0,36.5", reply);
            Assembly.GeocomCommand("%R1Q,5158,0:1", out reply, 5);
            Assert.Equal("%R1P,0,0:0,32", reply);
            Assembly.SwitchLaserPointer(true);
            Assert.True(SensorBoard.LaserPointer);
        }

        [Fact]
        public void BenchTemperaturesComeFromTheSensorBoardAndTheBaseFromTheHeatSink()
        {
            // Only the base temperature comes from a base-board register: 2875 reads back as
            // 28.75. The other three values come from the sensor board.
            Board[BaseBoardDevice.RegHeatSinkTemperature] = 2875;
            Assert.Equal(31.5, Assembly.GetTemperature(TemperatureSensorTypes.CameraBench));
            Assert.Equal(32.0, Assembly.GetTemperature(TemperatureSensorTypes.PersistentScanningBench));
            Assert.Equal(36.5, Assembly.GetTemperature(TemperatureSensorTypes.GeodataSensorHead));
            Assert.Equal(28.75, Assembly.GetTemperature(TemperatureSensorTypes.PLbase));
        }

        [Fact]
        public void TemperatureMonitoringLogsTheCameraBenchAndJudgesTheLastSeconds()
        {
            string file = ScannerEnvironment.Instance.UserTempFolder + "\\tempMonitoring.txt";
            // Each logged line pairs a running count with the camera-bench temperature, 31.5 here.
            // Three lines therefore mean at least three samples were taken.
            Assembly.StartTemperatureMonitoring(1);
            Assert.True(WaitFor(() => File.Exists(file) && File.ReadAllLines(file).Length >= 3));
            // The second argument is the span in seconds being judged. A constant 31.5 over 2 s
            // passes.
            Assert.True(Assembly.GetTemperatureMonitoring(0.1, 2));
            Assert.False(Assembly.GetTemperatureMonitoring(0.1, 60));   // not monitored that long yet
            Assembly.StopTemperatureMonitoring();
            Assert.Equal(new[] { "0 31.5", "1 31.5", "2 31.5" }, File.ReadAllLines(file).Take(3));
        }

        [Fact]
        public void VersionsAndSystemPowerComeFromTheBoards()
        {
            Assert.Equal(new Version(3, 5), Assembly.GetVersionInfo(VersionType.BASEBOARD_RUNWARE));
            Assert.Equal(new Version(2, 30, 1), Assembly.GetVersionInfo(VersionType.SENSORBOARD_SB2));
            Assert.Equal(new Version(1, 12, 4), Assembly.GetVersionInfo(VersionType.WFD_SW));
            Assert.Equal(27.7, Assembly.GetSystemPower());
        }

        [Fact]
        public void CountersAreReadAndClearedOnRequest()
        {
            var control = Initialized();
            SensorBoard.CorruptSyncAtLine = 2;
            var sink = new ScanTests.Sink();
            control.StartScan(control.GetRawScanParameter(0.5, 0.2, 0.3, 0.6, 6, 20, null, null, null, null), new Progress(), sink, sink).Wait();
            // Reading with false leaves the counter as it is, and true clears it after reading.
            // The reads therefore give 1, then 1 while clearing, then 0.
            Assert.Equal(1, Assembly.GetCounter(CounterType.LineSynchronizationError, false));
            Assert.Equal(1, Assembly.GetCounter(CounterType.LineSynchronizationError, true));
            Assert.Equal(0, Assembly.GetCounter(CounterType.LineSynchronizationError, false));
            Assert.Equal(0, Assembly.GetCounter(CounterType.BufferOverflow, false));
        }

        [Fact]
        public void PartSwitchesGoToThePowerManagementAndPowerOffAndRebootToTheBoard()
        {
            // Frames received before this test are skipped, so only the switches' own frames are
            // checked.
            int seen = Board.Received.Count;
            // Every enum member below Power_OFF is a part switch. Each one must produce a G36 read
            // followed by the same S36 write, eight pairs in all. Filtering on register 36 drops
            // any other frames in between.
            foreach (PowerSwitch part in Enum.GetValues(typeof(PowerSwitch)))
                if (part < PowerSwitch.Power_OFF) Assembly.SetPowerSwitch(part, false);
            // the power management leaves these parts' bits of the power switches as they are (its power polls may come between)
            Assert.Equal(Enumerable.Repeat(new[] { "G36", "S36=130F" }, 8).SelectMany(f => f), Board.Received.Skip(seen).Where(f => f.Substring(1, 2) == "36"));
            Assembly.SetPowerSwitch(PowerSwitch.Power_OFF, true);
            Assert.Equal(2, Board[BaseBoardDevice.RegReboot]);   // 2 powers off
            Assembly.SetPowerSwitch(PowerSwitch.Reboot, true);
            Assert.Equal(1, Board[BaseBoardDevice.RegReboot]);   // 1 reboots
        }

        [Fact]
        public void KinematicParametersAreReadFromTheUserFirstAndWrittenToBothAndTheKinModule()
        {
            // Both files share a name but sit in different folders. Reading falls back to the
            // factory file (0.004) until a user file exists, which then wins (0.005).
            string factory = Path.Combine(ScannerEnvironment.Instance.FactoryMachineConfigFolder, "kinParams.bin");
            string user = Path.Combine(ScannerEnvironment.Instance.UserMachineConfigFolder, "kinParams.bin");
            KinParams.WriteParamsToFile(new KinParams { RangeOffset = 0.004 }, factory);
            Assert.Equal(0.004, Assembly.ReadKinParams().RangeOffset);
            KinParams.WriteParamsToFile(new KinParams { RangeOffset = 0.005 }, user);
            Assert.Equal(0.005, Assembly.ReadKinParams().RangeOffset);

            // One write must update both files and the kinematic module.
            Assembly.WriteKinParams(new KinParams { RangeOffset = 0.006, CameraOffset = 0.3 });
            Assert.Equal(0.006, KinParams.ReadParamsFromFile(factory).RangeOffset);
            Assert.Equal(0.3, KinParams.ReadParamsFromFile(user).CameraOffset);
            Assert.Equal(0.3, Plugin.KinModule.CorrectionParameters.CameraOffset);
            Assert.Equal(0.006, SensorBoard.RangeOffset, 12);   // the kinematics' parameters reach the board as they change
        }

        [Fact]
        public void LaserAndCameraMoveToADirectionAtADistanceAndReadItBack()
        {
            // Initialized() prepares the control for moving. WaitUntilSettled lets each move
            // finish before the angles are read back at the same distance and compared to 6
            // decimals.
            var control = Initialized();
            Face face;
            Assembly.MoveLaserAtDist(Distance.FromMeters(20), new SensorDirection(1.0, 0.3), Face.Face2);
            WaitUntilSettled();
            var laser = Assembly.GetLaserAngleAtDist(20, out face);
            Assert.Equal(Face.Face2, face);
            Assert.Equal(1.0, laser.Az, 6);
            Assert.Equal(0.3, laser.El, 6);

            Assembly.MoveCameraAtDist(10, new SensorDirection(0.5, 0.1), Face.Face1);
            WaitUntilSettled();
            var camera = Assembly.GetCameraAngleAtDist(10, out face);
            Assert.Equal(Face.Face1, face);
            Assert.Equal(0.5, camera.Az, 6);
            Assert.Equal(0.1, camera.El, 6);
        }

        [Fact]
        public void LcdVcomIsWrittenAndSavedOnlyWhenAsked()
        {
            // Writing without saving changes the live value to 135 but leaves the saved register
            // at its earlier 120. Writing with true stores 142 there as well.
            Assembly.WriteLcdVcom(135, false);
            Assert.Equal(135, Assembly.ReadLcdVcom());
            Assert.Equal(120, Board[BaseBoardDevice.RegLcdVcomSave]);
            Assembly.WriteLcdVcom(142, true);
            Assert.Equal(142, Board[BaseBoardDevice.RegLcdVcomSave]);
        }

        [Fact]
        public void WriteFilterAndPersistentDataGoToTheProcessManager()
        {
            // The process manager reports the filter as off. After enabling it, committing
            // persistent data sends a request that keeps the filter on. That request arrives
            // asynchronously, hence the wait.
            ProcMan.WriteFilterEnabled = false;
            Assert.False(Assembly.IsWriteFilterEnabled());
            Assembly.EnableWriteFilter();
            Assembly.CommitPersistentData();
            Assert.True(WaitFor(() => ProcMan.Requests.Contains("CommitPersistentData keepEWFOn=True")));
            Assert.True(Assembly.IsWriteFilterEnabled());
        }

        [Fact]
        public void OverridesReachTheTemperatureManagement()
        {
            // With automatic regulation switched off, the fan-intensity override of 50 shows up
            // directly in the fan register.
            Assembly.OverrideParameter(OverrideParams.AutomaticFanIntensityRegulation, 0);
            Assembly.OverrideParameter(OverrideParams.FanIntensity, 50);
            Assert.Equal(50, Board[BaseBoardDevice.RegFanIntensity]);

            // the sensor board at 36.5 degC is out of range above 30: with the fan off a shutdown follows in 5 s, unless it runs again
            Assembly.OverrideParameter(OverrideParams.OutOfTemperatureRangeMaxTemp, 30);
            Assert.True(Plugin.TemperatureManagement.OutOfTemperatureRange.Value);
            Assembly.OverrideParameter(OverrideParams.FanIntensity, 0);
            Assembly.OverrideParameter(OverrideParams.FanIntensity, 100);
            // Switching the fan off and straight back on must leave no shutdown request pending.
            // The 6000 ms wait outlasts the 5 s delay.
            Assert.False(WaitFor(() => Plugin.PowerManagement.ShutDownRequestPending, 6000));
        }
    }
}
