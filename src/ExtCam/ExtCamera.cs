/*
 * Wraps a vendor camera object behind IExtCamera. The constructor subscribes to the camera's
 * CamChange event and installs it, and the handler then tracks presence and manual exposure mode
 * and raises CameraChanged on each relevant change. Camera operations first check Valid, which
 * needs the camera object, a successful install and a CamReady not yet followed by CamRemoved;
 * otherwise they do nothing, log, or return null or None. A Pixel2Error or Dispose unsubscribes
 * and drops the camera for good. ExtCameraParams matches the camera's serial number against the
 * parameter sets of the IPointKinModule to report calibration state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Hardware.ExtCam;

namespace Alrinor.Scanning.P20.ExtCam
{
    /// <summary>
    /// This class wraps the vendor specific External camera classes
    /// </summary>
    public class ExtCamera : IExtCamera
    {
        #region Constants
        /// <summary>
        /// Events are written under the trace source name ExtCam, so tracing for this class is
        /// enabled or filtered through that name.
        /// </summary>
        static readonly TraceSource log = new TraceSource("ExtCam");

    #endregion

        #region Member variables

        /// <summary>
        /// This flag is set only in the constructor from Install's result and is cleared in
        /// RemoveExtCam. A failed install therefore keeps Valid false for the lifetime of the
        /// object.
        /// </summary>
        private bool m_active;
        
        /// <summary>
        /// Starts false, so Valid stays false until the camera reports CamReady.
        /// </summary>
        private bool m_present;

        private IExtCameraInternal m_thirdPartyCam;

        private readonly IPointKinModule m_kinModul;

        /// <summary>
        /// Updated only from ShootingMode property changes, so it stays false until the first such
        /// change arrives.
        /// </summary>
        private bool manualMode;

        #endregion

        #region Constructors
        
        /// <summary>
        /// Always a CanonCam. Maybe it is connected and may be not. But 
        /// properties like isREady etc...
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        public ExtCamera(IExtCameraInternal canonCam, IPointKinModule kinModul)
        {
            m_kinModul = kinModul;
            m_thirdPartyCam = canonCam;

            // Register for CamChanged-event
            m_thirdPartyCam.CamChange += m_canonCam_CamChange;

            // The handler is attached before Install runs, so any CamChange raised during Install
            // already reaches it.
            m_active = m_thirdPartyCam.Install();

            log.TraceInformation("Creating external camera!");
        }

        #endregion

        #region third party camera changes

        /// <summary>
        /// Handle external camera changes
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void m_canonCam_CamChange(object snd, EventArgs earg)
        {
            log.TraceEvent(TraceEventType.Information, 16, "CamChange: {0}", earg);
            // Arguments that are not IExtEventArgs are traced and then ignored.
            var eArgs = earg as IExtEventArgs;
            if (eArgs == null)
                return;

            switch (eArgs.ExtCamEvent)
            {
                case ExtCamEvent.CamReady:
                    m_present = true;
                    OnCameraChanged();
                    break;
                case ExtCamEvent.PropertyChange:
                    PropId theProp = eArgs.InPropertyId;

                    // Only ShootingMode changes are acted on; other property ids neither change
                    // state nor raise CameraChanged.
                    switch (theProp)
                    {
                        case PropId.ShootingMode:
                            // Val is read as a boxed uint, and anything else yields null, which
                            // compares unequal to Manual and sets manualMode to false. For
                            // example, Val = 3u gives AEMode.Manual and sets it to true.
                            var m = (AEMode?)(eArgs.Val as uint?);
                            manualMode = m == AEMode.Manual;
                            OnCameraChanged();
                            break;
                    }
                    break;
                case ExtCamEvent.Download:
                    break;
                case ExtCamEvent.ShutterButtonPressed:
                    break;
                case ExtCamEvent.ToRemoteRecord:
                    // no special action
                    break;
                case ExtCamEvent.CamRemoved:
                    m_present = false;
                    OnCameraChanged();
                    break;
                case ExtCamEvent.RecordingComplete:
                    // no special action
                    break;
                // Pixel2Error detaches the camera. Because the handler is unsubscribed, no later
                // CamReady can bring it back.
                case ExtCamEvent.Pixel2Error:
                    RemoveExtCam();
                    OnCameraChanged();
                    break;
                default:
                    // Any event value not listed throws out of the handler, into whatever code
                    // raised CamChange.
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Remove the canon camera
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        private void RemoveExtCam()
        {
            log.TraceInformation("RemoveExtCam");
            // The field is cleared through a local copy so the handler can still be unsubscribed.
            // A second call finds null and only resets the flags, so repeated Dispose calls do not
            // throw.
            var oldCam = m_thirdPartyCam;
            m_thirdPartyCam = null;
            if (oldCam != null)
                oldCam.CamChange -= m_canonCam_CamChange;
            m_present = false;
            m_active = false;
        }

        #endregion

        #region Public properties

        private bool Valid
        {
            [MethodImpl(MethodImplOptions.NoInlining)] 
            get { return m_thirdPartyCam != null && m_active && m_present; }
        }

        #endregion Public properties

        #region IExtCamera Members

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IImageContainer CreateImageContainer(int width, int height)
        {
            log.TraceInformation("CreateImageContainer: width = {0}, height = {1}", width, height);
            // This is always the container type that TakePicture fills, and it is created even
            // when the camera is not Valid.
            return new P20ExtCamImageContainer(width, height);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]       
        public void TakePicture(CameraSetting camSettings, IImageContainer imageContainer)
        {
            if (Valid)
            {
                log.TraceInformation("TakePicture: index {1}...", Valid, imageContainer.ImageIndex);
                // Containers of any other type are left untouched, without a log entry.
                var dContainer = imageContainer as P20ExtCamImageContainer;
                if (dContainer != null)
                {
                    var theImageData = TakePicture(camSettings);
                    // The inner TakePicture checks Valid again and may return null, which becomes
                    // an empty stream of length 0.
                    dContainer.ProcessedDataStream = new MemoryStream(theImageData ?? new Byte[0]);
                    log.TraceInformation("TakePicture: index {0}, size {1}", dContainer.ImageIndex, dContainer.ProcessedDataStream.Length);
                }
            }
            else
            {
                log.TraceEvent(TraceEventType.Warning, 0, "TakePicture: camera no longer available");
            }
        }

        /// <summary>
        /// Numeric shooting modes as they arrive in a ShootingMode property change; this class
        /// compares only against Manual (3).
        /// </summary>
        public enum AEMode
        {
            P = 0,
            TV = 1,
            Auto = 2,
            Manual = 3,
            B = 4,
            AllAuto = 9,
            StartPerson = 10,
            Sport = 11,
            Portray = 12,
            Berg = 13,
            Macro = 14,
            CA = 19,
            NA = 20
        }

        public bool ManualMode { [MethodImpl(MethodImplOptions.NoInlining)] get { return manualMode; } }

        public bool IsReady { [MethodImpl(MethodImplOptions.NoInlining)] get { return Valid; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] TakePicture(CameraSetting camSettings)
        {
            if (!Valid)
                return null;
            return m_thirdPartyCam.TakePicture(camSettings);
        }

        public string DeviceName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (!Valid)
                    return null;
                return m_thirdPartyCam.DeviceName;
            }
        }

        public string SerialNumber
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (!Valid)
                    return null;
                return m_thirdPartyCam.SerialNumber;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartReadLifeImage(Func<Stream, TimeSpan> callBack)
        {
            if (!Valid)
                return;
            m_thirdPartyCam.StartReadLifeImage(callBack);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopReadLifeImage()
        {
            if (!Valid)
                return;
            m_thirdPartyCam.StopReadLifeImage();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetExposure(CameraSetting cameraSetting)
        {
            if (!Valid)
                return;
            m_thirdPartyCam.SetExposure(cameraSetting);
        }

        /// <summary>
        /// Short-circuiting on Valid keeps the vendor property from being read after the camera was
        /// dropped.
        /// </summary>
        public bool DoLiveImage
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Valid && m_thirdPartyCam.DoLiveImage; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            RemoveExtCam();
        }

        /// <summary>
        /// Returns null once the camera was removed or when its vendor object reports not ready. It
        /// checks that IsReady instead of Valid, so properties can be reported before CamReady or
        /// after a failed install.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExtCameraProperties ExtCameraParams()
        {
            //camera is not present at startup but is connected to the Point after first scan
            if (m_thirdPartyCam == null || !m_thirdPartyCam.IsReady)
                return null;

            ExtCameraProperties ret = new ExtCameraProperties();

            ret.ModelName = m_thirdPartyCam.DeviceName;
            ret.SerialNumber = m_thirdPartyCam.SerialNumber;
           
            // A parameter set with orientation calibration for this serial number takes
            // precedence, then one without it. If neither exists, the result reports an
            // uncalibrated camera with no user name.
            ExtCamParams p1 = GetParamsOri();
            if (p1 != null)
            {
                ret.ManualExposure = ManualMode;
                ret.Calibrated = true;
                ret.UserName = p1.UserName;
                ret.IsCamOriCalib = true;
                return ret;
            }

            ExtCamParams p2 = GetParamsWoOris();
            if (p2 != null)
            {
                ret.ManualExposure = ManualMode;
                ret.Calibrated = true;
                ret.UserName = p2.UserName;
                ret.IsCamOriCalib = false;
                return ret;
            }

            ret.ManualExposure = false;
            ret.Calibrated = false;
            ret.IsCamOriCalib = false;
            ret.UserName = null;

            return ret;
        }

        public event EventHandler<EventArgs> CameraChanged;

        /// <summary>
        /// Reports None whenever Valid is false, including after the camera was removed.
        /// </summary>
        public ExtCameraType CameraType { [MethodImpl(MethodImplOptions.NoInlining)] get { return Valid ? m_thirdPartyCam.CameraType : ExtCameraType.None; } }

        #endregion

        #region non public functions
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnCameraChanged()
        {
            // Raised with a new empty EventArgs; with no subscribers nothing happens.
            if (CameraChanged != null)
            {
                CameraChanged(this, new EventArgs());
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ExtCamParams GetParamsOri()
        {
            // Static Equals compares string serial numbers by value and treats two nulls as equal.
            // The first match in the module's order is used.
            return m_kinModul.ExtCamParams.FirstOrDefault(a => a.IsCamOriCalib && Equals(a.SerialNumber, m_thirdPartyCam.SerialNumber));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        ExtCamParams GetParamsWoOris()
        {
            return m_kinModul.ExtCamParams.FirstOrDefault(a => !a.IsCamOriCalib && Equals(a.SerialNumber, m_thirdPartyCam.SerialNumber));
        }
        #endregion
    }
}
