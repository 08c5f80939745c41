// Stand-in for the framework's scan-measurement types (Alrinor.Scanning.Measurement): quality and scan modes,
// range filter, line positions and resolution. A scan's lines (as the sensor board runs them): a window over
// the whole circle is scanned with both faces, each mirror turn giving a line of each face while the head turns
// half a circle (the faces overlap by a few lines); other windows with one face.
using System;

namespace Alrinor.Scanning.Measurement
{
    // The Precise values are the WFD modes in the sensor's order; the named qualities alias the one they use.
    public enum QualityType
    {
        PreciseI10, PreciseI40, PreciseI160, PreciseI20, PreciseS160, PreciseS640, PreciseS5120, PreciseS80, PreciseI20S, PreciseI80S,
        PreciseS320, PreciseS2560, PreciseS10240, PreciseI10S, PreciseI160S, PreciseS40, PreciseF100ASC, PreciseI40HDR, PreciseI160S100,
        PreciseI160S200, PreciseI160S125LSB, PreciseI160S200LSB, PreciseI160S250LSB, PreciseI160S400LSB, PreciseI160S300LS2, PreciseI80,
        PreciseI40S, PreciseF1, PreciseF2, PreciseF200LS, PreciseF250LS, PreciseF160, PreciseF320, PreciseF640, PreciseF40, PreciseF80,
        PreciseF100,
        Highest_Resolution = PreciseI10, FirstAndLast_Strongest = PreciseI160S125LSB
    }

    // Point mode scans like the sensor's own nadir check (PR3); surface mode is the open-ended profile mode (PR4).
    public enum ScanMode { ModePR1 = 1, ModePR2 = 2, ModePR3 = 3, ModePR4 = 4, PointMode = ModePR3, SurfaceMode = ModePR4 }

    public enum RangeScanMode { Default = 0 }

    public class RangeFilter
    {
        public RangeFilter(double minRange, double maxRange, bool applyRangeFilter)
        {
            MinRange = minRange;
            MaxRange = maxRange;
            ApplyRangeFilter = applyRangeFilter;
        }

        public double MinRange { get; private set; }
        public double MaxRange { get; private set; }
        public bool ApplyRangeFilter { get; private set; }
    }

    public static class RangeScan
    {
        /// <summary>Point spacing [m] at the range.</summary>
        public static double GetResolution(double range, double deltaEl, int numEl)
        {
            return range * Math.Abs(deltaEl) / Math.Max(numEl - 1, 1);
        }
    }

    public interface IQualityCalculations
    {
        /// <summary>A Precise* quality for the tool length and resolution.</summary>
        QualityType GetQualityType(double toolLength, AngularResolution resolution, RangeScanMode rangeScanMode);
    }

    /// <summary>
    /// The measurement mode for a scan from its point spacing at 10 m: a fine grid needs many points a second and
    /// takes the short integration of I10, coarser grids the longer (less noisy) I40 and I160; alike for every
    /// scanner type.
    /// </summary>
    public static class QualityCalulationsFactory
    {
        private class QualityCalculations : IQualityCalculations
        {
            public QualityType GetQualityType(double toolLength, AngularResolution resolution, RangeScanMode rangeScanMode)
            {
                double spacingAt10m = resolution.Spacing.Meters * 10 / resolution.AtRange.Meters;
                return spacingAt10m < 0.0016 ? QualityType.PreciseI10 : spacingAt10m < 0.0063 ? QualityType.PreciseI40 : QualityType.PreciseI160;
            }
        }

        public static IQualityCalculations Create(ScannerType scannerType)
        {
            return new QualityCalculations();
        }
    }

    public class OverlapValues
    {
        public OverlapValues(int numOfNonOverlappingFrontLines, int numOfNonOverlappingBackLines)
        {
            NumOfNonOverlappingFrontLines = numOfNonOverlappingFrontLines;
            NumOfNonOverlappingBackLines = numOfNonOverlappingBackLines;
        }

        public int NumOfNonOverlappingFrontLines { get; private set; }
        public int NumOfNonOverlappingBackLines { get; private set; }
    }

    public static class LinePosTransform
    {
        /// <summary>The lines of each face that do not overlap the other face: half the requested lines each when both faces scan.</summary>
        public static OverlapValues ApplyOverlapAngleAndExtraLines(double deltaAz, int numAz, int backScanLines)
        {
            return backScanLines == 0 ? new OverlapValues(numAz, 0) : new OverlapValues((numAz + 1) / 2, numAz / 2);
        }

        /// <summary>Whether the window is the whole circle (deltaAz at least 2 pi less the tolerance).</summary>
        public static bool IsTargetAll(double deltaAz, double tolerance)
        {
            return deltaAz >= 2 * Math.PI - tolerance;
        }

        /// <summary>
        /// The spatial index of a line in time order; onBack == 2 means the back face. With both faces the lines
        /// alternate in time (the back face first when the first point starts the back move) and lie in space
        /// front lines first, then back lines; with one face (no back lines) time and space agree.
        /// </summary>
        public static int LineTimeIndexToSpatialIndex(int lineTimeIndex, int totalLines, int numBackLines, bool firstPointStartsBackMove,
            out bool front, out int onBack)
        {
            bool back = numBackLines == 0 ? firstPointStartsBackMove : (lineTimeIndex % 2 == 1) != firstPointStartsBackMove;
            front = !back;
            onBack = back ? 2 : 1;
            if (numBackLines == 0) return lineTimeIndex;
            return back ? totalLines - numBackLines + lineTimeIndex / 2 : lineTimeIndex / 2;
        }
    }

    /// <summary>A line's profile for a preview.</summary>
    public interface IDecompressedLine
    {
        float[] Range { get; set; }

        float[] Intensity { get; set; }

        int NumElevations { get; set; }

        int LineSpatialIndex { get; set; }

        Face LineFace { get; }
    }
}
