using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Read-only view of the head's acceleration, one property per axis, each in m/s^2.
    /// </summary>
    public interface I20Accelerometer
    {
        /// <summary>
        /// Acceleration in X axes [m/s^2]
        /// </summary>
        double AccelerationX { get; }

        /// <summary>
        /// Acceleration in Y axes [m/s^2]
        /// </summary>
        double AccelerationY { get; }

        /// <summary>
        /// Acceleration in Z axes [m/s^2]
        /// </summary>
        double AccelerationZ { get; }

    }
}
