using System;
using System.IO;
using System.Xml.Serialization;
using Alrinor.Scanning.Hardware;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.P20
{
    /// <summary>   Container for p 20 raw scan lines. </summary>
    [LineVersion(16)]
    public class P20RawScanLineContainer : P20ScanLineContainerBase
    {
        /// <summary> Initializes a new instance of the P20RawScanLineContainer class. </summary>
        /// <param name="numElevations">  Indicate the number of elevations. </param>
        /// <param name="numberOfReturns"> Number of returns. </param>
        public P20RawScanLineContainer(int numElevations, int numberOfReturns)
            : base(numElevations, numberOfReturns)
        {                        
            // Virtual call from the constructor: an override runs after the base constructor has
            // set NumElevations and NumOfReturns, but before the body of any further subclass
            // constructor.
            AllocateBuffers();
        }


        /// <summary> Allocate buffers. </summary>
        protected virtual void AllocateBuffers()
        {
            int bufferSize = SensorStreamFormat.CalculateRawLineSize (NumElevations, NumOfReturns);
            
            // Reallocate buffer if the final compressed line size would overflow the 
            // buffer sized for a raw line.
            int maxCompressedLineSize = 1024 + NumElevations * NumOfReturns * 11;
            // Example: 1000 elevations with 2 returns need at most 1024 + 1000 * 2 * 11 = 23024
            // bytes once compressed, and the larger of that and the raw size is allocated.
            int newBufferSize = Math.Max(bufferSize, maxCompressedLineSize);

            UnalignedBuffer = new UnAlignedScanLineBuffer (newBufferSize);
            // The stream wraps the same array, so bytes written through the pointer in
            // CompressLine are what the stream exposes. Its capacity is fixed at the array length.
            ProcessedDataStream = new MemoryStream (UnalignedBuffer.Buffer);

            AlignedBuffer =
                new AlignedScanLineBuffer(6, Kinematic.RayStreamingKinematic.KinBufferElements);
        }


        /// <summary> Decodes the body into azimuth, elevation, range, intensity, status and extended status. </summary>
        public override unsafe void DecodeSensorStreamBody()
        {
            // Only the address of vector 0 is passed. The labels below assume the decoded vectors
            // follow in the order azimuth, elevation, range, intensity, status, extended status.
            Kinematic.RayStreamingKinematic.DecodeSensorStreamBodyToAngles(NumElevations, NumOfReturns, TrigonometricData,
                (byte*)UnalignedBuffer.Pointer + SensorStreamFormat.CalculateRawLineHeaderSize(), (float*)AlignedBuffer.GetVector(0));

            AlignedBuffer.UpdateVectorType(0, AlignedScanLineBuffer.BufferContentType.Azimuth);
            AlignedBuffer.UpdateVectorType(1, AlignedScanLineBuffer.BufferContentType.Elevation);
            AlignedBuffer.UpdateVectorType(2, AlignedScanLineBuffer.BufferContentType.Range);
            AlignedBuffer.UpdateVectorType(3, AlignedScanLineBuffer.BufferContentType.Intensity);
            AlignedBuffer.UpdateVectorType(4, AlignedScanLineBuffer.BufferContentType.Status);
            AlignedBuffer.UpdateVectorType(5, AlignedScanLineBuffer.BufferContentType.StatusExt);
        }

        /// <summary> Skips the correction for raw lines. </summary>
        /// <param name="kinModule"> kinematic module. </param>
        public override void CorrectLine(Kinematic.RayStreamingKinematic kinModule)
        {
            // Logs every 50th line only. An unset spatial index of -1 gives -1 % 50 = -1, so such
            // lines are never logged.
            if (Tracer != null && Tracer.Switch.ShouldTrace(TraceEventType.Verbose))
                if (LineSpatialIndex % 50 == 0)
                    Tracer.TraceEvent(TraceEventType.Verbose, 0, "Skipping correction for line {0}...", LineTimeIndex);
        }

        /// <summary>   returns diagnostic string describing the content of this instance. </summary>
        /// <returns> String. </returns>
        public override string ToString()
        {
            return String.Format ("{0}\n\t\tRaw data", base.ToString());
        }



        /// <summary> Compress line. </summary>
        public override void CompressLine()
        {
            IntPtr azimuth = AlignedBuffer.GetVector (AlignedScanLineBuffer.BufferContentType.Azimuth);
            IntPtr elevation = AlignedBuffer.GetVector (AlignedScanLineBuffer.BufferContentType.Elevation);
            
            // A trace-filtered range vector exists only after TraceRangeFiltering ran with two
            // neighbours; otherwise the raw range is compressed.
            IntPtr range = AlignedBuffer.GetVector (AlignedScanLineBuffer.BufferContentType.TraceFilteredRange);
            if (IntPtr.Zero == range)
            {
                range = AlignedBuffer.GetVector (AlignedScanLineBuffer.BufferContentType.Range);
            }

            IntPtr intensity = AlignedBuffer.GetVector (AlignedScanLineBuffer.BufferContentType.Intensity);
            IntPtr status = AlignedBuffer.GetVector (AlignedScanLineBuffer.BufferContentType.Status);
            IntPtr statusExt = AlignedBuffer.GetVector (AlignedScanLineBuffer.BufferContentType.StatusExt);

            // The stream is opened to full capacity while the line is written and trimmed to the
            // written length at the end.
            ProcessedDataStream.SetLength (UnalignedBuffer.Buffer.Length);
            IntPtr source = UnalignedBuffer.Pointer;

            // The first 4 bytes hold the total line length, filled in at the end once it is known.
            source += 4; // Skip the line length field for now
            
            unsafe
            {
                *(int*)source = this.LineVersion;
                source += 4;
                // Bit 31 marks a face-2 line, so the spatial index must fit in 31 bits. An unset
                // index of -1 already has every bit set.
                uint intHelper = (uint)LineSpatialIndex;
                if (Face2Line)
                {
                    intHelper |= 0x80000000;
                }
                *(int*)source = (int)intHelper;
                source += 4;
                *(Int64*)source = (long)this.FirstPointTimeStamp;
                source += 8;
                *(Int64*)source = (long)this.LastPointTimeStamp;
                source += 8;
                byte helperbyte;
                // Bit 0 flags a PPS-out record and bits 1 to 7 hold the PPS-in count, so at most
                // 127 entries fit.
                helperbyte = (byte)(PPSInTimeStamps.Count << 1);
                if (PPSOutTimeStamp != null)
                    helperbyte |= 0x01;
                *(byte*)source = helperbyte;
                source += 1;
                // Each PPS record is 12 bytes: an 8-byte timer value and a 4-byte counter.
                if (PPSOutTimeStamp != null)
                {
                    *(Int64*)source = PPSOutTimeStamp.TimeStamp;
                    source += 8;
                    *(Int32*)source = (int)PPSOutTimeStamp.Id;
                    source += 4;
                }
                foreach (P20PPSTimeStamp p in PPSInTimeStamps)
                {
                    *(Int64*)source = p.TimeStamp;
                    source += 8;
                    *(Int32*)source = (int)p.Id;
                    source += 4;
                }
                *(float*)source = InclLenOriAtAz0;
                source += 4;
                *(float*)source = InclCroOriAtAz0;
                source += 4;
                *(float*)source = (float)Temperature.Celsius;
                source += 4;
            }

            // The body goes right after the header. The header is 28 bytes, plus the flag byte, 12
            // per PPS record and 12 for the inclinations and temperature. With one PPS-out and two
            // PPS-in that is 28 + 1 + 36 + 12 = 77 bytes.
            source = CompressLineBodyHighRes(source, azimuth, elevation, range, intensity, status, statusExt);
            
            unsafe
            {
                // The length counts from the buffer start, including the 4-byte length field
                // itself.
                uint finalLength = (uint)(source.ToInt64() - UnalignedBuffer.Pointer.ToInt64());
                *(int*)UnalignedBuffer.Pointer = (int)finalLength;                
                
                // Update processed data stream length here again to match final compressed line length
                ProcessedDataStream.SetLength (finalLength);
                // Rewind so consumers read the compressed line from its first byte.
                ProcessedDataStream.Position = 0;                
            }
        }

        /// <summary> Main body compression function. </summary>
        protected virtual unsafe IntPtr CompressLineBodyHighRes(
            IntPtr currentPointer,
            IntPtr azimuth,
            IntPtr elevation,
            IntPtr range,
            IntPtr intensity,
            IntPtr status,
            IntPtr statusExt)
        {
            currentPointer = (IntPtr) Kinematic.RayStreamingKinematic.CompressLineBodyHighRes (NumElevations,
                NumOfReturns,
                (float *) azimuth,
                (float *) elevation,
                (float *) range,
                (float *) intensity,
                (uint *) status,
                (uint *) statusExt,
                (byte *) currentPointer);

            return currentPointer;
        }
    }

    /// <summary>
    /// A higher compressed RawScanLineContainer for the P20 Long Range
    /// </summary>
    [LineVersion(18)]
    public class LongRangeRawScanLineContainer : P20RawScanLineContainer
    {
        /// <summary> Initializes a new instance of the LongRangeRawScanLineContainer class. </summary>
        /// <param name="numElevations">  Indicate the number of elevations. </param>
        /// <param name="numberOfReturns"> Number of returns. </param>
        public LongRangeRawScanLineContainer(int numElevations, int numberOfReturns)
            : base(numElevations, numberOfReturns)
        {

        }

        /// <summary> Main body compression function. </summary>
        protected override unsafe IntPtr CompressLineBodyHighRes(
            IntPtr currentPointer,
            IntPtr azimuth,
            IntPtr elevation,
            IntPtr range,
            IntPtr intensity,
            IntPtr status,
            IntPtr statusExt)
        {
            // The header is the same as in the base class and only the body encoding differs.
            // LineVersion 18 in each line tells the two apart.
            currentPointer = (IntPtr)Kinematic.RayStreamingKinematic.CompressLineBodyHighResLongRange(NumElevations,
                NumOfReturns,
                (float*)azimuth,
                (float*)elevation,
                (float*)range,
                (float*)intensity,
                (uint*)status,
                (uint*)statusExt,
                (byte*)currentPointer);

            return currentPointer;
        }
    }
}
