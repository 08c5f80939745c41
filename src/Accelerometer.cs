/*
 * Reads three acceleration values from base-board registers and derives an upside-down flag from
 * the Y value. Each register value is decoded as signed 16-bit and divided by 100. The constructor
 * wraps GetUpsideDown in a PolledProperty with a two-second TimeSpan. When that property raises
 * ValueChanged, OnUpsideDownPropertyChanged raises UpsideDownChanged with the new flag. UpsideDown
 * returns the property's Value, while the three acceleration getters read their register on every
 * call. Subscribers to UpsideDownChanged are kept in one delegate field that is updated by
 * compare-and-swap loops.
 */
namespace Alrinor.Scanning.P20
{
    using Alrinor.Scanning.Measurement;
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public class Accelerometer : IUpsideDownDetector, IDisposable, I20Accelerometer
    {
        private IP20BaseBoard baseBoard;
        private PolledProperty<bool> upsideDownProperty;
        /// <summary>
        /// Last value computed by GetUpsideDown, kept only to trace transitions; because it starts
        /// false, a first reading of true is traced but a first reading of false is not.
        /// </summary>
        private bool lastUpsideDown;
        private readonly TraceSource baseBoardTracer = new TraceSource("BaseBoard");
        private TraceSource upsideDownTracer = new TraceSource("UpsideDownDetector");
        private EventHandler<UpsideDownEventArgs> upsideDownChanged;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Accelerometer(IP20BaseBoard theBaseBoard)
        {
            this.baseBoard = theBaseBoard;
            // The delegate ignores the currentValue it receives and recomputes from the register
            // through GetUpsideDown; the property traces to the same BaseBoard tracer that
            // GetUpsideDown uses.
            this.upsideDownProperty = new PolledProperty<bool>(TimeSpan.FromSeconds(2.0), delegate (bool currentValue) {
                return this.GetUpsideDown();
            }, false) { Name = "UpsideDown", Tracer = this.baseBoardTracer };
            this.upsideDownProperty.ValueChanged += new Action<bool, bool>(this.OnUpsideDownPropertyChanged);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal bool GetUpsideDown()
        {
            double accelerationY = this.AccelerationY;
            // Only a Y value strictly between 0 and 20 counts: 9.81 gives true, while 0, -9.81 and
            // 20 all give false.
            bool upsideDown = (accelerationY > 0.0) && (accelerationY < 20.0);
            if (upsideDown != this.lastUpsideDown)
            {
                this.baseBoardTracer.TraceInformation("Upside down {0} ({1:F5})", new object[] { upsideDown ? "yes" : "no", accelerationY });
            }
            this.lastUpsideDown = upsideDown;
            return upsideDown;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnUpsideDownPropertyChanged(bool oldValue, bool newValue)
        {
            // Only the new value is forwarded and oldValue is dropped; with no subscribers the
            // change is ignored.
            if (this.upsideDownChanged != null)
            {
                this.upsideDownChanged(this, new UpsideDownEventArgs(newValue));
            }
        }

        public double AccelerationX
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                int raw = this.baseBoard.ReadRegister(0x4c);
                if (raw >= 0x8000)
                {
                    // Treats the value as 16-bit two's complement. Raw 0xFFF6 (65526) becomes
                    // ~65526+1 = -65526, which masks to 10 and negates to -10, so the getter
                    // returns -0.1. For register values up to 0xFFFF, results span -327.68 to
                    // 327.67.
                    raw = ((~raw + 1) & 0xffff) * -1;
                }
                return raw / 100.0;
            }
        }

        public double AccelerationY
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Same decoding as AccelerationX; this is the value GetUpsideDown tests.
                int raw = this.baseBoard.ReadRegister(0x4d);
                if (raw >= 0x8000)
                {
                    raw = ((~raw + 1) & 0xffff) * -1;
                }
                return raw / 100.0;
            }
        }

        public double AccelerationZ
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                int raw = this.baseBoard.ReadRegister(0x4e);
                if (raw >= 0x8000)
                {
                    raw = ((~raw + 1) & 0xffff) * -1;
                }
                return raw / 100.0;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
        }

        public event EventHandler<UpsideDownEventArgs> UpsideDownChanged
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                // Lock-free add: combine with the snapshot and publish only if the field still
                // holds that snapshot. Otherwise CompareExchange returns the newer delegate and
                // the loop retries from it, so concurrent adds are not lost.
                EventHandler<UpsideDownEventArgs> handler = this.upsideDownChanged;
                while (true)
                {
                    EventHandler<UpsideDownEventArgs> expected = handler;
                    EventHandler<UpsideDownEventArgs> updated = (EventHandler<UpsideDownEventArgs>) Delegate.Combine(expected, value);
                    handler = Interlocked.CompareExchange<EventHandler<UpsideDownEventArgs>>(ref this.upsideDownChanged, updated, expected);
                    if (ReferenceEquals(handler, expected))
                    {
                        return;
                    }
                }
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                // Same retry loop as add, using Delegate.Remove; removing a handler that was never
                // added leaves the list unchanged.
                EventHandler<UpsideDownEventArgs> handler = this.upsideDownChanged;
                while (true)
                {
                    EventHandler<UpsideDownEventArgs> expected = handler;
                    EventHandler<UpsideDownEventArgs> updated = (EventHandler<UpsideDownEventArgs>) Delegate.Remove(expected, value);
                    handler = Interlocked.CompareExchange<EventHandler<UpsideDownEventArgs>>(ref this.upsideDownChanged, updated, expected);
                    if (ReferenceEquals(handler, expected))
                    {
                        return;
                    }
                }
            }
        }

        public bool UpsideDown
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.upsideDownProperty.Value;
            }
        }
    }
}
