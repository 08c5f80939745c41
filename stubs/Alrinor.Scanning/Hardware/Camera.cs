// Stand-in for the framework's internal-camera types (Alrinor.Scanning.Hardware): the camera driver's contract
// (an IVectorCamera is handed in by the host), the grabber's contract, gains, live image and debug settings.
using System;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Data;

namespace Alrinor.Scanning.Hardware
{
    public enum ICameraStates { Unknown = 0, NotInitialized = 1, Faulted = 2, Ready = 3 }

    public class CameraGains
    {
        public CameraGains(double redGain, double greenGain, double blueGain)
        {
            RedGain = redGain;
            GreenGain = greenGain;
            BlueGain = blueGain;
        }

        public double RedGain { get; private set; }
        public double GreenGain { get; private set; }
        public double BlueGain { get; private set; }
    }

    /// <summary>Average light level per colour in a field of interest.</summary>
    public class ColorStatistics
    {
        public ColorStatistics(double red, double green, double blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public double Red { get; private set; }
        public double Green { get; private set; }
        public double Blue { get; private set; }
    }

    /// <summary>A live-image request (set by the host) and the bitmap the camera fills.</summary>
    public class LiveImage
    {
        public LiveImage(bool fittingCameraRight)
        {
            FittingCameraRight = fittingCameraRight;
            Zoom = 1;
        }

        public bool FittingCameraRight { get; private set; }
        public ImageWhiteBalance WhiteBalance { get; set; }
        public double Zoom { get; set; }
        public double RotationAngle { get; set; }

        /// <summary>In microseconds.</summary>
        public double ExposureTime { get; set; }

        public byte[] Data { get; set; }
    }

    public class DebugManager
    {
        public enum DebugProperties { SIMULATECAMERA = 0 }

        /// <summary>"True" or "False"; no debug property is switched on here.</summary>
        public string GetProperty(DebugProperties property)
        {
            return bool.FalseString;
        }
    }

    /// <summary>The internal camera's driver.</summary>
    public interface IVectorCamera
    {
        /// <summary>Raised once per captured image.</summary>
        event EventHandler ImageAcquired;

        event EventHandler StateChanged;

        ICameraStates State { get; }

        bool FittingCameraRight { get; }

        /// <summary>Fills target.PixelStorage with raw Bayer pixels after PaddingBefore; returns the actual exposure; TimeoutException on timeout.</summary>
        TimeSpan GrabRawSnapShotImage(int width, TimeSpan exposureTime, CameraGains gains, Texture target, TimeSpan? timeout);

        void SetColorGain(float red, float green, float blue);

        void GrabLiveImage(double zoom, double rotationAngle, TimeSpan exposureTime, byte[] bitmap, int headerOffset);

        void PrepareLiveImageMode();

        void CancelLiveImageMode();

        void StartLog(string path);

        void StopLog();
    }

    public interface IImageGrabber
    {
        int RecommendedNumberOfImageContainers { get; }

        IImageContainer CreateImageContainer(bool compressed, bool hdrImage, int width, int height);

        void CaptureImage(IImageContainer imageContainer, TimeSpan exposureTime, int maxNrOfRetries = 5);

        ImageWhiteBalance WhiteBalance { get; set; }

        CameraGains CameraGains { get; }

        event EventHandler ImageAcquired;

        void StartLog(string fileName);

        void StopLog();

        ColorStatistics MeasureColor(TimeSpan exposureTime, int fieldOfInterestInPixels);

        LiveImage CreateLiveImageContainer();

        void CaptureLiveImage(LiveImage liveImageContainter);

        void PrepareLiveImageMode();

        void CancelLiveImageMode();
    }
}
