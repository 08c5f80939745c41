/*
 * Exposes one scan line held by a P20 scan line container as a decompressed line, copying its
 * range and intensity vectors out of the container's aligned unmanaged buffer into managed float
 * arrays on first read. The line's time index, spatial index, face and elevation count are
 * captured once in the constructor, while the range and intensity arrays are rebuilt whenever the
 * container's time index no longer matches that captured value. Back-side lines are stored
 * reversed, so callers see elevations in the same order for both faces.
 */
using Alrinor.Scanning.Measurement;
using Alrinor.Scanning;
using Alrinor.Scanning.P20;
using Alrinor.Scanning.P20.Sensor;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Alrinor.Scanning.P20
{
	internal class PreviewScanLine : IDecompressedLine , IDisposable
	{
		readonly P20ScanLineContainerBase m_ScanLineContainer;

		private float[] m_IntensityCache; // stores the reversed values
		private float[] m_RangeCache;     // also stores the reversed values

		/// <summary>
		/// Snapshot of the container's values taken at construction; later changes in the container
		/// do not alter what these getters return.
		/// </summary>
		readonly int m_NumElevations;
		readonly int m_LineSpatialIndex;
		readonly int m_LineTimeIndex;
		readonly Face m_LineFace;

		public PreviewScanLine(P20ScanLineContainerBase scanLineContainer)
		{
			m_ScanLineContainer = scanLineContainer;
			m_LineTimeIndex = m_ScanLineContainer.LineTimeIndex;
			m_LineSpatialIndex = m_ScanLineContainer.LineSpatialIndex; 
			m_LineFace = m_ScanLineContainer.BackLine ? Face.Backside : Face.Frontside;
			m_NumElevations = m_ScanLineContainer.NumElevations;
		}

		#region IStorableLine Members

		public float[] Az { get { throw new System.NotImplementedException(); } set { throw new System.NotImplementedException(); } }
		public float[] El { get { throw new System.NotImplementedException(); } set { throw new System.NotImplementedException(); } }

		public float[] Range
		{
			get
			{
				// A cached array is reused only while the container still reports the time index
				// captured at construction; otherwise NumElevations floats are copied again from
				// the buffer.
				if (m_RangeCache == null || this.m_ScanLineContainer.LineTimeIndex != this.m_LineTimeIndex)
				{
					var rangeCache = new float[this.m_ScanLineContainer.NumElevations];
					Marshal.Copy(this.m_ScanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Range), rangeCache, 0, this.m_ScanLineContainer.NumElevations);
					// For a back line with NumElevations 3 and buffer values [1, 2, 5], the cache
					// becomes [5, 2, 1]; front lines keep the copied array as is.
					this.m_RangeCache = this.m_ScanLineContainer.BackLine ? rangeCache.Reverse().ToArray() : rangeCache;
				}
				return this.m_RangeCache;
			}
			set { throw new System.NotImplementedException(); }
		}

		public float[] Intensity
		{
			get
			{
				// Same caching and reversal rule as Range, applied to the intensity vector of the
				// aligned buffer.
				if (m_IntensityCache == null || this.m_ScanLineContainer.LineTimeIndex != this.m_LineTimeIndex)
				{
					var intensityCache = new float[this.m_ScanLineContainer.NumElevations];
					Marshal.Copy(this.m_ScanLineContainer.AlignedBuffer.GetVector(AlignedScanLineBuffer.BufferContentType.Intensity), intensityCache, 0, this.m_ScanLineContainer.NumElevations);
					this.m_IntensityCache = this.m_ScanLineContainer.BackLine ? intensityCache.Reverse().ToArray() : intensityCache;
				}
				return this.m_IntensityCache;
			}
            set { throw new System.NotImplementedException(); }
		}

		public int NumPointInLine { get { throw new System.NotImplementedException(); } }
		public int NumElevations { get { return m_NumElevations; } set { throw new System.NotImplementedException(); } }
		public int NumReturns { get { throw new System.NotImplementedException(); } set { throw new System.NotImplementedException(); } }
		public int LineSpatialIndex { get { return m_LineSpatialIndex; } set { throw new System.NotImplementedException(); } }
		public int LineIndex { get { return m_LineTimeIndex; } }
		public Face LineFace { get { return m_LineFace; } }

		#endregion

		#region IStorableLine Members


		public IDecompressedLine ShallowCopy()
		{
			throw new NotImplementedException();
		}

		#endregion

        #region IDisposable Members

        public void Dispose()
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
