/*
 * Allocates one pinned float array and splits it into `dimension` consecutive vectors whose start
 * is rounded up to a 16-byte boundary, handing out raw pointers for native code. Each vector
 * carries a content tag, so callers can claim a vector by tag and find it again later. The array
 * stays pinned until Dispose frees the handle, and the pointers are only valid until then.
 */
using System;
using System.Runtime.InteropServices;

namespace Alrinor.Scanning.P20
{
	public class AlignedScanLineBuffer : IDisposable
	{
		public enum BufferContentType 
		{
			Free = 0, 
			Azimuth, 
			Elevation, 
			Range,
			TraceFilteredRange, 
			Intensity,
			CosAzimuth,
			SinAzimuth,
			CosElevation,
			SinElevation,
			Status,
			StatusExt
		}

		private float[] fbuffer;
		private GCHandle handle;
		private readonly IntPtr[] bufferPtrs;

		private readonly BufferContentType[] bufferContentTypes;

		public IntPtr GetVector(BufferContentType type)
		{
			// Returns the first vector with the tag, so GetVector(Free) yields the lowest unused
			// vector; no match gives IntPtr.Zero.
			for (int i = 0; i < bufferContentTypes.Length; i++)
			{
				if (type == bufferContentTypes[i])
				{
					return bufferPtrs[i];
				}
			}
			return IntPtr.Zero;
		}

		public IntPtr GetVector(int dimension)
		{
			return bufferPtrs[dimension];
		}

		public BufferContentType GetVectorContentType(int dimension)
		{
			return bufferContentTypes[dimension];
		}

		public void UpdateVectorType(IntPtr vector, BufferContentType type)
		{
			// A pointer that is not one of this buffer's vector starts leaves every tag unchanged.
			for (int i = 0; i < bufferPtrs.Length; i++)
			{
				if (vector == bufferPtrs[i])
				{
					bufferContentTypes[i] = type;
					return;
				}
			}
		}

		public void UpdateVectorType(int dimension, BufferContentType type)
		{
			bufferContentTypes[dimension] = type;
		}

		public AlignedScanLineBuffer(int dimension, int numFloatElements)
		{
			// The 16 spare floats leave room to round the start up to 16 bytes; e.g. base 0x1004
			// becomes 0x1010, skipping 3 floats.
			fbuffer = new float[dimension * numFloatElements + 16];
			bufferPtrs = new System.IntPtr[dimension];

			this.bufferContentTypes = new BufferContentType[dimension];

			{
				handle = GCHandle.Alloc(fbuffer, GCHandleType.Pinned);
				long pIXAdr = handle.AddrOfPinnedObject().ToInt64();
				
				long pXAdr = (pIXAdr + 15) & ~15L;
				for (int i = 0; i < dimension; ++i)
				{
					// Vector i starts i*numFloatElements*4 bytes after the aligned start; e.g. 100
					// floats gives offsets 0, 400, 800, and later vectors stay 16-byte aligned
					// only when numFloatElements is a multiple of 4.
					bufferPtrs[i] = new IntPtr(pXAdr + (long)i * 4 * numFloatElements);
					bufferContentTypes[i] = BufferContentType.Free;
				}
			}

			ResetPointerIndices();
		}

		public void ResetPointerIndices()
		{
			for (int i = 0; i < bufferContentTypes.Length; i++)
			{
				this.bufferContentTypes[i] = BufferContentType.Free;
			}
		}

		private bool disposed = false;
		public virtual void Dispose()
		{
			if (this.disposed) 
				return;

			GC.SuppressFinalize(this);
			// The handle is freed only once, since fbuffer is nulled afterwards.
			if (this.fbuffer != null)
			{
				handle.Free();
				this.fbuffer = null;
			}
			this.disposed = true;
		}

		~AlignedScanLineBuffer()
		{
			this.Dispose();
		}

	}
}
