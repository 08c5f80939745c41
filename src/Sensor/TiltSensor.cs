/*
 * Exposes the instrument's tilt in two forms: one polled every 3 seconds in RotCos mode, and a raw
 * tilt read lazily in RawValues mode. Each reading is stamped with the time base and the laser's
 * current azimuth. The public Tilt property is computed: it returns the override when one is set
 * and the polled reading otherwise, is recomputed on each get, and is forced to refresh when the
 * polled value changes. Custom comparers decide when readings count as changed, and the polled one
 * also raises TiltValidChanged when validity flips.
 */
using System;
using System.Runtime.CompilerServices;

using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.P20.Sensor;

namespace Alrinor.Scanning.P20.Sensor
{
	public class TiltSensor : ITiltSensor
   {
      readonly ISensor sensor;

      readonly ITimeBase timeBase;

      readonly IAngleSensor angleSensor;


      /// <summary>
      /// Default polling interval, restored when OverrideRefreshRate receives null.
      /// </summary>
      readonly TimeSpan tiltRefreshRate = TimeSpan.FromSeconds(3);

      readonly TimeSpan rawTiltRefreshRate = TimeSpan.FromSeconds(3);

      event Action<bool, bool> tiltValidChanged;

      readonly PolledProperty<Tilt> tilt;

      readonly ComputedProperty<Tilt> computedTilt;

      /// <summary>
      /// When not null, ComputeTilt returns this instead of the polled reading.
      /// </summary>
      Tilt overridenTilt;

      #region Ctor

      [MethodImpl(MethodImplOptions.NoInlining)]
		public TiltSensor(ISensor sensor, ITimeBase timeBase, IAngleSensor angleSensor)
		{
			this.sensor = sensor;
			this.timeBase = timeBase;
			this.angleSensor = angleSensor;

                this.tilt = new PolledProperty<Tilt>(this.tiltRefreshRate, ReadTilt, Alrinor.Scanning.Tilt.OutOfRange) { Name = "Tilt" };

                // The validity-change notification is raised inside this comparer, not in
                // OnTiltChanged.
                this.tilt.EqualityComparerMethod = CompareTilt;

                this.computedTilt = new ComputedProperty<Tilt>(ComputeTilt) {ForceRefreshOnEachGet = true};

                this.tilt.ValueChanged += OnTiltChanged;

                this.RawTilt = new LazyProperty<Tilt>(this.rawTiltRefreshRate, ReadRawTilt, Alrinor.Scanning.Tilt.OutOfRange) { Name = "RawTilt" };

                this.RawTilt.EqualityComparerMethod = CompareRawTilt;
		}
		#endregion


		#region Properties

		public INotifyProperty<Tilt> Tilt
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return this.computedTilt; }
		}

		public LazyProperty<Tilt> RawTilt
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}
		#endregion


                #region ITiltSensor Members

                public event Action<bool, bool> TiltValidChanged
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    add { tiltValidChanged += value; }
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    remove { tiltValidChanged -= value; }
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public void OverrideTilt(Tilt tilt)
                {
                    this.overridenTilt = tilt;
                    // Setting an override suspends polling. Passing null resumes polling, and
                    // ComputeTilt falls back to the polled value.
                    this.tilt.SuspendPolling = this.overridenTilt != null;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public void OverrideRefreshRate(TimeSpan? refreshTime)
                {
                    this.tilt.PollingInterval = refreshTime ?? this.tiltRefreshRate;
                }
                #endregion

                [MethodImpl(MethodImplOptions.NoInlining)]
                Tilt ReadTilt(Tilt a)
                {
                    double inclLonSigned;
                    double inclCrossSigned;
                    Tilt.Statuses status;
                    this.sensor.GetTiltData(TiltMode.RotCos, out inclLonSigned, out inclCrossSigned, out status);
                    // The azimuth stored with the reading is the laser direction at read time, as
                    // an unsigned-circle angle in radians.
                    double azimuthAngleInRad = this.angleSensor.LaserOriDirection.Value.Az.UnsignedCircle.Radian;
                    var tilt = new Tilt(status, this.timeBase.GetTimeStamp(), inclLonSigned, inclCrossSigned, azimuthAngleInRad);
                    return tilt;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                bool CompareTilt(Tilt a, Tilt b)
                {
                    if (a == null) return b != null;

                    if (tiltValidChanged != null)
                    {
                        // Fires with a's and b's validity only when they differ and a handler is
                        // attached, before equality is decided.
                        var tiltStateChanged = !a.Valid.Equals(b.Valid);
                        if (tiltStateChanged)
                        {
                            tiltValidChanged(a.Valid, b.Valid);
                        }
                    }

                    return a.Equals(b);
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                Tilt ComputeTilt(Tilt a)
                {
                    return this.overridenTilt ?? this.tilt.Value;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                void OnTiltChanged(Tilt a, Tilt b)
                {
                    // Makes readers of Tilt see the new polled value, since computedTilt is not
                    // polled itself.
                    this.computedTilt.ForceRefresh();
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                Tilt ReadRawTilt(Tilt a)
                {
                    double inclLonSigned;
                    double inclCrossSigned;
                    Tilt.Statuses status;
                    // Same as ReadTilt but in RawValues mode; it feeds the lazy RawTilt property.
                    this.sensor.GetTiltData(TiltMode.RawValues, out inclLonSigned, out inclCrossSigned, out status);
                    double azimuthAngleInRad = this.angleSensor.LaserOriDirection.Value.Az.UnsignedCircle.Radian;
                    var tilt = new Tilt(status, this.timeBase.GetTimeStamp(), inclLonSigned, inclCrossSigned, azimuthAngleInRad);
                    return tilt;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                static bool CompareRawTilt(Tilt a, Tilt b)
                {
                    // Same null rule as CompareTilt, without the validity notification.
                    if (a == null) return b != null;

                    return a.Equals(b);
                }
	}
}
