/*
 * Exposes a hardware sensor's laser orientation and angular velocities, converting its radian
 * outputs into Angle-based types. Readings come through LazyProperty wrappers built with 100 ms
 * for orientation and 1 ms for velocities. One sensor speed call fills a tuple that both velocity
 * getters read from the same property.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Alrinor.Scanning.P20.Sensor
{
	public class AngleSensor : Alrinor.Scanning.IAngleSensor
	{
        private readonly Hardware.ISensor m_sensor;
		private LazyProperty<Tuple<AngularVelocity, AngularVelocity>> m_velocitiesProperty;
		private LazyProperty<OriDirection> m_oriDirectionLaser;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public AngleSensor( Hardware.ISensor sensor )
		{
			m_sensor = sensor;
			// Set through the private setter; named, unlike the velocity property.
			LaserOriDirection = new LazyProperty<OriDirection>(
				TimeSpan.FromMilliseconds(100), (a) => GetLaserOriAngle()) { Name = "LaserOriDirection" };
			m_velocitiesProperty = new LazyProperty<Tuple<AngularVelocity, AngularVelocity>>(
				 TimeSpan.FromMilliseconds(1), (a) => GetAngularVelocity());
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private OriDirection GetLaserOriAngle()
		{
			double azimuth, elevation;

			// The sensor reports both angles in radians, which Angle.FromRadian wraps.
			m_sensor.GetOriAngle(out azimuth, out elevation);
			var ori = new OriDirection(Angle.FromRadian(azimuth), Angle.FromRadian(elevation));
			return ori;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private Tuple<AngularVelocity, AngularVelocity> GetAngularVelocity()
		{
			double azimuth, elevation;

			m_sensor.GetSpeed( out azimuth, out elevation );
			// Tuple order follows GetSpeed's out parameters: Item1 is azimuth and Item2 is
			// elevation, as read by the two getters below.
			return Tuple.Create(new AngularVelocity(Angle.FromRadian(azimuth)), new AngularVelocity(Angle.FromRadian(elevation)));
		}

		/// <summary>
		/// gets the OriDirection read from the sensor at the above interval
		/// </summary>
		public LazyProperty<OriDirection> LaserOriDirection
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_oriDirectionLaser;  }
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set { m_oriDirectionLaser = value; }
		}

		/// <summary>
		/// gets the Azimuth angular velocity
		/// </summary>
		public AngularVelocity AzimuthVelocity
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_velocitiesProperty.Value.Item1; }
		}

		/// <summary>
		/// gets the Elevation angular velocity
		/// </summary>
		public AngularVelocity ElevationVelocity
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_velocitiesProperty.Value.Item2; }
		}
	}
}
