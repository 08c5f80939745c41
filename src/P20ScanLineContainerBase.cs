using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Measurement;
using Alrinor.Scanning.P20.Kinematic;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// One reusable slot in the line pipeline: raw bytes land in UnalignedBuffer, are decoded into
    /// AlignedBuffer vectors, filtered, then compressed back into UnalignedBuffer. Header decode
    /// resets the spatial data each time the slot takes a new line, so SetLineSpatialData must
    /// follow it before trace filtering.
    /// </summary>
    public abstract class P20ScanLineContainerBase : IScanLineContainer, IDisposable
    {
        public enum BufferStatuses { Free, Raw, Decoded, Corrected, Filtered, Compressed, ReadyToArchive };

        #region fields and properties
        protected const int CompressedPointSize = 6;
        protected const int CompressedLineHeaderSize = 20;
        protected const int GridHeaderSize = 9;

        /// <summary>
        /// Taken from the LineVersion attribute of the concrete type and written into every
        /// compressed line.
        /// </summary>
        protected readonly int LineVersion;
        protected float azimuthIncrementAbsoluteValue = 0;
        protected float elevationIncrementAbsoluteValue = 0;
        protected bool limiterRangeFilter = false;
        protected float limiterRangeFilterMinRange;
        protected float limiterRangeFilterMaxRange;
        protected bool traceRangeFilter = false;
        protected QualityType qualityType;

        // preview
        private PreviewScanLine previewScanLine;
        protected bool disposed = false;

        public BufferStatuses Status { get; set; }

        #region From header
        // total number of elevation steps
        /// <summary>
        /// The number of elevation steps for this scan line.
        /// </summary>
        public int NumElevationsFromHeader { get; private set; }

        /// <summary>
        /// The number of returns.
        /// </summary>
        public int NumOfReturnsFromHeader { get; private set; }
        #endregion

        #region From decode body

        /// <summary>
        /// The number of elevation steps for this scan line.
        /// </summary>
        public int NumElevations { get; private set; }

        /// <summary>
        /// The number of returns.
        /// </summary>
        public int NumOfReturns { get; private set; }
        #endregion

        #region Data from sensor stream header
        /// <summary>
        /// Gets the inclination of the alrinor standard axis system relative to the horizontal level at azimtuh of 0- due legt (y=0; z=0).
        /// </summary>
        /// <value>The inclination length relative to the horizontal level at azimtuh of 0-due to the x axis of the alrinor axis system.</value>
        public float InclLenOriAtAz0 { get; protected set; }

        /// <summary>
        /// Gets the inclination of the alrinor standard axis system relative to the horizontal level at azimtuh of 0- due legt (x=0; z=0).
        /// </summary>
        /// <value>The inclination length relative to the horizontal level at azimtuh of 0-due to the x axis of the alrinor axis system.</value>
        public float InclCroOriAtAz0 { get; protected set; }

        /// <summary>
        /// Gets the temperature of the device at the time when the scan line was scanned.
        /// </summary>
        /// <value>The temperature.</value>
        public Temperature Temperature { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance describes the second face of a face which has been scanned by rotating azimuth axis about 180 degree.
        /// This flag can be used during the merging of the scan lines.
        /// </summary>
        /// <value><c>true</c> if is second face; otherwise, <c>false</c>.</value>
        public bool Face2Line { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [is back line] which means the address of the laser pulse counter is backwards of what usually is.
        /// </summary>
        /// <value><c>true</c> if [is back line]; otherwise, <c>false</c>.</value>
        public bool BackLine { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [trigonometric data] are available which is then using cos and sin values instead of angles (facaility has not such an value table).
        /// </summary>
        /// <value><c>true</c> if [trigonometric data]; otherwise, <c>false</c>.</value>
        public bool TrigonometricData { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [tilt valid].
        /// </summary>
        /// <value><c>true</c> if [tilt valid]; otherwise, <c>false</c>.</value>
        public bool TiltValid { get; protected set; }

        /// <summary>
        /// Gets the dumper.
        /// </summary>
        /// <value>The dumper.</value>
        public StreamDumper StreamDumper { get; set; }

        /// <summary>
        /// Gets the fully decoded stream.
        /// </summary>
        /// <value>The data stream.</value>
        public Stream ProcessedDataStream { get; protected set; }

        /// <summary>
        /// Gets or sets the time stamp of the first point as integer (no timling or kinematic information attached).
        /// </summary>
        /// <value>The time stamp.</value>
        public long TimeStampBegin { get; set; }

        /// <summary>
        /// Gets or sets the time stamp end.
        /// </summary>
        /// <value>The time stamp end.</value>
        public long TimeStampEnd { get; set; }
        #endregion

        #region Pipeline data
        /// <summary>
        /// Gets or sets the tracer.
        /// </summary>
        /// <value>The tracer.</value>
        public TraceSource Tracer { get; set; }

        /// <summary>
        /// Gets or sets the unaligned buffer.
        /// </summary>
        /// <value>The unaligned buffer.</value>
        public UnAlignedScanLineBuffer UnalignedBuffer { get; protected set; }

        /// <summary>
        /// Gets or sets the body buffer.
        /// </summary>
        /// <value>The body buffer.</value>
        public AlignedScanLineBuffer AlignedBuffer { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether this instance is first scan line after an resuming the scanning process.
        /// </summary>
        /// <value><c>true</c> if this instance is first last scal line; otherwise, <c>false</c>.</value>
        public bool FirstLineAfterResume { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is last scan line before an suspending the scanning process.
        /// </summary>
        /// <value><c>true</c> if this instance is last scan line; otherwise, <c>false</c>.</value>
        public bool LastLineBeforePause { get; private set; }

        /// <summary>
        /// Gets or sets the scan line index of data aquisition device.
        /// </summary>
        /// <value>The line index.</value>
        public int LineTimeIndex { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether this instance is first scan line in time.
        /// </summary>
        /// <value><c>true</c> if this instance is first scan line in time; otherwise, <c>false</c>.</value>
        public bool FirstLineInTime { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is the last scan line in time.
        /// </summary>
        /// <value><c>true</c> if this instance is last scan line in time; otherwise, <c>false</c>.</value>
        public bool LastLineInTime { get; private set; }

        /// <summary>
        /// Gets or sets the spatial index of the scan line.
        /// </summary>
        /// <value>The line spatial index.</value>
        public int LineSpatialIndex { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is first scan line in the space (Für a face 2 scan line this equals the last line in time).
        /// </summary>
        /// <value><c>true</c> if this instance is first line in the space; otherwise, <c>false</c>.</value>
        public bool FirstLineInSpace { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is the last scan line in the space (Für a face 2 scan line this equals the first line in time).
        /// </summary>
        /// <value><c>true</c> if this instance is last line in the space; otherwise, <c>false</c>.</value>
        public bool LastLineInSpace { get; private set; }

        /// <summary>
        /// Gets the first point time stamp.
        /// </summary>
        /// <value>The first point time stamp.</value>
        public ulong FirstPointTimeStamp { get; private set; }

        /// <summary>
        /// Gets the last point time stamp.
        /// </summary>
        /// <value>The last point time stamp.</value>
        public ulong LastPointTimeStamp { get; private set; }

        /// <summary>
        /// Gets the PPS out time stamp timestamp.
        /// </summary>
        /// <value>The PPS out time stamp.</value>
        public P20PPSTimeStamp PPSOutTimeStamp { get; private set; }

        /// <summary>
        /// Gets the PPS in time stamps.
        /// </summary>
        /// <value>The PPS in time stamp.</value>
        public List<P20PPSTimeStamp> PPSInTimeStamps { get; private set; }

        /// <summary>
        /// Gets how often this slot’s data is needed in any other slot for filter operations such as trace or scanline distance filtering.
        /// After reaching 0 the slot can be reset and used to decode new scan data in the raw buffer.
        /// </summary>
        public int NumberOfFilterNeighboursNeedMe { get; private set; }
        #endregion
        #endregion

        #region construction
        /// <summary>
        /// Initializes a new instance of the <see cref="P20ScanLineContainerBase"/> class.
        /// </summary>
        /// <param name="numElevations">The num elevations.</param>
        /// <param name="numberOfReturns">The number of returns.</param>
        protected P20ScanLineContainerBase(int numElevations, int numberOfReturns)
        {
            // Looks up the attribute on the most-derived type, inheriting from its bases. A type
            // with none anywhere in its chain gets null here, and construction throws.
            LineVersion = ((LineVersion) Attribute.GetCustomAttribute(GetType(), typeof(LineVersion), true)).Version;

            NumElevations = numElevations;
            NumOfReturns = numberOfReturns;
            this.Status = BufferStatuses.Free;

            // Capacity equals the footer slot count, which is the most DecodeSensorStreamFooter
            // can add.
            PPSInTimeStamps = new List<P20PPSTimeStamp>(SensorStreamFormat.PPSFooterElements);

            InclLenOriAtAz0 = 0;
            InclCroOriAtAz0 = 0;
            // Placeholder of 20 °C until a header is decoded.
            Temperature = Temperature.FromCelsius(20.0d);

            // -1 means not yet assigned. Trace filtering skips lines whose spatial index is still
            // -1.
            LineTimeIndex = -1;
            LineSpatialIndex = -1;
            this.Face2Line = false;
        }
        #endregion

        /// <summary>
        /// Gets the preview part of this instance.
        /// </summary>
        /// <value>The preview scan line.</value>
        public IDecompressedLine PreviewScanLine
        {
            get
            {
                // The slot is reused for later lines, so a cached preview is rebuilt once
                // LineTimeIndex no longer matches it.
                if (previewScanLine == null || LineTimeIndex != previewScanLine.LineIndex)
                {
                    previewScanLine = new PreviewScanLine(this);
                }

                return previewScanLine;
            }
        }
        #region methods

        /// <summary>
        /// Configures the trace range filter settings.
        /// </summary>
        /// <param name="enable">if set to <c>true</c> [enable].</param>
        /// <param name="qualityType"> quality type for threshold profile.</param>
        public void ConfigureTraceRangeFilter(bool enable, QualityType qualityType)
        {
            traceRangeFilter = enable;
            this.qualityType = qualityType;
        }

        /// <summary>
        /// Configures the limiter range filter settings.
        /// </summary>
        /// <param name="minMaxFilter">The min max filter.</param>
        public void ConfigureLimiterRangeFilter(RangeFilter minMaxFilter)
        {
            // Range bounds are narrowed to float for the native filter call.
            this.limiterRangeFilter = minMaxFilter.ApplyRangeFilter;
            this.limiterRangeFilterMinRange = (float)minMaxFilter.MinRange;
            this.limiterRangeFilterMaxRange = (float)minMaxFilter.MaxRange;
        }

        /// <summary>
        /// Checks if header and footer data is valid.
        /// </summary>
        /// <returns>True, if stream sync is valid. False otherwise.</returns>
        public unsafe bool CheckSensorStreamSynchron()
        {
            byte* atHeaderStart = (byte*)UnalignedBuffer.Pointer;
            for (byte i = 0; i < SensorStreamFormat.SyncSize; i++)
            {
                // Each delimiter byte i must equal i * 17 truncated to a byte: 0, 17, 34 and so
                // on. Header and footer use the same pattern.
                byte content = (byte)(i * 17);
                if (content != *atHeaderStart)
                {
                    return false;
                }
                atHeaderStart++;
            }
            // The footer delimiter is sought in the last SyncSize bytes of a raw line of the
            // configured dimensions, not of those read from the header.
            byte* atFooterEnd = (byte*)(UnalignedBuffer.Pointer + SensorStreamFormat.CalculateRawLineSize(NumElevations, NumOfReturns) - SensorStreamFormat.SyncSize);
            for (byte i = 0; i < SensorStreamFormat.SyncSize; i++)
            {
                byte content = (byte)(i * 17);
                if (content != *atFooterEnd)
                {
                    return false;
                }
                atFooterEnd++;
            }
            // both delimiters are OK
            return true;
        }

        /// <summary>
        /// Decode header information.
        /// </summary>
        public unsafe void DecodeSensorStreamHeader()
        {
            byte* atAfterPeak = (byte*) (UnalignedBuffer.Pointer + SensorStreamFormat.SyncSize);
            // The header structure starts directly after the leading sync bytes.
            SensorStreamFormat.P20ScanLineHeader *pHeader = (SensorStreamFormat.P20ScanLineHeader*)atAfterPeak;

            this.LineTimeIndex = (int)pHeader->LineIndex; //line id
            Temperature = Temperature.FromCelsius(pHeader->CalParamTemp); //temperature
            FirstPointTimeStamp = pHeader->FirstPointTimerValue; //timestamp of the first point
            NumOfReturnsFromHeader = (int) pHeader->NumberOfReturns;
            // Example: 2000 points per line with 2 returns give 1000 elevations. These header
            // values are kept apart from the configured counts that size the buffers and locate
            // the footer.
            NumElevationsFromHeader = (int) (pHeader->PointsPerLine/pHeader->NumberOfReturns);

            // Shift binds tighter than &, so each test is Status & (1 << n). Header bits: 0 back
            // line, 1 PPS-out present, 2 first in time, 3 first after resume, 4 trigonometric
            // data, 5 tilt valid.
            BackLine = (pHeader->Status & 1 << 0) != 0 ? true : false;
            TrigonometricData = (pHeader->Status & 1 << 4) != 0 ? true : false;
            FirstLineInTime = (pHeader->Status & 1 << 2) != 0 ? true : false;
            FirstLineAfterResume = (pHeader->Status & 1 << 3) != 0 ? true : false;
            TiltValid = (pHeader->Status & (1 << 5)) != 0 ? true : false;
            InclLenOriAtAz0 = pHeader->InclLenOri0;
            InclCroOriAtAz0 = pHeader->InclCroOri0;

            if ((pHeader->Status & 1 << 1) != 0)
            {
                PPSOutTimeStamp = new P20PPSTimeStamp(pHeader->PPSOutTimerValue, pHeader->PPSOutCounterValue);
            }
            else
            {
                PPSOutTimeStamp = null;
            }

            // The aligned buffer carries over from the previous line held in this slot.
            if (this.AlignedBuffer != null)
            {
                this.AlignedBuffer.ResetPointerIndices();
            }

            // data to be enriched by another factory step after this one
            this.LineSpatialIndex = -1;
            this.FirstLineInSpace = false;
            this.LastLineInSpace = false;
            this.Face2Line = false;
            // No neighbour waits on this slot until SetLineSpatialData sets the count.
            this.NumberOfFilterNeighboursNeedMe = 0;
        }

        /// <summary>
        /// Sets the spatial data of the scan line inside a scan or point cloud.
        /// </summary>
        /// <param name="lineSpatialIndex">Index to represent the order of scan lines in the overall dataset.</param>
        /// <param name="firstLineInSapce">True, if first line in space, false otherwise.</param>
        /// <param name="lastLineInSapce">True, if last line in space, false otherwise.</param>
        /// <param name="face2">True, if line belongs to face 2 of a point cloud, false otherwise.</param>
        public void SetLineSpatialData(int lineSpatialIndex, bool firstLineInSapce, bool lastLineInSapce, bool face2)
        {
            LineSpatialIndex = lineSpatialIndex;
            FirstLineInSpace = firstLineInSapce;
            LastLineInSpace = lastLineInSapce;
            Face2Line = face2;

            // A line at either edge of the scan has one spatial neighbour whose trace filter reads
            // it, and an inner line has two. Each of those filter calls decrements the count once,
            // and at 0 the slot may be reused.
            if (FirstLineInSpace || LastLineInSpace)
            {
                NumberOfFilterNeighboursNeedMe = 1;
            }
            else
            {
                NumberOfFilterNeighboursNeedMe = 2;
            }
        }

        /// <summary>
        /// Multiple spatial scan lines may get processed combined with one Kinematic, but with a multi-core platform.
        /// So to avoid manipulation LineTimeIndex using  an API, it has to be done inside LineContainerClass.
        /// </summary>
        /// <param name="lineTimeIndexBase">Index of the line time base.</param>
        public void SetLineTimeIndexBase(int lineTimeIndexBase)
        {
            // Adds to the index read from the header, so it must run exactly once after each
            // DecodeSensorStreamHeader. A second call adds the base again.
            this.LineTimeIndex += lineTimeIndexBase;
        }

        /// <summary>
        /// Read scan line timestamps and number of trig values.
        /// </summary>
        public unsafe void DecodeSensorStreamFooter()
        {
            // The footer follows the header and a body of the configured dimensions.
            byte* atFooter = (byte*)UnalignedBuffer.Pointer + SensorStreamFormat.CalculateRawLineHeaderSize() + SensorStreamFormat.CalculateRawLineBodySize(NumElevations, NumOfReturns);
            SensorStreamFormat.P20ScanLineStatusFooter *pFooter = (SensorStreamFormat.P20ScanLineStatusFooter*) atFooter;
            
            this.LastPointTimeStamp = pFooter->LastPointTimer;
            // Footer bit 11 marks the last line in time and bit 10 the last before a pause. The
            // low bits flag PPS-in entries.
            this.LastLineInTime = (pFooter->Status & 1 << 11) != 0 ? true : false;
            this.LastLineBeforePause = (pFooter->Status & 1 << 10) != 0 ? true : false;
            // PPS elements start 12 bytes into the footer.
            SensorStreamFormat.P20ScanLinePPSFooterElement* pPPSFooter = (SensorStreamFormat.P20ScanLinePPSFooterElement*)(atFooter + 12);

            // Bit i tells whether element i holds a PPS-in value. The pointer steps over every
            // element, flagged or not, so element and bit stay paired. For example, status bits
            // 0b101 add elements 0 and 2.
            uint flag = 1 << 0;
            // The list is cleared first because the slot still holds entries from its previous
            // line.
            this.PPSInTimeStamps.Clear();
            for (int i = 0; i < SensorStreamFormat.PPSFooterElements; i++)
            {
                bool gotPPSIn = (pFooter->Status & flag) != 0 ? true : false;
                if (gotPPSIn)
                {
                    this.PPSInTimeStamps.Add(new P20PPSTimeStamp(pPPSFooter->PPSTimerValue, pPPSFooter->PPSInCounterValue));
                }
                flag = flag << 1;
                pPPSFooter++;
            }
        }
        
        /// <summary>
        /// Applies a limiter range filter to the raw range buffer.
        /// </summary>
        /// <param name="kinModule">Reference to algorithm library.</param>
        public unsafe void LimiterRangeFiltering(RayStreamingKinematic kinModule)
        {
            if (!limiterRangeFilter)
            {
                return;
            }
            IntPtr atRangeBuffer = AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
            IntPtr atIntensityBuffer = AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Intensity);

            // Passes all NumElevations * NumOfReturns range and intensity values of the line to
            // the native filter.
            kinModule.LimiterRangeFilter(NumElevations * NumOfReturns, (float*)atRangeBuffer, (float*)atIntensityBuffer, limiterRangeFilterMinRange, limiterRangeFilterMaxRange);
        }
        
        /// <summary>
        /// Applies a trace filter to the aligned range buffer of this and its spatial neighbour scan lines.
        /// </summary>
        /// <param name="kinModule">Reference to algorithm library.</param>
        /// <param name="occupiedExtraScanLines">The line containers and associated buffers to consider in trace filter.</param>
        public unsafe void TraceRangeFiltering(RayStreamingKinematic kinModule, List<P20ScanLineContainerBase> occupiedExtraScanLines)
        {
            // Logging in this method covers only every 50th line.
            const int SkippingFrameCount = 50;
            if (this.traceRangeFilter)
            {
                if (this.LineSpatialIndex == -1)
                {
                    if (this.Tracer != null && this.Tracer.Switch.ShouldTrace(TraceEventType.Verbose))
                    {
                        // The spatial index is -1 here, so the time index chooses which lines get
                        // logged.
                        if (this.LineTimeIndex % SkippingFrameCount == 0)
                        {
                            this.Tracer.TraceEvent(TraceEventType.Verbose, 0, "No spatial info for line {0}, skipping trace filtering...", this.LineTimeIndex);
                        }
                    }
                    return;
                }
                #region  =====================================================> actual algorithm execution part
                IntPtr previousLineRangeBufferPtr;
                IntPtr thisLineRangeBufferPtr;
                IntPtr nextLineRangeBufferPtr;

                IntPtr tracedLineBufferPtr;

                AlignedScanLineBuffer previousLineAlignedScanLineBuffer;
                AlignedScanLineBuffer nextLineAlignedScanLineBuffer;
                
                // scan lines are available
                if (occupiedExtraScanLines.Count == 2)
                {
                    // Entry 0 is read as the previous and entry 1 as the next line in space; any
                    // other count, as at a scan edge, skips the filter. StreamDumper is used
                    // without a null check at the end of this branch, so it must be set.
                    previousLineAlignedScanLineBuffer = occupiedExtraScanLines[0].AlignedBuffer;
                    nextLineAlignedScanLineBuffer = occupiedExtraScanLines[1].AlignedBuffer;
                    if (this.Tracer != null && this.Tracer.Switch.ShouldTrace(TraceEventType.Warning))
                    {
                        if (this.LineSpatialIndex % SkippingFrameCount == 0)
                        {
                            this.Tracer.TraceEvent(TraceEventType.Warning, 0, "Executing trace range filter for line {0}...", this.LineTimeIndex);
                        }
                    }
                    previousLineRangeBufferPtr = previousLineAlignedScanLineBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
                    thisLineRangeBufferPtr = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
                    nextLineRangeBufferPtr = nextLineAlignedScanLineBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);

                    // one of the free buffers can be used to write the filtered range stream
                    tracedLineBufferPtr = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Free);
                    // change buffer type after allocation
                    this.AlignedBuffer.UpdateVectorType(tracedLineBufferPtr, AlignedScanLineBuffer.BufferContentType.TraceFilteredRange);

                    // calling native Kinematic API accepting native pointers
                    kinModule.TraceRangeFilter(NumElevations * NumOfReturns, qualityType, (float*)previousLineRangeBufferPtr, (float*)thisLineRangeBufferPtr, (float*)nextLineRangeBufferPtr, (float*)tracedLineBufferPtr);

                    // write output stream if necessary => relevant for development testing
                    this.StreamDumper.WriteTraceFilteredStream(this);
                }
                //no scan lines
                else
                {
                    if (this.Tracer != null && this.Tracer.Switch.ShouldTrace(TraceEventType.Verbose))
                    {
                        if (this.LineSpatialIndex % SkippingFrameCount == 0)
                        {
                            this.Tracer.TraceEvent(TraceEventType.Verbose, 0, "Skipping trace range filter for line {0}...", this.LineTimeIndex);
                        }
                    }
                }
                #endregion
            }
            // Each neighbour's counter drops once per call, also when the trace filter is
            // disabled.
            foreach (P20ScanLineContainerBase neighbour in occupiedExtraScanLines)
            {
                neighbour.NumberOfFilterNeighboursNeedMe= neighbour.NumberOfFilterNeighboursNeedMe - 1;
            }
        }
        #endregion
        #region Object overrides

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            return string.Format("\n\t\tTrace Filter: {0}, range threshold profile={1}"+
                                 "\n\t\tRangeLimiterFilter: {2}, min={3}, max={4}",
                                 traceRangeFilter ? "on" : "off",(int)qualityType,
                                 limiterRangeFilter ? "on" : "off", limiterRangeFilterMinRange,limiterRangeFilterMaxRange);
        }


        #endregion

        #region Implementation of IDisposeable

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public virtual void Dispose()
        {
            // Repeated calls return here, so the buffers are released only once.
            if (disposed)
            {
                return;
            }
            // Finalization is suppressed before the buffers are released, so the finalizer will
            // not call Dispose again.
            GC.SuppressFinalize(this);
            #region Explicit resource disposing 
            if (AlignedBuffer != null)
            {
                AlignedBuffer.Dispose();
                AlignedBuffer = null;
            }

            if (UnalignedBuffer != null)
            {
                UnalignedBuffer.Dispose();
                UnalignedBuffer = null;
            }

            if (ProcessedDataStream != null)
            {
                ProcessedDataStream.Dispose();
                ProcessedDataStream = null;
            }
            #endregion
            disposed = true;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="P20ScanLineContainerBase"/> class.
        /// </summary>
        ~P20ScanLineContainerBase()
        {
            Dispose();
        }

        

        /// <summary>
        /// Compressess the line
        /// </summary>
        public abstract void CompressLine();

        /// <summary>
        /// Decodes the body of the sensor stream.
        /// </summary>
        public abstract void DecodeSensorStreamBody();

        /// <summary>
        /// Corrects the line using kinematic
        /// </summary>
        /// <param name="kinModule">The kinematic module</param>
        public abstract void CorrectLine(RayStreamingKinematic kinModule);
        #endregion
    }
}
