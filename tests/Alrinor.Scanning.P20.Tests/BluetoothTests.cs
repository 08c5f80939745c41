/*
 * Tests drive the plug-in's Bluetooth job and a bare BluetoothModule against a
 * BluetoothModuleDevice. The device records every AT command it receives, answers it, and exposes
 * its settings by key. BluetoothJobTests ties the device's power to the board's Bluetooth-enable
 * register, so the plug-in turns it on and off by the S1F= frames it sends the board. Each of its
 * tests also collects the plug-in's StateChanged states in order. BluetoothModuleTests builds a
 * module with BluetoothModule(7, 115200) beside a device inside WithModule, which disposes both.
 * Both classes call StartIdlePoolThreads before any device exists, so the receive workers start
 * without waiting for the pool.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.P20.Bluetooth;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class BluetoothJobTests : PluginFixture
    {
        private readonly BluetoothModuleDevice module;
        /// <summary>
        /// State names in the order StateChanged raises them; one test compares the whole list, so
        /// every transition of a test counts.
        /// </summary>
        private readonly List<string> states = new List<string>();

        public BluetoothJobTests()
        {
            // Runs before the device on the next line is built, so the workers that the device and
            // the plug-in queue find idle threads.
            StartIdlePoolThreads();
            // The lambda is evaluated on each check, so the device answers only while the board
            // register reads non-zero, that is, while the plug-in has power switched on.
            module = new BluetoothModuleDevice(() => Board[BaseBoardDevice.RegBluetoothEnable] != 0);
            Plugin.Bluetooth.StateChanged += (sender, e) => states.Add(e.State.ToString());
        }

        /// <summary>
        /// A module's two receive workers are pool threads, and a plug-in's module keeps them after Dispose (the tests start
        /// many plug-ins in one process). Once no pool thread is idle, Mono 6.8 starts the next one after up to 4 s, then one
        /// each 0.5 s, whatever SetMinThreads says, so a new module's listener could start after its answers are due (2 s).
        /// A test first has the pool start idle threads for the modules it creates.
        /// </summary>
        internal static void StartIdlePoolThreads()
        {
            // Eight work items each signal and then block on release, so the pool must run eight
            // threads at once. Waiting for all eight signals before Set proves they exist, and
            // once released they return to the pool as idle threads.
            var started = new CountdownEvent(8);
            var release = new ManualResetEvent(false);
            for (int i = 0; i < 8; i++) ThreadPool.QueueUserWorkItem(_ => { started.Signal(); release.WaitOne(); });
            started.Wait();
            release.Set();
        }

        /// <summary>xunit waits for the workers a test starts; the plug-in's serial workers run until it is disposed.</summary>
        private static void WithoutTestContext()
        {
            // Affects only the calling thread, and it stays cleared for the rest of the test run
            // on that thread.
            SynchronizationContext.SetSynchronizationContext(null);
        }

        private IEnumerable<string> PowerFrames
        {
            // Deferred LINQ, so each use reads the board's Received list as it is at that moment,
            // in arrival order.
            get { return Board.Received.Where(frame => frame.StartsWith("S1F=")); }
        }

        /// <summary>The module's last commands: made connectable, back to data mode.</summary>
        private static readonly string[] Connectable = { "AT*AGDM=3,1", "AT*AGCM=2,1", "AT*ADDM=1,0", "AT*ADDM" };

        [Fact]
        public void AlwaysOnIsKeptAndTheNextStartConnectsTheModuleForGps()
        {
            // Before any configuration the plug-in reports no module.
            Assert.Equal(BluetoothState.NoSuchDevice, Plugin.Bluetooth.State);
            Plugin.Bluetooth.SetBluetoothConfiguration(new BluetoothConfiguration { BluetoothSwitch = BluetoothSwitch.AlwaysOn, DeviceAddress = 0x0012F3998877 });
            Assert.Contains("<BluetoothSwitch>AlwaysOn</BluetoothSwitch>", File.ReadAllText(Path.Combine(ScannerEnvironment.Instance.UserConfigFolder, "Bluetooth.config")));
            Assert.Empty(module.Received);   // without a handler only the file is written

            // The new plug-in reads Bluetooth.config at start-up, so AlwaysOn is applied then: the
            // name is written, the module is made connectable and power is on.
            Restart();
            var configuration = Plugin.Bluetooth.GetBluetoothConfiguration();
            Assert.Equal(0x0012F3998877ul, configuration.DeviceAddress);
            Assert.Equal(BluetoothSwitch.AlwaysOn, configuration.BluetoothSwitch);
            Assert.Equal(BluetoothState.InActive, configuration.State);
            Assert.Equal("\"" + configuration.Name + "\"", module["AGLN"]);
            // Skip(Count - 4) keeps the last four commands, which must equal Connectable in the
            // same order.
            Assert.Equal(Connectable, module.Received.Skip(module.Received.Count - 4));
            Assert.Equal("S1F=0001", PowerFrames.Last());

            var messages = new List<IGpsMessage>();
            // The handler runs off the test thread, so the list is locked both here and in the
            // wait below.
            Plugin.Bluetooth.AttachDataReceivedHandler(e => { lock (messages) messages.Add((IGpsMessage)e); });
            module.GpsOn = true;
            Assert.True(WaitFor(() => { lock (messages) return messages.Count >= 2; }));
            Assert.StartsWith("$GPGGA,", messages[0].Message);
            // The RMC sentence must end in '*' and two upper-case hex digits, with no CR or LF
            // left on it.
            Assert.Matches(@"^\$GPRMC,[^\r\n]*\*[0-9A-F]{2}$", messages[1].Message);
            Assert.Equal(GpsPositionSource.Bluetooth, messages[0].Source);
            // The configuration read before GPS reported InActive; once data flows the state is
            // Connectable.
            Assert.Equal(BluetoothState.Connectable, Plugin.Bluetooth.State);
        }

        [Fact]
        public void SwitchedOnTheModuleIsSetUpAndStaysConnectableUntilSwitchedOff()
        {
            WithoutTestContext();
            // A handler is passed, so the module is set up at once rather than only the file being
            // written.
            Plugin.Bluetooth.SetBluetoothConfiguration(new BluetoothConfiguration { BluetoothSwitch = BluetoothSwitch.On }, e => { });
            Assert.Equal("\"" + Plugin.Bluetooth.GetBluetoothConfiguration().Name + "\"", module["AGLN"]);
            Assert.Equal(new[] { "4", "0,0" }, new[] { module["AGSM"], module["ADWM"] });
            Assert.Equal(Connectable, module.Received.Skip(module.Received.Count - 4));
            // Two full cycles of Disabling, Disabled, Off, InActive, matching the two off/on pairs
            // of power frames below.
            Assert.Equal(new[] { "Disabling", "Disabled", "Off", "InActive", "Disabling", "Disabled", "Off", "InActive" }, states);
            Assert.Equal(new[] { "S1F=0000", "S1F=0001", "S1F=0000", "S1F=0001" }, PowerFrames);

            // Switching off leaves AGDM and AGCM at 1, the state Disabled and power off.
            Plugin.Bluetooth.SetBluetoothConfiguration(new BluetoothConfiguration { BluetoothSwitch = BluetoothSwitch.Off });
            Assert.Equal(new[] { "1", "1" }, new[] { module["AGDM"], module["AGCM"] });
            Assert.Equal(BluetoothState.Disabled, Plugin.Bluetooth.State);
            Assert.Equal("S1F=0000", PowerFrames.Last());
        }

        [Fact]
        public void VersionAndAddressAreReadFromTheModule()
        {
            WithoutTestContext();
            // Each read enters AT mode, queries, and returns to data mode with ADDM=1,0 and then
            // ADDM.
            Assert.Equal("connectBlue,4.1.0,0318,2.1.2,6.1,CSR", Plugin.Bluetooth.ReadVersionInformation());
            Assert.Equal("0012F3201A2B", Plugin.Bluetooth.ReadDeviceAddress());
            Assert.Equal(new[] { "AT*AILVI?", "AT*ADDM=1,0", "AT*ADDM", "AT*AILBA?", "AT*ADDM=1,0", "AT*ADDM" }, module.Received);   // back in data mode after each
        }

        [Fact]
        public void ProductionTestEchoesThroughTheStationAndResetsThePeerFailsWithoutOneThenTheLoopbackEchoesARemote()
        {
            WithoutTestContext();
            // The result reads "True," and then a number; Substring(5) skips those five characters
            // before parsing it as a double.
            string result = Plugin.Bluetooth.BluetoothProductionTest(module.StationAddress, 0);
            Assert.StartsWith("True,", result);
            Assert.True(double.Parse(result.Substring(5)) > 0);
            // 20 × 1024 = 20480 characters must have reached the remote.
            Assert.Equal(20 * 1024, module.ToRemote.Length);
            // After the test the peer settings are reset to these values and AGCM is 1.
            Assert.Equal(new[] { "255", "000000000000,0,0,\"\"", "1" }, new[] { module["ADDSP"], module["ADRDRP=0"], module["AGCM"] });
            Assert.Equal(BluetoothState.Disabled, Plugin.Bluetooth.State);
            Assert.Equal("S1F=0000", PowerFrames.Last());
            Assert.StartsWith("False,", Plugin.Bluetooth.BluetoothProductionTest("0012F3000000", 0));   // no station there

            // With loopback on, the line sent from the remote must come back to it; only the text
            // without its CR LF is checked at the end.
            Plugin.Bluetooth.BluetoothLoopback(true);
            Assert.True(module.SendFromRemote("LOOPBACK CHECK\r\n"));
            Assert.True(WaitFor(() => module.ToRemote.EndsWith("LOOPBACK CHECK")));
        }

        public override void Dispose()
        {
            // Base fixture first, then the device this class created.
            base.Dispose();
            module.Dispose();
        }
    }

    public class BluetoothModuleTests
    {
        /// <summary>Runs a test on a module over the stand-in, which is powered while <paramref name="powered"/> says so.</summary>
        private static void WithModule(Func<bool> powered, Action<BluetoothModuleDevice, BluetoothModule> test)
        {
            BluetoothJobTests.StartIdlePoolThreads();
            using (var device = new BluetoothModuleDevice(powered))
            {
                // Built after the device, so the device is already listening when the module
                // starts.
                var module = new BluetoothModule(7, 115200);
                try
                {
                    test(device, module);
                }
                finally
                {
                    // Runs even when the test throws, and before the using block disposes the
                    // device.
                    module.Dispose();
                }
            }
        }

        [Fact]
        public void AtCommandsAreAnsweredAfterTheEscapeAndAnErrorLeavesNoAnswerBehind()
        {
            WithModule(() => true, (device, module) =>
                {
                    Assert.True(module.TestConnection());   // escape, AT*AMRS? and AT*AILTI? echoed and answered, back to data mode
                    Assert.Equal(BluetoothModule.TypeInfoMinorId.OBS421, module.TypeInformation.minorId);
                    // The AT-mode calls below are recorded after the escape sequence that
                    // TestConnection used.
                    module.SetOperationMode(BluetoothMode.ATMode);
                    module.Echo(false);
                    module.ConnectMode = (ConnectivityMode)3;   // refused with ERROR
                    module.SecurityMode = SecurityMode.Enabled_Just_Works;
                    Assert.Equal("OBS421", module.LocalName);
                    // ConnectMode 3 was refused, so AGCM keeps 2; the security mode was stored as
                    // 4.
                    Assert.Equal("2", device["AGCM"]);
                    Assert.Equal("4", device["AGSM"]);
                    // The refused AT*AGCM=3,1 is still recorded, and LocalName is read with
                    // AT*AGLN?.
                    Assert.Equal(new[] { "AT*AMRS?", "AT*AILTI?", "AT*ADDM=1,0", "AT*ADDM", "ATE0", "AT*AGCM=3,1", "AT*AGSM=4,0", "AT*AGLN?" }, device.Received);
                });
        }

        [Fact]
        public void SettingsAndPinsGoAsNumbersAndAreReadBackAndAnUnansweredTypeQueryIsNoTypeInfo()
        {
            // Captured by the lambda, so setting it false later cuts the device's power partway
            // through the test.
            bool powered = true;
            WithModule(() => powered, (device, module) =>
                {
                    module.SetOperationMode(BluetoothMode.ATMode);
                    module.AllowConfigOverBluetooth = false;
                    module.PowerSaveMode = PowerSaveMode.SleepMode;
                    module.ConfigIO(BluetoothModule.IOPins.Blue, BluetoothModule.IOConfig.InputPullDown);
                    module.WriteIO(BluetoothModule.IOPins.Red, 1);
                    // false goes as 0, SleepMode as 2, and InputPullDown on the Blue pin as 2
                    // under the AMCIO=4 key.
                    Assert.Equal(new[] { "0", "2", "2" }, new[] { device["ACCB"], device["AMPM"], device["AMCIO=4"] });
                    Assert.False(module.AllowConfigOverBluetooth);
                    Assert.Equal(1, module.ReadIO(BluetoothModule.IOPins.Red));
                    // Read back before any write.
                    Assert.Equal(0x011F00, module.LocalCOD);
                    module.LocalCOD = 0x200404;
                    // 0x200404 = 2097152 + 1024 + 4 = 2098180, sent in decimal.
                    Assert.Equal("2098180", device["AGLC"]);
                    Assert.Equal(65535, module.ChannelMap.channel48to63);

                    powered = false;
                    // With power off the type query gets no answer, and ReadTypeInfo returns null
                    // rather than throwing.
                    Assert.Null(module.ReadTypeInfo());
                });
        }

        [Fact]
        public void GpsMessagesStillComeAfterAnUnansweredSendAndAFailingHandler()
        {
            WithModule(() => true, (device, module) =>
                {
                    Assert.True(module.TestConnection());   // back in data mode
                    Assert.Throws<BluetoothComm.BluetoothCommException>(() => module.SendData("NO STATION"));   // no remote peer echoes
                    bool failed = false;
                    var messages = new List<string>();
                    // The first handler throws on its first call only; the second must still
                    // collect two messages after that exception.
                    module.AttachDataReceivedHandler(e => { if (!failed) { failed = true; throw new InvalidDataException(); } });
                    module.AttachDataReceivedHandler(e => { lock (messages) messages.Add(((IGpsMessage)e).Message); });
                    device.GpsOn = true;
                    // The list is locked here as in the handler, which runs off the test thread.
                    Assert.True(PluginFixture.WaitFor(() => { lock (messages) return messages.Count >= 2; }));
                    Assert.True(failed);
                });
        }
    }
}
