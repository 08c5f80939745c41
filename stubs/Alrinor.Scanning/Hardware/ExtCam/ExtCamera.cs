// Stand-in for the framework's external-camera types (Alrinor.Scanning.Hardware.ExtCam): events, property ids,
// settings and the camera contracts. EDSDK numbers where the enum mirrors Canon's EDSDK.
using System;
using System.IO;
using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.Hardware.ExtCam
{
    // The camera wrapper raises the second set of names; each aliases the event of the first set that the camera handles.
    public enum ExtCamEvent
    {
        CamReady = 0, PropertyChange = 1, Download = 2, ShutterButtonPressed = 3, ToRemoteRecord = 4, CamRemoved = 5, RecordingComplete = 6,
        Pixel2Error = 7,
        Connected = CamReady, NewCameraDetected = CamReady, PropertyEvent = PropertyChange, ExtCamPropertyEvent = PropertyChange,
        StateEvent = ToRemoteRecord, ExtCamStateEvent = ToRemoteRecord, ObjectEvent = Download, Removed = CamRemoved, CameraClosed = CamRemoved,
        SdkError = Pixel2Error, CameraErrorOnDetection = Pixel2Error
    }

    // EDSDK property ids; the shooting mode is the AE mode property.
    public enum PropId : uint { SaveTo = 0x0B, AEMode = 0x400, ShootingMode = AEMode, Tv = 0x406, EvfOutputDevice = 0x500, Undefined = 0xFFFF }

    // EDSDK object and state event ids; 0x20E-0x212 are placeholders for names EDSDK does not have.
    public enum ObjectEvent : uint
    {
        Undefined = 0, All = 0x200, VolumeInfoChanged = 0x201, VolumeUpdateItems = 0x202, FolderUpdateItems = 0x203, DirItemCreated = 0x204,
        DirItemRemoved = 0x205, DirItemInfoChanged = 0x206, DirItemContentChanged = 0x207, DirItemRequestTransfer = 0x208,
        DirItemCancelTransferDT = 0x20A, StateChanged = 0x301, CaptureError = 0x305,
        VolumeSizeChanged = 0x20E, VolumeFreeSpaceChanged = 0x20F, DirItemInfoChanged_Old = 0x210, DirItemCreated_Old = 0x211,
        DirItemRemovePending = 0x212
    }

    public interface IExtEventArgs
    {
        ExtCamEvent ExtCamEvent { get; }

        PropId InPropertyId { get; }

        object Val { get; }
    }

    // Automatic: the camera chooses the exposure.
    public enum ImageExposureType { Timed = 0, Automatic = 1 }

    public class CameraSetting
    {
        public CameraSetting(TimeSpan exposureTime, ImagingMode imagingMode)
        {
            ExposureTime = exposureTime;
            ExposureType = exposureTime > TimeSpan.Zero ? ImageExposureType.Timed : ImageExposureType.Automatic;
        }

        public ImageExposureType ExposureType { get; private set; }

        public TimeSpan ExposureTime { get; private set; }
    }

    // Camera bodies alias the sensor size the control sizes the image by (90D, 80D, 70D).
    public enum ExtCameraType
    {
        None = 0, NotDefined = 1, Mirrorless = 2, Full = 3, Cut = 4, Mini = 5, Canon1Dx = Mirrorless, Canon6d = Full, Canon700D = Cut
    }

    public class ExtCameraProperties
    {
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }
        public bool ManualExposure { get; set; }
        public bool Calibrated { get; set; }
        public string UserName { get; set; }
        public bool IsCamOriCalib { get; set; }
    }

    /// <summary>
    /// An external camera's calibration record, from the kinematics: the fisheye's focal length [pixels/rad] and, when
    /// its orientation is calibrated, the camera's rotation on the head (omega, phi, kappa [rad]).
    /// </summary>
    public class ExtCamParams
    {
        public ExtCamParams(string serialNumber, bool isCamOriCalib, string userName, double focalLength, double omega, double phi, double kappa)
        {
            SerialNumber = serialNumber;
            IsCamOriCalib = isCamOriCalib;
            UserName = userName;
            FocalLength = focalLength;
            Omega = omega;
            Phi = phi;
            Kappa = kappa;
        }

        public string SerialNumber { get; private set; }
        public bool IsCamOriCalib { get; private set; }
        public string UserName { get; private set; }
        public double FocalLength { get; private set; }
        public double Omega { get; private set; }
        public double Phi { get; private set; }
        public double Kappa { get; private set; }
    }

    /// <summary>A vendor's camera, wrapped by the external camera.</summary>
    public interface IExtCameraInternal : IDisposable
    {
        event EventHandler CamChange;

        bool Install();

        byte[] TakePicture(CameraSetting camSettings);

        string DeviceName { get; }

        string SerialNumber { get; }

        bool ManualMode { get; }

        bool IsReady { get; }

        bool DoLiveImage { get; }

        void StartReadLifeImage(Func<Stream, TimeSpan> callBack);

        void StopReadLifeImage();

        void SetExposure(CameraSetting cameraSetting);

        ExtCameraType CameraType { get; }
    }

    public interface IExtCamera
    {
        ExtCameraType CameraType { get; }

        IImageContainer CreateImageContainer(int width, int height);

        bool IsReady { get; }

        ExtCameraProperties ExtCameraParams();

        void TakePicture(CameraSetting camSettings, IImageContainer imageContainer);

        string SerialNumber { get; }

        string DeviceName { get; }

        bool ManualMode { get; }

        void StartReadLifeImage(Func<Stream, TimeSpan> callBack);

        void StopReadLifeImage();

        void SetExposure(CameraSetting cameraSetting);

        event EventHandler<EventArgs> CameraChanged;
    }
}
