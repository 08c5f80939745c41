// Stand-in for the framework's feature contract (Alrinor.Scanning.Hardware): the feature manager the host and
// the sensor parts ask, and the hardware messages it listens to (angle-ring boards, vector camera).
using System;

namespace Alrinor.Scanning.Hardware
{
    public interface IFeatureManager
    {
        void ReloadFeatures();

        bool IsCameraSupported { get; }

        float MaxRangeSupported { get; }

        bool IsMaxRangeSupported { get; }

        bool IsFullSpeedSupported { get; }

        bool IsCompensationSupported { get; }

        bool IsCheckAndAdjustSupported { get; }

        bool IsApiEnabledSupported { get; }

        bool ResectionSetupMethodSupported { get; }

        bool SetAzimuthSetMethodSupported { get; }

        bool IsPhaseBased { get; }

        bool HasFiberLaser { get; }

        bool HasCameraFilterV2 { get; }

        bool HasMetalCoatedPrism { get; }

        bool IsExtCameraSupported { get; }

        bool HasEpcRingBoard { get; }

        bool HasWirelessConnections { get; }

        bool HasBaseboard3 { get; }

        double TotalPhysicalMemoryInGB { get; }

        bool DemoModeActive { get; }

        bool ProductionModeActive { get; }

        void AngleRingBoardTypeAvailableEventHandler(AngleRingBoardTypesMessage args);

        event EventHandler FeatureChange;
    }

    public enum AngleRingBoardType { B_971_D1200383 = 0, D_971_D1201058 = 1, epc_ring = 2 }

    public class AngleRingBoardTypes
    {
        public AngleRingBoardTypes(AngleRingBoardType azAngleRingBoardType, AngleRingBoardType elAngleRingBoardType)
        {
            AzAngleRingBoardType = azAngleRingBoardType;
            ElAngleRingBoardType = elAngleRingBoardType;
        }

        public AngleRingBoardType AzAngleRingBoardType { get; private set; }

        public AngleRingBoardType ElAngleRingBoardType { get; private set; }
    }

    public class AngleRingBoardTypesMessage
    {
        public AngleRingBoardTypesMessage(AngleRingBoardTypes angleRingBoardTypes)
        {
            AngleRingBoardTypes = angleRingBoardTypes;
        }

        public AngleRingBoardTypes AngleRingBoardTypes { get; private set; }
    }

    public delegate void AngleRingBoardTypesAvailableEventHandler(AngleRingBoardTypesMessage args);

    public enum VectorCameraType { HD1920 = 0, HD3840Fov = 1, HD3840ExtendedFov = 2 }

    public class VectorCameraTypeMessage
    {
        public VectorCameraTypeMessage(VectorCameraType vectorCameraType)
        {
            VectorCameraType = vectorCameraType;
        }

        public VectorCameraType VectorCameraType { get; private set; }
    }
}
