using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Measurement;
using Alrinor.Scanning.P20;

namespace Alrinor.Scanning.Host
{
    internal partial class Program
    {
        /// <summary>The host's side of a scan: takes the lines, writes them to a file, cancels after a number of lines.</summary>
        private class ScanSink : IScanLineObserver, ICancellationTokenEx, IDisposable
        {
            private readonly Stream file;
            private readonly int? cancelAfter;

            public ScanSink(string path, int? cancelAfter)
            {
                file = File.Create(path);
                this.cancelAfter = cancelAfter;
            }

            public readonly List<string> Lines = new List<string>();
            public int Count, Points;
            public Exception Error;

            public bool IsCancellationRequested
            {
                get { lock (Lines) return cancelAfter.HasValue && Count >= cancelAfter.Value; }
            }

            public bool IsSuspendRequested
            {
                get { return false; }
            }

            public void ThrowIfCancellationRequested()
            {
                if (IsCancellationRequested) throw new OperationCanceledException();
            }

            public void WaitForResume()
            {
            }

            public void OnNextLine(IScanLineContainer line)
            {
                line.ProcessedDataStream.CopyTo(file);
                var preview = line.PreviewScanLine;
                lock (Lines)
                {
                    Count++;
                    Points = preview.NumElevations;
                    if (Lines.Count < 6) Lines.Add(Describe(line, preview));
                }
            }

            public void OnError(Exception error)
            {
                Error = error;
            }

            public void OnCompleted()
            {
            }

            public void Dispose()
            {
                file.Dispose();
            }

            /// <summary>A line's spatial index and preview ranges, with the scene's range in the line's measured directions.</summary>
            private static string Describe(IScanLineContainer line, IDecompressedLine preview)
            {
                var container = (P20ScanLineContainerBase)line;
                int n = preview.NumElevations;
                var picks = new[] { 0, n / 2, n - 1 };
                string ranges = string.Join(", ", picks.Select(j => string.Format("{0:F4}", preview.Range[j])));
                return string.Format("line {0} ({1}): preview ranges[0, {2}, {3}] = {4}; scene {5}", preview.LineSpatialIndex, FaceName(preview.LineFace), n / 2, n - 1, ranges,
                    string.Join(", ", picks.Select(j => preview.Range[j] > 0 ? SceneRange(container, preview.LineFace == Face.Face2 ? n - 1 - j : j) : "no return")));
            }
        }

        /// <summary>The scene's range in the direction a point was measured (corrected lines: levelled; raw lines: motor angles).</summary>
        private static unsafe string SceneRange(P20ScanLineContainerBase line, int point)
        {
            var buffer = line.AlignedBuffer;
            double az = ((float*)buffer.GetVector(AlignedScanLineBuffer.BufferContentType.Azimuth))[point];
            double el = ((float*)buffer.GetVector(AlignedScanLineBuffer.BufferContentType.Elevation))[point];
            double x, y, z, intensity;
            if (line is P20RawScanLineContainer) sensorBoard.LaserDirection(az, el, out x, out y, out z);
            else
            {
                x = Math.Cos(el) * Math.Cos(az);
                y = Math.Cos(el) * Math.Sin(az);
                z = Math.Sin(el);
            }
            return string.Format("{0:F4}", sensorBoard.Scene.Range(x, y, z, out intensity) - (line is P20RawScanLineContainer ? sensorBoard.RangeOffset : 0));
        }

        private static void Scan(string[] args)
        {
            var control = Initialized();
            string kind = Arg(args, 0, "range|raw|profile");
            int cancel = Array.IndexOf(args, "cancel-after");
            int? cancelAfter = cancel > 0 ? (int)Number(args, cancel + 1, "N") : kind == "profile" ? 10 : (int?)null;
            if (args.Contains("dump")) ((IOverrideableParams)plugin.Sensor).OverrideParameter(OverrideParams.DumpUsb, 1);
            ScanParameter parameter;
            switch (kind)
            {
                case "range":
                    var window = new SensorWindow(new SensorDirection(Radian(args, 1, "CAZ"), Radian(args, 2, "CEL")), Radian(args, 3, "DAZ"), Radian(args, 4, "DEL"));
                    var limits = args.Where((a, i) => i >= 7 && i != cancel + 1 && char.IsDigit(a[0])).Take(2).ToList();
                    var filter = limits.Count == 2 ? new RangeFilter(double.Parse(limits[0]), double.Parse(limits[1]), true) : new RangeFilter(double.NaN, double.NaN, false);
                    parameter = control.GetRangeScanParameter(window, args.Contains("face2") ? Face.Face2 : Face.Face1, (int)Number(args, 5, "NAZ"), (int)Number(args, 6, "NEL"),
                        args.Contains("tilt"), null, null, null, null, filter, false);
                    break;
                case "raw":
                    parameter = control.GetRawScanParameter(Radian(args, 1, "CAZ"), Radian(args, 2, "CEL"), Radian(args, 3, "DAZ"), Radian(args, 4, "DEL"),
                        (int)Number(args, 5, "NAZ"), (int)Number(args, 6, "NEL"), null, null, null, null);
                    break;
                case "profile":
                    parameter = control.GetProfilerScanParameter(Radian(args, 1, "CEL"), Radian(args, 2, "DEL"), (int)Number(args, 3, "NEL"), null, null,
                        new RangeFilter(double.NaN, double.NaN, false));
                    break;
                default:
                    throw new ArgumentException("scan range|raw|profile");
            }
            Console.WriteLine("{0} scan ({9}) of Ori window {1}: {2} front lines ({3} not overlapping), {4} back lines ({5} not overlapping), {6} points, {7} returns, {8}",
                kind, parameter.ScanWindow, parameter.NumOfFrontScanLines, parameter.NumOfNonOverlappingFrontScanLines, parameter.NumOfBackScanLines,
                parameter.NumOfNonOverlappingBackScanLines, parameter.ScanNumEl, parameter.NumberOfReturns, parameter.QualityType, parameter.TiltCorrected ? "tilt corrected" : "not tilt corrected");
            string path = Path.GetFullPath("scan-" + kind + ".bin");
            var dumps = Directory.GetFiles(".", "F:*ReplayFile*");
            using (var sink = new ScanSink(path, cancelAfter))
            {
                var statistics = control.StartScan(parameter, new Progress(), sink, sink).Result;
                Console.WriteLine("scanned {0} lines ({1} front, {2} back), archived {3}; received {4} lines of {5} points{6}", statistics.NumberOfScannedLines,
                    statistics.NumberOfScannedFrontLines, statistics.NumberOfScannedBackLines, statistics.NumberOfArchivedLines, sink.Count, sink.Points,
                    sink.Error == null ? "" : "; error: " + sink.Error.Message);
                foreach (string line in sink.Lines) Console.WriteLine(line);
            }
            Console.WriteLine("compressed lines written to {0} ({1} bytes); sensor control {2}", path, new FileInfo(path).Length, control.State);
            foreach (var dump in Directory.GetFiles(".", "F:*ReplayFile*").Except(dumps)) Console.WriteLine("replay file {0} ({1} bytes)", Path.GetFileName(dump), new FileInfo(dump).Length);
        }
    }
}
