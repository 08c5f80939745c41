using Alrinor.Scanning.Devices;
using Alrinor.Scanning.P20.Bluetooth;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class BluetoothModuleTests
    {
        [Fact]
        public void AtCommandsAreAnsweredAfterTheEscapeAndAnErrorLeavesNoAnswerBehind()
        {
            using (var device = new BluetoothModuleDevice(() => true))
            {
                var module = new BluetoothModule(7, 115200);
                try
                {
                    Assert.True(module.TestConnection());   // escape, AT*AMRS? and AT*AILTI? echoed and answered, back to data mode
                    Assert.Equal(BluetoothModule.TypeInfoMinorId.OBS421, module.TypeInformation.minorId);
                    module.SetOperationMode(BluetoothMode.ATMode);
                    module.Echo(false);
                    module.ConnectMode = (ConnectivityMode)3;   // refused with ERROR
                    module.SecurityMode = SecurityMode.Enabled_Just_Works;
                    Assert.Equal("OBS421", module.LocalName);
                    Assert.Equal("2", device["AGCM"]);
                    Assert.Equal("4", device["AGSM"]);
                    Assert.Equal(new[] { "AT*AMRS?", "AT*AILTI?", "AT*ADDM=1,0", "AT*ADDM", "ATE0", "AT*AGCM=3,1", "AT*AGSM=4,0", "AT*AGLN?" }, device.Received);
                }
                finally
                {
                    module.Dispose();
                }
            }
        }
    }
}
