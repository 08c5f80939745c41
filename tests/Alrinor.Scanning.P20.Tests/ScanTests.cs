/*
 * Runs whole scans through the plugin's sensor control against the sensor board and collects every
 * delivered line in Sink, which plays the host's side. Sink records each line's spatial index,
 * back-line flag, preview ranges and angles, and it requests cancellation once a set number of
 * lines has arrived. Run starts a scan from a parameter the control builds, takes its statistics
 * and waits for the control to return to Idle. The tests compare the collected lines with the
 * board's scene and check how the control handles a line counter wrap, a broken sync marker, a
 * break with a prism and cancelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Devices;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Measurement;
using Alrinor.Scanning.P20.Kinematic;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>Scans through the start: the sensor board's lines from the PCIe stream stand-in through the line pipeline.</summary>
    public class ScanTests : PluginFixture
    {
        /// <summary>The host's side: takes each line's indices and preview, cancels after a number of lines.</summary>
        internal class Sink : IScanLineObserver, ICancellationTokenEx
        {
            /// <summary>
            /// Each tuple holds the spatial index, back-line flag, preview ranges, azimuths and
            /// elevations. The list is also the lock shared by OnNextLine and
            /// IsCancellationRequested.
            /// </summary>
            public readonly List<Tuple<int, bool, float[], float[], float[]>> Lines = new List<Tuple<int, bool, float[], float[], float[]>>();
            public int? CancelAfter;
            public Exception Error;
            public bool Completed;

            /// <summary>
            /// Cancellation is requested once CancelAfter lines have arrived, so CancelAfter = 4
            /// turns true with the fourth line. Without CancelAfter it is never requested.
            /// </summary>
            public bool IsCancellationRequested { get { lock (Lines) return CancelAfter.HasValue && Lines.Count >= CancelAfter.Value; } }
            public bool IsSuspendRequested { get { return false; } }
            public void ThrowIfCancellationRequested() { if (IsCancellationRequested) throw new OperationCanceledException(); }
            public void WaitForResume() { }
            public void OnError(Exception error) { Error = error; }
            public void OnCompleted() { Completed = true; }

            public unsafe void OnNextLine(IScanLineContainer line)
            {
                var container = (P20ScanLineContainerBase)line;
                int n = container.NumElevations;
                var az = new float[n];
                var el = new float[n];
                System.Runtime.InteropServices.Marshal.Copy(container.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Azimuth), az, 0, n);
                System.Runtime.InteropServices.Marshal.Copy(container.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Elevation), el, 0, n);
                // A back line's angles are stored reversed, so that index j of the angles pairs
                // with index j of the preview ranges in the checks below.
                lock (Lines) Lines.Add(Tuple.Create(line.LineSpatialIndex, container.BackLine, line.PreviewScanLine.Range, container.BackLine ? az.Reverse().ToArray() : az, container.BackLine ? el.Reverse().ToArray() : el));
                Assert.True(line.ProcessedDataStream.Length > 0);
            }
        }

        private ScanStatistics Run(ScanParameter parameter, Sink sink)
        {
            // Result blocks until the scan's task ends. The control's state is then polled
            // separately until it is back at Idle.
            var statistics = Plugin.SensorControl.StartScan(parameter, new Progress(), sink, sink).Result;
            Assert.True(WaitFor(() => Plugin.SensorControl.State == SensorControlState.Idle));
            return statistics;
        }

        [Fact]
        public void ARangeScanOfTheWholeCircleGivesThePlannedLinesWithTheRoomsRanges()
        {
            Plugin.KinModule.CorrectionParameters = new KinParams { ElevationOffset = 0.002, RangeOffset = 0.001 };
            var control = Initialized();
            // The window is a full 2π in azimuth centred on π, and 1.0 high in elevation around
            // 0.1.
            var window = new SensorWindow(new SensorDirection(Math.PI, 0.1), 2 * Math.PI, 1.0);
            // The 40 is the number of points the checks below walk through in each line. A full
            // circle gives as many back lines as front lines.
            var parameter = control.GetRangeScanParameter(window, Face.Face1, 20, 40, true, null, null, null, null, new RangeFilter(0, 0, false), false);
            Assert.Equal(parameter.NumOfFrontScanLines, parameter.NumOfBackScanLines);
            var sink = new Sink();
            var statistics = Run(parameter, sink);
            int total = parameter.NumOfFrontScanLines + parameter.NumOfBackScanLines;
            Assert.Equal(total, statistics.NumberOfScannedLines);
            Assert.Equal(total, sink.Lines.Count);
            Assert.True(sink.Completed);
            // Every spatial index from 0 to total - 1 arrives exactly once, in whatever order the
            // lines were delivered.
            Assert.Equal(Enumerable.Range(0, total), sink.Lines.Select(l => l.Item1).OrderBy(i => i));
            foreach (var line in sink.Lines)
            {
                // Points 0, 13, 26 and 39 of each line are checked.
                for (int j = 0; j < 40; j += 13)
                {
                    if (line.Item3[j] == 0) continue;   // no return (the door)
                    double el = line.Item5[j], az = line.Item4[j], intensity;
                    double scene = SensorBoard.Scene.Range(Math.Cos(el) * Math.Cos(az), Math.Cos(el) * Math.Sin(az), Math.Sin(el), out intensity);
                    // Each preview range must match the scene along the stored direction to within
                    // 0.001.
                    Assert.InRange(line.Item3[j] - scene, -0.001, 0.001);
                }
            }
        }

        [Fact]
        public void ARawScanGivesTheBoardsRawRanges()
        {
            var control = Initialized();
            // Five lines of 20 points are planned, and all five must be archived.
            var parameter = control.GetRawScanParameter(0.5, 0.2, 0.3, 0.6, 5, 20, null, null, null, null);
            var sink = new Sink();
            Assert.Equal(5, Run(parameter, sink).NumberOfArchivedLines);
            foreach (var line in sink.Lines)
            {
                double x, y, z, intensity;
                // Point 0 lies at the window's lowest elevation, 0.2 - 0.6/2. Its raw range is the
                // scene's range minus the board's own range offset.
                SensorBoard.LaserDirection(line.Item4[0], 0.2 - 0.3, out x, out y, out z);
                Assert.Equal(SensorBoard.Scene.Range(x, y, z, out intensity) - SensorBoard.RangeOffset, line.Item3[0], 3);
            }
        }

        [Fact]
        public void AProfileScanRunsUntilCancelledAcrossTheLineIndexWrap()
        {
            var control = Initialized();
            // The line counter starts three below 0x40000, so a scan of six lines runs across the
            // counter's wrap.
            SensorBoard.LineCounterStart = 0x3FFFD;
            var parameter = control.GetProfilerScanParameter(0.3, 1.0, 30, null, null, new RangeFilter(0, 0, false));
            // A profile scan has no planned end, so it is stopped by cancelling after six lines.
            var sink = new Sink { CancelAfter = 6 };
            Run(parameter, sink);
            // the lines after the counter's wrap continue the spatial indices (the first two of this test's scan, which does not start at 0, wait for a neighbour)
            Assert.Contains(0x40000, sink.Lines.Select(l => l.Item1));
            Assert.Contains(0x40001, sink.Lines.Select(l => l.Item1));
            Assert.Equal(SB_STATUS.READY, SensorBoard.Status);
        }

        [Fact]
        public void ABrokenSyncMarkerPausesAndResumesTheScanWithoutLosingLines()
        {
            var control = Initialized();
            SensorBoard.CorruptSyncAtLine = 2;
            var parameter = control.GetRawScanParameter(0.5, 0.2, 0.3, 0.6, 6, 20, null, null, null, null);
            var sink = new Sink();
            Assert.Equal(6, Run(parameter, sink).NumberOfArchivedLines);
            Assert.Equal(1, ((P20SensorControl)control).CountTotalLineSynchErr);
            Assert.Equal(Enumerable.Range(0, 6), sink.Lines.Select(l => l.Item1).OrderBy(i => i));   // archived as each line is ready
        }

        [Fact]
        public void AScanThatBreaksOffWithAPrismEndsWithAnErrorAndCancellingStopsAScan()
        {
            var control = Initialized();
            SensorBoard.BreakAtLine = 3;
            SensorBoard.BreakState = SB_STATUS.PAUSED;
            var sink = new Sink();
            Run(control.GetRawScanParameter(0.5, 0.2, 0.3, 0.6, 8, 20, null, null, null, null), sink);
            Assert.IsType<PrismDetectedException>(sink.Error);
            // Lines before the break may or may not have been delivered, so anywhere from 0 to 3
            // is accepted.
            Assert.InRange(sink.Lines.Count, 0, 3);

            sink = new Sink { CancelAfter = 4 };
            // A 30-line scan cancelled after 4 lines must stop within 4 to 12 scanned lines, still
            // report completion and leave the board READY.
            var statistics = Run(control.GetRawScanParameter(0.5, 0.2, 0.3, 0.6, 30, 20, null, null, null, null), sink);
            Assert.InRange(statistics.NumberOfScannedLines, 4, 12);
            Assert.True(sink.Completed);
            Assert.Equal(SB_STATUS.READY, SensorBoard.Status);
        }
    }
}
