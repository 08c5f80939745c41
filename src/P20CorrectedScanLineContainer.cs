/*
 * Holds one scan line: it decodes the raw sensor body into eight aligned float vectors, corrects
 * them for temperature, tilt and laser geometry, optionally adjusts intensities, and writes a
 * compressed block back into the same unaligned buffer. DecodeSensorStreamBody tags the vectors by
 * content type, and DecodeTrigonometry, CorrectLine and CompressLine read or retag those tags, so
 * they run in that order. Compression overwrites the bytes the raw line was read from, so decoding
 * must finish first. The Configure methods set flags that CorrectLine and CompressLine read.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.IO;

using Alrinor.Scanning.P20.Kinematic;
using Alrinor.Scanning.P20.Sensor;
using Alrinor.Scanning.Mathematics;

namespace Alrinor.Scanning.P20
{
	/// <summary>
	/// Describes the container that is responsible for handling one scan line, for P20 products
	/// </summary>
	[LineVersion(19)]
	public class P20CorrectedScanLineContainer : P20ScanLineContainerBase
	{
		#region Fields

		/// <summary>
		/// Number of leading points left out of the compressed line. Each output vector pointer is
		/// advanced by this many entries, and both the header and the body report NumElevations
		/// minus it. ConfigureExtendedRangePointRemoval sets it to 30 or 0.
		/// </summary>
		protected int PointsOffset;

		/// <summary>
		/// When false, or when the line's tilt is not valid, CorrectLine uses Tilt.OutOfRange and
		/// zeroes the stored inclinations.
		/// </summary>
		bool tiltCorrectionEnabled = true;

		/// <summary>
		/// Written as bit 1 of the compressed header flags.
		/// </summary>
		bool apiEnabled = true;
		bool intensityAdjustmentEnabled = true;

		#endregion
		#region Ctor

		[MethodImpl(MethodImplOptions.NoInlining)]
		public P20CorrectedScanLineContainer(int numOfElevations, int numberOfReturns) : base(numOfElevations, numberOfReturns)
		{
			var rawLineBufferSize = SensorStreamFormat.CalculateRawLineSize(this.NumElevations, this.NumOfReturns);

			// The one buffer must hold both the raw line read in and the compressed block written
			// out. It therefore takes the larger of the raw size and 1024 plus 11 bytes per point;
			// for 1000 elevations and 2 returns that is 1024 + 22000 = 23024.
			var strictMaxSize = 1024 + this.NumElevations * this.NumOfReturns * 11;
			var maxSize = Math.Max(rawLineBufferSize, strictMaxSize);

			this.UnalignedBuffer = new UnAlignedScanLineBuffer(maxSize);
			// The stream wraps the same byte array, so CompressLine exposes its output by setting
			// the stream length and position instead of copying.
			this.ProcessedDataStream = new MemoryStream(this.UnalignedBuffer.Buffer);

			this.AlignedBuffer = new AlignedScanLineBuffer(8, RayStreamingKinematic.KinBufferElements);
		}
		#endregion


		#region Public methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ConfigureAPIEnable(bool enable)
		{
			this.apiEnabled = enable;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ConfigureTiltCorrection(bool enable)
		{
			this.tiltCorrectionEnabled = enable;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ConfigureIntensityAdjustment(bool enable)
		{
			this.intensityAdjustmentEnabled = enable;
		}

		#endregion

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			return String.Format("{0}\n\t\tCorrected data\n\t\tTilt correction:{1}", base.ToString(), this.tiltCorrectionEnabled ? "on" : "off");
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override unsafe void DecodeSensorStreamBody()
		{
			// Only vector 0's pointer is handed to the decoder. The tags below then label indices
			// 0 to 7 as cos/sin azimuth, cos/sin elevation, range, intensity, status and extended
			// status, so later lookups by type find them.
			var cosAzimuth = this.AlignedBuffer.GetVector(0);
			var sinAzimuth = this.AlignedBuffer.GetVector(1);
			var cosElevation = this.AlignedBuffer.GetVector(2);
			var sinElevation = this.AlignedBuffer.GetVector(3);
			var range = this.AlignedBuffer.GetVector(4);
			var intensity = this.AlignedBuffer.GetVector(5);
			var status = this.AlignedBuffer.GetVector(6);
			var statusExt = this.AlignedBuffer.GetVector(7);

			RayStreamingKinematic.DecodeSensorStreamBody(this.NumElevations,
														 this.NumOfReturns,
														 (byte*)this.UnalignedBuffer.Pointer + SensorStreamFormat.CalculateRawLineHeaderSize(),
														(float*)cosAzimuth);

			this.AlignedBuffer.UpdateVectorType(cosAzimuth, AlignedScanLineBuffer.BufferContentType.CosAzimuth);
			this.AlignedBuffer.UpdateVectorType(sinAzimuth, AlignedScanLineBuffer.BufferContentType.SinAzimuth);
			this.AlignedBuffer.UpdateVectorType(cosElevation, AlignedScanLineBuffer.BufferContentType.CosElevation);
			this.AlignedBuffer.UpdateVectorType(sinElevation, AlignedScanLineBuffer.BufferContentType.SinElevation);
			this.AlignedBuffer.UpdateVectorType(range, AlignedScanLineBuffer.BufferContentType.Range);
			this.AlignedBuffer.UpdateVectorType(intensity, AlignedScanLineBuffer.BufferContentType.Intensity);
			this.AlignedBuffer.UpdateVectorType(status, AlignedScanLineBuffer.BufferContentType.Status);
			this.AlignedBuffer.UpdateVectorType(statusExt, AlignedScanLineBuffer.BufferContentType.StatusExt);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public unsafe void DecodeTrigonometry()
		{
			// Turns the decoded sine/cosine pairs into angles in place: azimuths overwrite the
			// cos-azimuth vector and elevations the sin-azimuth vector. The two elevation
			// trigonometry vectors are then released as Free.
			var cosAzimuth = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.CosAzimuth);
			var sinAzimuth = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.SinAzimuth);
			var cosElevation = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.CosElevation);
			var sinElevation = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.SinElevation);
			// In-place output works because Compute reads both inputs of index a before writing
			// index a, and the elevation inputs sit in vectors that are never written.
			var azimuth = cosAzimuth;
			var elevation = sinAzimuth;

			this.AlignedBuffer.UpdateVectorType(cosAzimuth, AlignedScanLineBuffer.BufferContentType.Azimuth);
			this.AlignedBuffer.UpdateVectorType(sinAzimuth, AlignedScanLineBuffer.BufferContentType.Elevation);
			#region Init the lambda.

                        var angleComputation = new AngleComputation();

                        angleComputation.CosAzimuth = (float*)cosAzimuth.ToPointer();
                        angleComputation.SinAzimuth = (float*)sinAzimuth.ToPointer();
                        angleComputation.CosElevation = (float*)cosElevation.ToPointer();
                        angleComputation.SinElevation = (float*)sinElevation.ToPointer();
                        angleComputation.Azimuth = (float*)azimuth.ToPointer();
                        angleComputation.Elevation = (float*)elevation.ToPointer();
			#endregion


                        var pointCount = NumElevations * NumOfReturns;
                        // Each index reads and writes only its own entries, so the loop runs in
                        // parallel over all NumElevations × NumOfReturns points.
                        Parallel.For(0, pointCount, angleComputation.Compute);

			this.AlignedBuffer.UpdateVectorType(cosElevation, AlignedScanLineBuffer.BufferContentType.Free);
			this.AlignedBuffer.UpdateVectorType(sinElevation, AlignedScanLineBuffer.BufferContentType.Free);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override unsafe void CorrectLine(RayStreamingKinematic kinModule)
		{
			// The correction parameters are updated for this line's temperature before any point
			// is corrected; the false flag is passed through unchanged.
			var correctionParams = kinModule.CorrectionParameters;
			#region Compute correction parameters.

			var changePointsFlag = false;
			correctionParams.ChangeTemperature(this.Temperature, changePointsFlag);

			// Both conditions must hold. Otherwise the line is marked tilt-invalid and its
			// inclinations are zeroed, so CompressLine writes 0 for both into the header and the
			// tilt module gets Tilt.OutOfRange.
			if (this.tiltCorrectionEnabled && this.TiltValid)
			{
				// tilt is ready
				kinModule.TiltModule.Tilt = new Tilt(Tilt.Statuses.Valid, 0, this.InclLenOriAtAz0, this.InclCroOriAtAz0, 0);
			}
			else
			{
				this.TiltValid = false;

				this.InclLenOriAtAz0 = 0;
				this.InclCroOriAtAz0 = 0;
				kinModule.TiltModule.Tilt = Tilt.OutOfRange;
			}
			#endregion
			#region Apply tilt, optics off and roll.

			// correct c'tilt corrected xyzs
			var xyz = (float*)this.AlignedBuffer.GetVector(0);
			// Vector 0 is both input and output, so LaserForwardAndTiltCorrection works in place
			// over every point of the line.
			var corrXyz = (float*)this.AlignedBuffer.GetVector(0); // Input and output are the same
			var correctedPoints = this.NumElevations * this.NumOfReturns;

			kinModule.LaserForwardAndTiltCorrection(correctedPoints, xyz, corrXyz);

			if (this.StreamDumper != null)
			{
				StreamDumper.WriteCorrectedCartesianStream(this);
			}
			#endregion
			#region Recompute polars
			// compute azimuths/elevations again
			kinModule.Cartesian2Polar(correctedPoints, corrXyz);

			if (this.intensityAdjustmentEnabled)
			{
				#region Adjust intensities if requested.

				var intensities = (float*)this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Intensity);
				kinModule.AdjustIntensity(correctedPoints, intensities, intensities);
			   #endregion

			}
			#endregion


			// reset all vectors to the positions needed for compression. It may have changed to eg filetered range
			this.AlignedBuffer.UpdateVectorType(0, AlignedScanLineBuffer.BufferContentType.Azimuth);
			// Indices 0 to 5 are retagged as azimuth, elevation, range, Free, Free and intensity,
			// the layout CompressLine looks up by type.
			this.AlignedBuffer.UpdateVectorType(1, AlignedScanLineBuffer.BufferContentType.Elevation);
			this.AlignedBuffer.UpdateVectorType(2, AlignedScanLineBuffer.BufferContentType.Range);
			this.AlignedBuffer.UpdateVectorType(3, AlignedScanLineBuffer.BufferContentType.Free);
			this.AlignedBuffer.UpdateVectorType(4, AlignedScanLineBuffer.BufferContentType.Free);
			this.AlignedBuffer.UpdateVectorType(5, AlignedScanLineBuffer.BufferContentType.Intensity);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void CompressLine()
		{
			this.CompressLine(false);
		}

		/// <summary>
		/// Same as above, with the choice of detailed invalid points
		/// </summary>
		/// <param name="detailedInvalidPoints">passed on to the compression of the line body.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected unsafe void CompressLine(bool detailedInvalidPoints)
		{
			var azimuth = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Azimuth);
			var elevation = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Elevation);

			// A TraceFilteredRange vector is preferred when one is tagged. IntPtr.Zero means none
			// is, and the plain Range vector is used instead.
			var range = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.TraceFilteredRange);
			if (IntPtr.Zero == range)
			{
				range = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
			}
			var status = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Status);
			var statusExt = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.StatusExt);
			var intensity = this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Intensity);

			// offset the pointers with the number of extra points
			azimuth = IntPtr.Add(azimuth, this.PointsOffset * sizeof(float));
			// All six pointers skip PointsOffset 4-byte entries; with PointsOffset 30, each starts
			// 120 bytes in.
			elevation = IntPtr.Add(elevation, this.PointsOffset * sizeof(float));
			range = IntPtr.Add(range, this.PointsOffset * sizeof(float));
			status = IntPtr.Add(status, this.PointsOffset * sizeof(float));
			statusExt = IntPtr.Add(statusExt, this.PointsOffset * sizeof(float));
			intensity = IntPtr.Add(intensity, this.PointsOffset * sizeof(float));

			this.ProcessedDataStream.SetLength(this.UnalignedBuffer.Buffer.Length);

			// Output starts at the buffer's beginning, overwriting the raw line that the decode
			// read from.
			var cPointer = this.UnalignedBuffer.Pointer;
			// #1 start marker
			*(int*)cPointer = -19088744; cPointer += sizeof(int);
			// #2 output blocksize
			var blockSizePointer = cPointer; cPointer += sizeof(int);
			// #3 header CRC
			var headerCrcPointer = cPointer; cPointer += sizeof(byte);
			// #4 block CRC
			var blockCrcPointer = cPointer; cPointer += sizeof(int);
			// #7 pointer to the start of the compressed line
			// we save the current position so that it can be later used for CRC computation
			var blockStart = cPointer;

			// #5 Line version
			*(int*)cPointer = this.LineVersion; cPointer += sizeof(int);
			// #6b header flags
			uint headerFlags = 0;

			// Flag layout: bit 0 is the face-2 line, bit 1 API enabled, bit 2 PPS-out present,
			// bits 3 to 6 the PPS-in count, bits 7 to 9 the return count, and bits 10 up the
			// elevation count masked to 22 bits. For 1000 elevations, offset 30, 2 returns, no PPS
			// and both flags clear: (2 << 7) | (970 << 10) = 993536.
			headerFlags |= this.Face2Line ? 1u : 0;
			headerFlags |= this.apiEnabled ? 2u : 0;
			headerFlags |= PPSOutTimeStamp != null ? 4u : 0;
			headerFlags |= (uint)((PPSInTimeStamps.Count & 15) << 3);
			headerFlags |= (uint)((NumOfReturns & 7) << 7);
			headerFlags |= (uint)(((this.NumElevations - this.PointsOffset) & 4194303) << 10);

			*(int*)cPointer = (int)headerFlags; cPointer += sizeof(int);
			*(int*)cPointer = this.LineTimeIndex; cPointer += sizeof(int);
			*(int*)cPointer = this.LineSpatialIndex; cPointer += sizeof(int);
			*(long*)cPointer = (long)this.FirstPointTimeStamp; cPointer += sizeof(long);
			*(long*)cPointer = (long)this.LastPointTimeStamp; cPointer += sizeof(long);

			// The PPS-out record is written only when flag bit 2 is set. It is followed by one
			// 12-byte time stamp and id record per PPS-in entry.
			if (PPSOutTimeStamp != null)
			{
				var ppsOut = PPSOutTimeStamp;

				*(long*)cPointer = ppsOut.TimeStamp; cPointer += sizeof(long);
				*(int*)cPointer = (int)ppsOut.Id; cPointer += sizeof(int);
			}

			foreach (var ppsIn in PPSInTimeStamps)
			{
				*(long*)cPointer = ppsIn.TimeStamp; cPointer += sizeof(long);
				*(int*)cPointer = (int)ppsIn.Id; cPointer += sizeof(int);
			}

			*(float*)cPointer = this.InclLenOriAtAz0; cPointer += sizeof(float);
			*(float*)cPointer = this.InclCroOriAtAz0; cPointer += sizeof(float);
			*(float*)cPointer = (float)this.Temperature.Celsius; cPointer += sizeof(float);

			// The virtual body compressor writes from cPointer and returns the position after its
			// last byte, which fixes the block length.
			cPointer = this.CompressLineBody(detailedInvalidPoints, cPointer, azimuth, elevation, range, intensity, status, statusExt);

			// The length runs from blockStart (the line version) to the end of the body, so the
			// marker, size and both CRC slots lie outside it. Those slots were reserved earlier
			// and can only be filled now that the length is known.
			var datalength = (uint)(cPointer.ToInt64() - blockStart.ToInt64());

			// block size
			*(int*)blockSizePointer = (int)datalength;
			// header crc
			var headerCrc = CRCCalculator.Crc8(BitConverter.GetBytes(datalength));
			*(byte*)headerCrcPointer = headerCrc;
			// block crc
			var blockCrc = CRCCalculator.Crc32(this.UnalignedBuffer.Buffer, (int)(blockStart.ToInt64() - this.UnalignedBuffer.Pointer.ToInt64()), (int)datalength);
			*(int*)blockCrcPointer = (int)blockCrc;

			this.ProcessedDataStream.SetLength(cPointer.ToInt64() - this.UnalignedBuffer.Pointer.ToInt64());
			this.ProcessedDataStream.Position = 0;
		}

		/// <summary>
		/// Compresses the block part of a line.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual unsafe IntPtr CompressLineBody(bool detailedInvalidPoints, IntPtr currentPointer, IntPtr azimuth, IntPtr elevation, IntPtr range, IntPtr intensity, IntPtr status, IntPtr statusExt)
		{
			// Passes the elevation count reduced by PointsOffset; subclasses override this method
			// to change the body encoding.
			currentPointer = (IntPtr)RayStreamingKinematic.CompressLineBody(this.NumElevations - this.PointsOffset,
				this.NumOfReturns,
				detailedInvalidPoints,
				(float*)azimuth,
				(float*)elevation,
				(float*)range,
				(float*)intensity,
				(uint*)status,
				(uint*)statusExt,
				(byte*)currentPointer);
			return currentPointer;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ConfigureExtendedRangePointRemoval(bool extraPointsRemoval)
		{
			this.PointsOffset = extraPointsRemoval ? 30 : 0;
		}

                /// <summary>
                /// Carries the six vector pointers into Parallel.For. Compute maps one index's
                /// sine/cosine pairs to angles with Atan2, normalised by
                /// AngleHelper.ConvertToUnsignedRadian.
                /// </summary>
                sealed class AngleComputation
                {
                    [MethodImpl(MethodImplOptions.NoInlining)]
                    public AngleComputation() { }

                    public unsafe float* CosAzimuth;
                    public unsafe float* SinAzimuth;
                    public unsafe float* CosElevation;
                    public unsafe float* SinElevation;
                    public unsafe float* Azimuth;
                    public unsafe float* Elevation;
			[MethodImpl(MethodImplOptions.NoInlining)]
			public unsafe void Compute(int a)
			{
                                Azimuth[a] = (float)AngleHelper.ConvertToUnsignedRadian(Math.Atan2(SinAzimuth[a], CosAzimuth[a]));

                                Elevation[a] = (float)AngleHelper.ConvertToUnsignedRadian(Math.Atan2(SinElevation[a], CosElevation[a]));
			}
                }
	}
}
