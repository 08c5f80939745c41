/*
 * Checks the buffer's layout in a 64-bit process: each of its six vectors of 100 entries starts on
 * a 16-byte boundary, 400 bytes after the one before. Tagging a vector with a content type lets it
 * be found again by that type.
 */
using System;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class AlignedScanLineBufferTests
    {
        [Fact]
        public void VectorsAreAlignedAndApartIn64BitProcess()
        {
            Assert.Equal(8, IntPtr.Size);
            using (var buffer = new AlignedScanLineBuffer(6, 100))
            {
                for (int i = 0; i < 6; i++)
                {
                    Assert.Equal(0, buffer.GetVector(i).ToInt64() % 16);
                    Assert.Equal(400L * i, buffer.GetVector(i).ToInt64() - buffer.GetVector(0).ToInt64());
                }
                buffer.UpdateVectorType(buffer.GetVector(2), AlignedScanLineBuffer.BufferContentType.Range);
                Assert.Equal(buffer.GetVector(2), buffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range));
                // A content type that no vector was tagged with looks up as IntPtr.Zero.
                Assert.Equal(IntPtr.Zero, buffer.GetVector(AlignedScanLineBuffer.BufferContentType.Status));
            }
        }
    }
}
