/*
 * Decodes a scan line through the base container, then overwrites every range value in the aligned
 * buffer with one constant chosen at construction; compression always calls the base overload with
 * true.
 */
using System.Runtime.CompilerServices;

namespace Alrinor.Scanning.P20 {
    public class P20FixedRangeCorrectedScanLineContainer : P20CorrectedScanLineContainer {
        private float FixedRange { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public P20FixedRangeCorrectedScanLineContainer(int numOfElevations, int numberOfReturns, double fixedRange) : base(numOfElevations, numberOfReturns) {
            // The double is narrowed to float, so any precision beyond float is dropped.
            FixedRange = (float) fixedRange;
        }

        /// <summary>
        /// Fixes the range to be equal to the fixed range
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override unsafe void DecodeSensorStreamBody() {
            // Runs first so that the fixed values are written last and are not replaced by decoded
            // ones.
            base.DecodeSensorStreamBody();

            // Reads the range vector as contiguous floats and expects it to hold at least
            // NumElevations times NumOfReturns entries.
            float* range = (float*) AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
            // For example, 16 elevations and 2 returns set 32 floats.
            for (int i = 0; i < NumElevations * NumOfReturns; ++i) {
                *range = FixedRange;
                ++range;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void CompressLine() {
            CompressLine(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString() {
            return string.Format("{0}\n\t\tRange fixed at {1}m", base.ToString(), FixedRange);
        }
    }
}
