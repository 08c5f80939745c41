/*
 * Adapts the sensor's motor commands to the motor control interface: both axis velocities go to
 * the sensor in radians in one call, and each single-axis setter sends zero for the other axis.
 * The azimuth motor's on state is read through a lazy property built around a sensor query.
 */
using System;
using System.Timers;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning;


namespace Alrinor.Scanning.P20.Sensor
{
    public class MotorControl : IMotorControl
    {
        private ISensor m_Sensor;

        LazyProperty<bool> m_IsAzMotorActive;

        public MotorControl(ISensor sensor)
        {
            this.m_Sensor = sensor;
            // The lazy property is given a 100 ms span and a delegate that ignores its argument
            // and queries the sensor's azimuth motor state.
            this.m_IsAzMotorActive = new LazyProperty<bool>(TimeSpan.FromMilliseconds(100.0), (v) => IsAzMotorActiveInternal());
        }

        #region IMotorControl Members

        public void SetVelocities(AngularVelocity azVelocity, AngularVelocity elVelocity)
        {
            m_Sensor.SetVelocity(azVelocity.Velocity.Radian, elVelocity.Velocity.Radian);
        }

        public void SetAzVelocity(AngularVelocity azVelocity)
        {
            this.SetVelocities(azVelocity, new AngularVelocity(Angle.FromRadian(0.0)));
        }

        public void SetElVelocity(AngularVelocity elVelocity)
        {
            this.SetVelocities(new AngularVelocity(Angle.FromRadian(0.0)), elVelocity);
        }

        public void DeactivateAzMotor()
        {
            m_Sensor.SwitchAzMotorOnOff(false);
        }

        public void ActivateAzMotor()
        {
            m_Sensor.SwitchAzMotorOnOff(true);
        }

        public double GetElMotorVoltage()
        {
            return m_Sensor.GetElMotorVoltage();
        }

        public LazyProperty<bool> IsAzMotorActive
        {
            get
            {
                return this.m_IsAzMotorActive;
            }
        }
        #endregion

        private bool IsAzMotorActiveInternal()
        {
            int motorState = m_Sensor.GetAzMotorState();
            // A state value of 1 counts as active; any other value, including 0, reads as
            // inactive.
            return motorState == 1;
        }
    }
}
