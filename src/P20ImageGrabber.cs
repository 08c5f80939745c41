/*
 * Wraps an injected vector camera to provide still-image capture, a color measurement and
 * live-image capture, and relays the camera's image-acquired and state-changed events as its own,
 * with itself as sender and empty arguments. Each capture path takes its RGB gains from the
 * current white balance through GetCameraGains. That method picks one of four fixed gain tables by
 * two feature flags (camera filter V2, fiber laser), or reads custom gains from the kinematic
 * module's correction parameters. The capture methods retry the camera grab a bounded number of
 * times, trace each failure and throw once every attempt has failed. Setting WhiteBalance pushes
 * the new gains to the camera at once.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Alrinor.Scanning.Data;
using Alrinor.Scanning.Measurement;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.Hardware;

namespace Alrinor.Scanning.P20
{
	public class P20ImageGrabber : IImageGrabber
	{
		private readonly IVectorCamera m_VectorCamera;
		private readonly IPointKinModule m_kinModule;
		private readonly DebugManager m_debugManager;
		private readonly IFeatureManager m_featureManager;
		/// <summary>
		/// Carries every error, verbose and information message written here; its switch also
		/// decides whether the verbose capture summary in CaptureImage is built at all.
		/// </summary>
		private readonly TraceSource m_ImageGrabberTraceSource = new TraceSource("IMAGEGRBR");
		/// <summary>
		/// Starts at None, so until the setter runs all gains are 1.0. The setter compares against
		/// this field to skip redundant camera updates.
		/// </summary>
		private ImageWhiteBalance m_whiteBalance = ImageWhiteBalance.None;

		/// <summary>
		/// Event that signals that an image has been acquired by the vector camera.
		/// </summary>
		public event EventHandler ImageAcquired;

		/// <summary>
		/// Event that signals that the state of the vector camera has changed.
		/// </summary>
		public event EventHandler CameraStateChanged;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public P20ImageGrabber(IVectorCamera vectorCamera, IPointKinModule kinModule, DebugManager debugManager, IFeatureManager featureManager )
		{
			m_VectorCamera = vectorCamera;
			m_kinModule = kinModule;
			m_debugManager = debugManager;
			m_featureManager = featureManager;

			m_VectorCamera.ImageAcquired += HandleImageAcquired;
			m_VectorCamera.StateChanged += OnCameraStateChanged;
		}

		[MethodImpl( MethodImplOptions.NoInlining )]
		private void HandleImageAcquired( object sender, EventArgs e )
		{
			if (ImageAcquired != null)
			{
				ImageAcquired(this, EventArgs.Empty);
			}
		}

		#region IImageGrabber Members

		/// <summary>
		/// Gets a boolean that says if the camera is initialized or not.
		/// </summary>
		public bool CameraInitialized
		{
			// True for any camera state other than Faulted, Unknown and NotInitialized.
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_VectorCamera.State != Alrinor.Scanning.Hardware.ICameraStates.Faulted && m_VectorCamera.State != ICameraStates.Unknown && m_VectorCamera.State != ICameraStates.NotInitialized; }
		}

		/// <summary>
		/// Gets a boolean that signals wether the camera is in a faulted state.
		/// </summary>
		public bool CameraFaulted
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return (m_VectorCamera.State == Alrinor.Scanning.Hardware.ICameraStates.Faulted); }
		}

		/// <summary>
		/// Gets the recommended number of image containers as a hint for the amount of memory which needs to be allocated in host.
		/// </summary>
		public int RecommendedNumberOfImageContainers
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return 2; }
		}

		/// <summary>
		/// Creates an new image container according to the given parameters
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public IImageContainer CreateImageContainer( bool compressed, bool hdrImage, int width, int height )
		{
			// Maps the two flags to four image types, e.g. hdrImage true and compressed false
			// gives HDR.
			ImageType imageType = hdrImage ? (compressed ? ImageType.HDR_Compressed : ImageType.HDR) : (compressed ? ImageType.SDR_Compressed : ImageType.SDR);
			// bool.Parse throws on a null value or on any text other than "True"/"False"
			// (case-insensitive), so the debug property must hold one of those.
			bool simulateCamera = bool.Parse(m_debugManager.GetProperty(DebugManager.DebugProperties.SIMULATECAMERA));
			return new P20ImageContainer(width, height, imageType, m_kinModule, simulateCamera);
		}

		/// <summary>
		/// Takes an image to obtain the average light level in the field of interest
		/// </summary>
		[MethodImpl( MethodImplOptions.NoInlining )]
		public ColorStatistics MeasureColor(TimeSpan exposureTime, int fieldOfInterestInPixels)
		{
			// A new 1920-square texture on every call; the averaging below indexes its
			// PixelStorage starting at PaddingBefore.
			var uncorrectedImage = new Texture(Texture.Format.R16G16B16A16, 1920, 1920, 0, 512);
			CameraGains cameraGains = GetCameraGains(WhiteBalance);

			int retry;
			// Five attempts at most. After a failed attempt n it sleeps n*100 ms (0, 100, 200,
			// 300, 400 ms), and a success breaks out with retry below 5.
			for (retry = 0; retry < 5; retry++)
			{
				try
				{
					// Passes null as the last argument, where CaptureImage passes an 8000 ms
					// timespan.
					m_VectorCamera.GrabRawSnapShotImage(1920, exposureTime, cameraGains, uncorrectedImage, null);
				}
				catch (Exception e)
				{
					m_ImageGrabberTraceSource.TraceEvent(TraceEventType.Error, 0, "Capture Image Failed with {0} - Retry {1}", e.Message, retry);
					System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(retry * 100));
					continue;
				}
				break;
			}

			// retry reaches 5 only when all five attempts threw.
			if (5 == retry)
			{
				throw new Exception("Capture image failed - max retries. \nPlease contact Customer Support.");
			}

			// Long accumulators: with a 400-pixel field there are 40,000 red samples, and at
			// 16-bit magnitudes their sum would pass the Int32 range.
			long totalRed = 0, totalGreen = 0, totalBlue = 0;

			// Loop indices count 2x2 blocks of raw pixels. For fieldOfInterestInPixels 400:
			// halfSize 200, rowStart 480-100=380, rowEnd 580, so there are 200x200 blocks centred
			// on block 480. That is raw pixel 960 of 1920 and a 400x400 raw window.
			int halfSize = fieldOfInterestInPixels / 2;
			int rowStart = 480 - (halfSize >> 1);
			int rowEnd = rowStart + halfSize;

			int colStart = 480 - (halfSize >> 1);
			int colEnd = colStart + halfSize;

			for (int r = rowStart; r < rowEnd; r++)
			{
				// r*960 shifted left by 2 equals (2r)*1920, the start of raw row 2r; c shifted
				// left by 1 is raw column 2c.
				int rr = r * 960;

				for (int c = colStart; c < colEnd; c++)
				{
					int rgb_rr_0 = uncorrectedImage.PaddingBefore + (rr << 2) + (c << 1);
					int rgb_rr_1 = rgb_rr_0 + 1;
					// Adding 1920 moves to the same columns on raw row 2r+1. Each block is read as
					// red at top-left, green at top-right and bottom-left, and blue at
					// bottom-right.
					int rgb_rr1920_0 = rgb_rr_0 + 1920;
					int rgb_rr1920_1 = rgb_rr1920_0 + 1;
					totalRed += uncorrectedImage.PixelStorage[rgb_rr_0];
					totalGreen += uncorrectedImage.PixelStorage[rgb_rr_1] + uncorrectedImage.PixelStorage[rgb_rr1920_0];
					totalBlue += uncorrectedImage.PixelStorage[rgb_rr1920_1];
				}
			}

			// Worked for 400: 160,000 raw pixels give 40,000 red (/4), 80,000 green (/2) and
			// 40,000 blue (/4) samples, so each result is a per-sample mean.
			double nrOfPixels = fieldOfInterestInPixels * fieldOfInterestInPixels;
			return new ColorStatistics(
					  totalRed / (nrOfPixels / 4.0),
					  totalGreen / (nrOfPixels / 2.0),
					  totalBlue / (nrOfPixels / 4.0));
		}

		/// <summary>
		/// Takes an image with a certain exposure time into the given image container.
		/// </summary>
		/// <param name="imageContainer"></param>
		/// <param name="exposureTime"></param>
		/// <param name="maxNrOfRetries"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void CaptureImage(IImageContainer imageContainer, TimeSpan exposureTime, int maxNrOfRetries = 5)
		{
			// Throws InvalidCastException unless the container is a P20ImageContainer, such as one
			// from CreateImageContainer.
			P20ImageContainer container = (P20ImageContainer)imageContainer;
			// Gains are stored on the container so they travel with the image and are the same
			// values passed to the grab.
			container.Gains = GetCameraGains(WhiteBalance);
			int retry;

			// maxNrOfRetries is the total number of attempts; with 0 the loop never runs and the
			// check below throws straight away.
			for (retry = 0; retry < maxNrOfRetries; retry++)
			{
				try
				{
					// The container's ExposureTime takes the value the camera returns rather than
					// the requested one. Each attempt waits up to 8000 ms.
					container.ExposureTime = m_VectorCamera.GrabRawSnapShotImage(
						container.Width, exposureTime, container.Gains, container.UncorrectedTexture, TimeSpan.FromMilliseconds(8000));
				}
				catch (TimeoutException timeOutException)
				{
					// A timeout is retried at once with no sleep, unlike other exceptions, which
					// back off by retry*100 ms.
					m_ImageGrabberTraceSource.TraceEvent(TraceEventType.Error, 0,
						"Capture Image {0} Failed with {1} - Retry {2}", container.ImageIndex, timeOutException.Message, retry );
					continue;
				}
				catch (Exception e)
				{
					m_ImageGrabberTraceSource.TraceEvent(TraceEventType.Error, 0, 
						"Capture Image {0} Failed with {1} - Retry {2}", container.ImageIndex, e.Message, retry);
					System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(retry * 100));
					continue;
				}
				break;
			}

			// The guard skips boxing the format arguments when verbose tracing is off. When every
			// attempt has failed, this still logs before the throw, and ExposureTime then holds
			// its earlier value.
			if (m_ImageGrabberTraceSource.Switch.ShouldTrace(TraceEventType.Verbose))
			{
				m_ImageGrabberTraceSource.TraceEvent(
					  TraceEventType.Verbose, 0, "Captured still image {0}x{1} exp:{2}ms wbProfile:{3} idx:{4}",
					  container.Width, container.Height, container.ExposureTime.TotalMilliseconds, WhiteBalance, imageContainer.ImageIndex);
			}

			if (DebugHelper.RepeatAction() && m_ImageGrabberTraceSource != null)
			{
				m_ImageGrabberTraceSource.TraceInformation(DebugHelper.GetMemUsageInfo());
			}

			if (maxNrOfRetries == retry)
			{
				throw new Exception("Capture image failed - max retries. \nPlease contact Customer Support.");
			}
		}

		/// <summary>
		/// Gets or sets the ImageWhiteBalance.
		/// </summary>
		public ImageWhiteBalance WhiteBalance
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_whiteBalance; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				// An unchanged value returns early, so the camera is not reconfigured and nothing
				// is traced.
				if (m_whiteBalance == value)
				{
					return;
				}

				m_whiteBalance = value;
				var gains = GetCameraGains(m_whiteBalance);

				// CameraGains holds doubles; the camera takes floats.
				m_VectorCamera.SetColorGain(
					(float)gains.RedGain, (float)gains.GreenGain, (float)gains.BlueGain);

				m_ImageGrabberTraceSource.TraceEvent(TraceEventType.Verbose, 0, "Camera gains changed to red:{0} green:{1} blue:{2}", gains.RedGain, gains.GreenGain, gains.BlueGain);
			}
		}

		/// <summary>
		/// Gets the CameraGains.
		/// </summary>
		public CameraGains CameraGains
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return GetCameraGains(WhiteBalance); }
		}

		/// <summary>
		/// Helper method to get the camera gains depending on whether the fiber laser is installed and which camera filter version is fitted
		/// </summary>
		/// <param name="currentImageWhiteBalance"></param>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private CameraGains GetCameraGains(ImageWhiteBalance currentImageWhiteBalance)
		{
			// Read up front, though only the Custom cases use it.
			var kinemParams = m_kinModule.CorrectionParameters;
			bool v2Filter = m_featureManager.HasCameraFilterV2;
			bool fiberLaser = m_featureManager.HasFiberLaser;

			// The two flags select one of four tables, and the final switch covers neither flag.
			// In every table None gives unity gains and Custom gives the stored WBCustom values,
			// so only the four ISO presets depend on the flags. For example, V2 filter without
			// fiber laser plus Daylight gives (1.398…, 1.0, 1.298…). Any other enum value throws
			// InvalidEnumArgumentException.
			if (v2Filter && fiberLaser)
			{
				switch (currentImageWhiteBalance)
				{
					case ImageWhiteBalance.FluorescentLightISO7724:
						// Of all the cases, only this one traces the selected preset.
						m_ImageGrabberTraceSource.TraceEvent(TraceEventType.Verbose, 0, "Changed whitebalance preset to {0}", currentImageWhiteBalance.ToString());
						return new CameraGains(1.0, 1.0336559665, 1.8430414675);
					case ImageWhiteBalance.WhiteLightISO7724:
						return new CameraGains(1.4078751226, 1.0, 1.4524737816);
					case ImageWhiteBalance.DaylightISO7724:
						return new CameraGains(1.4861328185, 1.0, 1.3257901856);
					case ImageWhiteBalance.TungstenIncandescentISO7724:
						return new CameraGains(1.5890596877, 1.0, 1.2421560107);
					case ImageWhiteBalance.Custom:
						return new CameraGains(kinemParams.WBCustomRed, kinemParams.WBCustomGreen, kinemParams.WBCustomBlue);
					case ImageWhiteBalance.None:
						return new CameraGains(1.0, 1.0, 1.0);
					default:
						throw new InvalidEnumArgumentException("WhiteBalance Type not implemented");
				}
			}
			if (!v2Filter && fiberLaser)
			{
				switch (currentImageWhiteBalance)
				{
					case ImageWhiteBalance.FluorescentLightISO7724:
						return new CameraGains(1.0, 1.19468149331664, 2.1283974174547033);
					case ImageWhiteBalance.WhiteLightISO7724:
						return new CameraGains(1.4485882855949832, 1.0, 1.4492146976076032);
					case ImageWhiteBalance.DaylightISO7724:
						return new CameraGains(1.3285390145465465, 1.0, 1.3826504921135534);
					case ImageWhiteBalance.TungstenIncandescentISO7724:
						return new CameraGains(1.42738961570478, 1.0, 1.3013667058614766);
					case ImageWhiteBalance.Custom:
						return new CameraGains(kinemParams.WBCustomRed, kinemParams.WBCustomGreen, kinemParams.WBCustomBlue);
					case ImageWhiteBalance.None:
						return new CameraGains(1.0, 1.0, 1.0);
					default:
						throw new InvalidEnumArgumentException("WhiteBalance Type not implemented");
				}
			}
			if (v2Filter && !fiberLaser)
			{
				switch (currentImageWhiteBalance)
				{
					case ImageWhiteBalance.FluorescentLightISO7724:
						return new CameraGains(1.0, 1.1020253723026834, 1.9132058637051266);
					case ImageWhiteBalance.WhiteLightISO7724:
						return new CameraGains(1.30469927485022, 1.0, 1.4176903102261234);
					case ImageWhiteBalance.DaylightISO7724:
						return new CameraGains(1.39845420639585, 1.0, 1.2982050112420567);
					case ImageWhiteBalance.TungstenIncandescentISO7724:
						return new CameraGains(1.4936386268214832, 1.0, 1.22134535945114);
					case ImageWhiteBalance.Custom:
						return new CameraGains(kinemParams.WBCustomRed, kinemParams.WBCustomGreen, kinemParams.WBCustomBlue);
					case ImageWhiteBalance.None:
						return new CameraGains(1.0, 1.0, 1.0);
					default:
						throw new InvalidEnumArgumentException("WhiteBalance Type not implemented");
				}
			}

			switch (currentImageWhiteBalance)
			{
				case ImageWhiteBalance.FluorescentLightISO7724:
					return new CameraGains(1.0, 1.196412206, 2.093359558);
				case ImageWhiteBalance.WhiteLightISO7724:
					return new CameraGains(1.366470573, 1.0, 1.4138674498);
				case ImageWhiteBalance.DaylightISO7724:
					return new CameraGains(1.198674547, 1.0, 1.331511184);
				case ImageWhiteBalance.TungstenIncandescentISO7724:
					return new CameraGains(1.30703158, 1.0, 1.321315687);
				case ImageWhiteBalance.Custom:
					return new CameraGains(kinemParams.WBCustomRed, kinemParams.WBCustomGreen, kinemParams.WBCustomBlue);
				case ImageWhiteBalance.None:
					return new CameraGains(1.0, 1.0, 1.0);
				default:
					throw new InvalidEnumArgumentException("WhiteBalance Type not implemented");
			}
		}

		/// <summary>
		/// Takes an image and passes it to the system.
		/// </summary>
		/// <param name="liveImageContainter"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void CaptureLiveImage(LiveImage liveImageContainter)
		{
			// Going through the property setter pushes the live container's gains to the camera
			// before the grab.
			if (!liveImageContainter.WhiteBalance.Equals(WhiteBalance))
				WhiteBalance = liveImageContainter.WhiteBalance;

			int retry;
			// Item5 of the kinematic parameters is subtracted from the container's rotation angle
			// before the grab.
			var orientation = m_kinModule.GetAllParameters();
			double cameraLaserOrt = orientation.Item5;

			for (retry = 0; retry < 5; retry++)
			{
				try
				{
					// ExposureTime*10 is used as ticks (100 ns each), so the container value is
					// read in microseconds: 5000 becomes 50,000 ticks, i.e. 5 ms.
					m_VectorCamera.GrabLiveImage(liveImageContainter.Zoom,
													 liveImageContainter.RotationAngle - cameraLaserOrt,
													 new TimeSpan((long)(liveImageContainter.ExposureTime * 10)),
													 liveImageContainter.Data,
													 54);
				}
				catch (Exception ex)
				{
					m_ImageGrabberTraceSource.TraceEvent(TraceEventType.Error, 0, "Capture Live Image Failed with {0} - Retry {1}", ex.Message, retry);
					// Back-off grows in 200 ms steps: 0, 200, 400, 600, 800 ms.
					System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(retry * 200));
					continue;
				}
				break;
			}

			if (5 == retry)
			{
				throw new Exception("Capture live image failed - max retries. \nPlease contact Customer Support.");
			}
		}



		/// <summary>
		/// Creates an image container used for the live image.
		/// </summary>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public LiveImage CreateLiveImageContainer()
		{
			// Data is filled with the pixel array of a new BitmapImage built with the arguments
			// 320 and -240.
			var container = new LiveImage(m_VectorCamera.FittingCameraRight)
			{
				Data = new Measurement.BitmapImage(320, -240).BitmapArray
			};

			return container;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void PrepareLiveImageMode()
		{
			m_VectorCamera.PrepareLiveImageMode();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void CancelLiveImageMode()
		{
			m_VectorCamera.CancelLiveImageMode();
		}

		/// <param name="fileName"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StartLog(string fileName)
		{
			// A relative fileName is resolved under the data folder; Path.Combine returns fileName
			// unchanged if it is rooted.
			m_VectorCamera.StartLog( Path.Combine(ScannerEnvironment.Instance.DataFolder , fileName ));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopLog()
		{
			m_VectorCamera.StopLog();
		}

		#endregion

		/// <summary>
		/// Raises the CameraStateChanged event.
		/// </summary>
		/// <param name="eventArgs"></param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		protected virtual void OnCameraStateChanged(object sender, System.EventArgs eventArgs)
		{
			// Relays the camera's state change with this object as sender; being protected
			// virtual, a subclass can change how it is raised.
			if (this.CameraStateChanged != null)
			{
				this.CameraStateChanged(this, EventArgs.Empty);
			}
		}
	}
}
