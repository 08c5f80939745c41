// Stand-in for the framework's power-management contract: the parts of the system that can be powered
// separately and the power management the host and the sensor control ask.
using System;
using System.Collections.Generic;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning
{
    public enum PowerableSystemParts
    {
        Electronics = 0, XYZLights = 1, MAPrecisionGalvo = 2, MASpeedGalvo = 3, LaserPowerMeter1 = 4, LaserPowerMeter2 = 5,
        MachineControlTcpIpBridge = 6, All = 7, PeripheralDevices = 8, ExternalAD = 9, IntensityControl = 10, TiltSensor = 11,
        Misc = 12, Scanner = 13, ScannerMot = 14, Cooling = 15
    }

    public interface IPowerManagement
    {
        void ShutDown();

        void Restart();

        void SetSystemPartPower(PowerableSystemParts aSystemPart, bool setPowerOn);

        bool GetSystemPartPowerState(PowerableSystemParts aPowerableSystemPart);

        bool AutoRunFlag { get; set; }

        INotifyProperty<PowerSourceSelectedId> ActivePowerSource { get; }

        Dictionary<PowerSourceId, PowerSourceInfo> PowerSourceInfos { get; }

        bool ShutDownRequestPending { get; }

        bool RestartRequestPending { get; }

        event Action ShutDownInitiated;

        event Action RestartInitiated;

        event EventHandler ShutdownRequested;

        event EventHandler<EventArgs> PowerInfosChanged;
    }
}
