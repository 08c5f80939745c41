using System;
using System.Runtime.CompilerServices;
using Alrinor.Scanning.P20.Kinematic;

namespace Alrinor.Scanning.P20
{
	/// <summary>
	/// Describes the container that is responsible for handling one scan line, for P20 products, using the long range compression of the line body
	/// </summary>
	[LineVersion(17)]
	public class LongRangeCorrectedScanLineContainer : P20CorrectedScanLineContainer
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public LongRangeCorrectedScanLineContainer(int numOfElevations, int numberOfReturns)
										: base(numOfElevations, numberOfReturns)
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override unsafe IntPtr CompressLineBody(bool detailedInvalidPoints, IntPtr currentPointer, IntPtr azimuth, IntPtr elevation, IntPtr range, IntPtr intensity, IntPtr status, IntPtr statusExt)
		{
			// Only elevations from PointsOffset onward are passed to the compressor, so the count
			// shrinks by that offset.
			var compressedNumElevations = this.NumElevations - this.PointsOffset;
			// The caller gets back the pointer the kinematic compressor returns, not the one
			// passed in, and continues writing from there.
			currentPointer = (IntPtr)RayStreamingKinematic.CompressLineBodyLongRange(compressedNumElevations,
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
	}
}
