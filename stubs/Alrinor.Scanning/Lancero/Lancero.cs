// Stand-in for the Lancero PCIe DMA driver (Alrinor.Scanning.P20.Lancero): the driver the host hands in, the
// sensor-stream device and its stream. The stream takes the lines the sensor-board stand-in's FPGA writes while
// it is started, into a buffer of the size asked for (a line that does not fit is lost: buffer overflow), and
// hands them out byte by byte.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Alrinor.Scanning.Devices;

namespace Alrinor.Scanning.P20.Lancero
{
    public interface ILanceroDriver
    {
        /// <summary>The device of that type, or null.</summary>
        object FindDevice(Type deviceType);
    }

    /// <summary>The driver with the one device the scanner's FPGA offers: the sensor stream of the sensor board.</summary>
    public class LanceroDriver : ILanceroDriver
    {
        private readonly P20PCISensorStreamDevice sensorStream;

        public LanceroDriver(SensorBoardDevice board)
        {
            sensorStream = new P20PCISensorStreamDevice(board);
        }

        public object FindDevice(Type deviceType)
        {
            return deviceType.IsInstanceOfType(sensorStream) ? sensorStream : null;
        }
    }

    public class P20PCISensorStreamDevice
    {
        private readonly SensorBoardDevice board;

        public P20PCISensorStreamDevice(SensorBoardDevice board)
        {
            this.board = board;
        }

        /// <summary>null on failure.</summary>
        public PCIeStream OpenFPGAStream(int bufferSizeInBytes)
        {
            if (bufferSizeInBytes <= 0) return null;
            var stream = new PCIeStream(bufferSizeInBytes);
            board.LineScanned += stream.Write;
            return stream;
        }

        public void CloseStream(PCIeStream stream)
        {
            board.LineScanned -= stream.Write;
            stream.StopStream();
        }
    }

    public class PCIeStream
    {
        private readonly Queue<byte[]> packets = new Queue<byte[]>();
        private int offset;   // read position in the first packet

        public PCIeStream(long bufferSize)
        {
            BufferSize = bufferSize;
        }

        public bool Running { get; private set; }
        public long AvailableBytes { get; private set; }
        public long BufferSize { get; private set; }
        public long HighestUsedBufferSize { get; private set; }
        public bool StreamBufferOverflow { get; private set; }
        public bool EndOfStream { get; private set; }

        public void StartStream()
        {
            lock (packets) Running = true;
        }

        public void StopStream()
        {
            lock (packets)
            {
                Running = false;
                Monitor.PulseAll(packets);
            }
        }

        /// <summary>Waits until the last packet the FPGA began is complete: here packets arrive whole.</summary>
        public bool WaitForEOP(TimeSpan timeout)
        {
            return true;
        }

        /// <summary>Blocks until count bytes arrived (fewer on overflow or end of stream); TimeoutException on timeout.</summary>
        public unsafe int Read(byte* buffer, int count, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            int read = 0;
            lock (packets)
            {
                while (read < count)
                {
                    if (packets.Count == 0)
                    {
                        if (EndOfStream || StreamBufferOverflow) break;
                        var left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero || !Monitor.Wait(packets, left)) throw new TimeoutException("No scan data from the sensor stream within " + timeout);
                        continue;
                    }
                    byte[] packet = packets.Peek();
                    int n = Math.Min(count - read, packet.Length - offset);
                    Marshal.Copy(packet, offset, (IntPtr)(buffer + read), n);
                    read += n;
                    offset += n;
                    AvailableBytes -= n;
                    if (offset == packet.Length)
                    {
                        packets.Dequeue();
                        offset = 0;
                    }
                }
            }
            return read;
        }

        /// <summary>A line from the FPGA; endOfStream when the scan broke off with it.</summary>
        internal void Write(byte[] line, bool endOfStream)
        {
            lock (packets)
            {
                if (!Running) return;
                if (AvailableBytes + line.Length > BufferSize) StreamBufferOverflow = true;
                else
                {
                    packets.Enqueue(line);
                    AvailableBytes += line.Length;
                    HighestUsedBufferSize = Math.Max(HighestUsedBufferSize, AvailableBytes);
                }
                EndOfStream |= endOfStream;
                Monitor.PulseAll(packets);
            }
        }
    }
}
