/*
 * Turns one captured camera frame into an output byte stream in the format chosen by ImageType.
 * The constructor allocates two textures: UncorrectedTexture holds the captured pixels, and
 * m_SaveTexture is a working buffer. ProcessCapturedImage has the kin module debayer, rectify and
 * color-correct between them, optionally dumps both to disk, then encodes or wraps the result as
 * ProcessedDataStream. The JPEG XR codec is a shared singleton, so encoding and Dispose lock on
 * one static object. The output stream wraps the textures' own arrays rather than a copy, so
 * processing the frame again overwrites data a reader may still hold.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Alrinor;
using Alrinor.Scanning;
using Alrinor.Scanning.Algorithm;
using Alrinor.Scanning.Data;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Mathematics;
using Alrinor.Scanning.Measurement;
using Alrinor.Scanning.P20;

namespace Alrinor.Scanning.P20
{
    public class P20ImageContainer : IImageContainerWithPinholeModel
    {
        /// <summary>
        /// Trace source used for timing and error messages from ProcessCapturedImage.
        /// </summary>
        private readonly TraceSource TraceSource = new TraceSource( "IMAGESCAN" );
        private readonly IPointKinModule m_kinModule;
        /// <summary>
        /// Working texture that receives the corrected image and whose PixelStorage is reused as
        /// the output buffer for both BMP and encoded formats.
        /// </summary>
        private readonly Texture m_SaveTexture;

        [MethodImpl( MethodImplOptions.NoInlining )]
        public P20ImageContainer( int width, int height, ImageType imageType,
                                  IPointKinModule kinModule, bool saveIntCamRawImage )
        {
            this.Width = width;
            this.Height = height;
            this.ImageType = imageType;
            this.m_kinModule = kinModule;
            this.ImageType = imageType;

            this.m_saveIntCamRawImage = saveIntCamRawImage;

            // Only the two 12-bit image types get 16-bit-per-channel textures; every other type
            // uses 8-bit formats.
            bool is12Bit = imageType == ImageType.ImageCompressed12Bit ||
                           imageType == ImageType.ImageUncompressed12Bit;
            int paddingLeft = 0;
            int paddingTop = 512;
            this.UncorrectedTexture = new Texture( (is12Bit ? Texture.Format.U12 : Texture.Format.U8),
                width, height, paddingLeft, paddingTop );

            // The leading padding leaves room at index 0 of PixelStorage for the header
            // FillBmpHeader writes, so the whole array can be read as one bitmap file.
            int rawPaddingLeft = 54; // lpBITMAPINFOHEADER (40) + lpMatrixBilFile (4) + bXPos (2) + bYPos (2) + bWidth (2) + bHeight (2) + spare (1 + 1)
            int rawPaddingTop = 0;
            this.m_SaveTexture = new Texture( (is12Bit ? Texture.Format.RGBA16 : Texture.Format.RGB),
                width, height, rawPaddingLeft, rawPaddingTop );
        }

        #region IImageContainer Member
        /// <summary>
        /// Maps the container's ImageType to the binary format of ProcessedDataStream; any type
        /// outside the four handled ones throws InvalidDataException.
        /// </summary>
        public BinaryType BinaryDataType
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get
            {
                switch( this.ImageType)
                {
                    case ImageType.Uncompressed:
                        return BinaryType.Bitmap;

                    case ImageType.Compressed:
                        return BinaryType.Jpeg;

                    case ImageType.ImageCompressed12Bit:
                        return BinaryType.Jpegsfi;

                    case ImageType.ImageUncompressed12Bit:
                        return BinaryType.Jpegsf;

                    default:
                        throw new InvalidDataException( "Unsupported imageContainer type" );
                }
            }
        }

        /// <summary>
        /// Set only by ProcessCapturedImage; null until that method has run once.
        /// </summary>
        public Stream ProcessedDataStream
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            private set;
        }

        public long TimeStampBegin
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public long TimeStampEnd
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public SensorDirection Center
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public Face Face
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public TimeSpan ExposureTime
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public string Name
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public InteriorOrientation InternalOri
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public ExteriorOrientation ExternalOri
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public ImageType ImageType
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            private set;
        }

        public int Width
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            private set;
        }

        public int Height
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            private set;
        }

        public int ImageIndex
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public Tilt Tilt
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        public Texture UncorrectedTexture
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            private set;
        }

        /// <summary>
        /// Must be called after UncorrectedTexture holds the captured pixels; afterwards
        /// ProcessedDataStream is positioned at 0 and ready to read.
        /// </summary>
        [MethodImpl( MethodImplOptions.NoInlining )]
        public void ProcessCapturedImage()
        {
            TraceSource.TraceInformation( "Start ProcessCapturedImage();" );

            DateTime timerStart = DateTime.Now;

            // Debayering and rectification run between the two textures; every later step reads
            // the corrected image from m_SaveTexture.
            m_kinModule.ImageDebayeringAndRectification( m_SaveTexture, this.UncorrectedTexture, true );
            // Identity matrix, so the color correction below runs in place with unit white-balance
            // gains and no channel mixing.
            Matrix whiteBalanceMatrix = new Matrix( new double[ 3, 3 ] {
                { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } } );
            m_kinModule.ImageColorCorrection( m_SaveTexture, m_SaveTexture, whiteBalanceMatrix );

            // Debug dump: for ImageIndex 3 this writes Image3.raw from the uncorrected texture and
            // Image3.corr.raw from the corrected one, each holding only the pixel bytes between
            // the paddings.
            if( m_saveIntCamRawImage )
            {
                try
                {
                    using( FileStream writer = File.Create( string.Format( @"{0}\" + "Image{1}.raw", @"f:\", this.ImageIndex ) ) )
                    {
                        writer.Write( this.UncorrectedTexture.PixelStorage,
                            this.UncorrectedTexture.PaddingBefore, 
                            this.UncorrectedTexture.PixelStorage.Length - this.UncorrectedTexture.PaddingBefore - this.UncorrectedTexture.PaddingAfter );
                    }

                    using( FileStream writer = File.Create( string.Format( @"{0}\" + "Image{1}.corr.raw", @"f:\", this.ImageIndex ) ) )
                    {
                        writer.Write( this.m_SaveTexture.PixelStorage,
                            this.m_SaveTexture.PaddingBefore, 
                            this.m_SaveTexture.PixelStorage.Length - this.m_SaveTexture.PaddingBefore - this.m_SaveTexture.PaddingAfter );
                    }
                }
                catch( Exception exc )
                {
                    // Write failures are only traced, so a missing drive or locked file does not
                    // stop the image from being processed.
                    this.TraceSource.TraceException( "Could not write RawImage", exc );
                }
            }

            switch( ImageType )
            {
                case ImageType.Compressed:
                    // A negative height marks the BMP as top-down, matching the row order in the
                    // texture; 24 bits per pixel matches the RGB format used for 8-bit types.
                    ImageUtils.FillBmpHeader( m_SaveTexture.PixelStorage,
                        m_SaveTexture.Width, -m_SaveTexture.Height, 24 );
                    MemoryStream image = new MemoryStream( m_SaveTexture.PixelStorage );
                    // GDI+ decodes the freshly built BMP from the storage array so it can be
                    // re-encoded as JPEG at quality 100.
                    System.Drawing.Bitmap bmp = new System.Drawing.Bitmap( image );
                    // Encoder parameter for image quality
                    System.Drawing.Imaging.EncoderParameter qualityParam =
                        new System.Drawing.Imaging.EncoderParameter(
                        System.Drawing.Imaging.Encoder.Quality, 100L );
                    // Jpeg image codec
                    System.Drawing.Imaging.ImageCodecInfo jpegCodec =
                        System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders().Where(
                        a => a.MimeType == "image/jpeg" ).First();
                    System.Drawing.Imaging.EncoderParameters encoderParams =
                        new System.Drawing.Imaging.EncoderParameters();
                    encoderParams.Param[ 0 ] = qualityParam;

                    // The JPEG bytes are written back into the same storage array from its start;
                    // SetLength then trims the stream to the bytes actually written, and Position
                    // is reset for readers.
                    ProcessedDataStream = new MemoryStream( m_SaveTexture.PixelStorage );
                    bmp.Save( ProcessedDataStream, jpegCodec, encoderParams );
                    ProcessedDataStream.SetLength( ProcessedDataStream.Position );
                    ProcessedDataStream.Position = 0;
                    bmp.Dispose();
                    image.Dispose();
                    break;

                // Uncompressed output is the BMP itself: header plus corrected pixels, exposed
                // directly over the storage array.
                case ImageType.Uncompressed:
                    ImageUtils.FillBmpHeader( m_SaveTexture.PixelStorage,
                        m_SaveTexture.Width, -m_SaveTexture.Height, 24 );
                    ProcessedDataStream = new MemoryStream( m_SaveTexture.PixelStorage );
                    break;

                // The 12-bit uncompressed output is the uncorrected texture's pixel bytes with
                // padding excluded, not the corrected image.
                case ImageType.ImageUncompressed12Bit:
                    ProcessedDataStream = new MemoryStream( UncorrectedTexture.PixelStorage,
                        UncorrectedTexture.PaddingBefore, 
                        UncorrectedTexture.PixelStorage.Length - UncorrectedTexture.PaddingBefore - UncorrectedTexture.PaddingAfter );
                    break;

                case ImageType.ImageCompressed12Bit:
                    // The lock is static because JpegXRCodec.GetInstance returns a shared instance
                    // that every container uses and that Dispose can tear down.
                    lock( m_lockEncodeObject )
                    {
                        byte[] buffer = this.m_SaveTexture.PixelStorage;
                        int encodedBytes;
                        // Encoded bytes overwrite m_SaveTexture's own storage; encodedBytes limits
                        // the stream to the encoded length.
                        JpegXRCodec.GetInstance().EncodeThreadSafe( this.m_SaveTexture, buffer, out encodedBytes );
                        ProcessedDataStream = new MemoryStream( buffer, 0, encodedBytes );
                    }
                    break;

                default:
                    throw new InvalidOperationException( "Unsupported imageContainer compression format" );
            }

            // Every branch leaves the stream ready to read from its first byte.
            this.ProcessedDataStream.Position = 0;

            // Wall-clock duration of the whole method, reported in the closing trace line.
            TimeSpan stopDuration = DateTime.Now - timerStart;
            TraceSource.TraceInformation( "Stop ProcessCapturedImage(); {0}", stopDuration );
        }

        /// <summary>
        /// The finalizer runs the same Dispose path, so the shared codec is also released when a
        /// container is collected without an explicit Dispose.
        /// </summary>
        [MethodImpl( MethodImplOptions.NoInlining )]
        ~P20ImageContainer()
        {
            Dispose();
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        public void Dispose()
        {
            // Taking the encode lock keeps the shared codec from being disposed while another
            // container is encoding with it.
            lock( m_lockEncodeObject )
            {
                JpegXRCodec.DisposeInstance();
            }
            // Once Dispose has run, the finalizer is skipped so it does not call Dispose a second
            // time.
            GC.SuppressFinalize( this );
        }

        public CameraGains Gains
        {
            [MethodImpl( MethodImplOptions.NoInlining )]
            get;
            [MethodImpl( MethodImplOptions.NoInlining )]
            set;
        }

        #endregion

        /// <summary>
        /// Set in the constructor; when true, ProcessCapturedImage writes both textures to raw
        /// files.
        /// </summary>
        private readonly bool m_saveIntCamRawImage;
        /// <summary>
        /// Static, so one lock covers all containers, matching the single shared codec instance.
        /// </summary>
        private static readonly object m_lockEncodeObject = new object();
    }
}
