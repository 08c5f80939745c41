using System;
using System.Linq;
using System.Threading;
using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        private static double Degrees(double radian)
        {
            return radian * 180 / Math.PI;
        }

        private static double Radian(string[] args, int index, string name)
        {
            return Number(args, index, name) * Math.PI / 180;
        }

        private static string FaceName(Face face)
        {
            return face == Face.Face2 ? "face 2" : "face 1";
        }

        private static Face FaceArg(string[] args, int index)
        {
            return Arg(args, index, "face1|face2") == "face2" ? Face.Face2 : Face.Face1;
        }

        /// <summary>The sensor control, initialized and idle.</summary>
        private static ISensorControl Initialized()
        {
            var control = plugin.SensorControl;
            if (control.State == SensorControlState.Uninitialized) control.Initialize();
            var end = DateTime.UtcNow.AddSeconds(30);
            while (control.State == SensorControlState.Initializing && DateTime.UtcNow < end) Thread.Sleep(50);
            if (control.State != SensorControlState.Idle)
                throw new InvalidOperationException(string.Format("sensor control {0}: {1}", control.State, control.LastError == null ? "" : control.LastError.Message));
            while (!plugin.TiltSensor.Tilt.Value.Valid && DateTime.UtcNow < end) Thread.Sleep(50);   // the tilt sensor's first reading (every 3 s)
            return control;
        }

        private static void Init(string[] args)
        {
            Console.WriteLine("sensor control {0}", Initialized().State);
            PrintDirections(100);
        }

        private static void PrintDirections(double range)
        {
            Face face;
            Thread.Sleep(150);   // the angle sensor keeps a reading for 100 ms
            var control = plugin.SensorControl;
            Console.WriteLine("motors at Ori {0}", plugin.AngleSensor.LaserOriDirection.Value);
            var laser = control.GetLaserDirection(Distance.FromMeters(range), out face);
            Console.WriteLine("laser  at Az {0:F4} deg, El {1:F4} deg, {2}", Degrees(laser.Az), Degrees(laser.El), FaceName(face));
            var camera = control.GetCameraDirection(range, out face);
            Console.WriteLine("camera at Az {0:F4} deg, El {1:F4} deg, {2}", Degrees(camera.Az), Degrees(camera.El), FaceName(face));
        }

        private static void Home(string[] args)
        {
            Initialized().MoveToHomePosition();
            PrintDirections(100);
        }

        private static void Move(string[] args)
        {
            var control = Initialized();
            var direction = new SensorDirection(Radian(args, 1, "AZ"), Radian(args, 2, "EL"));
            var face = FaceArg(args, 3);
            double range = args.Length > 4 && char.IsDigit(args[4][0]) ? Number(args, 4, "RANGE") : 100;
            var mode = args.Contains("async") ? MoveModes.Continuous : MoveModes.Synchronous | MoveModes.WaitForPositionInRange;
            if (args.Contains("lockaz")) mode |= MoveModes.LockAz;
            if (args.Contains("lockel")) mode |= MoveModes.LockEl;
            if (Arg(args, 0, "laser|camera") == "camera") control.MoveCamera(direction, face, range, mode);
            else control.MoveLaser(direction, face, Distance.FromMeters(range), mode);
            if (mode.HasFlag(MoveModes.Synchronous)) Console.WriteLine("moved, sensor control {0}", control.State);
            else
            {
                control.WaitWhileState(SensorControlState.Rotating, 20000, null);
                Console.WriteLine("moving asynchronously, sensor control {0}", control.State);
                while (plugin.AngleSensor.ElevationVelocity.Velocity.Radian != 0) Thread.Sleep(50);
            }
            PrintDirections(range);
        }

        private static void Direction(string[] args)
        {
            Initialized();
            double range = args.Length > 1 ? Number(args, 1, "RANGE") : 100;
            Face face;
            var direction = Arg(args, 0, "laser|camera") == "camera" ? plugin.SensorControl.GetCameraDirection(range, out face)
                : plugin.SensorControl.GetLaserDirection(Distance.FromMeters(range), out face);
            Console.WriteLine("{0} at Az {1:F4} deg, El {2:F4} deg, {3} (range {4} m)", args[0], Degrees(direction.Az), Degrees(direction.El), FaceName(face), range);
        }

        private static void Rotate(string[] args)
        {
            var control = Initialized();
            if (Arg(args, 0, "AZVEL|stop") == "stop") control.StopRotate();
            else control.Rotate(Radian(args, 0, "AZVEL"), Radian(args, 1, "ELVEL"));
            Thread.Sleep(150);
            Console.WriteLine("velocities: az {0:F4} deg/s, el {1:F4} deg/s; motors at Ori {2}", Degrees(plugin.AngleSensor.AzimuthVelocity.Velocity.Radian),
                Degrees(plugin.AngleSensor.ElevationVelocity.Velocity.Radian), plugin.AngleSensor.LaserOriDirection.Value);
        }

        private static void DistanceJob(string[] args)
        {
            var direction = new SensorDirection(Radian(args, 0, "AZ"), Radian(args, 1, "EL"));
            var vectors = Initialized().GetDistance(direction, FaceArg(args, 2), (int)Number(args, 3, "N"), null);
            foreach (var vector in vectors)
                Console.WriteLine("Az {0:F4} deg, El {1:F4} deg: {2:F4} m", Degrees(vector.Direction.Az), Degrees(vector.Direction.El), vector.Distance);
        }

        private static void Nadir(string[] args)
        {
            sensorBoard.Scene.NadirObject = args.Contains("attached");
            Console.WriteLine("nadir object: {0}", Initialized().CheckNadir() ? "yes" : "no");
        }

        private static void HardwareRevision(string[] args)
        {
            Console.WriteLine("hardware revision {0}", Initialized().GetHardwareRevision());
        }

        private static void Sync(string[] args)
        {
            var control = Initialized();
            int counter, checksumFailures, withoutPps;
            string nmea;
            double drift, ppm;
            Console.WriteLine("synchronized: {0}", control.GetSynchState());
            control.GetSynchInfo(out counter, out nmea, out checksumFailures, out withoutPps, out drift, out ppm);
            Console.WriteLine("sync counter {0}, last NMEA '{1}', checksum failures {2}, NMEA without PPS {3}, drift {4} ns ({5} ppm)",
                counter, nmea, checksumFailures, withoutPps, drift, ppm);
        }

        /// <summary>Through the assembly service, which forwards it to each part that takes overrides.</summary>
        private static void Override(string[] args)
        {
            Initialized();
            var parameter = (OverrideParams)Enum.Parse(typeof(OverrideParams), Arg(args, 0, "PARAM"));
            double value = Number(args, 1, "VALUE");
            plugin.AssemblySensorControl.OverrideParameter(parameter, value);
            Console.WriteLine("{0} = {1} given to sensor control, sensor and temperature management", parameter, value);
        }

        private static void TiltIndex(string[] args)
        {
            var control = Initialized();
            double length, cross;
            switch (Arg(args, 0, "calibrate|get|set"))
            {
                case "calibrate":
                    control.CalibrateTiltSensorFineIndex(out length, out cross);
                    Console.WriteLine("calibrated fine indices: L {0:E4} rad, Q {1:E4} rad", length, cross);
                    return;
                case "set":
                    control.SetTiltSensorFineIndices(Number(args, 1, "L"), Number(args, 2, "Q"));
                    break;
            }
            control.GetTiltSensorFineIndices(out length, out cross);
            Console.WriteLine("fine indices: L {0:E4} rad, Q {1:E4} rad", length, cross);
        }
    }
}
