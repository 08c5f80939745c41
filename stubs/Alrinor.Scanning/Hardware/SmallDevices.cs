// Stand-in for the framework's small-device contracts (Alrinor.Scanning.Hardware): time base, motors, display,
// touch panel and PPS input.
namespace Alrinor.Scanning.Hardware
{
    public interface ITimeBase
    {
        /// <summary>In 100 ns ticks.</summary>
        long GetTimeStamp();
    }

    public interface IMotorControl
    {
        void SetVelocities(AngularVelocity azVelocity, AngularVelocity elVelocity);

        void DeactivateAzMotor();

        void ActivateAzMotor();

        double GetElMotorVoltage();

        LazyProperty<bool> IsAzMotorActive { get; }
    }

    public interface IDisplayControl
    {
        int GetBrightness();

        void SetBrightness(int targetBrightness);
    }

    public interface ITouchPanel
    {
        void Calibrate();

        int RunTouchTest();
    }

    public enum Baudrate { Baudrate4800 = 0, Baudrate9600 = 1, Baudrate19200 = 2, Baudrate38400 = 3, Baudrate57600 = 4, Baudrate115200 = 5 }

    public interface IPpsControl
    {
        string PpsUtcStartDate { get; }

        string PpsUtcDate { get; }

        Baudrate PpsBaudrate { get; set; }
    }
}

namespace Alrinor.Scanning.Control
{
    public class TouchPoint
    {
    }
}
