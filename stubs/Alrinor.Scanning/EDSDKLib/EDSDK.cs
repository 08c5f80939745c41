// Stand-in for Canon's EDSDK wrapper (EDSDKLib): constants, data types, callbacks and structures as Canon's SDK
// declares them, and its functions over the one simulated camera (Devices/CanonCameraDevice). References are
// handles into the stand-in's own table; it calls the registered handlers itself, from its event thread (camera
// added, shutdown, property changed, picture ready for transfer, capture error).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Alrinor.Scanning.Devices;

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
            Unknown = 0, String = 2, Int32 = 8, UInt32 = 9, Time = 23, Int32_Array = 33, UInt8_Array = 34, UInt16_Array = 35, UInt32_Array = 36,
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

        private const uint ErrNotSupported = 0x07, ErrPropertiesUnavailable = 0x50, ErrInvalidParameter = 0x60, ErrInvalidHandle = 0x61,
            ErrCommDisconnected = 0xC1, ErrUsbBusError = 0xC4, ErrSessionNotOpen = 0x2003, StateEventShutdown = 0x301, StateEventCaptureError = 0x305,
            ObjectEventDirItemRequestTransfer = 0x208;

        private static readonly object Sync = new object();
        private static readonly Dictionary<IntPtr, object> Refs = new Dictionary<IntPtr, object>();
        private static readonly BlockingCollection<Action> Events = new BlockingCollection<Action>();
        private static long lastRef = 0x1000;
        private static EdsCameraAddedHandler cameraAdded;
        private static IntPtr cameraAddedContext;
        private static CameraRef session;

        static EDSDK()
        {
            Device.ConnectionChanged += connected => Events.Add(() =>
            {
                var added = cameraAdded;
                var camera = session;
                if (connected && added != null) added(cameraAddedContext);
                if (!connected && camera != null && camera.StateHandler != null) camera.StateHandler(StateEventShutdown, 0, camera.StateContext);
            });
            Device.PropertyChanged += id => Events.Add(() =>
            {
                var camera = session;
                if (camera != null && camera.PropertyHandler != null) camera.PropertyHandler(PropertyEvent_PropertyChanged, id, 0, camera.PropertyContext);
            });
            new Thread(() =>
            {
                foreach (var raise in Events.GetConsumingEnumerable()) raise();
            }) { IsBackground = true, Name = "EDSDK events" }.Start();
        }

        private static CanonCameraDevice Device { get { return CanonCameraDevice.Camera; } }

        /// <summary>
        /// Does nothing and always reports success, whereas the real SDK loads and initializes its
        /// library here.
        /// </summary>
        public static uint EdsInitializeSDK()
        {
            return EDS_ERR_OK;
        }

        public static uint EdsTerminateSDK()
        {
            lock (Sync)
            {
                foreach (var stream in Refs.Values.OfType<SdkStream>()) stream.Free();
                Refs.Clear();
                session = null;
                cameraAdded = null;
            }
            return EDS_ERR_OK;
        }

        public static uint EdsSetCameraAddedHandler(EdsCameraAddedHandler inCameraAddedHandler, IntPtr inContext)
        {
            cameraAddedContext = inContext;
            cameraAdded = inCameraAddedHandler;
            return EDS_ERR_OK;
        }

        public static uint EdsGetCameraList(out IntPtr outCameraListRef)
        {
            outCameraListRef = Add(new CameraList { Count = Device.Connected ? 1 : 0 });
            return EDS_ERR_OK;
        }

        public static uint EdsGetChildCount(IntPtr inRef, out int outCount)
        {
            var list = Get<CameraList>(inRef);
            outCount = list != null ? list.Count : 0;
            return list != null ? EDS_ERR_OK : ErrInvalidHandle;
        }

        public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef)
        {
            var list = Get<CameraList>(inRef);
            outRef = list != null && inIndex >= 0 && inIndex < list.Count ? Add(new CameraRef()) : IntPtr.Zero;
            return list == null ? ErrInvalidHandle : outRef == IntPtr.Zero ? ErrInvalidParameter : EDS_ERR_OK;
        }

        public static uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo)
        {
            outDeviceInfo = new EdsDeviceInfo { szPortName = "USB", szDeviceDescription = Device.Model };
            return Get<CameraRef>(inCameraRef) != null ? EDS_ERR_OK : ErrInvalidHandle;
        }

        public static uint EdsOpenSession(IntPtr inCameraRef)
        {
            var camera = Get<CameraRef>(inCameraRef);
            if (camera == null) return ErrInvalidHandle;
            if (!Device.Connected) return ErrCommDisconnected;
            session = camera;
            return EDS_ERR_OK;
        }

        public static uint EdsCloseSession(IntPtr inCameraRef)
        {
            var camera = Get<CameraRef>(inCameraRef);
            if (camera == null) return ErrInvalidHandle;
            Interlocked.CompareExchange(ref session, null, camera);
            return Device.Connected ? EDS_ERR_OK : ErrCommDisconnected;
        }

        /// <summary>
        /// The event code inEvent is ignored by this and the two setters below: each camera
        /// reference holds one state, one object and one property handler, so a later call replaces
        /// the earlier one. The real SDK registers the handler for the given event code, or for all
        /// events of that kind.
        /// </summary>
        public static uint EdsSetCameraStateEventHandler(IntPtr inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, IntPtr inContext)
        {
            return OnCamera(inCameraRef, camera =>
            {
                camera.StateHandler = inStateEventHandler;
                camera.StateContext = inContext;
            });
        }

        public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
        {
            return OnCamera(inCameraRef, camera =>
            {
                camera.ObjectHandler = inObjectEventHandler;
                camera.ObjectContext = inContext;
            });
        }

        public static uint EdsSetPropertyEventHandler(IntPtr inCameraRef, uint inEvent, EdsPropertyEventHandler inPropertyEventHandler, IntPtr inContext)
        {
            return OnCamera(inCameraRef, camera =>
            {
                camera.PropertyHandler = inPropertyEventHandler;
                camera.PropertyContext = inContext;
            });
        }

        public static uint EdsRelease(IntPtr inRef)
        {
            object item;
            lock (Sync)
            {
                if (!Refs.TryGetValue(inRef, out item)) return ErrInvalidHandle;
                Refs.Remove(inRef);
            }
            if (item is SdkStream) ((SdkStream)item).Free();
            return EDS_ERR_OK;
        }

        public static uint EdsGetPropertySize(IntPtr inRef, uint inPropertyID, int inParam, out EdsDataType outDataType, out int outSize)
        {
            uint err = InSession(inRef);
            bool known = err == EDS_ERR_OK && (inPropertyID == PropID_BodyIDEx || Device[inPropertyID].HasValue);
            outDataType = !known ? EdsDataType.Unknown : inPropertyID == PropID_BodyIDEx ? EdsDataType.String : EdsDataType.UInt32;
            outSize = !known ? 0 : inPropertyID == PropID_BodyIDEx ? Device.Serial.Length + 1 : 4;
            return err != EDS_ERR_OK || known ? err : ErrPropertiesUnavailable;
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, IntPtr outPropertyData)
        {
            string text;
            uint err = EdsGetPropertyData(inRef, inPropertyID, inParam, out text);
            var value = Device[inPropertyID];
            if (err == EDS_ERR_OK)
            {
                var bytes = System.Text.Encoding.ASCII.GetBytes(text + "\0");
                Marshal.Copy(bytes, 0, outPropertyData, Math.Min(bytes.Length, inPropertySize));
            }
            else if (err == ErrPropertiesUnavailable && value.HasValue && inPropertySize >= 4)
            {
                Marshal.WriteInt32(outPropertyData, (int)value.Value);
                err = EDS_ERR_OK;
            }
            return err;
        }

        /// <summary>A string property (256 ANSI bytes).</summary>
        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out string outPropertyData)
        {
            uint err = InSession(inRef);
            outPropertyData = err == EDS_ERR_OK && inPropertyID == PropID_BodyIDEx ? Device.Serial : "";
            return err != EDS_ERR_OK || inPropertyID == PropID_BodyIDEx ? err : ErrPropertiesUnavailable;
        }

        public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, object inPropertyData)
        {
            uint err = InSession(inRef);
            return err != EDS_ERR_OK || Device.Set(inPropertyID, Convert.ToUInt32(inPropertyData)) ? err : ErrInvalidParameter;
        }

        /// <summary>
        /// Only the Tv property gets a list of allowed codes here, and Form and Access are left at
        /// zero. The real SDK describes the allowed values of many properties. Every other property
        /// yields an empty list, and the description is filled in even when the session check
        /// fails.
        /// </summary>
        public static uint EdsGetPropertyDesc(IntPtr inRef, uint inPropertyID, out EdsPropertyDesc outPropertyDesc)
        {
            var codes = inPropertyID == PropID_Tv ? CanonCameraDevice.TvCodes.Select(c => (int)c).ToArray() : new int[0];
            outPropertyDesc = new EdsPropertyDesc { NumElements = codes.Length, PropDesc = new int[128] };
            codes.CopyTo(outPropertyDesc.PropDesc, 0);
            return InSession(inRef);
        }

        /// <summary>Takes a picture: the transfer request follows once it is exposed, a failed shot's CaptureError instead.</summary>
        public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam)
        {
            uint err = InSession(inCameraRef);
            var camera = Get<CameraRef>(inCameraRef);
            if (err != EDS_ERR_OK || inCommand != CameraCommand_TakePicture) return err != EDS_ERR_OK ? err : ErrNotSupported;
            if (Device.CaptureFails)
            {
                if (camera.StateHandler != null) Task.Delay(Device.Exposure).ContinueWith(t => Events.Add(() => camera.StateHandler(StateEventCaptureError, 0, camera.StateContext)));
                return EDS_ERR_OK;
            }
            var shot = Task.Run(() =>
            {
                var item = Add(new DirItem { Data = Device.Shoot(), Number = Device.PicturesTaken });
                if ((Device[CanonCameraDevice.PropSaveTo] & CanonCameraDevice.SaveToHost) != 0 && camera.ObjectHandler != null)
                    Events.Add(() => camera.ObjectHandler(ObjectEventDirItemRequestTransfer, item, camera.ObjectContext));
            });
            if (Device.AnswersAfterTransfer)
            {
                var handled = new ManualResetEventSlim();
                shot.Wait();
                Events.Add(handled.Set);
                handled.Wait();
            }
            return EDS_ERR_OK;
        }

        /// <summary>
        /// The capacity argument is ignored, and only the session is checked. The real SDK passes
        /// the host's free space on to the camera, which the camera uses to decide whether it can
        /// take pictures that are saved to the host.
        /// </summary>
        public static uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity)
        {
            return InSession(inCameraRef);
        }

        /// <summary>
        /// The requested buffer size is ignored: the stream starts with no memory and grows on each
        /// write, and a pointer taken from it stays zero until the first download. The real SDK
        /// creates the memory stream with the size asked for.
        /// </summary>
        public static uint EdsCreateMemoryStream(ulong inBufferSize, out IntPtr outStream)
        {
            outStream = Add(new SdkStream());
            return EDS_ERR_OK;
        }

        public static uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer)
        {
            var stream = Get<SdkStream>(inStreamRef);
            outPointer = stream != null ? stream.Buffer : IntPtr.Zero;
            return stream != null ? EDS_ERR_OK : ErrInvalidHandle;
        }

        public static uint EdsGetLength(IntPtr inStreamRef, out ulong outLength)
        {
            var stream = Get<SdkStream>(inStreamRef);
            outLength = stream != null ? (ulong)stream.Length : 0;
            return stream != null ? EDS_ERR_OK : ErrInvalidHandle;
        }

        public static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo)
        {
            var item = Get<DirItem>(inDirItemRef);
            outDirItemInfo = item == null ? default(EdsDirectoryItemInfo)
                : new EdsDirectoryItemInfo { Size = (ulong)item.Data.Length, szFileName = string.Format("IMG_{0:D4}.JPG", item.Number) };
            return item != null ? EDS_ERR_OK : ErrInvalidHandle;
        }

        public static uint EdsDownload(IntPtr inDirItemRef, ulong inReadSize, IntPtr outStream)
        {
            var item = Get<DirItem>(inDirItemRef);
            var stream = Get<SdkStream>(outStream);
            if (item == null || stream == null) return ErrInvalidHandle;
            if (Device.TransferFails) return ErrUsbBusError;
            if ((ulong)(item.Data.Length - item.Read) < inReadSize) return ErrInvalidParameter;
            stream.Write(item.Data, item.Read, (int)inReadSize);
            item.Read += (int)inReadSize;
            return EDS_ERR_OK;
        }

        public static uint EdsDownloadComplete(IntPtr inDirItemRef)
        {
            return EdsRelease(inDirItemRef);
        }

        public static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef)
        {
            var stream = Get<SdkStream>(inStreamRef);
            outEvfImageRef = stream != null ? Add(new EvfImage { Stream = stream }) : IntPtr.Zero;
            return stream != null ? EDS_ERR_OK : ErrInvalidHandle;
        }

        /// <summary>The current live-view frame (JPEG) into the image's stream; not ready while live view goes to the camera's screen only.</summary>
        public static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr inEvfImageRef)
        {
            uint err = InSession(inCameraRef);
            var evf = Get<EvfImage>(inEvfImageRef);
            if (err != EDS_ERR_OK || evf == null) return err != EDS_ERR_OK ? err : ErrInvalidHandle;
            if ((Device[CanonCameraDevice.PropEvfOutputDevice] & CanonCameraDevice.EvfToPc) == 0) return EDS_ERR_OBJECT_NOTREADY;
            var frame = Device.LiveFrame();
            evf.Stream.Length = 0;
            evf.Stream.Write(frame, 0, frame.Length);
            return EDS_ERR_OK;
        }

        private static IntPtr Add(object item)
        {
            lock (Sync)
            {
                var reference = new IntPtr(++lastRef);
                Refs[reference] = item;
                return reference;
            }
        }

        private static T Get<T>(IntPtr reference) where T : class
        {
            object item;
            lock (Sync) return Refs.TryGetValue(reference, out item) ? item as T : null;
        }

        private static uint OnCamera(IntPtr reference, Action<CameraRef> set)
        {
            var camera = Get<CameraRef>(reference);
            if (camera == null) return ErrInvalidHandle;
            set(camera);
            return EDS_ERR_OK;
        }

        private static uint InSession(IntPtr reference)
        {
            var camera = Get<CameraRef>(reference);
            return camera == null ? ErrInvalidHandle : !Device.Connected ? ErrCommDisconnected : camera != session ? ErrSessionNotOpen : EDS_ERR_OK;
        }

        private class CameraList
        {
            public int Count;
        }

        private class CameraRef
        {
            public EdsStateEventHandler StateHandler;
            public IntPtr StateContext;
            public EdsObjectEventHandler ObjectHandler;
            public IntPtr ObjectContext;
            public EdsPropertyEventHandler PropertyHandler;
            public IntPtr PropertyContext;
        }

        private class DirItem
        {
            public byte[] Data;
            public int Number;
            public int Read;
        }

        private class EvfImage
        {
            public SdkStream Stream;
        }

        /// <summary>An SDK memory stream: its bytes in unmanaged memory, as EdsGetPointer hands them out.</summary>
        private class SdkStream
        {
            public IntPtr Buffer;
            public int Length;

            public void Write(byte[] data, int offset, int count)
            {
                if (count == 0) return;
                Buffer = Buffer == IntPtr.Zero ? Marshal.AllocHGlobal(Length + count) : Marshal.ReAllocHGlobal(Buffer, new IntPtr(Length + count));
                Marshal.Copy(data, offset, Buffer + Length, count);
                Length += count;
            }

            public void Free()
            {
                if (Buffer != IntPtr.Zero) Marshal.FreeHGlobal(Buffer);
                Buffer = IntPtr.Zero;
            }
        }
    }
}
