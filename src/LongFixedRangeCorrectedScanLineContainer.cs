/*
 * Decodes a scan line like the long-range container, then overwrites every range value with one
 * configured constant so all points report the same distance. Compression always asks for detailed
 * invalid points, and ToString appends the fixed value to the base description.
 */
using System;
using System.Runtime.CompilerServices;

using Alrinor.Scanning.P20.Kinematic;

namespace Alrinor.Scanning.P20
{
	/// <summary>
	/// Describes the container that is responsible for handling one scan line, for P20 products when scanning to the fix range
	/// </summary>
	public class LongFixedRangeCorrectedScanLineContainer : LongRangeCorrectedScanLineContainer
	{
		/// <summary>
		/// Held as float because it is copied straight into the float range vector.
		/// </summary>
		float fixedRange;

		#region Fields

		float FixedRange
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
					return this.fixedRange;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
					this.fixedRange = value;
			}
		}
		#endregion


		#region Ctor

		[MethodImpl(MethodImplOptions.NoInlining)]
		public LongFixedRangeCorrectedScanLineContainer(int numOfElevations, int numberOfReturns, double fixedRange) :
															base(numOfElevations, numberOfReturns)
		{
			this.FixedRange = (float)fixedRange;
		}
		#endregion

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override unsafe void DecodeSensorStreamBody()
		{
			base.DecodeSensorStreamBody();

			// filll in fixed range on vectors
			var range = (float*)this.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range);
			// Covers NumElevations × NumOfReturns floats of the Range vector filled by the base
			// decode, e.g. 1000 × 2 = 2000 entries.
			for (var i = 0; i < this.NumElevations * this.NumOfReturns; i++)
			{
				*range = this.FixedRange;
				range += 1;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void CompressLine()
		{
			this.CompressLine(true);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			return String.Format("{0}\n\t\tRange fixed at {1}m", base.ToString(), this.FixedRange);
		}
	}
}
