/*
 * Measures elapsed milliseconds between a tic call and a later toc call using
 * Environment.TickCount.
 */
using System;
using System.Runtime.CompilerServices;

namespace Alrinor.Scanning.P20
{
	internal class TimeMeas
	{
		public int TicCountMs { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		public int TocCountMs { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		/// <summary>
		/// Plain int subtraction in the default unchecked context, so a TickCount wrap from
		/// int.MaxValue to int.MinValue still yields the correct positive difference.
		/// </summary>
		public int DeltaCountMs { [MethodImpl(MethodImplOptions.NoInlining)] get { return TocCountMs - TicCountMs; } }

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int tic()
		{
			return this.TicCountMs = Environment.TickCount;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int toc()
		{
			this.TocCountMs = Environment.TickCount;
			return this.DeltaCountMs;
		}
	}
}
