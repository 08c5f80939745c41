/*
 * Exposes one object through which callers reach the scanner's sensor, baseboard, power and
 * temperature management, kinematic module, sensor control, touch panel and process manager,
 * mostly by forwarding each call to one of them. Enum-driven methods pick the target component per
 * value and throw NotImplementedException for values they do not handle. Kinematic parameters are
 * kept in two files, one in the user and one in the factory machine-config folder. A background
 * TempMonitoring thread logs camera-bench temperatures to a text file, and
 * GetTemperatureMonitoring later reads that file to judge whether the temperature has settled, so
 * StartTemperatureMonitoring must run before it returns anything but false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading;
using Alrinor.SensorCommonStubDyn;
using Alrinor.Scanning;
using Alrinor.Scanning.Control;
using Alrinor.Scanning.P20.Kinematic;
namespace Alrinor.Scanning.P20 {
	public class AssemblySensorControl : IAssemblySensorControl, Alrinor.Scanning.Control.IOverrideableParams {
		protected readonly Alrinor.Scanning.Hardware.ISensor sensor;
		protected readonly IP20BaseBoard baseboard;
		protected readonly IPowerManagement powerManagement;
		protected readonly ITemperatureManagement temperatureManagement;
		protected readonly P20KinModuleThreadSafe kinModule;
		protected readonly P20SensorControl sensorControl;
		protected readonly P20TouchPanel touchPanel;
		protected readonly IProcMan procMan;
		/// <summary>
		/// Handle of the most recent external program started by StartVcomProgram; it is kept so a
		/// later call can detect that it is still running or kill it.
		/// </summary>
		private Process vcomProcess;
		/// <summary>
		/// Current monitor and its worker thread; StartTemperatureMonitoring replaces both, and
		/// StopTemperatureMonitoring uses them to end the thread.
		/// </summary>
		private AssemblySensorControl.TempMonitoring tempMonitoring;
		private Thread monitoringThread;
		/// <summary>
		/// Log shared by the writer thread and the stability check, one "seconds temperature" pair
		/// per line.
		/// </summary>
		private string tempMonitoringFile = ScannerEnvironment.Instance.UserTempFolder + "\\tempMonitoring.txt";
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public AssemblySensorControl(Alrinor.Scanning.Hardware.ISensor sensor, P20KinModuleThreadSafe kinModule, IP20BaseBoard baseboard, IPowerManagement powerManagement, ITemperatureManagement temperatureManagement, P20SensorControl sensorControl, P20TouchPanel touchPanel, IProcMan procMan) {
			this.sensor = sensor;
			this.baseboard = baseboard;
			this.powerManagement = powerManagement;
			this.temperatureManagement = temperatureManagement;
			this.kinModule = kinModule;
			this.sensorControl = sensorControl;
			this.touchPanel = touchPanel;
			this.procMan = procMan;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void GeocomCommand(string request, out string reply) {
			sensor.GeocomCommand(request, out reply);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void GeocomCommand(string request, out string reply, int timeoutSec) {
			sensor.GeocomCommand(request, out reply, timeoutSec);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual double GetTemperature(TemperatureSensorTypes sensorTypesType) {
			// The 20.0 is overwritten on the only path that reaches the final return (PLbase),
			// since the four sensor types return directly and every other value throws.
			double temperature = 20.0;
			switch (sensorTypesType) {
				case TemperatureSensorTypes.ScanningBench:
				case TemperatureSensorTypes.GeodataSensorHead:
				case TemperatureSensorTypes.PersistentScanningBench:
				case TemperatureSensorTypes.CameraBench:
					return sensor.GetTemperature(sensorTypesType);
				case TemperatureSensorTypes.PLbase:
					temperature = baseboard.HeatSinkTemperature;
					break;
				default:
					throw new NotImplementedException();
			}
			return temperature;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual KinParams ReadKinParams() {
			// The user copy takes precedence; the factory copy is read only when no user file
			// exists.
			string path = Path.Combine(ScannerEnvironment.Instance.UserMachineConfigFolder, "kinParams.bin");
			if (File.Exists(path)) {
				return KinParams.ReadParamsFromFile(path);
			}
			return KinParams.ReadParamsFromFile(Path.Combine(ScannerEnvironment.Instance.FactoryMachineConfigFolder, "kinParams.bin"));
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void WriteKinParams(KinParams kinParams) {
			// Both files are written before the live module gets the new values, so if either
			// write throws, the kinematic module keeps its old correction parameters.
			KinParams.WriteParamsToFile(kinParams, Path.Combine(ScannerEnvironment.Instance.FactoryMachineConfigFolder, "kinParams.bin"));
			KinParams.WriteParamsToFile(kinParams, Path.Combine(ScannerEnvironment.Instance.UserMachineConfigFolder, "kinParams.bin"));
			kinModule.CorrectionParameters = kinParams;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void OverrideParameter(OverrideParams parameter, double value) {
			// The same parameter and value go to sensor control, the sensor and temperature
			// management in turn, each only if it implements the override interface and is not
			// null.
			Alrinor.Scanning.Control.IOverrideableParams overrideableSensorControl = sensorControl;
			if (overrideableSensorControl != null) {
				overrideableSensorControl.OverrideParameter(parameter, value);
			}
			Alrinor.Scanning.Control.IOverrideableParams overrideableSensor = sensor as Alrinor.Scanning.Control.IOverrideableParams;
			if (overrideableSensor != null) {
				overrideableSensor.OverrideParameter(parameter, value);
			}
			Alrinor.Scanning.Control.IOverrideableParams overrideableTemperatureManagement = temperatureManagement as Alrinor.Scanning.Control.IOverrideableParams;
			if (overrideableTemperatureManagement != null) {
				overrideableTemperatureManagement.OverrideParameter(parameter, value);
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual double GetSystemPower() {
			return baseboard.GetActualPower();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void SetPowerSwitch(PowerSwitch powerSwitch, bool setPowerOn) {
			// Switch values not listed here fall through and change nothing.
			switch (powerSwitch) {
				case PowerSwitch.PeripheralDevices:
					powerManagement.SetSystemPartPower(PowerableSystemParts.PeripheralDevices, setPowerOn);
					break;
				case PowerSwitch.ExternalAD:
					powerManagement.SetSystemPartPower(PowerableSystemParts.ExternalAD, setPowerOn);
					break;
				case PowerSwitch.IntensityControl:
					powerManagement.SetSystemPartPower(PowerableSystemParts.IntensityControl, setPowerOn);
					break;
				case PowerSwitch.TiltSensor:
					powerManagement.SetSystemPartPower(PowerableSystemParts.TiltSensor, setPowerOn);
					break;
				case PowerSwitch.Misc:
					powerManagement.SetSystemPartPower(PowerableSystemParts.Misc, setPowerOn);
					break;
				case PowerSwitch.Scanner:
					powerManagement.SetSystemPartPower(PowerableSystemParts.Scanner, setPowerOn);
					break;
				case PowerSwitch.ScannerMot:
					powerManagement.SetSystemPartPower(PowerableSystemParts.ScannerMot, setPowerOn);
					break;
				case PowerSwitch.Cooling:
					powerManagement.SetSystemPartPower(PowerableSystemParts.Cooling, setPowerOn);
					break;
				case PowerSwitch.Power_OFF:
					// Power_OFF and Reboot skip power management and go to the baseboard,
					// differing only in the bDoPowerOff flag.
					baseboard.ReBoot(bDoPowerOff: true);
					return;
				case PowerSwitch.Reboot:
					baseboard.ReBoot(bDoPowerOff: false);
					return;
			}
			return;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual bool GetTemperatureMonitoring(double deltaTemperature, int time) {
			// Returns false until monitoring has been started, since no log exists to evaluate.
			if (tempMonitoring != null) {
				return tempMonitoring.TempratureStabel(deltaTemperature, time);
			}
			return false;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void StartTemperatureMonitoring(int timeInterval) {
			// Ending any earlier monitor first, and waiting for its thread, leaves one writer on
			// the log file at a time.
			StopTemperatureMonitoring();
			tempMonitoring = new AssemblySensorControl.TempMonitoring();
			tempMonitoring.TimeInterval = timeInterval;
			tempMonitoring.AssemblySensorControl = this;
			monitoringThread = new Thread(tempMonitoring.DoMonitoring);
			monitoringThread.Start();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void StopTemperatureMonitoring() {
			if (tempMonitoring != null) {
				tempMonitoring.RequestStop();
				// Join can block for up to one TimeInterval, because the worker checks the stop
				// flag only after it wakes from its sleep.
				monitoringThread.Join();
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual SensorDirection GetCameraAngleAtDist(double distance, out Face face) {
			return sensorControl.GetCameraDirection(distance, out face);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual SensorDirection GetLaserAngleAtDist(double distance, out Face face) {
			// The camera variant takes the distance as a plain double, while the laser variant
			// wraps it as meters in a Distance.
			return sensorControl.GetLaserDirection(Distance.FromMeters(distance), out face);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual Version GetVersionInfo(VersionType versionType) {
			switch (versionType) {
				case VersionType.BASEBOARD_RUNWARE:
					return baseboard.GetRunwareVersion();
				case VersionType.SENSORBOARD_SB2:
					return sensor.GetSWVersionSB2();
				case VersionType.WFD_SW:
					return sensor.GetSWVersionWFD();
				case VersionType.HW_SCANNER:
					return sensor.GetHWVersion();
				case VersionType.OS_SENSOR:
					return sensor.GetOSVersion();
				default:
					throw new NotImplementedException();
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual int GetCounter(CounterType counterType, bool bClear) {
			int result;
			switch (counterType) {
				// Each counter is read first and then, if bClear is set, reset to zero, so the
				// value returned is the count from before the reset.
				case CounterType.LineSynchronizationError:
					result = sensorControl.CountTotalLineSynchErr;
					if (bClear) {
						sensorControl.CountTotalLineSynchErr = 0;
					}
					break;
				case CounterType.LaserUnlockedInTime:
					result = sensorControl.CountTotalSbPauseRequest;
					if (bClear) {
						sensorControl.CountTotalSbPauseRequest = 0;
					}
					break;
				case CounterType.BufferOverflow:
					result = sensorControl.CountTotalBufferOverflow;
					if (bClear) {
						sensorControl.CountTotalBufferOverflow = 0;
					}
					break;
				default:
					throw new NotImplementedException();
			}
			return result;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual int RunExternalProgram(ProgramType programType) {
			switch (programType) {
				case ProgramType.TouchTest:
					return touchPanel.RunTouchTest();
				case ProgramType.StartTpirProgram:
					return StartVcomProgram();
				case ProgramType.KillTpirProgram:
					return KillVcomProgram();
				default:
					throw new NotImplementedException();
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private int StartVcomProgram() {
			// Return codes: -1 while an earlier instance is still running, -2 if disposing or
			// starting throws, 0 once the new process has started.
			if (vcomProcess != null && !vcomProcess.HasExited) {
				return -1;
			}
			try {
				// An earlier process that has already exited is disposed before a new Process
				// object replaces it.
				if (vcomProcess != null) vcomProcess.Dispose();
				vcomProcess = new Process();
				vcomProcess.StartInfo.FileName = "C:\\Utils\\VcomScreen.exe";
				vcomProcess.Start();
				return 0;
			} catch {
				return -2;
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		private int KillVcomProgram() {
			try {
				// If no program was ever started, vcomProcess is null and the resulting exception
				// is caught here too, giving -1.
				vcomProcess.Kill();
				return 0;
			} catch {
				return -1;
			}
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void SwitchLaserPointer(bool on) {
			sensor.LaserPointerActive = on;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void MoveCameraAtDist(double range, SensorDirection direction, Face face) {
			// Both move methods pass MoveModes.Continuous to sensor control along with the
			// direction, face and range.
			sensorControl.MoveCamera(direction, face, range, MoveModes.Continuous);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void MoveLaserAtDist(Distance range, SensorDirection direction, Face face) {
			sensorControl.MoveLaser(direction, face, range, MoveModes.Continuous);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void CommitPersistentData() {
			procMan.CommitPersistentData(true);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void EnableWriteFilter() {
			procMan.EnableWriteFilter();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual bool IsWriteFilterEnabled() {
			return procMan.IsWriteFilterEnabled();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual int ReadLcdVcom() {
			return baseboard.ReadLcdVcom();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual void WriteLcdVcom(int aVcomValue, bool withSave) {
			baseboard.WriteLcdVcom(aVcomValue, withSave);
		}
		
		/// <summary>
		/// Runs DoMonitoring on its own thread while TempratureStabel is called from other threads;
		/// both lock on this instance around file access.
		/// </summary>
		public class TempMonitoring {
			/// <summary>
			/// Volatile so a stop set by another thread is seen by the loop in DoMonitoring.
			/// </summary>
			private volatile bool stopRequested;
			public volatile int TimeInterval;
			public volatile AssemblySensorControl AssemblySensorControl;
			private bool isWriting;
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void DoMonitoring() {
				// The time stamp counts TimeInterval steps rather than measured clock time, so it
				// starts at 0 and grows by TimeInterval after each sleep.
				int seconds = 0;
				// The first write of a run overwrites the file, so each monitoring run starts a
				// fresh log; later writes append.
				bool append = false;
				while (!stopRequested) {
					lock (this) {
						isWriting = true;
						double temperature = AssemblySensorControl.GetTemperature(TemperatureSensorTypes.CameraBench);
						using (StreamWriter streamWriter = new StreamWriter(AssemblySensorControl.tempMonitoringFile, append)) {
							streamWriter.AutoFlush = true;
							streamWriter.WriteLine("{0} {1}", seconds, temperature);
						}
						isWriting = false;
						Monitor.Pulse(this);
					}
					append = true;
					// TimeInterval is in seconds; the sleep happens outside the lock so readers
					// can take the lock between samples.
					Thread.Sleep(TimeInterval * 1000);
					seconds += TimeInterval;
				}
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			public bool TempratureStabel(double deltaTemperature, int time) {
				List<string> lines;
				lock (this) {
					if (isWriting) {
						try {
							Monitor.Wait(this);
						} catch (SynchronizationLockException ex) {
							Console.WriteLine(ex);
						} catch (ThreadInterruptedException ex) {
							Console.WriteLine(ex);
						}
					}
					// The whole log is copied into memory under the lock, and parsing happens
					// after the lock is released.
					lines = new List<string>(File.ReadLines(AssemblySensorControl.tempMonitoringFile));
					Monitor.Pulse(this);
				}
				string[] lastFields = lines.Last().Split(' ');
				int lastSeconds = int.Parse(lastFields[0]);
				// A window longer than the logged time span cannot be judged, so false is
				// returned: with a last stamp of 20 and time 30, startSeconds is -10.
				int startSeconds = lastSeconds - time;
				if (startSeconds < 0) {
					return false;
				}
				// Starting values lie outside any real reading, so the first sample in the window
				// sets both the minimum and the maximum.
				double minTemperature = 1000.0;
				double maxTemperature = -273.0;
				foreach (string line in lines) {
					string[] fields = line.Split(' ');
					int seconds = int.Parse(fields[0]);
					double temperature = double.Parse(fields[1]);
					// Only samples at or after startSeconds count: with stamps 0, 10, 20 and time
					// 15, startSeconds is 5, so the samples at 10 and 20 are used.
					if (seconds >= startSeconds) {
						if (temperature < minTemperature) {
							minTemperature = temperature;
						}
						if (temperature > maxTemperature) {
							maxTemperature = temperature;
						}
					}
				}
				// Stable when the spread within the window is at most deltaTemperature; for
				// instance, readings of 20.3 and 20.2 give a spread of 0.1, which passes with
				// deltaTemperature 0.2.
				return maxTemperature - minTemperature <= deltaTemperature;
			}
			
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void RequestStop() {
				// Only sets the flag; the loop exits once it finishes its current sleep, and
				// StopTemperatureMonitoring waits for that with Join.
				stopRequested = true;
			}
		}
	}
}
