/*
 * Wraps another external camera, forwarding its calls and CamChange events, and runs the inner
 * camera's Install on a background thread that then runs a Dispatcher message loop so the SDK's
 * events have a loop to arrive on. Install starts that thread only when none exists and waits on a
 * monitor, up to 20 seconds, for the result. Dispose or the finalizer disposes the inner camera
 * and shuts the loop down.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using System.Threading;
using System.Windows;
using System.IO;
using Alrinor.Scanning.Hardware.ExtCam;
using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.P20.ExtCam
{
	public class CanonExtCameraMsg : IExtCameraInternal
	{
		private Dispatcher Dispatcher;
		private Thread MessageLoopThread;
		private IExtCameraInternal Inner;
		private bool? installed; // set before the pulse: a caller that comes late does not wait for it
		private readonly object installLock = new object();

		public CanonExtCameraMsg(IExtCameraInternal use)
		{
			this.Dispatcher = Dispatcher.CurrentDispatcher;
			this.Inner = use;
			this.Inner.CamChange += use_CamChange;
		}
		public CanonExtCameraMsg() : this(new CanonExtCamera())
		{
		}

		void use_CamChange(object sender, EventArgs e)
		{
			// Copying the handler first keeps a concurrent unsubscribe from turning it null
			// between the check and the call.
			var tmp = this.CamChange;
			if (tmp != null)
				tmp(sender, e);
		}

		public bool Install()
		{
			// a Message Loop to process Events of the SDK. If this Thread ends the Color Camera can NOT be used any more.
			if (this.MessageLoopThread == null)
			{
				// Cleared so callers wait for this thread's result, not an earlier one.
				installed = null;
				this.MessageLoopThread = new Thread(() =>
				{
					try
					{
						// Replaces the constructing thread's dispatcher, so DisposeExtCamera later
						// shuts down this loop.
						this.Dispatcher = Dispatcher.CurrentDispatcher;
						try
						{
							installed = this.Inner.Install();
						}
						finally
						{
							// Pulsing in finally wakes waiters even when Install throws; installed
							// then stays null and Install returns false.
							lock (installLock)
								Monitor.PulseAll(installLock);
						}
						Dispatcher.Run();
					}
					finally
					{
						// Clearing the field when the loop ends lets a later Install start a new
						// thread.
						this.MessageLoopThread = null;
					}
				});
				this.MessageLoopThread.IsBackground = true;
				this.MessageLoopThread.Name = "Run own Message Loop";
				this.MessageLoopThread.Start();
			}
			lock (installLock)
			{
				// A result already set returns at once; a 20-second timeout leaves installed null
				// and returns false.
				if (installed == null) Monitor.Wait(installLock, TimeSpan.FromSeconds(20));
				return installed == true;
			}
		}

		public byte[] TakePicture(CameraSetting camSettings)
		{
			return Inner.TakePicture(camSettings);
		}



		public string DeviceName
		{
			get { return this.Inner.DeviceName; }
		}

		public string SerialNumber
		{
			get { return this.Inner.SerialNumber; }
		}
		public bool ManualMode
		{
			get
			{
				// After disposal Inner is null, so this reports false instead of throwing.
				return this.Inner != null && this.Inner.ManualMode;
			}
		}

		public bool IsReady
		{
			get {
				return this.Inner != null && this.Inner.IsReady; 
			}
		}

	

		public bool DoLiveImage
		{
			get { return this.Inner.DoLiveImage; }
		}


		public void StopReadLifeImage()
		{
			Inner.StopReadLifeImage();
		}

		public void SetExposure(CameraSetting cameraSetting)
		{

			Inner.SetExposure(cameraSetting);
		}

		public void StartReadLifeImage(Func<Stream, TimeSpan> callBack)
		{

			Inner.StartReadLifeImage(callBack);
		}

		public ExtCameraType CameraType
		{
			get {
				if (this.Inner == null)
					return ExtCameraType.None;
				return this.Inner.CameraType; 
			}
		}

		public event EventHandler CamChange;

		public void Dispose()
		{
			this.DisposeExtCamera();
			GC.SuppressFinalize(this);
		}
		~CanonExtCameraMsg()
		{
			this.DisposeExtCamera();
		}

		/// <summary>
		/// Inner is nulled before disposing, so a second call from the finalizer does not dispose
		/// it again.
		/// </summary>
		void DisposeExtCamera()
		{
			this.CamChange = null;
			var inner = this.Inner;
			this.Inner = null;
			if (inner != null)
				inner.Dispose();

			var thread = this.MessageLoopThread;
			var disp = this.Dispatcher;
			this.Dispatcher = null;
			this.MessageLoopThread = null;
			if (thread != null && disp != null && disp.Thread == thread) { // not the constructing thread's, before the loop stored its own
				disp.InvokeShutdown();
				disp.BeginInvoke(DispatcherPriority.Send, new Action(() => { })); // wakes Mono's dispatcher, which the shutdown alone does not
				// Waits at most one second for the loop thread to exit.
				thread.Join(TimeSpan.FromSeconds(1));
			}
		}
	}
}
