/*
 * Checks the plugin's base-board jobs against the fixture's board. Results are read either from
 * the board's registers, through its indexer, or from the frames it received. Beeps, plummet
 * intensity, acceleration, upside-down polling, identity, clock, notes raised as events and
 * power-source reading are covered. A register write appears as an S frame, for example the
 * standard beep as S1C=0A01.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Measurement;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class BaseBoardJobTests : PluginFixture
    {
        [Fact]
        public void BeepsReachTheBoard()
        {
            // The beep values are checked twice: in the register and as the raw frames, in the
            // order they were sent.
            Plugin.UserInterface.StandardBeep();
            Assert.Equal(0x0A01, Board[BaseBoardDevice.RegBeep]);
            Plugin.UserInterface.ShutdownBeep();
            Assert.Equal(0x190A, Board[BaseBoardDevice.RegBeep]);
            Assert.Equal(new[] { "S1C=0A01", "S1C=190A" }, Board.Received.Where(frame => frame.StartsWith("S1C")));
        }

        [Fact]
        public void PlummetIntensityIsWrittenOnlyWhileOn()
        {
            // Intensity reaches the register only while the plummet is active. Switching off
            // writes 0, and a new intensity set while off is held back. Switching on again writes
            // the held 70.
            Plugin.LaserPlummet.SetPlummet(true, 40);
            Assert.Equal(40, Board[BaseBoardDevice.RegPlummetIntensity]);
            Plugin.LaserPlummet.PlummetActive = false;
            Assert.Equal(0, Board[BaseBoardDevice.RegPlummetIntensity]);
            Plugin.LaserPlummet.PlummetIntensity = 70;
            Assert.Equal(0, Board[BaseBoardDevice.RegPlummetIntensity]);
            Plugin.LaserPlummet.PlummetActive = true;
            Assert.Equal(70, Board[BaseBoardDevice.RegPlummetIntensity]);
        }

        [Fact]
        public void AccelerationIsConvertedAndUpsideDownIsPolled()
        {
            // -981 in the register reads as -9.81, so each count is 0.01. Z is not set here and
            // reads 9.81.
            Board[BaseBoardDevice.RegAccelerationX] = -981;
            Assert.Equal(-9.81, Plugin.Accelerometer.AccelerationX, 6);
            Assert.Equal(9.81, Plugin.Accelerometer.AccelerationZ, 6);

            bool? upsideDown = null;
            Plugin.UpsideDownDetector.UpsideDownChanged += (s, e) => upsideDown = e.UpsideDown;
            // UpsideDownChanged comes from polling, so the test waits for it. Y of 500 counts as
            // upside down; 2500 is beyond gravity and does not.
            Board[BaseBoardDevice.RegAccelerationY] = 500;
            Assert.True(WaitFor(() => upsideDown == true));
            Assert.True(Plugin.UpsideDownDetector.UpsideDown);
            Board[BaseBoardDevice.RegAccelerationY] = 2500;   // beyond gravity: not upside down
            Assert.True(WaitFor(() => upsideDown == false));
        }

        [Fact]
        public void IdentityAndClockAreRead()
        {
            var baseBoard = Plugin.BaseBoard;
            Assert.Equal(new Version(1, 2), baseBoard.GetLoaderVersion());
            Assert.Equal(new Version(3, 5), baseBoard.GetRunwareVersion());
            Assert.Equal(0x0012D687u, baseBoard.GetUniqueId());
            Assert.Equal("V1", baseBoard.GetHardwareInfo(HardwareInfoClient.BaseBoard, HardwareInfoField.HardwareVersion));
            Assert.Equal("T1804-0317", baseBoard.GetHardwareInfo(HardwareInfoClient.UserPanelBoard, HardwareInfoField.TraceIdent));

            baseBoard.SetDateTime(new DateTime(2029, 2, 28, 23, 59, 50));
            // Both the board clock and the read-back may lie up to 2 s after the time set, because
            // the clock keeps running between the calls.
            Assert.InRange((Board.Clock - new DateTime(2029, 2, 28, 23, 59, 50)).TotalSeconds, 0, 2);
            Assert.InRange((baseBoard.GetDateTime() - new DateTime(2029, 2, 28, 23, 59, 50)).TotalSeconds, 0, 2);
        }

        [Fact]
        public void NotesAreRaisedAsEvents()
        {
            var seen = new List<string>();
            Plugin.BaseBoard.PowerButtonChanged += pressed => { lock (seen) seen.Add("button " + pressed); };
            Plugin.BaseBoard.PowerSupervisorIntervention += () => { lock (seen) seen.Add("supervisor"); };
            Plugin.BaseBoard.PowerSourceNotificationReceived += () => { lock (seen) seen.Add("source"); };
            // Six notes produce only five events among the three handlers; the list is locked
            // because the events arrive on another thread.
            foreach (int note in new[] { 1, 2, 3, 4, 5, 6 }) Board.SendNote(note);
            Assert.True(WaitFor(() => { lock (seen) return seen.Count == 5; }));
            Assert.Equal(new[] { "button True", "button False", "source", "supervisor", "source" }, seen);
        }

        [Fact]
        public void PowerSourceIsReadFromStatusVoltageAndOneWireBlock()
        {
            // The active register's 0x02 and the voltage at RegSourceVoltage + 1 belong to the
            // secondary source. 14800 reads as 14.8.
            Board[BaseBoardDevice.RegPowerSourceStatus] = 0x2002 | 0x0001;   // secondary detected with 1-wire, primary detected
            Board[BaseBoardDevice.RegPowerSourceActive] = 0x02;
            Board[BaseBoardDevice.RegSourceVoltage + 1] = 14800;
            Board.OneWire[1][1] = 0x80; Board.OneWire[1][2] = 0x15;          // 21.5 degC
            var source = new PowerSource(PowerSourceId.Secondary);
            Plugin.BaseBoard.UpdatePowerSource(ref source);
            Assert.True(source.Detected && source.Active && source.IsOneWireDevice && !source.VoltageLow);
            Assert.Equal(PowerSourceType.Battery, source.Type);
            Assert.Equal(14.8, source.ExternalVoltage, 6);
            Assert.Equal(21.5, source.Temperature, 6);
            Assert.Equal(0, Board[BaseBoardDevice.RegOneWireControl]);        // refresh lock released

            // DC-in, for which the test sets up nothing, reads as Invalid and inactive.
            var dcIn = new PowerSource(PowerSourceId.DCIn);
            Plugin.BaseBoard.UpdatePowerSource(ref dcIn);
            Assert.Equal(PowerSourceType.Invalid, dcIn.Type);
            Assert.False(dcIn.Active);
        }
    }
}
