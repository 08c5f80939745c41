/*
 * Carries one camera event from the Canon EDSDK layer to listeners as EventArgs. It holds the
 * event kind plus the raw callback arguments: camera handle, object event, property id, parameter,
 * context and reference pointers. Val passes the kind, camera and property id to
 * CanonExtCamera.GetVal, while ToString asks the SDK itself for the property's data type and reads
 * the value through EdsdkHelper to build a readable line. Both query the camera when they are
 * called rather than using a value captured when the event was raised.
 */
using System;


using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

using EDSDKLib;
using EDSDK = EDSDKLib.EDSDK;

using Alrinor.Scanning.Hardware.ExtCam;

namespace Alrinor.Scanning.P20.ExtCam
{
    /// <summary>
    /// Effectively read-only after construction, because every property setter is private and only
    /// the two constructors assign them.
    /// </summary>
    class ExtEventArgs : EventArgs, IExtEventArgs
    {
        public ExtCamEvent ExtCamEvent { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        public ObjectEvent InEvent { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        public PropId InPropertyId { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        public uint InParameter { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        public IntPtr InContext { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        public IntPtr InRef { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }
        public IntPtr Camera { [MethodImpl(MethodImplOptions.NoInlining)]get; [MethodImpl(MethodImplOptions.NoInlining)]private set; }       

        /// <summary>
        /// Used for events that carry no callback data, such as detection, close or detection
        /// errors. Camera stays IntPtr.Zero and the other fields keep their defaults, and the
        /// ToString branches for those event kinds never touch them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExtEventArgs(ExtCamEvent extCamEvent)
        {
            ExtCamEvent = extCamEvent;
        }

        /// <summary>
        /// Stores the raw SDK callback arguments unchanged. ToString later reads a non-zero
        /// inContext as an ANSI string, so it must point to readable text while the event is
        /// formatted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExtEventArgs(IntPtr inCamera, ExtCamEvent extCamEvent, ObjectEvent inEvent, PropId inPropertyId, uint inParameter, IntPtr inContext, IntPtr inRef)
        {
            Camera = inCamera;
            ExtCamEvent = extCamEvent;
            InEvent = inEvent;
            InPropertyId = inPropertyId;
            InParameter = inParameter;
            InContext = inContext;
            InRef = inRef;
        }

        public object Val
        {          
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Delegates to CanonExtCamera.GetVal on each access, so the value is fetched again
                // every time instead of being cached in the event.
                return CanonExtCamera.GetVal(ExtCamEvent, Camera, InPropertyId);                
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string ToString()
        {           
            // Detection, close and error events return fixed text. Property events add the live
            // value, and state events show only the parameter.
            switch (ExtCamEvent)
            {
                case ExtCamEvent.NewCameraDetected:
                    return "New Camera Detected";

                case ExtCamEvent.ExtCamPropertyEvent:

                    EDSDK.EdsDataType type;
                    int size;
                    // The data type reported by the SDK decides which typed read runs below.
                    EDSDK.EdsGetPropertySize(Camera,(uint)InPropertyId,0,out type, out size);           

                    string val;

                    switch (type)
                    {
                        case EDSDK.EdsDataType.Unknown:
                            val = null;
                            break;
                        case EDSDK.EdsDataType.UInt32:
                            
                            uint u32;
                            // Each typed read sets val only when the SDK returns EDS_ERR_OK. Any
                            // other status leaves val null, which the final string concatenation
                            // turns into empty text.
                            uint err = EdsdkHelper.EdsGetPropertyData(Camera,InPropertyId, 0 ,out u32);
                            if (err == EDSDK.EDS_ERR_OK)                          
                                val = string.Format(": {0}", u32);
                            else
                                val = null;
                            break;
                        case EDSDK.EdsDataType.Int32:

                            uint i32;              
                            uint err2 = EdsdkHelper.EdsGetPropertyData(Camera,InPropertyId,0,out i32);
                            if (err2 == EDSDK.EDS_ERR_OK)
                                val = string.Format("; size: {0}",(int)i32);                                
                            else
                                val = null;                            
                            break;
                        case EDSDK.EdsDataType.Int32_Array:

                            uint[] tab;
                            uint err3 = EdsdkHelper.EdsGetPropertyData(Camera,InPropertyId,0,out tab);
                            if (err3 == EDSDK.EDS_ERR_OK)
                                val = string.Format("; size: [{0}]", string.Join(";", tab));
                            else
                                val = null;
                            break;

                        case EDSDK.EdsDataType.PictureStyleDesc :

                            EDSDK.EdsPictureStyleDesc desc;    
                            uint err4 = EdsdkHelper.EdsGetPropertyData(Camera,InPropertyId,0,out desc);
                            if (err4 == EDSDK.EDS_ERR_OK)
                                val = string.Format("; size: [{0}]",desc);
                            else
                                val = null;
                            break;

                        case EDSDK.EdsDataType.Time:

                            EDSDK.EdsTime time;
                            uint err5 = EdsdkHelper.EdsGetPropertyData(Camera,InPropertyId,0,out time);
                            if (err5 == EDSDK.EDS_ERR_OK)
                                val = string.Format("; size: {0}",EdsdkHelper.EdsTimeToString(time));
                            else
                                val = null;
                            break;

                        case EDSDK.EdsDataType.UInt8_Array:
                        case EDSDK.EdsDataType.UInt16_Array:
                        case EDSDK.EdsDataType.UInt32_Array:
                        case EDSDK.EdsDataType.Rational_Array:                        
                        case EDSDK.EdsDataType.FocusInfo:                        
                        // These types, and any type not listed, are not read, so the line shows
                        // only the property id, parameter and context.
                        default:
                        val = null;
                            break;
                    }                   
                    // Example: property id P with InParameter 5 and a zero context gives
                    // "SDKPropertyEvent: P ;InParameter: 5" followed by val. A zero InParameter or
                    // a zero InContext adds nothing.
                    return string.Format("SDKPropertyEvent: {0}{1}{2}" + val, InPropertyId, InParameter != 0 ? " ;InParameter: " + InParameter : "", InContext != IntPtr.Zero ? Marshal.PtrToStringAnsi(InContext) : "");

                    
                case ExtCamEvent.ExtCamStateEvent:
                    // State events show only a non-zero InParameter, so a zero parameter yields
                    // just "StateEvent: ".
                    return string.Format("StateEvent: {0}", InParameter != 0 ? " ;InParameter: " + InParameter : "");

                case ExtCamEvent.CameraClosed:
                    return "Camera Closed!";

                case ExtCamEvent.CameraErrorOnDetection:
                    return "Camera can not be detected because of faulting or missing DLL's";
                    
                default:
                    // Unhandled event kinds format as an empty string rather than throwing.
                    return "";
            }
        }
    }
}
