using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        private static void Bluetooth(string[] args)
        {
            var bt = plugin.Bluetooth;
            bt.StateChanged += (sender, e) => Console.WriteLine("state {0}", e.State);
            switch (Arg(args, 0, "state|config|set|version|address|gps|test"))
            {
                case "state":
                    Console.WriteLine("state {0}, connection {1}", bt.State, bt.GetConnectionState());
                    break;
                case "config":
                    PrintBluetoothConfiguration();
                    break;
                case "set":
                    var configuration = new BluetoothConfiguration
                    {
                        BluetoothSwitch = (BluetoothSwitch)Enum.Parse(typeof(BluetoothSwitch), Arg(args, 1, "on|off|alwayson"), true),
                        DeviceAddress = args.Length > 2 ? ulong.Parse(args[2], NumberStyles.HexNumber) : bt.GetBluetoothConfiguration().DeviceAddress,
                        State = bt.State,
                    };
                    bt.SetBluetoothConfiguration(configuration, e => Console.WriteLine("GPS: " + ((IGpsMessage)e).Message));
                    PrintBluetoothConfiguration();
                    Console.WriteLine("module: name {0}, security {1}, discoverable {2}, connectable {3}, server profile {4}, multidrop {5}",
                        btModule["AGLN"], btModule["AGSM"], btModule["AGDM"], btModule["AGCM"], btModule["ADDSP"], btModule["ADWM"]);
                    break;
                case "version":
                    Console.WriteLine("version {0}", bt.ReadVersionInformation());
                    break;
                case "address":
                    Console.WriteLine("device address {0}", bt.ReadDeviceAddress());
                    break;
                case "gps":
                    BluetoothGps(bt, (int)Number(args, 1, "N"));
                    break;
                case "test":
                    Console.WriteLine("production test: {0}", bt.BluetoothProductionTest(args.Length > 1 ? args[1] : btModule.StationAddress, args.Length > 2 ? int.Parse(args[2]) : 1));
                    Console.WriteLine("module default remote peer: {0}", btModule["ADRDRP=0"]);
                    int sent = btModule.ToRemote.Length;
                    bt.BluetoothLoopback(true);
                    bool connected = btModule.SendFromRemote("LOOPBACK CHECK\r\n");
                    bool echoed = WaitFor(() => btModule.ToRemote.Length > sent, 5000);
                    bt.BluetoothLoopback(false);
                    Console.WriteLine("loopback: remote {0}, got back '{1}'", connected ? "sent 'LOOPBACK CHECK'" : "not connected", btModule.ToRemote.Substring(sent));
                    if (!echoed) throw new TimeoutException("no loopback");
                    break;
                default:
                    throw new ArgumentException("bt state|config|set|version|address|gps|test");
            }
            Console.WriteLine("state {0}, module power {1}", bt.State, board[Devices.BaseBoardDevice.RegBluetoothEnable] != 0 ? "on" : "off");
        }

        private static void PrintBluetoothConfiguration()
        {
            var configuration = plugin.Bluetooth.GetBluetoothConfiguration();
            Console.WriteLine("configuration: name {0}, device address {1:X12}, state {2}, switch {3}",
                configuration.Name, configuration.DeviceAddress, configuration.State, configuration.BluetoothSwitch);
            string file = Path.Combine(ScannerEnvironment.Instance.UserConfigFolder, "Bluetooth.config");
            if (File.Exists(file)) Console.WriteLine("Bluetooth.config: " + File.ReadAllText(file));
        }

        /// <summary>
        /// Hands a handler to the module and lets the GPS receiver in range send. A module the start set up (switch
        /// AlwaysOn) gets the handler attached; else the configuration switches the module on with the handler.
        /// </summary>
        private static void BluetoothGps(IBluetoothManager bt, int count)
        {
            int received = 0;
            BluetoothDataReceivedEventHandler handler = e =>
            {
                var message = e as IGpsMessage;
                if (message != null && Interlocked.Increment(ref received) <= count) Console.WriteLine("{0}: {1}", message.Source, message.Message);
            };
            if (bt.State == BluetoothState.NoSuchDevice)
                bt.SetBluetoothConfiguration(new BluetoothConfiguration { BluetoothSwitch = BluetoothSwitch.On, DeviceAddress = bt.GetBluetoothConfiguration().DeviceAddress }, handler);
            else
                bt.AttachDataReceivedHandler(handler);
            btModule.GpsOn = true;
            if (!WaitFor(() => received >= count, count * btModule.GpsIntervalMs + 5000))
                throw new TimeoutException(string.Format("{0} of {1} GPS messages", received, count));
        }
    }
}
