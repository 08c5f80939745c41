/*
 * Serializes calls into the EDSDK camera library. Each method takes one shared static lock and
 * passes its arguments and the library's raw uint result code through unchanged, so calls from
 * different threads never overlap inside the library. Checking those codes is left to callers. Run
 * lets a caller hold the same lock across a sequence of its own steps.
 */
using System;
using System.Runtime.CompilerServices;
using EDSDKLib;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Hardware.ExtCam;

namespace Alrinor.Scanning.P20.ExtCam
{
	internal class EdsdkTs
	{
		/// <summary>
		/// The single lock object used by every method here, so holding it inside Run also blocks
		/// all the one-call wrappers on other threads.
		/// </summary>
		private static readonly object _locker = new object();

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsSetPropertyData(IntPtr inRef, PropId inPropertyId, int inParam, int inPropertySize, object inPropertyData)
		{
			lock (_locker)
			{
				// The PropId enum value is cast to the raw uint property ID that the library call
				// takes.
				return EDSDK.EdsSetPropertyData(inRef, (uint)inPropertyId, inParam, inPropertySize, inPropertyData);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsCloseSession(IntPtr inCameraRef)
		{
			lock (_locker)
			{
				return EDSDK.EdsCloseSession(inCameraRef);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EDSDK.EdsDirectoryItemInfo outDirItemInfo)
		{
			lock (_locker)
			{
				return EDSDK.EdsGetDirectoryItemInfo(inDirItemRef, out outDirItemInfo);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsDownload(IntPtr inDirItemRef, uint inReadSize, IntPtr outStream)
		{
			lock (_locker)
			{
				return EDSDK.EdsDownload(inDirItemRef, inReadSize, outStream);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsDownloadComplete(IntPtr inDirItemRef)
		{
			lock (_locker)
			{
				return EDSDK.EdsDownloadComplete(inDirItemRef);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void EdsTerminateSdk()
		{
			lock (_locker)
			{
				// Unlike the other wrappers, this returns nothing, so any result code from
				// termination is not passed on.
				EDSDK.EdsTerminateSDK();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void Run(Action a)
		{
			lock (_locker)
			{
				a();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsCreateMemoryStream(uint inBufferSize, out IntPtr outStream)
		{
			lock (_locker)
			{
				return EDSDK.EdsCreateMemoryStream(inBufferSize, out outStream);
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef)
		{
			lock (_locker)
			{
				return EDSDK.EdsCreateEvfImageRef(inStreamRef, out outEvfImageRef);
			}		
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr outEvfImageRef)
		{
			lock (_locker)
			{
				return EDSDK.EdsDownloadEvfImage(inCameraRef, outEvfImageRef);
			}	
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer)
		{
			lock (_locker)
			{
				return EDSDK.EdsGetPointer(inStreamRef, out outPointer);
			}		
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint EdsGetLength(IntPtr inStreamRef, out ulong outLength)
		{
			lock (_locker)
			{
				return EDSDK.EdsGetLength(inStreamRef, out outLength);
			}				
		}
	}
}
