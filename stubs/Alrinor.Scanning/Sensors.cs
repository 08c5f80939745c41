// Stand-in for the framework's angle- and tilt-sensor contracts (Alrinor.Scanning).
namespace Alrinor.Scanning
{
    public interface IAngleSensor
    {
        LazyProperty<OriDirection> LaserOriDirection { get; }
    }

    public interface ITiltSensor
    {
        INotifyProperty<Tilt> Tilt { get; }

        /// <summary>null clears the override.</summary>
        void OverrideTilt(Tilt tilt);
    }
}
