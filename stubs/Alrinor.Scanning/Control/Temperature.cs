// Stand-in for the framework's temperature contracts (Alrinor.Scanning.Control).
namespace Alrinor.Scanning.Control
{
    // The four physical sensors (their number is the sensor board's sensor id; placeholders), PLbase on the base board.
    // Bench names alias the physical sensors one to one; Board (turret) is the sensor board Sb.
    public enum TemperatureSensorTypes
    {
        AngleSensorFront = 0, AngleSensorBack = 1, Sb = 2, Wfd = 3, PLbase = 100,
        CameraBench = AngleSensorFront, PersistentScanningBench = AngleSensorBack, GeodataSensorHead = Sb, ScanningBench = Wfd, Board = Sb
    }

    public interface ITemperatureSensor
    {
        PolledProperty<Temperature> TurretTemperature { get; }

        PolledProperty<Temperature> HeatSinkTemperature { get; }
    }

    public interface ITemperatureManagement
    {
        ManualProperty<bool> AutomaticFanIntensityRegulation { get; }

        ManualProperty<int> FanIntensity { get; }

        ComputedProperty<bool> OutOfTemperatureRange { get; }
    }
}
