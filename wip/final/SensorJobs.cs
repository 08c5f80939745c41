using System;
using System.Globalization;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Hardware;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        private static double Number(string[] args, int index, string name)
        {
            return double.Parse(Arg(args, index, name), CultureInfo.InvariantCulture);
        }

        private static void SensorInfo(string[] args)
        {
            var sensor = plugin.Sensor;
            if (Arg(args, 0, "info|log") == "log")
            {
                Console.WriteLine("sensor board log:\n{0}wfd log:\n{1}", sensor.ReadSBLog(), sensor.ReadWFDLog());
                return;
            }
            Console.WriteLine("validated: {0}", sensor.Validated);
            Console.WriteLine("SB version {0}, WFD version {1}, OS version {2}, HW version {3}", sensor.GetSWVersionSB2(), sensor.GetSWVersionWFD(), sensor.GetOSVersion(), sensor.GetHWVersion());
            Console.WriteLine("SB: {0}; {1}; {2}; {3}; {4}", sensor.GetSB2HwId(), sensor.GetSB2ArticleNo(), sensor.GetSB2HwVer(), sensor.GetSB2TraceId(), sensor.GetSB2ProdDate());
            Console.WriteLine("WFD board id {0}, ADP temperature coefficient {1}", sensor.GetWFDBoardId(), sensor.GetADPTempCoeff());
            Console.WriteLine("angle {0}", sensor.GetAngleFpgaRevision());
            var rings = sensor.AngleRingBoardTypes;
            Console.WriteLine("angle ring boards: az {0}, el {1}", rings.AzAngleRingBoardType, rings.ElAngleRingBoardType);
        }

        private static void Pointer(string[] args)
        {
            plugin.Sensor.LaserPointerActive = Arg(args, 0, "on|off") == "on";
            Console.WriteLine("laser pointer {0}", plugin.Sensor.LaserPointerActive ? "on" : "off");
        }

        private static void Angles(string[] args)
        {
            var angles = plugin.AngleSensor;
            Console.WriteLine("laser Ori direction {0}", angles.LaserOriDirection.Value);
            Console.WriteLine("velocities: az {0}/s, el {1}/s", angles.AzimuthVelocity.Velocity, angles.ElevationVelocity.Velocity);
        }

        private static void TiltJob(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            double length, cross;
            switch (mode)
            {
                case "":
                    Console.WriteLine("tilt now: {0}\npolled (every 3 s) for the kinematics: {1}", plugin.TiltSensor.RawTilt.Value, plugin.TiltSensor.Tilt.Value);
                    return;
                case "calibrate":
                    plugin.Sensor.CalibrateTiltSensorFineIndex(out length, out cross);
                    Console.WriteLine("fine indices found: L {0:E4} rad, Q {1:E4} rad", length, cross);
                    return;
                case "indices":
                    if (args.Length > 1) plugin.Sensor.SetTiltSensorFineIndices(Number(args, 1, "L"), Number(args, 2, "Q"));
                    plugin.Sensor.GetTiltSensorFineIndices(out length, out cross);
                    Console.WriteLine("fine indices: L {0:E4} rad, Q {1:E4} rad", length, cross);
                    return;
            }
            Tilt.Statuses status;
            plugin.Sensor.GetTiltData((TiltMode)Enum.Parse(typeof(TiltMode), mode, true), out length, out cross, out status);
            Console.WriteLine("tilt {0}: length {1:E4} rad, cross {2:E4} rad, {3}", mode, length, cross, status);
        }

        private static void Temperatures(string[] args)
        {
            var sensors = new[] { TemperatureSensorTypes.AngleSensorFront, TemperatureSensorTypes.AngleSensorBack, TemperatureSensorTypes.Sb, TemperatureSensorTypes.Wfd };
            var names = new[] { "angle sensor front", "angle sensor back", "sensor board", "WFD" };
            for (int i = 0; i < sensors.Length; i++) Console.WriteLine("{0}: {1:F2} degC", names[i], plugin.Sensor.GetTemperature(sensors[i]));
            Console.WriteLine("turret {0}, heat sink {1}", plugin.TemperatureSensor.TurretTemperature.Value, plugin.TemperatureSensor.HeatSinkTemperature.Value);
            var management = plugin.TemperatureManagement;
            Console.WriteLine("fan intensity {0} %, automatic regulation {1}, out of temperature range {2}", management.FanIntensity.Value,
                management.AutomaticFanIntensityRegulation.Value ? "on" : "off", management.OutOfTemperatureRange.Value ? "yes" : "no");
        }

        private static void Motor(string[] args)
        {
            var motor = plugin.MotorControl;
            switch (Arg(args, 0, "az|velocity|voltage"))
            {
                case "az":
                    if (Arg(args, 1, "on|off") == "on") motor.ActivateAzMotor();
                    else motor.DeactivateAzMotor();
                    Console.WriteLine("azimuth motor {0}", motor.IsAzMotorActive.Value ? "active" : "off");
                    break;
                case "velocity":
                    motor.SetVelocities(new AngularVelocity(Angle.FromRadian(Number(args, 1, "AZ"))), new AngularVelocity(Angle.FromRadian(Number(args, 2, "EL"))));
                    Angles(args);
                    break;
                case "voltage":
                    Console.WriteLine("elevation motor voltage {0:F2} V", motor.GetElMotorVoltage());
                    break;
                default:
                    throw new ArgumentException("motor az on|off, motor velocity AZ EL, motor voltage");
            }
        }

        private static void Pps(string[] args)
        {
            var pps = plugin.PpsControl;
            if (args.Length > 0) pps.PpsBaudrate = (Baudrate)Enum.Parse(typeof(Baudrate), "Baudrate" + args[0]);
            Console.WriteLine("PPS/NMEA {0}, UTC start date {1}, UTC date {2}", pps.PpsBaudrate, pps.PpsUtcStartDate, pps.PpsUtcDate);
        }

        private static void GeoCom(string[] args)
        {
            string reply;
            plugin.Sensor.GeocomCommand(Arg(args, 0, "REQUEST"), out reply);
            Console.WriteLine(reply);
        }
    }
}
