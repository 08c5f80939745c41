using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Measurement;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class PowerJobTests : PluginFixture
    {
        /// <summary>
        /// Power events arrive on threads other than the test's, so Record and Events both lock
        /// this list, and Events returns a copy.
        /// </summary>
        private readonly List<string> events = new List<string>();

        public PowerJobTests()
        {
            var power = Plugin.PowerManagement;
            power.ShutDownInitiated += () => Record("ShutDownInitiated");
            power.RestartInitiated += () => Record("RestartInitiated");
            power.ShutdownRequested += (s, e) => Record("ShutdownRequested");
        }

        private void Record(string name)
        {
            lock (events) events.Add(name);
        }

        private string[] Events
        {
            get { lock (events) return events.ToArray(); }
        }

        private bool Selected(PowerSourceSelectedId source)
        {
            // A source counts as selected only when the plug-in's value and the board's select
            // register both name it.
            return Plugin.PowerManagement.ActivePowerSource.Value == source && Board[BaseBoardDevice.RegPowerSourceSelect] == (int)source;
        }

        [Fact]
        public void StartSelectsTheBatteryThatIsIn()
        {
            Assert.IsType<P20PowerManagement>(Plugin.PowerManagement);   // no licence: not the P30 family
            Assert.True(WaitFor(() => Selected(PowerSourceSelectedId.Primary)));
            var infos = Plugin.PowerManagement.PowerSourceInfos;
            // With no other input, only the primary battery is present at the start, and the
            // plug-in selects it.
            Assert.Equal(new PowerSourceInfo(PowerSourceType.Battery, true, true, true, 76, 0, false), infos[PowerSourceId.Primary]);
            Assert.False(infos[PowerSourceId.Secondary].Available || infos[PowerSourceId.DCIn].Available);
        }

        [Fact]
        public void DcSupplyComesFirst()
        {
            // Bringing in source 2 at 19 V moves the selection to External, ahead of the battery.
            Board.SetPowerSource(2, 19);
            Assert.True(WaitFor(() => Selected(PowerSourceSelectedId.External)));
            Assert.Equal(PowerSourceType.PowerSupplyUnit, Plugin.PowerManagement.PowerSourceInfos[PowerSourceId.DCIn].Type);
        }

        [Fact]
        public void OfTwoBatteriesTheEmptierIsUsedOnlyWhenTheyDifferMuch()
        {
            Board.SetPowerSource(1, 13.0);     // 4 % against 76 %
            Assert.True(WaitFor(() => Selected(PowerSourceSelectedId.Secondary)));
            Board.SetPowerSource(1, 14.6);     // 61 %
            Assert.True(WaitFor(() => Selected(PowerSourceSelectedId.Primary)));
        }

        [Fact]
        public void EmptyBatteryShutsDownUnlessADcSupplyIsIn()
        {
            Board.SetPowerSource(2, 19);
            Board.SetPowerSource(0, 12.3);
            // Primary is drained to 0 % while DC is in. The one-second wait shows that no shutdown
            // event follows.
            Assert.True(WaitFor(() => Plugin.PowerManagement.PowerSourceInfos[PowerSourceId.Primary].RemainingCapacity == 0));
            Thread.Sleep(1000);
            Assert.Empty(Events);

            // Removing the DC supply leaves only the empty battery, so a shutdown request and then
            // its initiation follow, in that order.
            Board.SetPowerSource(2, 0);
            Assert.True(WaitFor(() => Events.Length == 2));
            Assert.Equal(new[] { "ShutdownRequested", "ShutDownInitiated" }, Events);
            Assert.True(Plugin.PowerManagement.ShutDownRequestPending);
        }

        [Fact]
        public void PartPowerGoesThroughThePowerSwitches()
        {
            Plugin.PowerManagement.SetSystemPartPower(PowerableSystemParts.LaserPowerMeter1, false);
            // With the laser power meter off, the switch register reads 0x120F, and with it on it
            // reads 0x130F, so bit 0x0100 belongs to that part.
            Assert.Equal(0x120F, Board[BaseBoardDevice.RegPowerSwitches]);
            Assert.False(Plugin.PowerManagement.GetSystemPartPowerState(PowerableSystemParts.LaserPowerMeter1));
            Plugin.PowerManagement.SetSystemPartPower(PowerableSystemParts.LaserPowerMeter1, true);
            Assert.True(Plugin.PowerManagement.GetSystemPartPowerState(PowerableSystemParts.LaserPowerMeter1));
            Assert.Equal(0x130F, Board[BaseBoardDevice.RegPowerSwitches]);

            Plugin.PowerManagement.SetSystemPartPower(PowerableSystemParts.All, false);
            Plugin.PowerManagement.SetSystemPartPower(PowerableSystemParts.LaserPowerMeter1, true);
            Assert.True(Plugin.PowerManagement.GetSystemPartPowerState(PowerableSystemParts.LaserPowerMeter1));
            // All reports on only when every part is on, and here just the meter has been switched
            // back on.
            Assert.False(Plugin.PowerManagement.GetSystemPartPowerState(PowerableSystemParts.All));   // only one part is on
        }

        [Fact]
        public void AutoRunIsKeptByTheBoard()
        {
            Plugin.PowerManagement.AutoRunFlag = true;
            Assert.Equal(1, Board[BaseBoardDevice.RegAutoRun]);
            Assert.True(Plugin.PowerManagement.AutoRunFlag);
        }

        [Fact]
        public void PowerButtonHeldOverASecondShutsDown()
        {
            // A 300 ms press followed by 1.2 s of waiting raises no events.
            Board.SendNote(BaseBoardDevice.NotePowerButtonPressed);
            Thread.Sleep(300);
            Board.SendNote(BaseBoardDevice.NotePowerButtonReleased);
            Thread.Sleep(1200);
            Assert.Empty(Events);

            // This press is held, not released, until the two events have arrived and the beep
            // register is set.
            Board.SendNote(BaseBoardDevice.NotePowerButtonPressed);
            Assert.True(WaitFor(() => Events.Length == 2));
            Assert.Equal(0x190A, Board[BaseBoardDevice.RegBeep]);
            Board.SendNote(BaseBoardDevice.NotePowerButtonReleased);
        }

        [Fact]
        public void PendingRestartKeepsOffAShutdown()
        {
            Plugin.PowerManagement.Restart();
            Plugin.PowerManagement.ShutDown();
            // A pending restart makes the later ShutDown raise nothing and leaves no shutdown
            // pending.
            Assert.Equal(new[] { "RestartInitiated" }, Events);
            Assert.True(Plugin.PowerManagement.RestartRequestPending);
            Assert.False(Plugin.PowerManagement.ShutDownRequestPending);
        }
    }

    /// <summary>
    /// Uses only a base board device, with no plug-in, so the P30 power management can be built
    /// directly over a board whose battery is already cold.
    /// </summary>
    public class P30PowerManagementTests : IDisposable
    {
        private readonly BaseBoardDevice board;

        public P30PowerManagementTests()
        {
            ScannerEnvironment.Initialize(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            board = new BaseBoardDevice();
        }

        [Fact]
        public void ColdBatteryMakesItRunOnBothBatteries()
        {
            // The third argument marks battery 2 as cold here (2), and 20 marks it warm again
            // below.
            board.SetPowerSource(1, 14.8, 2);
            // as the start creates it for the P30 family, off xunit's synchronization context (see PluginFixture.Restart)
            using (var power = Task.Run(() => new P30PowerManagement(new P20BaseBoard())).Result)
            {
                Assert.True(PluginFixture.WaitFor(() => power.ActivePowerSource.Value == PowerSourceSelectedId.CablePacks));
                Assert.Equal((int)PowerSourceSelectedId.CablePacks, board[BaseBoardDevice.RegPowerSourceSelect]);
                Assert.True(power.PowerSourceInfos[PowerSourceId.Battery2].Cold);

                bool emptierAfterCablePacks = false;   // selected for one refresh only, then the fuller of the two ready ones
                // |= keeps the flag true once the CablePacks-to-Battery2 change has been seen,
                // whatever changes follow.
                power.ActivePowerSource.ValueChanged += (old, now) => emptierAfterCablePacks |= old == PowerSourceSelectedId.CablePacks && now == PowerSourceSelectedId.Battery2;
                board.SetPowerSource(1, 14.8, 20);   // warm again: of the two active batteries the emptier
                Assert.True(PluginFixture.WaitFor(() => emptierAfterCablePacks));
            }
        }

        /// <summary>
        /// Disposes the board that the constructor created for each test.
        /// </summary>
        public void Dispose()
        {
            board.Dispose();
        }
    }
}
