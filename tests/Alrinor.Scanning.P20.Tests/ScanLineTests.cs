/*
 * Drives a sensor board through GeoCom commands to scan a small window, reads each raw line into a
 * line container and checks the decoded angles and ranges against the board's own scene. The
 * constructor opens the stream over the Lancero driver and gives the board the same elevation and
 * range offsets as the kinematics' calibration, so expected ranges can be shifted by that range
 * offset. Scan sets up and starts a scan, then reads and decodes exactly Lines lines. Dispose
 * tears everything down in the reverse order of setup.
 */
using System;
using System.Collections.Generic;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Mathematics;
using Alrinor.Scanning.Measurement;
using Alrinor.Scanning.P20.Kinematic;
using Alrinor.Scanning.P20.Lancero;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>Lines the stand-in board scans, read from the PCIe stream and run through the line containers.</summary>
    public class ScanLineTests : IDisposable
    {
        /// <summary>
        /// The window is in radians: azimuth centre and width, then elevation centre and height.
        /// With 4 lines of 30 points, lines step Width/3 in azimuth and points step Height/29 in
        /// elevation.
        /// </summary>
        private const double CenterAz = 0.5, CenterEl = 0.2, Width = 0.4, Height = 0.6;
        private const int Lines = 4, Points = 30;
        private readonly SensorBoardDevice board = new SensorBoardDevice();
        private readonly PxxGeoCom geoCom = new PxxGeoCom(2);
        private readonly P20SensorStream stream;
        private readonly RayStreamingKinematic kinematics;

        public ScanLineTests()
        {
            stream = new P20SensorStream(new LanceroDriver(board), geoCom);
            var calibration = new KinematicsCorrectionParameters(new KinParams { ElevationOffset = 0.003, RangeOffset = 0.002 });
            kinematics = new RayStreamingKinematic(calibration, new RayPointTiltCorrection(calibration));
            Assert.Equal(0, geoCom.ANG_SetElOffset_3022(0.003, BOOLE.FALSE));
            // Each GeoCom call returns 0 on success. The offsets match the calibration above, so
            // the raw range test can subtract the same 0.002.
            Assert.Equal(0, geoCom.TMC_UpdateKinParameters_2171(20, 0.003, 0.002));
        }

        /// <summary>Scans the window and reads its lines into containers of the kind.</summary>
        private List<T> Scan<T>(MOT_SC_ANGLE_MODE angleMode, Func<T> container) where T : P20ScanLineContainerBase
        {
            double duration = 0;
            // The scan's duration comes back through ref and is not checked.
            Assert.Equal(0, geoCom.MOT_ScanInit_6082(CenterAz, CenterEl, Width, Height, Lines, Points, 0.01, MOT_SCAN_MODE.PR3, MOT_WFD_MODE.I10, angleMode, ref duration));
            stream.Open();
            Assert.Equal(0, geoCom.MOT_Scan_6057());
            var lines = new List<T>();
            for (int i = 0; i < Lines; i++)
            {
                var line = container();
                // Each read must return exactly the raw size of a line of Points points, computed
                // with the same second argument the containers are built with.
                Assert.Equal(SensorStreamFormat.CalculateRawLineSize(Points, 1), stream.ReadScanLine(line.UnalignedBuffer.Pointer, SensorStreamFormat.CalculateRawLineSize(Points, 1), TimeSpan.FromSeconds(5)));
                Assert.True(line.CheckSensorStreamSynchron());
                // The sync marker is checked before anything is decoded. The header must come
                // before SetLineSpatialData, because it supplies the time index and back-line flag
                // passed there. The footer and body follow.
                line.DecodeSensorStreamHeader();
                // The spatial index is taken from the time index. The line with time index 0 is
                // flagged first, and the one with index Lines - 1 is flagged last.
                line.SetLineSpatialData(line.LineTimeIndex, line.LineTimeIndex == 0, line.LineTimeIndex == Lines - 1, line.BackLine);
                line.DecodeSensorStreamFooter();
                line.DecodeSensorStreamBody();
                lines.Add(line);
            }
            stream.Close();
            return lines;
        }

        private double SceneRange(double x, double y, double z)
        {
            double intensity;
            return board.Scene.Range(x, y, z, out intensity);
        }

        [Fact]
        public unsafe void ARawLineDecodesToTheAnglesAndRangesTheBoardMeasured()
        {
            // SC_ANGLES makes the board send angles, so TrigonometricData stays false below.
            var lines = Scan(MOT_SC_ANGLE_MODE.SC_ANGLES, () => new P20RawScanLineContainer(Points, 1));
            for (int k = 0; k < Lines; k++)
            {
                var line = lines[k];
                Assert.Equal(k, line.LineTimeIndex);
                Assert.Equal(Points, line.NumElevationsFromHeader);
                Assert.False(line.BackLine || line.TrigonometricData);
                Assert.True(line.TiltValid);
                Assert.Equal(k == Lines - 1, line.LastLineInTime);
                Assert.True(line.LastPointTimeStamp > line.FirstPointTimeStamp);
                float* az = (float*)line.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Azimuth);
                float* el = (float*)line.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Elevation);
                float* range = (float*)line.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
                for (int j = 0; j < Points; j++)
                {
                    // Line k's azimuth steps across the width. For k = 1 it is 0.5 - 0.2 + 0.4/3,
                    // about 0.433. Each elevation steps up from -0.1 and is compared in the
                    // unsigned form AngleHelper gives.
                    Assert.Equal(CenterAz - Width / 2 + k * Width / (Lines - 1), az[j], 4);
                    Assert.Equal(AngleHelper.ConvertToUnsignedRadian(CenterEl - Height / 2 + j * Height / (Points - 1)), el[j], 4);
                    double x, y, z;
                    board.LaserDirection(az[j], el[j], out x, out y, out z);
                    double scene = SceneRange(x, y, z);
                    // Board ranges are expected to be 0.002 short of the scene's, the range offset
                    // set in the constructor. A direction with no return in the scene reads 0.
                    Assert.Equal(scene > 0 ? scene - 0.002 : 0, range[j], 3);
                }
                line.CompressLine();
                // After compressing, the raw line's buffer begins with the processed stream's
                // length as an int.
                Assert.Equal(line.ProcessedDataStream.Length, BitConverter.ToInt32(line.UnalignedBuffer.Buffer, 0));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public unsafe void ACorrectedLineHoldsTheRoomsRangesInItsLevelledDirectionsOnlyWithTiltCorrection(bool tiltCorrected)
        {
            // The board is tilted by 0.01, so only tilt-corrected lines can match the room.
            board.TiltX = 0.01;
            // SC_SIN makes the lines carry trigonometric data, as the first assertion in the loop
            // checks.
            var lines = Scan(MOT_SC_ANGLE_MODE.SC_SIN, () => new P20CorrectedScanLineContainer(Points, 1));
            double worst = 0;
            foreach (var line in lines)
            {
                Assert.True(line.TrigonometricData);
                line.ConfigureTiltCorrection(tiltCorrected);
                line.CorrectLine(kinematics);
                float* az = (float*)line.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Azimuth);
                float* el = (float*)line.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Elevation);
                float* range = (float*)line.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
                for (int j = 0; j < Points; j++)
                    if (range[j] > 0) worst = Math.Max(worst, Math.Abs(range[j] - SceneRange(Math.Cos(el[j]) * Math.Cos(az[j]), Math.Cos(el[j]) * Math.Sin(az[j]), Math.Sin(el[j]))));
                line.CompressLine();
                // A corrected line's buffer begins with this fixed value after compressing, unlike
                // the raw line, which stores the length there.
                Assert.Equal(-19088744, BitConverter.ToInt32(line.UnalignedBuffer.Buffer, 0));
                long full = line.ProcessedDataStream.Length;
                line.ConfigureExtendedRangePointRemoval(true);   // a line of an extended window: its first 30 points are left out
                line.CompressLine();
                Assert.Equal(full - 30 * 11, line.ProcessedDataStream.Length);   // 11 bytes a point
            }
            // With the 0.01 tilt, corrected ranges stay within 1e-3 of the room, while uncorrected
            // ones differ somewhere by more than 1e-2.
            if (tiltCorrected) Assert.InRange(worst, 0, 1e-3);
            else Assert.True(worst > 1e-2);
        }

        [Fact]
        public unsafe void TheLimiterDropsPointsOutsideTheRangesAndTheTraceFilterDropsIsolatedOnes()
        {
            // Only the first line is needed. Its ranges are copied first, so each point can be
            // checked against its own value before filtering.
            var line = Scan(MOT_SC_ANGLE_MODE.SC_SIN, () => new P20CorrectedScanLineContainer(Points, 1))[0];
            float* range = (float*)line.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
            var before = new float[Points];
            for (int j = 0; j < Points; j++) before[j] = range[j];
            line.ConfigureLimiterRangeFilter(new RangeFilter(3.5, 5.0, true));
            line.LimiterRangeFiltering(kinematics);
            // The limiter keeps ranges inside 3.5..5.0, bounds included, and zeroes the rest in
            // place.
            for (int j = 0; j < Points; j++) Assert.Equal(before[j] >= 3.5 && before[j] <= 5.0 ? before[j] : 0, range[j]);

            // These are three neighbouring lines of four points. Point 0 differs from its
            // neighbours by 0.01, point 1 by 0.5 and point 2 by 0.09, and point 3 has no range in
            // either neighbour.
            float[] previous = { 5.00f, 5.00f, 5.00f, 0f }, current = { 5.01f, 5.50f, 5.09f, 4f }, next = { 5.00f, 5.00f, 5.00f, 0f }, filtered = new float[4];
            fixed (float* p = previous, c = current, n = next, f = filtered)
            {
                kinematics.TraceRangeFilter(4, QualityType.PreciseI10, p, c, n, f);
                // In the I10 mode only point 0 is kept. The jumps of points 1 and 2 and the
                // isolated point 3 are zeroed.
                Assert.Equal(new[] { 5.01f, 0f, 0f, 0f }, filtered);
                kinematics.TraceRangeFilter(4, QualityType.PreciseF100, p, c, n, f);   // a fast mode's noise is larger
                // In the F100 mode the 0.09 jump of point 2 is kept, but the 0.5 jump of point 1
                // is still dropped.
                Assert.Equal(new[] { 5.01f, 0f, 5.09f, 0f }, filtered);
            }
        }

        public void Dispose()
        {
            // Teardown closes the stream, then the GeoCom connection, then the board, the reverse
            // of the order they were set up.
            stream.Close();
            geoCom.COM_CloseConnection();
            board.Dispose();
        }
    }
}
