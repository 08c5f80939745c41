// Stand-in for the framework's parameter-override contract (Alrinor.Scanning.Control).
namespace Alrinor.Scanning.Control
{
    // One command is forwarded to every overrideable part, so each value is distinct; Reset reaches the same parts as ResetOverrides.
    public enum OverrideParams
    {
        Development = 0, OriLim = 1, OriLimElOffsetEnabled = 2, OriLimElOffset = 3, ApplyIntensityCorrection = 4,
        LogVCamImage = 5, ResetOverrides = 6, ElevationSpeed = 7, ElevationVelocity = 8, SinCosMode = 9, WfdMode = 10,
        MoveToAz = 11, MoveToEl = 12, DumpUsb = 13, DumpImage = 14, StopModeScan = 15, LaserSafety = 16,
        AutomaticFanIntensityRegulation = 17, FanIntensity = 18, OutOfTemperatureRangeMaxTemp = 19,
        Reset = ResetOverrides
    }

    public interface IOverrideableParams
    {
        void OverrideParameter(OverrideParams parameter, double value);
    }
}
