/*
 * Checks the P20 kinematics module, which converts between sensor vectors and motor orientations
 * for both telescope faces, corrects for tilt and applies a temperature-dependent elevation
 * offset. Each test instance builds its own module in a fresh scanner folder, with fixed
 * correction parameters at 30 °C. One theory runs backward and then forward conversions for the
 * laser and camera paths. A fact checks face geometry, tilt handling and temperature events.
 */
using System;
using System.IO;
using Alrinor.Scanning.P20.Kinematic;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class KinematicsTests
    {
        /// <summary>A tilt sensor that reports one tilt.</summary>
        private class FixedTilt : ITiltSensor
        {
            /// <summary>
            /// Wraps the tilt in a ManualProperty so the module can read it through Tilt; the tests
            /// only go through that property.
            /// </summary>
            public FixedTilt(Tilt tilt)
            {
                Tilt = new ManualProperty<Tilt>(tilt);
            }

            public INotifyProperty<Tilt> Tilt { get; private set; }

            public LazyProperty<Tilt> RawTilt { get { return null; } }

            public void OverrideTilt(Tilt tilt)
            {
            }
        }

        private readonly P20KinModuleThreadSafe kin;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own random scanner
        /// folder and an unshared module.
        /// </summary>
        public KinematicsTests()
        {
            ScannerEnvironment.Initialize(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            kin = new P20KinModuleThreadSafe
            {
                CorrectionParameters = new KinParams { ElevationOffset = 0.002, ElevationOffsetPerDegree = 1e-5, RangeOffset = 0.003, CameraOffset = 0.5 },
                Temperature = Temperature.FromCelsius(30),
            };
        }

        [Theory]
        [InlineData(0.3, 0.2, false)]
        [InlineData(4.0, -1.1, false)]
        [InlineData(2.5, 1.3, true)]
        [InlineData(5.9, -0.4, true)]
        public void BackwardThenForwardReturnsTheSensorVectorForEitherFace(double az, double el, bool camera)
        {
            // Small non-zero tilt values make the tilt correction take part in both directions of
            // the round trip.
            kin.TiltSensor = new FixedTilt(new Tilt(Tilt.Statuses.Valid, 0, 0.0004, -0.0003, 1.0));
            foreach (var face in new[] { Face.Face1, Face.Face2 })
            {
                var vector = SensorVector.FromAzElDist(az, el, 7.5);
                var ori = camera ? kin.CameraAndTiltBackward(vector, face) : kin.LaserAndTiltBackward(vector, face);
                // Backward subtracts the 0.003 m range offset: 7.5 gives 7.497.
                Assert.Equal(7.5 - 0.003, ori.Range.Meters, 9);
                // Forward must undo the range offset, the tilt and the face change, returning the
                // input az, el and 7.5 m to nine decimals along with the face that was used.
                var back = camera ? kin.CameraAndTiltForward(ori) : kin.LaserAndTiltForward(ori);
                Assert.Equal(face, back.Item2);
                Assert.Equal(az, back.Item1.Direction.Az, 9);
                Assert.Equal(el, back.Item1.Direction.El, 9);
                Assert.Equal(7.5, back.Item1.Distance, 9);
            }
        }

        [Fact]
        public void TheFacesSeeAPointFromOppositeAzimuthsAndTheElevationIndexErrorFollowsTheTemperature()
        {
            var direction = new SensorDirection(1.0, 0.25);
            // Offset at 30 °C: 0.002 + 1e-5 × (30 − 20) = 0.0021 rad.
            double offset = 0.002 + 1e-5 * (30 - 20);
            Assert.Equal(offset, kin.DeltaElevation.Radian, 12);
            var face1 = kin.KinLaserBackward(direction, Face.Face1);
            var face2 = kin.KinLaserBackward(direction, Face.Face2);
            Assert.Equal(1.0, face1.Az.Radian, 12);
            Assert.Equal(0.25 - offset, face1.El.Radian, 12);
            // Face 2 turns the azimuth by π and mirrors the elevation: 1.0 + π and π − 0.25 −
            // 0.0021.
            Assert.Equal(1.0 + Math.PI, face2.Az.Radian, 12);
            Assert.Equal(Math.PI - 0.25 - offset, face2.El.Radian, 12);
            Assert.Equal(Face.Face2, face2.Face);

            // a valid tilt moves the motors, an invalid one does not
            kin.TiltSensor = new FixedTilt(new Tilt(Tilt.Statuses.Valid, 0, 0.001, 0, 1.0));
            Assert.NotEqual(face1.El.Radian, kin.LaserAndTiltBackward(direction, Face.Face1).El.Radian, 6);
            kin.TiltSensor = new FixedTilt(new Tilt(Tilt.Statuses.Invalid, 0, 0.001, 0, 1.0));
            // An invalid tilt is ignored, so the result equals the uncorrected face 1 elevation to
            // twelve decimals.
            Assert.Equal(face1.El.Radian, kin.LaserAndTiltBackward(direction, Face.Face1).El.Radian, 12);

            var changes = 0;
            kin.TemperatureChanged += () => changes++;
            // Setting the same 30 °C again raises no event, so only the change to 40 °C is
            // counted.
            kin.Temperature = Temperature.FromCelsius(30);
            kin.Temperature = Temperature.FromCelsius(40);
            Assert.Equal(1, changes);
            // At 40 °C the offset becomes 0.002 + 1e-5 × 20 = 0.0022.
            Assert.Equal(0.002 + 1e-5 * 20, kin.GetAllParameters().Item2, 12);
        }
    }
}
