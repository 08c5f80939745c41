/*
 * Declares a source that copies scan lines into a caller-owned native buffer under a timeout and
 * reports buffer usage and overflow.
 */
using System;

namespace Alrinor.Scanning.P20
{
    public interface ISensorStream
    {
        void Open();

        void Close();

        int ReadScanLine(IntPtr pData, int byteLength, TimeSpan timeout);

        void FinalizeStream(TimeSpan timeout);

        void GetStreamStatistics(out bool isRunning, out double highestBufferUsage, out double currentBufferUsage, out bool bufferOverflow, out bool endOfStream);

        void Dispose();
    }
}
