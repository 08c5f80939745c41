/*
 * Drives the touch panel through external programs. Calibrate logs a registry setting and launches
 * a calibration tool without waiting for it. RunTouchTest runs a test program and returns its exit
 * code. One Process object is kept in a field and replaced by each SetProcess call, while the
 * confirmation, touch-point and needs-calibration members do no work.
 */
using System;
using System.Diagnostics;
using System.IO;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Control;
using Microsoft.Win32;
using System.Runtime.CompilerServices;

namespace Alrinor.Scanning.P20
{
	public class P20TouchPanel : ITouchPanel
	{
	    private readonly TraceSource _traceSource = new TraceSource("TouchPanel");

		private Process _proc;
		private string _appName;
		private string _path;

		private string AppName
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _appName; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _appName = value; }
		}

		public string Path
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return _path; }
			[MethodImpl(MethodImplOptions.NoInlining)]
			set { _path = value; }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void SetProcess(string path, string arguments)
		{
			// Disposing releases the old Process object's handle; the program it started keeps
			// running.
			if (_proc != null) _proc.Dispose();
			_proc = new Process();
			AppName = System.IO.Path.GetFileName(path);
			Path = path;
			_proc.StartInfo.FileName = path;
			_proc.StartInfo.Arguments = arguments;
			if (path != null)
			{
				_proc.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(path);
			}
			_proc.StartInfo.UseShellExecute = false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool StartProcess()
		{
			try
			{
				// Start failures that are SystemExceptions, such as a Win32Exception for a missing
				// file, are logged as warnings and reported as false rather than thrown.
				return _proc.Start();
			}
			catch (SystemException e)
			{
                _traceSource.TraceEvent(TraceEventType.Warning, 0, e.ToString());
				return false;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private int GetExitCode()
		{
			if (_proc.HasExited == false)
			{
				return 0;
			}

			return _proc.ExitCode;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Calibrate()
		{
			using (RegistryKey hwKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\ControlSet001\services\Tsharcu\parameters"))
				_traceSource.TraceEvent(hwKey.GetValue("EEEnable").Equals(0) ? TraceEventType.Warning : TraceEventType.Information, 0, "TouchPanel: EEEnable {0}", hwKey.GetValue("EEEnable"));

			SetProcess(@"C:\Program Files\Tsharc\hwincal", "-q4 -Cal -i20");
			// The result of StartProcess is not checked, so Calibrate returns as soon as the
			// launch succeeds or fails.
			StartProcess();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool IsProcessRunning()
		{
			return (_proc.HasExited == false);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ConfirmTouchCalibration()
		{
		}

		public bool NeedsCalibration
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get { return false; }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public Control.TouchPoint[] GetTouchPoints()
		{
			return null;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public int RunTouchTest()
		{
			ProcessStartInfo ps = new ProcessStartInfo(@"C:\\Utils\\TouchTest.exe");

			using (Process proc = Process.Start(ps))
			{
				// Waits up to 60000 ms, one minute. On timeout the test is killed and -1 is
				// returned; otherwise its own exit code is returned.
				if (proc.WaitForExit(60000))
				{
					return proc.ExitCode;
				}
				proc.Kill();
				return -1;
			}
		}
	}
}
