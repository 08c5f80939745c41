/*
 * Writes scan data to up to five binary dump files, one for each non-null path passed to the
 * constructor, each tagged with a DumpFileType. CreateHeader writes a header to every open file.
 * WriteRawStream appends raw bytes to the replay file, and the four per-line methods each append
 * one record per scan line container to their own file. A record is the 16-byte lineMarker, the
 * container's line indices, BackLine and two timestamps, then floats read through pointers from
 * its aligned buffer. Per-line writes lock on their stream's tuple, and Dispose flushes and closes
 * every writer once.
 */
namespace Alrinor.Scanning.P20
{
    using Alrinor.Scanning;
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;

    public class StreamDumper : IDisposable
    {
        /// <summary>
        /// Each stream field pairs its writer with the DumpFileType stamped into its header; a null
        /// field means no path was given, and writes for it are skipped. The replay stream gets the
        /// header and WriteRawStream bytes but no line records.
        /// </summary>
        private Tuple<BinaryWriter, DumpFileType> replayFileStream;
        private Tuple<BinaryWriter, DumpFileType> decodedStream;
        private Tuple<BinaryWriter, DumpFileType> correctedCartStream;
        private Tuple<BinaryWriter, DumpFileType> correctedStream;
        private Tuple<BinaryWriter, DumpFileType> traceFilteredStream;
        /// <summary>
        /// Written at the start of every line record by all four per-line writers, ahead of the
        /// line's indices and timestamps.
        /// </summary>
        private byte[] lineMarker = new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff };
        /// <summary>
        /// Set once under lock(this) in Dispose(bool), so flushing and closing happen at most once.
        /// </summary>
        private bool disposed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public StreamDumper(string replayFileStreamFileName, DumpFileType replayFileDumpType, string decodedStreamFileName, DumpFileType decodedDumpType, string correctedCartStreamFileName, DumpFileType correctedCartDumpType, string correctedStreamFileName, DumpFileType correctedDumpType, string traceFilteredStreamFileName, DumpFileType traceFilteredDumpType)
        {
            if (replayFileStreamFileName != null)
            {
                // FileMode.Create truncates an existing file of the same name. The BinaryWriter
                // takes the FileStream, so closing the writer in Dispose closes the file.
                BinaryWriter bw = new BinaryWriter(new FileStream(replayFileStreamFileName, FileMode.Create));
                this.replayFileStream = Tuple.Create<BinaryWriter, DumpFileType>(bw, replayFileDumpType);
            }
            if (decodedStreamFileName != null)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(decodedStreamFileName, FileMode.Create));
                this.decodedStream = Tuple.Create<BinaryWriter, DumpFileType>(bw, decodedDumpType);
            }
            if (correctedCartStreamFileName != null)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(correctedCartStreamFileName, FileMode.Create));
                this.correctedCartStream = Tuple.Create<BinaryWriter, DumpFileType>(bw, correctedCartDumpType);
            }
            if (correctedStreamFileName != null)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(correctedStreamFileName, FileMode.Create));
                this.correctedStream = Tuple.Create<BinaryWriter, DumpFileType>(bw, correctedDumpType);
            }
            if (traceFilteredStreamFileName != null)
            {
                BinaryWriter bw = new BinaryWriter(new FileStream(traceFilteredStreamFileName, FileMode.Create));
                this.traceFilteredStream = Tuple.Create<BinaryWriter, DumpFileType>(bw, traceFilteredDumpType);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void WriteDecodedStream(P20ScanLineContainerBase scanLineContainer)
        {
            // With no decoded path, the line is dropped without touching the container.
            if (this.decodedStream != null)
            {
                // Locking the tuple keeps records from concurrent calls on this stream from
                // interleaving; each other stream has its own lock.
                lock (this.decodedStream)
                {
                    BinaryWriter item = this.decodedStream.Item1;
                    item.Write(this.lineMarker, 0, this.lineMarker.Length);
                    // Each header field uses the BinaryWriter overload for its property's type, so
                    // its byte width follows that type.
                    item.Write(scanLineContainer.LineSpatialIndex);
                    item.Write(scanLineContainer.LineTimeIndex);
                    item.Write(scanLineContainer.BackLine);
                    item.Write(scanLineContainer.FirstPointTimeStamp);
                    item.Write(scanLineContainer.LastPointTimeStamp);
                    // The container type picks the layout, and nothing in the record marks it. A
                    // raw container gives four floats (16 bytes) per elevation and any other gives
                    // six (24 bytes), so 100 elevations add 1600 or 2400 bytes after the header
                    // fields.
                    if (scanLineContainer is P20RawScanLineContainer)
                    {
                        // Each vector is read through a raw pointer for NumElevations entries with
                        // no bounds check, so every vector must hold at least that many floats.
                        float* azimuth = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Azimuth);
                        float* elevation = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Elevation);
                        float* range = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
                        float* intensity = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Intensity);
                        int numElevations = scanLineContainer.NumElevations;
                        // Values are interleaved per elevation, not written vector by vector.
                        for (int i = 0; i < numElevations; i++)
                        {
                            item.Write(azimuth[i]);
                            item.Write(elevation[i]);
                            item.Write(range[i]);
                            item.Write(intensity[i]);
                        }
                    }
                    else
                    {
                        float* cosAzimuth = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.CosAzimuth);
                        float* sinAzimuth = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.SinAzimuth);
                        float* cosElevation = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.CosElevation);
                        float* sinElevation = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.SinElevation);
                        float* range = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
                        float* intensity = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Intensity);
                        int numElevations = scanLineContainer.NumElevations;
                        for (int j = 0; j < numElevations; j++)
                        {
                            item.Write(cosAzimuth[j]);
                            item.Write(sinAzimuth[j]);
                            item.Write(cosElevation[j]);
                            item.Write(sinElevation[j]);
                            item.Write(range[j]);
                            item.Write(intensity[j]);
                        }
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void WriteCorrectedCartesianStream(P20ScanLineContainerBase scanLineContainer)
        {
            if (this.correctedCartStream != null)
            {
                lock (this.correctedCartStream)
                {
                    BinaryWriter item = this.correctedCartStream.Item1;
                    item.Write(this.lineMarker, 0, this.lineMarker.Length);
                    item.Write(scanLineContainer.LineSpatialIndex);
                    item.Write(scanLineContainer.LineTimeIndex);
                    item.Write(scanLineContainer.BackLine);
                    item.Write(scanLineContainer.FirstPointTimeStamp);
                    item.Write(scanLineContainer.LastPointTimeStamp);
                    // Vectors 0, 1 and 2 are requested by plain index and written as x, y and z;
                    // as in the other layouts, there are four floats per elevation.
                    float* x = (float*) scanLineContainer.AlignedBuffer.GetVector(0);
                    float* y = (float*) scanLineContainer.AlignedBuffer.GetVector(1);
                    float* z = (float*) scanLineContainer.AlignedBuffer.GetVector(2);
                    float* intensity = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Intensity);
                    int numElevations = scanLineContainer.NumElevations;
                    for (int i = 0; i < numElevations; i++)
                    {
                        item.Write(x[i]);
                        item.Write(y[i]);
                        item.Write(z[i]);
                        item.Write(intensity[i]);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void WriteCorrectedStream(P20ScanLineContainerBase scanLineContainer)
        {
            if (this.correctedStream != null)
            {
                lock (this.correctedStream)
                {
                    BinaryWriter item = this.correctedStream.Item1;
                    item.Write(this.lineMarker, 0, this.lineMarker.Length);
                    item.Write(scanLineContainer.LineSpatialIndex);
                    item.Write(scanLineContainer.LineTimeIndex);
                    item.Write(scanLineContainer.BackLine);
                    item.Write(scanLineContainer.FirstPointTimeStamp);
                    item.Write(scanLineContainer.LastPointTimeStamp);
                    // Same per-elevation layout as the raw branch of WriteDecodedStream: azimuth,
                    // elevation, range, intensity.
                    float* azimuth = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Azimuth);
                    float* elevation = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Elevation);
                    float* range = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
                    float* intensity = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Intensity);
                    int numElevations = scanLineContainer.NumElevations;
                    for (int i = 0; i < numElevations; i++)
                    {
                        item.Write(azimuth[i]);
                        item.Write(elevation[i]);
                        item.Write(range[i]);
                        item.Write(intensity[i]);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public unsafe void WriteTraceFilteredStream(P20ScanLineContainerBase scanLineContainer)
        {
            if (this.traceFilteredStream != null)
            {
                lock (this.traceFilteredStream)
                {
                    BinaryWriter item = this.traceFilteredStream.Item1;
                    item.Write(this.lineMarker, 0, this.lineMarker.Length);
                    item.Write(scanLineContainer.LineSpatialIndex);
                    item.Write(scanLineContainer.LineTimeIndex);
                    item.Write(scanLineContainer.BackLine);
                    item.Write(scanLineContainer.FirstPointTimeStamp);
                    item.Write(scanLineContainer.LastPointTimeStamp);
                    float* azimuth = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Azimuth);
                    float* elevation = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Elevation);
                    // The only difference from WriteCorrectedStream: the third float comes from
                    // TraceFilteredRange instead of Range.
                    float* filteredRange = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.TraceFilteredRange);
                    float* intensity = (float*) scanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Intensity);
                    int numElevations = scanLineContainer.NumElevations;
                    for (int i = 0; i < numElevations; i++)
                    {
                        item.Write(azimuth[i]);
                        item.Write(elevation[i]);
                        item.Write(filteredRange[i]);
                        item.Write(intensity[i]);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ~StreamDumper()
        {
            // Runs only if Dispose was never called, since Dispose(bool) suppresses finalization.
            this.Dispose(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            // Passes true, so every open writer is flushed and closed.
            this.Dispose(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Dispose(bool disposing)
        {
            // lock(this) makes the check-and-set atomic, so of repeated or concurrent Dispose
            // calls only the first goes on.
            lock (this)
            {
                if (this.disposed)
                {
                    return;
                }
                this.disposed = true;
            }
            // After an explicit Dispose, the finalizer is suppressed, so this method is never
            // entered a second time from it.
            GC.SuppressFinalize(this);
            if (!disposing)
            {
                return;   // finalized: the writers' file streams may be finalized already, and flush themselves
            }
            if (this.replayFileStream != null)
            {
                // Flush before Close pushes buffered bytes to the file; the same pair repeats for
                // each open stream.
                this.replayFileStream.Item1.Flush();
                this.replayFileStream.Item1.Close();
            }
            if (this.decodedStream != null)
            {
                this.decodedStream.Item1.Flush();
                this.decodedStream.Item1.Close();
            }
            if (this.correctedCartStream != null)
            {
                this.correctedCartStream.Item1.Flush();
                this.correctedCartStream.Item1.Close();
            }
            if (this.correctedStream != null)
            {
                this.correctedStream.Item1.Flush();
                this.correctedStream.Item1.Close();
            }
            if (this.traceFilteredStream != null)
            {
                this.traceFilteredStream.Item1.Flush();
                this.traceFilteredStream.Item1.Close();
            }
            // Nulling the fields makes later Write* and CreateHeader calls skip these streams
            // instead of using closed writers.
            this.replayFileStream = null;
            this.decodedStream = null;
            this.correctedCartStream = null;
            this.correctedStream = null;
            this.traceFilteredStream = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateHeader(OriWindow window, int numberOfNonOverlappingFrontLines, int numberOfOverlappingFrontLines, int numberOfNonOverlappingBackLines, int numberOfOverlappingBackLines, int numberOfElevations, int numberOfReturns)
        {
            // Every open stream gets the same header, each stamped with its own DumpFileType.
            // Headers land at the writer's current position and take no tuple lock, so calling
            // this after records were written puts the header after them.
            if (this.replayFileStream != null)
            {
                this.WriteHeader(this.replayFileStream.Item1, this.replayFileStream.Item2, window, numberOfNonOverlappingFrontLines, numberOfOverlappingFrontLines, numberOfNonOverlappingBackLines, numberOfOverlappingBackLines, numberOfElevations, numberOfReturns);
            }
            if (this.decodedStream != null)
            {
                this.WriteHeader(this.decodedStream.Item1, this.decodedStream.Item2, window, numberOfNonOverlappingFrontLines, numberOfOverlappingFrontLines, numberOfNonOverlappingBackLines, numberOfOverlappingBackLines, numberOfElevations, numberOfReturns);
            }
            if (this.correctedCartStream != null)
            {
                this.WriteHeader(this.correctedCartStream.Item1, this.correctedCartStream.Item2, window, numberOfNonOverlappingFrontLines, numberOfOverlappingFrontLines, numberOfNonOverlappingBackLines, numberOfOverlappingBackLines, numberOfElevations, numberOfReturns);
            }
            if (this.correctedStream != null)
            {
                this.WriteHeader(this.correctedStream.Item1, this.correctedStream.Item2, window, numberOfNonOverlappingFrontLines, numberOfOverlappingFrontLines, numberOfNonOverlappingBackLines, numberOfOverlappingBackLines, numberOfElevations, numberOfReturns);
            }
            if (this.traceFilteredStream != null)
            {
                this.WriteHeader(this.traceFilteredStream.Item1, this.traceFilteredStream.Item2, window, numberOfNonOverlappingFrontLines, numberOfOverlappingFrontLines, numberOfNonOverlappingBackLines, numberOfOverlappingBackLines, numberOfElevations, numberOfReturns);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WriteHeader(BinaryWriter bw, DumpFileType dumpType, OriWindow window, int nonOverlappingFrontLines, int overlappingFrontLines, int nonOverlappingBackLines, int overlappingBackLines, int elevations, int returns)
        {
            // Layout: a fixed uint 2 and the dump type as uint. Then come the window's centre
            // azimuth and elevation (via UnsignedCircle) and its two deltas, in radians. Six ints
            // (24 bytes) of line, elevation and return counts close the header.
            bw.Write(2u);
            bw.Write((uint) dumpType);
            bw.Write(window.Center.Az.UnsignedCircle.Radian);
            bw.Write(window.Center.El.UnsignedCircle.Radian);
            bw.Write(window.DeltaAz.Radian);
            bw.Write(window.DeltaEl.Radian);
            bw.Write(nonOverlappingFrontLines);
            bw.Write(overlappingFrontLines);
            bw.Write(nonOverlappingBackLines);
            bw.Write(overlappingBackLines);
            bw.Write(elevations);
            bw.Write(returns);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteRawStream(byte[] data, int size)
        {
            if (this.replayFileStream != null)
            {
                // Copies the first size bytes of data as they are, with no marker, header or lock;
                // a size larger than data.Length makes BinaryWriter throw ArgumentException.
                this.replayFileStream.Item1.Write(data, 0, size);
            }
        }

        /// <summary>
        /// Members take implicit values 0 to 9, which WriteHeader writes as uint, so reordering
        /// them changes the numbers stamped into new files.
        /// </summary>
        public enum DumpFileType
        {
            RawTrigonV1,
            RawAngleV1,
            DecodedAngle,
            CorrectedCart,
            CorrectedPolar,
            TraceFilteredPolar,
            ProfilerCircles,
            DecodedTrigon,
            RawTrigonV2,
            RawAngleV2,
            /// <summary>
            /// The aliases reuse existing values: ReplayDump is 9, PreProcessedReplayDump 8,
            /// DecodedRawPolar 2 and DecodedPreProcessedPolar 7. A header therefore cannot tell an
            /// alias from the name it aliases.
            /// </summary>
            ReplayDump = RawAngleV2,
            PreProcessedReplayDump = RawTrigonV2,
            DecodedRawPolar = DecodedAngle,
            DecodedPreProcessedPolar = DecodedTrigon
        }
    }
}
