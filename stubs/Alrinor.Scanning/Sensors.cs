// Stand-in for the framework's angle- and tilt-sensor contracts (Alrinor.Scanning).
namespace Alrinor.Scanning
{
    public interface IAngleSensor
    {
        LazyProperty<OriDirection> LaserOriDirection { get; }

        AngularVelocity AzimuthVelocity { get; }

        AngularVelocity ElevationVelocity { get; }
    }

    public interface ITiltSensor
    {
        INotifyProperty<Tilt> Tilt { get; }

        LazyProperty<Tilt> RawTilt { get; }

        /// <summary>null clears the override.</summary>
        void OverrideTilt(Tilt tilt);
    }
}
