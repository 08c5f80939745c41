using System.Runtime.InteropServices;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// The layout of a raw scan line in the sensor stream: 16 sync bytes (byte i = i*17), the header, the body,
    /// the status footer, 10 PPS footer elements and 16 sync bytes. The body holds N = elevations * returns
    /// values in planes of 4 bytes: four planes of angles (trigonometric lines: cos az, sin az, cos el, sin el as
    /// floats; angle lines: az and el as doubles), then range [m], intensity, status and extended status.
    /// </summary>
    public static class SensorStreamFormat
    {
        public const int SyncSize = 16;
        public const int PPSFooterElements = 10;
        /// <summary>
        /// Eight 4-byte planes per value: four angle planes, then range, intensity, status and
        /// extended status.
        /// </summary>
        public const int BodyPlanes = 8;

        /// <summary>
        /// Pack = 1 keeps Marshal.SizeOf equal to the stream layout, 48 bytes here. Default packing
        /// would move PPSOutTimerValue to an 8-byte offset and grow the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct P20ScanLineHeader
        {
            /// <summary>18-bit line counter.</summary>
            public uint LineIndex;

            /// <summary>b0 back line, b1 PPS out present, b2 first line in time, b3 first after resume, b4 trigonometric body, b5 tilt valid.</summary>
            public uint Status;
            public ulong FirstPointTimerValue;
            public uint PointsPerLine;
            public uint NumberOfReturns;
            public float CalParamTemp;
            public float InclLenOri0;
            public float InclCroOri0;
            public ulong PPSOutTimerValue;
            public uint PPSOutCounterValue;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct P20ScanLineStatusFooter
        {
            public ulong LastPointTimer;

            /// <summary>b0-b9 PPS in element i present, b10 last line before pause, b11 last line in time.</summary>
            public uint Status;
        }

        /// <summary>
        /// 12 bytes packed; default padding would make it 16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct P20ScanLinePPSFooterElement
        {
            public ulong PPSTimerValue;
            public uint PPSInCounterValue;
        }

        /// <summary>
        /// 16 sync bytes plus the 48-byte header give 64.
        /// </summary>
        public static int CalculateRawLineHeaderSize()
        {
            return SyncSize + Marshal.SizeOf(typeof(P20ScanLineHeader));
        }

        /// <summary>
        /// For 100 elevations and 2 returns: 8 * 4 * 200 = 6400 bytes.
        /// </summary>
        public static int CalculateRawLineBodySize(int numElevations, int numReturns)
        {
            return BodyPlanes * sizeof(float) * numElevations * numReturns;
        }

        /// <summary>
        /// 64 + body + 12 status footer + 10 * 12 PPS elements + 16 sync = body + 212, which is
        /// 6612 bytes for 100 * 2.
        /// </summary>
        public static int CalculateRawLineSize(int numElevations, int numReturns)
        {
            return CalculateRawLineHeaderSize() + CalculateRawLineBodySize(numElevations, numReturns) + Marshal.SizeOf(typeof(P20ScanLineStatusFooter))
                + PPSFooterElements * Marshal.SizeOf(typeof(P20ScanLinePPSFooterElement)) + SyncSize;
        }
    }
}
