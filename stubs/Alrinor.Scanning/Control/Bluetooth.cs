// Stand-in for the framework's Bluetooth and GPS contracts (Alrinor.Scanning and Alrinor.Scanning.Control).
using System;

namespace Alrinor.Scanning
{
    public delegate void BluetoothDataReceivedEventHandler(EventArgs e);

    public enum BluetoothConnectionState { NotConnected = 0, Connectable = 1, Connected = 2 }

    public class BluetoothStateChangedEventArgs : EventArgs
    {
        public BluetoothStateChangedEventArgs(Control.BluetoothState state)
        {
            State = state;
        }

        public Control.BluetoothState State { get; private set; }
    }

    public interface IBluetoothManager
    {
        Control.BluetoothConfiguration GetBluetoothConfiguration();
        void AttachDataReceivedHandler(BluetoothDataReceivedEventHandler handler);
        void SetBluetoothConfiguration(Control.BluetoothConfiguration configuration, BluetoothDataReceivedEventHandler handler);
        void SetBluetoothConfiguration(Control.BluetoothConfiguration configuration);
        void BluetoothLoopback(bool bEnable = true);
        string BluetoothProductionTest(string bdAddr, int buildConnectionTimeInSec);
        Control.BluetoothState State { get; }
        BluetoothConnectionState GetConnectionState();
        string ReadVersionInformation();
        string ReadDeviceAddress();
        event EventHandler<BluetoothStateChangedEventArgs> StateChanged;
    }
}

namespace Alrinor.Scanning.Control
{
    public enum BluetoothState { NoSuchDevice = 0, Error = 1, InActive = 2, Connectable = 3, Off = 4, Disabling = 5, Disabled = 6 }

    public enum BluetoothSwitch { Off = 0, On = 1, AlwaysOn = 2 }

    /// <summary>The Bluetooth settings, kept in the user's configuration folder.</summary>
    public class BluetoothConfiguration
    {
        public string Name { get; set; }
        public ulong DeviceAddress { get; set; }
        public BluetoothState State { get; set; }
        public BluetoothSwitch BluetoothSwitch { get; set; }
        public int BaudRate { get; set; }
    }

    public enum GpsPositionSource { Bluetooth = 0 }

    public interface IGpsMessage
    {
        string Message { get; }
        GpsPositionSource Source { get; }
    }
}
