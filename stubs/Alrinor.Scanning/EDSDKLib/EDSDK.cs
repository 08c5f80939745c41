// Stand-in for Canon's EDSDK wrapper (EDSDKLib): constants, data types, callbacks and structures as Canon's SDK
// declares them. The SDK's functions are declared here; the external-camera area's developer fills them
// (a simulated camera that calls the registered handlers itself).
using System;
using System.Runtime.InteropServices;

namespace EDSDKLib
{
    public class EDSDK
    {
        public const uint EDS_ERR_OK = 0;
        public const uint EDS_ERR_OBJECT_NOTREADY = 0xA102;
        public const uint StateEvent_All = 0x300;
        public const uint ObjectEvent_All = 0x200;
        public const uint PropertyEvent_PropertyChanged = 0x101;
        public const uint PropID_Tv = 0x406;
        public const uint PropID_BodyIDEx = 0x15;
        public const uint CameraCommand_TakePicture = 0;
        public const uint AEMode_Manual = 3;
        public const uint SaveTo_Host = 2;

        public enum EdsDataType : uint
        {
            Unknown = 0, Int32 = 8, UInt32 = 9, Time = 23, Int32_Array = 33, UInt8_Array = 34, UInt16_Array = 35, UInt32_Array = 36,
            Rational_Array = 37, FocusInfo = 101, PictureStyleDesc = 102
        }

        public delegate uint EdsCameraAddedHandler(IntPtr inContext);

        public delegate uint EdsStateEventHandler(uint inEvent, uint inParameter, IntPtr inContext);

        public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);

        public delegate uint EdsPropertyEventHandler(uint inEvent, uint inPropertyID, uint inParam, IntPtr inContext);

        [StructLayout(LayoutKind.Sequential)]
        public struct EdsDeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szPortName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szDeviceDescription;
            public uint DeviceSubType;
            public uint reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EdsDirectoryItemInfo
        {
            public ulong Size;
            public int isFolder;
            public uint GroupID;
            public uint Option;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szFileName;
            public uint format;
            public uint dateTime;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EdsPropertyDesc
        {
            public int Form;
            public uint Access;
            public int NumElements;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public int[] PropDesc;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public struct EdsCapacity
        {
            public int NumberOfFreeClusters;
            public int BytesPerSector;
            public int Reset;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EdsTime
        {
            public int Year;
            public int Month;
            public int Day;
            public int Hour;
            public int Minute;
            public int Second;
            public int Milliseconds;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EdsPictureStyleDesc
        {
            public int contrast;
            public uint sharpness;
            public int saturation;
            public int colorTone;
            public uint filterEffect;
            public uint toningEffect;
            public uint sharpFineness;
            public uint sharpThreshold;
        }

        // The SDK's functions: the external-camera area's developer fills them.
        public static uint EdsInitializeSDK() { throw new NotImplementedException(); }

        public static uint EdsTerminateSDK() { throw new NotImplementedException(); }

        public static uint EdsSetCameraAddedHandler(EdsCameraAddedHandler inCameraAddedHandler, IntPtr inContext) { throw new NotImplementedException(); }

        public static uint EdsGetCameraList(out IntPtr outCameraListRef) { throw new NotImplementedException(); }

        public static uint EdsGetChildCount(IntPtr inRef, out int outCount) { throw new NotImplementedException(); }

        public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef) { throw new NotImplementedException(); }

        public static uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo) { throw new NotImplementedException(); }

        public static uint EdsOpenSession(IntPtr inCameraRef) { throw new NotImplementedException(); }

        public static uint EdsCloseSession(IntPtr inCameraRef) { throw new NotImplementedException(); }

        public static uint EdsSetCameraStateEventHandler(IntPtr inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, IntPtr inContext)
        {
            throw new NotImplementedException();
        }

        public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
        {
            throw new NotImplementedException();
        }

        public static uint EdsSetPropertyEventHandler(IntPtr inCameraRef, uint inEvent, EdsPropertyEventHandler inPropertyEventHandler, IntPtr inContext)
        {
            throw new NotImplementedException();
        }

        public static uint EdsRelease(IntPtr inRef) { throw new NotImplementedException(); }

        public static uint EdsGetPropertySize(IntPtr inRef, uint inPropertyID, int inParam, out EdsDataType outDataType, out int outSize)
        {
            throw new NotImplementedException();
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, IntPtr outPropertyData)
        {
            throw new NotImplementedException();
        }

        /// <summary>A string property (256 ANSI bytes).</summary>
        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out string outPropertyData)
        {
            throw new NotImplementedException();
        }

        public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, object inPropertyData)
        {
            throw new NotImplementedException();
        }

        public static uint EdsGetPropertyDesc(IntPtr inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc) { throw new NotImplementedException(); }

        public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam) { throw new NotImplementedException(); }

        public static uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity) { throw new NotImplementedException(); }

        public static uint EdsCreateMemoryStream(ulong inBufferSize, out IntPtr outStream) { throw new NotImplementedException(); }

        public static uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer) { throw new NotImplementedException(); }

        public static uint EdsGetLength(IntPtr inStreamRef, out ulong outLength) { throw new NotImplementedException(); }

        public static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo) { throw new NotImplementedException(); }

        public static uint EdsDownload(IntPtr inDirItemRef, ulong inReadSize, IntPtr outStream) { throw new NotImplementedException(); }

        public static uint EdsDownloadComplete(IntPtr inDirItemRef) { throw new NotImplementedException(); }

        public static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef) { throw new NotImplementedException(); }

        public static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr inEvfImageRef) { throw new NotImplementedException(); }
    }
}
