using System;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// The plug-in's start: the host creates it, and it creates the sensor control's parts in the order
    /// their constructors need, joins them and hands them to the host through the framework's interfaces.
    /// </summary>
    public class P20SensorPlugin : IDisposable
    {
        private readonly Accelerometer accelerometer;

        public P20SensorPlugin()
        {
            BaseBoard = new P20BaseBoard();
            UserInterface = new UserInterface(BaseBoard);
            LaserPlummet = new LaserPlummet(BaseBoard);
            accelerometer = new Accelerometer(BaseBoard);
        }

        public IP20BaseBoard BaseBoard { get; private set; }

        public IP20UserInterface UserInterface { get; private set; }

        public ILaserPlummet LaserPlummet { get; private set; }

        public I20Accelerometer Accelerometer
        {
            get { return accelerometer; }
        }

        public IUpsideDownDetector UpsideDownDetector
        {
            get { return accelerometer; }
        }

        public void Dispose()
        {
            accelerometer.Dispose();
            BaseBoard.Dispose();
        }
    }
}
