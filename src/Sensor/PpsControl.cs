/*
 * Exposes the sensor's PPS UTC date strings and PPS baud rate through IPpsControl. Each date read
 * goes straight to the sensor. The baud rate is cached after its first read or write. Two private
 * helpers convert between the Baudrate enum and its integer value, and any value outside the six
 * supported rates throws ArgumentException.
 */
#pragma warning disable 1591

using System;
using System.Runtime.CompilerServices;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.P20.Sensor
{
    public class PpsControl : IPpsControl
    {
        private ISensor sensor;
        /// <summary>
        /// Null until the baud rate is first read or set; afterwards it holds the last value read
        /// from or written to the sensor, and later reads return it without querying the sensor.
        /// </summary>
        private Baudrate? baudrate;
        [MethodImpl( MethodImplOptions.NoInlining )]
        public PpsControl(ISensor sensor)
        {
            this.sensor = sensor;
            this.baudrate = null;
        }

        public string PpsUtcStartDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.sensor.GetPpsUtcStartDate(); }
        }

        public string PpsUtcDate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return this.sensor.GetPpsUtcDate(); }
        }

        public Baudrate PpsBaudrate
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (!this.baudrate.HasValue)
                    this.baudrate = this.GetBaudrateByValue(this.sensor.GetPpsBaudrate());
                return this.baudrate.Value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // With a null cache, the write always reaches the sensor; otherwise an unchanged
                // value skips the sensor call.
                if (this.baudrate.HasValue && this.baudrate.Value == value)
                    return;

                this.sensor.SetPpsBaudrate(this.GetValueByBaudrate(value));
                // Cached only after SetPpsBaudrate returns, so a failed write leaves the previous
                // cached value in place.
                this.baudrate = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int GetValueByBaudrate(Baudrate baudrate)
        {
            switch (baudrate)
            {
                case Baudrate.Baudrate4800: return 4800;
                case Baudrate.Baudrate9600: return 9600;
                case Baudrate.Baudrate19200: return 19200;
                case Baudrate.Baudrate38400: return 38400;
                case Baudrate.Baudrate57600: return 57600;
                case Baudrate.Baudrate115200: return 115200;
                // For example, Baudrate38400 maps to 38400, and GetBaudrateByValue maps 38400
                // back, for the same six rates.
                default: throw new ArgumentException(string.Format("Unknown baudrate {0}", baudrate));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Baudrate GetBaudrateByValue(int value)
        {
            switch (value)
            {
                case 4800: return Baudrate.Baudrate4800;
                case 9600: return Baudrate.Baudrate9600;
                case 19200: return Baudrate.Baudrate19200;
                case 38400: return Baudrate.Baudrate38400;
                case 57600: return Baudrate.Baudrate57600;
                case 115200: return Baudrate.Baudrate115200;
                default: throw new ArgumentException(string.Format("Unknown baudrate {0}", value));
            }
        }

    }
}
#pragma warning restore
