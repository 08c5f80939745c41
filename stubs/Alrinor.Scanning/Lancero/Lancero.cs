// Stand-in for the Lancero PCIe DMA driver (Alrinor.Scanning.P20.Lancero): the driver the host hands in, the
// sensor-stream device and its stream. The device and stream are declared here; the scan-data area's developer
// fills them.
using System;

namespace Alrinor.Scanning.P20.Lancero
{
    public interface ILanceroDriver
    {
        /// <summary>The device of that type, or null.</summary>
        object FindDevice(Type deviceType);
    }

    public class P20PCISensorStreamDevice
    {
        /// <summary>null on failure.</summary>
        public PCIeStream OpenFPGAStream(int bufferSizeInBytes)
        {
            throw new NotImplementedException(); // the scan-data area's developer fills this
        }

        public void CloseStream(PCIeStream stream)
        {
            throw new NotImplementedException(); // the scan-data area's developer fills this
        }
    }

    public class PCIeStream
    {
        public void StartStream()
        {
            throw new NotImplementedException(); // the scan-data area's developer fills this
        }

        public void StopStream()
        {
            throw new NotImplementedException(); // the scan-data area's developer fills this
        }

        public void WaitForEOP(TimeSpan timeout)
        {
            throw new NotImplementedException(); // the scan-data area's developer fills this
        }

        /// <summary>Blocks until count bytes arrived (fewer on overflow or end of stream); TimeoutException on timeout.</summary>
        public unsafe int Read(byte* buffer, int count, TimeSpan timeout)
        {
            throw new NotImplementedException(); // the scan-data area's developer fills this
        }

        // The stream's state: the scan-data area's developer fills these.
        public bool Running { get { throw new NotImplementedException(); } }
        public long AvailableBytes { get { throw new NotImplementedException(); } }
        public long BufferSize { get { throw new NotImplementedException(); } }
        public long HighestUsedBufferSize { get { throw new NotImplementedException(); } }
        public bool StreamBufferOverflow { get { throw new NotImplementedException(); } }
        public bool EndOfStream { get { throw new NotImplementedException(); } }
    }
}
