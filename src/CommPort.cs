/*
 * Wraps a serial port named "COM<n>" with CRLF line framing and optionally logs each received and
 * sent line, stamped with the time of day, to a file in the scanner log folder. CreateAndOpen must
 * run before ReadLine, WriteLine or Close, since they use the port it creates. WriteLine can split
 * outgoing text into chunks of P20GeoCom.COM_SendStringSize characters with a 1 ms pause after
 * each.
 */
using System.Runtime.CompilerServices;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using System.IO.Ports;

namespace Alrinor.Scanning.P20
{
	public class CommPort
	{

		private SerialPort hardwarePort;
		private StreamWriter logOutPutStream;
		private DateTime systemTimeTimestamp;
		private bool isLoggingOn = false;

		private string logPath = ScannerEnvironment.Instance.LogFolder + "\\SensorBoardCommLog.txt";

		public void CreateAndOpen(byte portNo, int baudRate)
		{
			string portName = string.Format("COM{0}", portNo);
			this.hardwarePort = new SerialPort(portName, baudRate);
			this.hardwarePort.Open();
			// Drops any bytes already buffered so reads start with fresh data.
			this.hardwarePort.DiscardInBuffer();
			this.hardwarePort.DiscardOutBuffer();
			this.hardwarePort.NewLine = "\r\n";

			if (this.isLoggingOn) {
				this.logOutPutStream = new StreamWriter(this.logPath);
				this.logOutPutStream.AutoFlush = true;
			}
		}

		public string ReadLine()
		{
			return this.ReadLine(0d);
		}

		public string ReadLine(double timeOutms)
		{
			// Zero means wait forever; SerialPort treats -1 as an infinite timeout. Fractional
			// milliseconds are truncated by the cast below.
			if (timeOutms == 0) {
				timeOutms = -1;
			}
			this.hardwarePort.ReadTimeout = (int)timeOutms;
			string ret = this.hardwarePort.ReadLine();
			if (this.isLoggingOn) {
				this.systemTimeTimestamp = DateTime.Now;
				this.logOutPutStream.Write("{0}:{1}:{2}:{3} - {4}", this.systemTimeTimestamp.Hour, this.systemTimeTimestamp.Minute, this.systemTimeTimestamp.Second, this.systemTimeTimestamp.Millisecond, ret);
			}
			return ret;
		}

		private static IEnumerable<string> ChunksUpto(string str, int maxChunkSize)
		{
			if (str == null)
				throw new ArgumentNullException("str");
			// A size below 1 yields the whole string as one chunk. With size 2, "ABCDE" yields
			// "AB", "CD", "E"; an empty string yields nothing.
			if (maxChunkSize < 1) {
				maxChunkSize = str.Length;
			}
			for (int i = 0; i < str.Length; i += maxChunkSize)
				yield return str.Substring(i, Math.Min(maxChunkSize, str.Length - i));
		}

		/// <summary>
		/// Writes a line to com port
		/// </summary>
		/// <param name="toTransmit">Sting to transmit</param>
		/// <param name="usePredefinedTerminator">Predefined string terminator</param>
		public void WriteLine(string toTransmit, bool usePredefinedTerminator = true)
		{
			string textToTransmit = "";
			if (usePredefinedTerminator)
				textToTransmit = toTransmit + "\r\n";
			else
				textToTransmit = toTransmit;

			if (this.isLoggingOn) {
				this.systemTimeTimestamp = DateTime.Now;
				this.logOutPutStream.Write("{0}:{1}:{2}:{3} - {4}", this.systemTimeTimestamp.Hour, this.systemTimeTimestamp.Minute, this.systemTimeTimestamp.Second, this.systemTimeTimestamp.Millisecond, textToTransmit);
			}
			// A size below 1 disables chunking and sends the text in a single write.
			if (P20GeoCom.COM_SendStringSize < 1) {
				this.hardwarePort.Write(textToTransmit);
				return;
			}

			IEnumerable<string> chunkList = ChunksUpto(textToTransmit, P20GeoCom.COM_SendStringSize);
			foreach (string str in chunkList) {
				this.hardwarePort.Write(str);
				Thread.Sleep(1);
			}
		}

		public void Close()
		{
			this.hardwarePort.Close();
		}
	}

}
