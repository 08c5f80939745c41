using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using P20ScanLinePixelType = System.Byte; 

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Immer mit Dispose aufrufen.
    /// </summary>
    public class UnAlignedScanLineBuffer : IDisposable
    {
        /// <summary>
        /// The pinned handle keeps Buffer at a fixed address, so Pointer stays valid for native
        /// writes until Dispose.
        /// </summary>
        GCHandle _arrayHandle;

        bool HasBeenDisposed = false;

        public P20ScanLinePixelType[] Buffer { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; } 
        /// <summary>
        /// Note that this Buffer corresponds to an UnowndByteArray in C++/CLI to which we write.
        /// 
        /// </summary>
        public IntPtr Pointer { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; } 

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnAlignedScanLineBuffer(int sizeInBytes)
        {
            Buffer = new P20ScanLinePixelType[sizeInBytes];
            
            #region Pin Pointer to Buffer
            // AddrOfPinnedObject needs a pinned handle. The address is valid only while the handle
            // stays allocated.
            _arrayHandle = GCHandle.Alloc(Buffer, GCHandleType.Pinned);
            Pointer = _arrayHandle.AddrOfPinnedObject();
            #endregion 
        }

        /// <summary>
        /// Garbage Collector calls Dispose upon destruction on the image container
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose()
        {
            if (HasBeenDisposed)
                return;

            GC.SuppressFinalize(this);

            // A non-null Buffer means the handle is still allocated. Setting it to null prevents a
            // second Free.
            if (Buffer != null)
            {
                _arrayHandle.Free();
                Buffer = null;
            }

            HasBeenDisposed = true;
        }

        /// <summary>
        /// Use carefully. no memoryHandles Memfrei Gefahr
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        ~UnAlignedScanLineBuffer()
        {
            // Frees the pin if Dispose was never called. Until then the array stays pinned in
            // memory.
            Dispose();
        }		

      
    }
}
