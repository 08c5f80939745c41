/*
 * Drives an external camera through the EDSDK native library. Install initializes the SDK and
 * registers a camera-added callback; each enumeration then opens a session on the first listed
 * camera and registers state, object and property callbacks. Those callbacks turn native events
 * into ExtEventArgs raised through CamChange, and the object callback downloads transferred images
 * into m_imageData, pulsing the monitor that TakePicture waits on. A live-view thread holds
 * m_syncObj for its whole run, the same lock TakePicture takes, so a capture waits until live view
 * ends. DeInstall stops live view, closes the session and terminates the SDK.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using EDSDKLib;
using Alrinor.Scanning.Hardware.ExtCam;
using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.P20.ExtCam
{
	public class CanonExtCamera : IExtCameraInternal
	{
		private readonly TraceSource m_traceSource = new TraceSource("ExtCam");

		/// <summary>
		/// True only after EdsInitializeSDK returned OK; it gates ObjectSetPropertyData and SDK
		/// termination.
		/// </summary>
		private bool m_initialized;
		/// <summary>
		/// Handle of the camera with an open session, or IntPtr.Zero when none; CloseSession and a
		/// failed EdsOpenSession reset it.
		/// </summary>
		private IntPtr m_camera = IntPtr.Zero;
		/// <summary>
		/// Latest downloaded image, written under m_takePictureSyncObj by the download path and
		/// taken and nulled by TakePicture.
		/// </summary>
		private byte[] m_imageData;
		/// <summary>
		/// Set by a CaptureError state event or a failed download; TakePicture resets it before
		/// each shot and stops waiting once it is set.
		/// </summary>
		private bool m_takePictureFailed;

		/// <summary>
		/// Keeps every delegate handed to the SDK reachable so the garbage collector cannot collect
		/// it while native code may still call it.
		/// </summary>
		private readonly List<Delegate> m_handlers = new List<Delegate>();

		/// <summary>
		/// Volatile because the live-view thread polls it while other threads set it; true means no
		/// live view is running.
		/// </summary>
		private volatile bool m_stopLiveImage = true;
		private Thread m_liveImgThread;
		/// <summary>
		/// Combined CamChange subscribers; readers copy it to a local before invoking so a
		/// concurrent unsubscribe cannot null it mid-call.
		/// </summary>
		private EventHandler m_camChangeHandler;

		private readonly object m_syncObj = new object();
		private readonly object m_takePictureSyncObj = new object();

		/// <summary>
		/// Last ToString of property event args per "propertyID,param" key, used to drop repeated
		/// identical property events.
		/// </summary>
		private readonly Dictionary<string, string> m_eventCheck = new Dictionary<string, string>();

		/// <summary>
		/// True when the last AEMode read equals AEMode_Manual; exposure time is only applied in
		/// this mode.
		/// </summary>
		private bool m_manualMode;

		private bool m_isReady;

		private string m_deviceName;

		/// <summary>
		/// Shape of an SDK call that ReadAccessErrHdl may repeat.
		/// </summary>
		private delegate uint ReadAccessFunc();

		#region IExtCameraInternal

		/// <summary>
		/// Reads a property's current value for PropertyEvent; other events yield null. The SDK's
		/// reported data type picks the typed read, and any failed read or unhandled type goes
		/// through ErrHdl and yields null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static object GetVal(ExtCamEvent extCamEvent, IntPtr camera, PropId inPropertyId)
		{
			switch (extCamEvent)
			{
				case ExtCamEvent.Connected:
					return null;
				case ExtCamEvent.PropertyEvent:
					EDSDK.EdsDataType dataType;
					int dataSize;
					EDSDK.EdsGetPropertySize(camera, (uint)inPropertyId, 0, out dataType, out dataSize);
					switch (dataType)
					{
						case EDSDK.EdsDataType.Unknown:
							return null;
						case EDSDK.EdsDataType.UInt32:
							uint tempUint;
							if (EdsdkHelper.EdsGetPropertyData(camera, inPropertyId, 0, out tempUint) == EDSDK.EDS_ERR_OK)
								return tempUint;
							ErrHdl();
							return null;
						case EDSDK.EdsDataType.Int32:
							// Int32 properties are read through the uint overload, so callers
							// unboxing with "as uint?" get a value for signed and unsigned
							// properties alike.
							uint tempInt;
							if (EdsdkHelper.EdsGetPropertyData(camera, inPropertyId, 0, out tempInt) == EDSDK.EDS_ERR_OK)
								return tempInt;
							ErrHdl();
							return null;
						case EDSDK.EdsDataType.Int32_Array:
							uint[] tempIntArr;
							if (EdsdkHelper.EdsGetPropertyData(camera, inPropertyId, 0, out tempIntArr) == EDSDK.EDS_ERR_OK)
								return tempIntArr;
							ErrHdl();
							return null;
						case EDSDK.EdsDataType.PictureStyleDesc:
							EDSDK.EdsPictureStyleDesc tempEdsPictureStyleDesc;
							if (EdsdkHelper.EdsGetPropertyData(camera, inPropertyId, 0, out tempEdsPictureStyleDesc) == EDSDK.EDS_ERR_OK)
								return tempEdsPictureStyleDesc;
							ErrHdl();
							return null;
						default:
							ErrHdl();
							return null;
					}
				case ExtCamEvent.StateEvent:
					return null;
				case ExtCamEvent.Removed:
					return null;
				default:
					ErrHdl();
					return null;
			}

		}

		/// <summary>
		/// Has no effect; failure paths call it and then return null or carry on.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ErrHdl()
		{
		}

		/// <summary>
		/// DeInstall runs first so a repeated Install starts from scratch. An exception from SDK
		/// initialization is reported to subscribers as SdkError, with any subscriber exception
		/// swallowed, and Install returns false.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Install()
		{
			DeInstall();

			try
			{
				m_initialized = EDSDK.EdsInitializeSDK() == EDSDK.EDS_ERR_OK;
			}
			catch (Exception)
			{
				m_initialized = false;
				var handler = m_camChangeHandler;
				if (handler != null)
				{
					try
					{
						handler(this, new ExtEventArgs(ExtCamEvent.SdkError));
					}
					catch (Exception)
					{
					}
				}
			}

			if (m_initialized)
			{
				// The delegate is stored before being passed to native code so it outlives the
				// registration.
				EDSDK.EdsCameraAddedHandler addHandler = OnCameraAdded;
				m_handlers.Add(addHandler);
				ChkErr(EDSDK.EdsSetCameraAddedHandler(addHandler, IntPtr.Zero));

				// Enumerates at once so a camera already connected is picked up without waiting
				// for an added event.
				UpdateCameraList();
			}

			return m_initialized;
		}

		#endregion

		#region SDK Event Handlers and its help function
		/// <summary>
		/// Closes any current session, then uses only the camera at index 0 of the SDK list. On a
		/// successful open it registers state, object and property handlers, each kept in
		/// m_handlers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void UpdateCameraList()
		{
			CloseSession();

			IntPtr cameraList;
			ChkErr(EDSDK.EdsGetCameraList(out cameraList));

			int count;
			ChkErr(EDSDK.EdsGetChildCount(cameraList, out count));
			if (count >= 1)
			{
				ChkErr(EDSDK.EdsGetChildAtIndex(cameraList, 0, out m_camera));

				EDSDK.EdsDeviceInfo dInfo;
				ChkErr(EDSDK.EdsGetDeviceInfo(m_camera, out dInfo));
				DeviceName = dInfo.szDeviceDescription;

				uint err = EDSDK.EdsOpenSession(m_camera);
				if (err == EDSDK.EDS_ERR_OK)
				{
					EDSDK.EdsStateEventHandler stateEventHandler = OnStateChanged;
					m_handlers.Add(stateEventHandler);
					ChkErr(EDSDK.EdsSetCameraStateEventHandler(m_camera, EDSDK.StateEvent_All, stateEventHandler, IntPtr.Zero));
					EDSDK.EdsObjectEventHandler objectEventHandler = OnImageDownload;
					m_handlers.Add(objectEventHandler);
					ChkErr(EDSDK.EdsSetObjectEventHandler(m_camera, EDSDK.ObjectEvent_All, objectEventHandler, IntPtr.Zero));
					EDSDK.EdsPropertyEventHandler propertyEventHandler = OnPropertyChanged;
					m_handlers.Add(propertyEventHandler);
					ChkErr(EDSDK.EdsSetPropertyEventHandler(m_camera, EDSDK.PropertyEvent_PropertyChanged, propertyEventHandler, IntPtr.Zero));
				}
				else
				{
					m_camera = IntPtr.Zero;
				}

				// A failed open is thrown here, after the handle was cleared.
				ChkErr(err);
			}

			EDSDK.EdsRelease(cameraList);

			// Only when a camera was found and someone is subscribed: manual mode is refreshed,
			// IsReady set, Connected raised, then a synthetic AEMode property event so subscribers
			// learn the exposure mode.
			var handler = m_camChangeHandler;
			if (count >= 1 && handler != null)
			{
				ManualModeUpdate(PropId.AEMode);
				IsReady = true;
				handler(this, new ExtEventArgs(ExtCamEvent.Connected));
				handler(this, new ExtEventArgs(m_camera, ExtCamEvent.PropertyEvent, ObjectEvent.Undefined, PropId.AEMode, 0, IntPtr.Zero, IntPtr.Zero));
			}
		}

		/// <summary>
		/// The handle is cleared before the error check, so a throwing close still leaves no
		/// session handle; close code 193 is not thrown. IsReady and DeviceName are always reset.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CloseSession()
		{
			if (m_camera != IntPtr.Zero)
			{
				uint closeSessionErr = EdsdkTs.EdsCloseSession(m_camera);
				m_camera = IntPtr.Zero;
				if (closeSessionErr != 193u)
					ChkErr(closeSessionErr);
			}

			IsReady = false;
			DeviceName = null;
		}

		/// <summary>
		/// Turns any non-OK SDK code into an ExtCamException carrying that code.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ChkErr(uint err)
		{
			if (err != EDSDK.EDS_ERR_OK)
				throw new ExtCamException(err);
		}

		/// <summary>
		/// Plain numeric cast with no range check; unknown SDK values become unnamed enum values.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private ObjectEvent ToEvent(uint inObjectEvent)
		{
			return (ObjectEvent)inObjectEvent;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private PropId ToPropId(uint inPropertyId)
		{
			return (PropId)inPropertyId;
		}

		/// <summary>
		/// StateChanged with newState 0 is treated as the camera going away: session closed,
		/// duplicate filter cleared and Removed raised with a zero handle. Inside the subscriber
		/// branch, CaptureError sets m_takePictureFailed so TakePicture's wait ends. The SDK always
		/// gets OK back.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private uint OnStateChanged(uint stateEventVal, uint newState, IntPtr context)
		{
			ObjectEvent stateEvent = ToEvent(stateEventVal);
			EventHandler eventHandler = m_camChangeHandler;
			if (stateEvent == ObjectEvent.StateChanged && newState == 0)
			{
				CloseSession();
				m_eventCheck.Clear();
				if (eventHandler != null)
					eventHandler(this, new ExtEventArgs(IntPtr.Zero, ExtCamEvent.Removed, ObjectEvent.Undefined, PropId.Undefined, 0, context, IntPtr.Zero));
			}
			else
				if (eventHandler != null)
				{
					if (stateEvent == ObjectEvent.CaptureError)
					{
						m_takePictureFailed = true;
					}
					eventHandler(this, new ExtEventArgs(m_camera, ExtCamEvent.StateEvent, stateEvent, PropId.Undefined, newState, context, IntPtr.Zero));
				}
			return EDSDK.EDS_ERR_OK;
		}

		/// <summary>
		/// Only DirItemRequestTransfer triggers work (the download); listed events are ignored,
		/// others go to ErrHdl, and every object event is then forwarded with its item reference.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private uint OnImageDownload(uint inEvent, IntPtr inRef, IntPtr context)
		{
			ObjectEvent objectEvent = ToEvent(inEvent);

			switch (objectEvent)
			{
				case ObjectEvent.DirItemRequestTransfer:
					OnImageRequest(inRef);
					break;
				case ObjectEvent.All:
				case ObjectEvent.VolumeInfoChanged:
				case ObjectEvent.DirItemCreated:
				case ObjectEvent.DirItemRemoved:
				case ObjectEvent.DirItemInfoChanged:
				case ObjectEvent.DirItemContentChanged:
				case ObjectEvent.VolumeUpdateItems:
				case ObjectEvent.VolumeSizeChanged:
				case ObjectEvent.VolumeFreeSpaceChanged:
				case ObjectEvent.DirItemInfoChanged_Old:
				case ObjectEvent.DirItemCreated_Old:
				case ObjectEvent.FolderUpdateItems:
				case ObjectEvent.DirItemRemovePending:
				case ObjectEvent.DirItemCancelTransferDT:
					break;
				default:
					ErrHdl();
					break;
			}

			var handler = m_camChangeHandler;
			if (handler != null)
			{
				handler(this, new ExtEventArgs(m_camera, ExtCamEvent.ObjectEvent, objectEvent, PropId.Undefined, 0, context, inRef));
			}

			return EDSDK.EDS_ERR_OK;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnImageRequest(IntPtr inRef)
		{
			// The download runs inside EdsdkTs.Run; the copied bytes are published under the
			// monitor and PulseAll wakes TakePicture. Any failure sets m_takePictureFailed
			// instead, and the SDK stream is released in every case.
			EdsdkTs.Run(delegate
			{
				m_traceSource.TraceInformation("DownloadImage:");

				IntPtr stream;
				uint err = EDSDK.EdsCreateMemoryStream(0, out stream);
				if (err == EDSDK.EDS_ERR_OK)
				{
					try
					{
						DoDownloadImage(inRef, stream);

						IntPtr imagePointer;
						ChkErr(EDSDK.EdsGetPointer(stream, out imagePointer));
						ulong imageLength;
						ChkErr(EDSDK.EdsGetLength(stream, out imageLength));

						byte[] imgData = new byte[imageLength];
						Marshal.Copy(imagePointer, imgData, 0, (int)imageLength);
						lock (m_takePictureSyncObj)
						{
							m_imageData = imgData;
							Monitor.PulseAll(m_takePictureSyncObj);
						}
					}
					catch (Exception ex)
					{
						m_traceSource.TraceEvent(TraceEventType.Warning, 0, "DownloadImage: failed - exception {0}", ex.Message);
						m_takePictureFailed = true;
					}
					finally
					{
						EDSDK.EdsRelease(stream);
					}
				}
				else
				{
					m_traceSource.TraceEvent(TraceEventType.Warning, 0, "DownloadImage: failed - error {0}", err);
					m_takePictureFailed = true;
				}
			});
		}

		/// <summary>
		/// Downloads in 1 MiB blocks; once fewer than a block remain, the block shrinks to a
		/// multiple of 512, and the last bytes go in one final call before EdsDownloadComplete. For
		/// 2,500,000 bytes: two blocks of 1,048,576 leave 402,848, then 402,432 leaves 416, and 416
		/// is fetched last.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DoDownloadImage(IntPtr inRef, IntPtr stream)
		{
			EDSDK.EdsDirectoryItemInfo dirItemInfo;
			ChkErr(EdsdkTs.EdsGetDirectoryItemInfo(inRef, out dirItemInfo));

			ulong blockSize = 1024 * 1024;
			ulong size = dirItemInfo.Size;
			do
			{
				// Once shrunk, blockSize stays small; a size below 512 gives a zero block and the
				// whole item comes from the final call.
				if (size < blockSize)
				{
					blockSize = (size / 512) * 512;
				}
				size -= blockSize;

				if (blockSize > uint.MaxValue)
					blockSize = uint.MaxValue;

				ChkErr(EdsdkTs.EdsDownload(inRef, (uint)blockSize, stream));
			}
			while (size > 512);

			ChkErr(EdsdkTs.EdsDownload(inRef, (uint)size, stream));
			ChkErr(EdsdkTs.EdsDownloadComplete(inRef));
		}

		/// <summary>
		/// AEMode is re-read before duplicate filtering, so even a dropped event refreshes manual
		/// mode. An event whose args string matches the last one for the same property id and param
		/// is swallowed; otherwise the stored string is replaced and the event raised.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private uint OnPropertyChanged(uint propertyEvent, uint propertyID, uint param, IntPtr context)
		{
			ObjectEvent objectEvent = ToEvent(propertyEvent);
			PropId propId = ToPropId(propertyID);

			ManualModeUpdate(propId);
			ExtEventArgs eventArgs = new ExtEventArgs(m_camera, ExtCamEvent.PropertyEvent, objectEvent, propId, param, context, IntPtr.Zero);

			string oldVal;
			string key = string.Format("{0},{1}",propertyID, param);
			string newVal = eventArgs.ToString();
			if (m_eventCheck.TryGetValue(key,out oldVal))
			{
				if (oldVal == newVal)
					return EDSDK.EDS_ERR_OK;

				m_eventCheck.Remove(key);
				m_eventCheck.Add(key, newVal);
			}
			else
			{
				m_eventCheck.Add(key, newVal);
			}
			
			EventHandler handler = m_camChangeHandler;
			if (handler != null)
			{
				handler(this, eventArgs);
			}

			return EDSDK.EDS_ERR_OK;
		}

		/// <summary>
		/// A failed read returns null, which "as uint?" keeps null and compares unequal, so manual
		/// mode becomes false.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ManualModeUpdate(PropId propId)
		{
			if ( propId == PropId.AEMode )
			{
				m_manualMode = (GetVal(ExtCamEvent.PropertyEvent, m_camera, propId) as uint?) == EDSDK.AEMode_Manual;
			}
		}

		/// <summary>
		/// Any added camera triggers a full re-enumeration, which closes the current session first.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private uint OnCameraAdded(IntPtr inContext)
		{
			UpdateCameraList();

			return EDSDK.EDS_ERR_OK;
		}

		#endregion

		#region Finalizer

		/// <summary>
		/// Runs teardown when Dispose was not called; Dispose suppresses this.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		~CanonExtCamera()
		{
			DeInstall();
		}

		/// <summary>
		/// Live view stops first because its thread uses the camera handle; the SDK is terminated
		/// only if it was initialized, and the delegate list is released last.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private void DeInstall()
		{
			StopReadLifeImage();
			CloseSession();
			if (m_initialized)
			{
				EdsdkTs.EdsTerminateSdk();
				m_initialized = false;
			}
			m_handlers.Clear();
		}

		#endregion

		#region Read access helper
		/// <summary>
		/// Repeats the call while it returns EDS_ERR_OBJECT_NOTREADY or 129, sleeping 1 ms, 2 ms
		/// and so on before each retry. After 200 retries (20,100 ms of sleep) the 201st result is
		/// returned as it is; any other code returns at once.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static uint ReadAccessErrHdl(ReadAccessFunc access)
		{
			for(int count = 0;;count++)
			{
				if ( count > 0)
					Thread.Sleep(count);
				
				uint rc = access();
				if (!(count < 200 && (rc == EDSDK.EDS_ERR_OBJECT_NOTREADY || rc == 129u)))
					return rc;
			}
		}

		/// <summary>
		/// Returns 133 without touching the SDK before initialization. The property size is looked
		/// up first and passed to the set call, which is retried while busy.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private uint ObjectSetPropertyData(IntPtr inCamera, PropId inPropertyId, uint inParam)
		{
			if (!m_initialized)
				return 133u;

			EDSDK.EdsDataType edsDataType;
			int propertySize;

			uint err = EDSDK.EdsGetPropertySize(inCamera, (uint)inPropertyId, 0, out edsDataType, out propertySize);
			if (err != EDSDK.EDS_ERR_OK)
				return err;
			return ReadAccessErrHdl(() => { return EdsdkTs.EdsSetPropertyData(inCamera, inPropertyId, 0, propertySize, inParam); });
		}

		/// <summary>
		/// Copies the native bytes into a managed array and wraps it read-only, so the callback's
		/// data does not depend on the reused SDK stream.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private MemoryStream GetArrayFromPtr(IntPtr ptr, uint len)
		{
			byte[] arr = new byte[len];
			Marshal.Copy(ptr, arr, 0, (int)len);
			return new MemoryStream(arr, false);
		}
		#endregion

		#region LifeImage
		/// <summary>
		/// Does nothing when live view is not running. The thread clears m_liveImgThread itself; a
		/// join longer than 10 s throws ExtCamException(133).
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopReadLifeImage()
		{
			Thread lit = m_liveImgThread;

			if (m_stopLiveImage || lit == null)
				return;

			m_stopLiveImage = true;
			if (!lit.Join(TimeSpan.FromSeconds(10.0)))
			{
				ChkErr(133u);
			}
		}

		/// <summary>
		/// Ignored while live view runs. The output device is set to 3 under m_syncObj, and a
		/// failure returns silently without starting a thread.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StartReadLifeImage(Func<Stream,TimeSpan> callBack)
		{
			if (!m_stopLiveImage)
				return;
			lock (m_syncObj)
			{
				if (ObjectSetPropertyData(m_camera, PropId.EvfOutputDevice, 3u) != EDSDK.EDS_ERR_OK)
					return;
				m_liveImgThread = new Thread(() =>
					{
						lock (m_syncObj)
						{
							IntPtr stream = IntPtr.Zero;
							IntPtr evfImageRef = IntPtr.Zero;
							try
							{
								ChkErr(EdsdkTs.EdsCreateMemoryStream(0, out stream));
								ChkErr(EdsdkTs.EdsCreateEvfImageRef(stream, out evfImageRef));
								// The delay before each frame comes from the callback's last
								// return; every not-ready retry adds 50 ms. With a 100 ms return:
								// wait 100 ms, then 150 ms, then 200 ms until a frame arrives.
								TimeSpan amountOfTime = TimeSpan.Zero;
								while (!m_stopLiveImage)
								{
									IntPtr camera = m_camera;
									if (camera == IntPtr.Zero)
										break;

									uint err;
									for (; ; )
									{
										if (amountOfTime.Ticks > 0)
											Thread.Sleep(amountOfTime);
										amountOfTime += TimeSpan.FromMilliseconds(50);
										err = EdsdkTs.EdsDownloadEvfImage(camera, evfImageRef);
										if (!(err == EDSDK.EDS_ERR_OBJECT_NOTREADY && !m_stopLiveImage))
											break;
									}
									// Code 193 ends live view without raising SdkError.
									if (err == 193u)
									{
										break;
									}
									// An error seen after a stop request is not thrown.
									if (!m_stopLiveImage)
										ChkErr(err);

									IntPtr imagePointer;
									ChkErr(EdsdkTs.EdsGetPointer(stream, out imagePointer));
									ulong imageLength;
									ChkErr(EdsdkTs.EdsGetLength(stream, out imageLength));

									// An empty frame ends live view.
									if (imageLength <= 0)
									{
										break;
									}
									if (imageLength > uint.MaxValue)
									{
										imageLength = uint.MaxValue;
									}
									MemoryStream bufferStream = GetArrayFromPtr(imagePointer, (uint)imageLength);

									amountOfTime = callBack(bufferStream);
								}
							}
							catch (Exception)
							{
								var handler = m_camChangeHandler;
								if (handler != null)
								{
									handler(this, new ExtEventArgs(ExtCamEvent.SdkError));
								}
							}
							finally
							{
								ObjectSetPropertyData(m_camera, PropId.EvfOutputDevice, 0u);
								if (stream != IntPtr.Zero)
								{
									ChkErr(EDSDK.EdsRelease(stream));
								}
								if (evfImageRef != IntPtr.Zero)
								{
									ChkErr(EDSDK.EdsRelease(evfImageRef));
								}
								m_stopLiveImage = true;
								m_liveImgThread = null;
							}
						}
					});
				// The flag is cleared before Start, but the thread cannot enter its loop until
				// this method releases m_syncObj.
				m_stopLiveImage = false;
				m_liveImgThread.Start();
			}
		}

		public bool DoLiveImage
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return !m_stopLiveImage; }
		}

		#endregion
		#region ExtCamera

		/// <summary>
		/// Applies the exposure time only in manual mode with a timed exposure.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetExposure(CameraSetting cameraSetting)
		{
			if (m_manualMode && cameraSetting.ExposureType == ImageExposureType.Timed)
			{
				SetupExposure(cameraSetting);
			}
		}

		/// <summary>
		/// The container must be a P20ExtCamImageContainer, since the cast throws otherwise; a null
		/// capture becomes an empty stream.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void TakePicture(CameraSetting camSettings, IImageContainer imageContainer)
		{
			DebugHelper.PrintMemInfo(false);
			P20ExtCamImageContainer p20ImageContainer = (P20ExtCamImageContainer)imageContainer;
			byte[] rawData = TakePicture(camSettings);

					p20ImageContainer.ProcessedDataStream =  new MemoryStream(rawData ?? new byte[0]);
				
			DebugHelper.PrintMemInfo(false);
		}

		/// <summary>
		/// Under m_syncObj, with a camera open: saves to host, sets capacity and exposure, resets
		/// both result fields and sends the capture command. It returns null when there is no
		/// camera, the command fails or a failure is flagged, and throws ExtCamException(193) if
		/// IsReady drops before an image arrives. There is no overall timeout.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public byte[] TakePicture(CameraSetting camSettings)
		{
			m_traceSource.TraceInformation("TakePicture:");
			lock (m_syncObj)
			{
				if (m_camera != IntPtr.Zero)
				{
					ObjectSetPropertyData(m_camera, PropId.SaveTo, EDSDK.SaveTo_Host);

					SetCapacity();

					SetupExposure(camSettings);

					m_takePictureFailed = false;
					m_imageData = null;
					uint err = EDSDK.EdsSendCommand(m_camera, EDSDK.CameraCommand_TakePicture, 0);
					if (err == EDSDK.EDS_ERR_OK)
					{
						if (!m_takePictureFailed)
						{
							lock (m_takePictureSyncObj)
							{
								while(IsReady && !m_takePictureFailed)
								{
									// m_imageData is checked before waiting because the download
									// may finish before this thread reaches Wait, and a PulseAll
									// with no waiter is not remembered.
									if(m_imageData != null || Monitor.Wait(m_takePictureSyncObj, TimeSpan.FromSeconds(1.0)) && m_imageData != null)
									{
										byte[] ret = m_imageData;
										m_imageData = null;
										return ret;
									}
								}
								if (m_takePictureFailed)
									return null;
								m_traceSource.TraceEvent(System.Diagnostics.TraceEventType.Warning, 0, "TakePicture: failed - camera disconnected");
								throw new ExtCamException(193u);
							}
						}
					}
				}
			}
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetupExposure(CameraSetting camSettings)
		{
			if (m_manualMode && camSettings.ExposureType == ImageExposureType.Timed)
			{
				var tv = GetTvVal(camSettings.ExposureTime);
				// ObjectSetPropertyData already retries; this outer retry repeats the size lookup
				// and set if busy codes still come back.
				ChkErr(ReadAccessErrHdl(() => { return ObjectSetPropertyData(m_camera, PropId.Tv, tv); }));
			}
		}

		/// <summary>
		/// Among table entries the camera allows, picks the one whose duration is closest by ratio,
		/// larger over smaller. For 1/60 s, 1/50 gives 1.2 and 1/80 gives 1.333, so 1/50 wins. On a
		/// tie the earlier entry stays; 0 comes back when nothing matches or the time is zero.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private uint GetTvVal(TimeSpan exposureTime)
		{
			double bestRatio = double.MaxValue;
			uint bestTv = 0;
			EDSDK.EdsPropertyDesc tvDesc;
			EDSDK.EdsGetPropertyDesc(m_camera, EDSDK.PropID_Tv, out tvDesc);
			HashSet<uint> tvArray = new HashSet<uint>(EdsdkHelper.Vals(tvDesc).Select(a => (uint)a));
			double searchTicks = exposureTime.Ticks;
			foreach (var oneTvVal in EdsdkHelper.GetTvTable)
			{
				if (tvArray.Contains(oneTvVal.Key))
				{
					double ratio = oneTvVal.Value.Ticks/searchTicks;
					if (ratio < 1)
						ratio = 1/ratio;
					if (ratio < bestRatio)
					{
						bestTv = oneTvVal.Key;
						bestRatio = ratio;
					}
				}
			}
			return bestTv;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetCapacity()
		{
			// free space
			EDSDK.EdsCapacity capacity = new EDSDK.EdsCapacity() { Reset = 1, BytesPerSector = 0x1000, NumberOfFreeClusters = 0x7FFFFFFF};
			// TakePicture calls this right after selecting host saving; a refusal is thrown.
			ChkErr(EDSDK.EdsSetCapacity(m_camera, capacity));
		}

		public bool ManualMode
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_manualMode; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set { m_manualMode = value; }
		}

		public bool IsReady
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return m_isReady; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set { m_isReady = value; }
		}

		/// <summary>
		/// Lock-free update: the combined delegate is rebuilt and swapped in again whenever another
		/// thread changed the field meanwhile. Remove uses the same loop.
		/// </summary>
		public event EventHandler CamChange
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			add
			{
				EventHandler originalHandler;
				do
				{
					originalHandler = m_camChangeHandler;
				}
				while (Interlocked.CompareExchange(ref m_camChangeHandler, (EventHandler)Delegate.Combine(originalHandler, value), originalHandler) != originalHandler);
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			remove
			{
				EventHandler originalHandler;
				do
				{
					originalHandler = m_camChangeHandler;
				}
				while (Interlocked.CompareExchange(ref m_camChangeHandler, (EventHandler)Delegate.Remove(originalHandler, value), originalHandler) != originalHandler);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Dispose()
		{
			DeInstall();
			
			// Call GC.SuppressFinalize to take this object off the finalization queue
			// and prevent finalization code for this object from executing a second time.
			GC.SuppressFinalize(this);
		}

		public string DeviceName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return m_deviceName; 
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				m_deviceName = value;
			}
		}


		public string SerialNumber
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Null without an open camera; otherwise the body id string read from the SDK.
				if (m_camera == IntPtr.Zero)
					return null;

				string retVal;
				EDSDK.EdsGetPropertyData(m_camera, EDSDK.PropID_BodyIDEx, 0, out retVal);
				return retVal;
			}
		}

		public ExtCameraType CameraType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Substring checks run in order and the first match wins, so a name containing
				// both "90" and "70" maps to the first enum value.
				if (DeviceName == null)
					return ExtCameraType.None;
				if (DeviceName.Contains("90"))
					return ExtCameraType.Canon1Dx;
				if (DeviceName.Contains("80"))
					return ExtCameraType.Canon6d;
				if (DeviceName.Contains("70"))
					return ExtCameraType.Canon700D;
				return ExtCameraType.NotDefined;
			}
		}

		#endregion
	}
}
