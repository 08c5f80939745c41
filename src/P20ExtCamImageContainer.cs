/*
 * Holds the pixel size and acquisition metadata for one external-camera image, so it can travel
 * through code that expects IImageContainer or IImageContainerWithFisheyeModel. Width, Height and
 * the ExtCam image type are fixed in the constructor. Apart from the constant BinaryDataType,
 * every other property is a plain read-write value over its own field, with references starting
 * null and numbers at zero. No member validates or derives anything, so callers must fill in the
 * stream, timestamps, orientation, calibration and gains after creating the container.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

using Alrinor.Scanning.Data;
using Alrinor.Scanning.Mathematics;

using Alrinor.Scanning.Hardware;

using PixelType = System.UInt16;

namespace Alrinor.Scanning.P20
{
    public class P20ExtCamImageContainer : IImageContainerWithFisheyeModel, IImageContainer
    {
        /// <summary>
        /// Sizes are stored without checks, so zero or negative values pass through unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public P20ExtCamImageContainer(int width, int height)
        {
            Width = width;
            Height = height;
            ImageType = ImageType.ExtCam;            
        }

        #region Properties
        #region #113287  New ClassificationMapLib needs some more information
        /// <summary>
        /// Constant: this container always reports classification maps, whatever
        /// ProcessedDataStream actually holds.
        /// </summary>
        public BinaryType BinaryDataType  
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return BinaryType.ClassificationMaps; }
        }
        #endregion

        /// <summary>
        /// The stream is only stored. The container never opens, rewinds or disposes it, so
        /// ownership stays with the caller.
        /// </summary>
        public Stream ProcessedDataStream { [MethodImpl(MethodImplOptions.NoInlining)]get { return ProcessedDataStreamOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { ProcessedDataStreamOverride = value; } }
        private System.IO.Stream ProcessedDataStreamOverride = null;

        /// <summary>
        /// Both timestamps start at 0, and no check keeps TimeStampEnd at or after TimeStampBegin.
        /// </summary>
        public long TimeStampBegin { [MethodImpl(MethodImplOptions.NoInlining)]get { return TimeStampBeginOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { TimeStampBeginOverride = value; } }
        private long TimeStampBeginOverride = 0;

        public long TimeStampEnd { [MethodImpl(MethodImplOptions.NoInlining)]get { return TimeStampEndOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { TimeStampEndOverride = value; } }
        private long TimeStampEndOverride = 0;

        public SensorDirection Center { [MethodImpl(MethodImplOptions.NoInlining)]get { return CenterOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { CenterOverride = value; } }
        private SensorDirection CenterOverride;

        public Face Face { [MethodImpl(MethodImplOptions.NoInlining)]get { return FaceOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { FaceOverride = value; } }
        private Face FaceOverride;

        /// <summary>
        /// ExposureTime is TimeSpan.Zero until a caller sets it.
        /// </summary>
        public TimeSpan ExposureTime { [MethodImpl(MethodImplOptions.NoInlining)]get { return ExposureTimeOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { ExposureTimeOverride = value; } }
        private TimeSpan ExposureTimeOverride;

        public string Name { [MethodImpl(MethodImplOptions.NoInlining)]get { return NameOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { NameOverride = value; } }
        private string NameOverride = null;

        /// <summary>
        /// The private setter keeps the ExtCam tag assigned by the constructor from being changed
        /// by callers.
        /// </summary>
        public ImageType ImageType { [MethodImpl(MethodImplOptions.NoInlining)]get { return ImageTypeOverride; } [MethodImpl(MethodImplOptions.NoInlining)]private set { ImageTypeOverride = value; } }
        private ImageType ImageTypeOverride;

        public int Width { [MethodImpl(MethodImplOptions.NoInlining)]get { return WidthOverride; } [MethodImpl(MethodImplOptions.NoInlining)]private set { WidthOverride = value; } }
        private int WidthOverride = 0;

        public int Height { [MethodImpl(MethodImplOptions.NoInlining)]get { return HeightOverride; } [MethodImpl(MethodImplOptions.NoInlining)]private set { HeightOverride = value; } }
        private int HeightOverride = 0;

        public int ImageIndex { [MethodImpl(MethodImplOptions.NoInlining)]get { return ImageIndexOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { ImageIndexOverride = value; } }
        private int ImageIndexOverride = 0;

        /// <summary>
        /// Tilt, Gains, VCamera and RKin start null, so consumers must cope with null until they
        /// are assigned.
        /// </summary>
        public Tilt Tilt { [MethodImpl(MethodImplOptions.NoInlining)]get { return TiltOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { TiltOverride = value; } }
        private Tilt TiltOverride = null;

        public CameraGains Gains { [MethodImpl(MethodImplOptions.NoInlining)]get { return GainsOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { GainsOverride = value; } }
        private CameraGains GainsOverride = null;

        public VCamera VCamera { [MethodImpl(MethodImplOptions.NoInlining)]get { return VCameraOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { VCameraOverride = value; } }
        private VCamera VCameraOverride = null;

        public Matrix RKin { [MethodImpl(MethodImplOptions.NoInlining)]get { return RKinOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { RKinOverride = value; } }
        private Matrix RKinOverride = null;

        /// <summary>
        /// IsCamOriCalib starts false and changes only when a caller sets it.
        /// </summary>
        public bool IsCamOriCalib { [MethodImpl(MethodImplOptions.NoInlining)]get { return IsCamOriCalibOverride; } [MethodImpl(MethodImplOptions.NoInlining)]set { IsCamOriCalibOverride = value; } }
        private bool IsCamOriCalibOverride = false;

        #endregion        

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessCapturedImage()
        {
        }
    }
}
