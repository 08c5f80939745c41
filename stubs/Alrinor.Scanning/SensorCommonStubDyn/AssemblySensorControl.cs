// Stand-in for the assembly (production) sensor-control contract of Alrinor.SensorCommonStubDyn.
namespace Alrinor.SensorCommonStubDyn
{
    public interface IAssemblySensorControl
    {
    }

    public enum PowerSwitch
    {
        PeripheralDevices = 0, ExternalAD = 1, IntensityControl = 2, TiltSensor = 3, Misc = 4, Scanner = 5, ScannerMot = 6, Cooling = 7,
        Power_OFF = 8, Reboot = 9
    }

    public enum VersionType { BASEBOARD_RUNWARE = 0, SENSORBOARD_SB2 = 1, WFD_SW = 2, HW_SCANNER = 3, OS_SENSOR = 4 }

    public enum CounterType { LineSynchronizationError = 0, LaserUnlockedInTime = 1, BufferOverflow = 2 }

    public enum ProgramType { TouchTest = 0, StartTpirProgram = 1, KillTpirProgram = 2 }
}
