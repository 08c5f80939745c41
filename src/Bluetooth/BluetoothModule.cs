/*
 * Drives a serial-attached Bluetooth module through AT commands, with every exchange going through
 * the single BluetoothComm object created in InitComPort and connected by the constructor. Queries
 * call SendAndReceive, take the first reply line, cut it after the echoed "*NAME:" marker and
 * convert the rest, mostly through ReadAT. Writes call SendOnlyCheckOK, and several settings
 * refresh a cached field only after that call returns. Cached getters treat UnDefined, -1 or an
 * empty string as not yet read and query the device only in that case. SetOperationMode moves
 * between AT, data and extended data mode using the tracked m_btMode; ReadTypeInfo and
 * TestConnection wrap their queries in a switch to AT mode and back, and Dispose unsubscribes
 * attached handlers before closing and disposing the comm object.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using Alrinor.Scanning;

namespace Alrinor.Scanning.P20.Bluetooth
{
    public partial class BluetoothModule
    {
        /// <summary>
        /// Created once by InitComPort and used by every command in the class; Dispose disconnects
        /// and disposes it.
        /// </summary>
        private BluetoothComm m_btComm = null;
        /// <summary>
        /// Port number stored by InitComPort and copied to the comm object by ConnectComPort.
        /// </summary>
        private int m_ComPortNr = 0;
        /// <summary>
        /// Fixed at construction; ConnectComPort passes it to the comm object and TestConnection
        /// logs it.
        /// </summary>
        private readonly int m_BaudRate;
        private readonly System.Diagnostics.TraceSource m_Trace = new System.Diagnostics.TraceSource("BLUETOOTH");

        /// <summary>
        /// Mode the module is assumed to be in. SetOperationMode chooses its transition commands
        /// from this value rather than asking the device, so it starts as DataMode and must keep
        /// matching the device's real mode.
        /// </summary>
        private BluetoothMode m_btMode = BluetoothMode.DataMode;

        private bool _isDisposed = false;
        /// <summary>
        /// UnDefined in these mode caches means not yet read: the matching getter queries the
        /// device once and keeps the answer, and the setters update them only after the device
        /// acknowledges the write.
        /// </summary>
        private DiscoverabilityMode _discoverabilityMode = DiscoverabilityMode.UnDefined;
        private ConnectivityMode _connectivityMode = ConnectivityMode.UnDefined;
        private PairingMode _pairingMode = PairingMode.UnDefined;
        private SecurityMode _securityMode = SecurityMode.UnDefined;
        private DataMode _dataMode = DataMode.UnDefined;
        private PowerSaveMode _powerSaveMode = PowerSaveMode.UnDefined;
        /// <summary>
        /// An empty string means not yet read, so LocalName and PinCode query the device whenever
        /// the cached text is empty.
        /// </summary>
        private string localName = "";
        private string pinCode = "";
        /// <summary>
        /// -1 marks these numeric caches as unread, so a device that really reports -1 is queried
        /// again on every read.
        /// </summary>
        private int localCOD = -1;
        private short masterSlaveRolePolicy = -1;
        private short noOfRemotePeers = -1;
        private short iPhoneEnable = -1;
        private short maxOutputPower = -1;
        private short powerSaveFeatureLowEnergy = -1;

        /// <summary>
        /// Filled by ReadTypeInfo or TestConnection; until one of them succeeds, TypeInformation
        /// returns the zero-initialized struct.
        /// </summary>
        BluetoothModule.TypeInfo m_TypeInformation;

        /// <summary>
        /// Records every handler passed to AttachDataReceivedHandler so DetachInputEvents can
        /// unsubscribe each one from the comm object during Dispose.
        /// </summary>
        List<BluetoothDataReceivedEventHandler> m_DataReceivedListeners;

        /// <summary>
        /// Filled field by field by ReadVersion from the quoted, comma-separated reply to
        /// AT*AILVI?; fields not reached before a parse failure stay null.
        /// </summary>
        public struct VersionInfo
        {
            public string manufacturer;
            public string swVer;
            public string hostStackSwVer;
            public string linkManagerSwVer;
            public string bluetoothHwManufacturer;
        }

        /// <summary>
        /// Numeric values match the first field of the AT*AILTI? reply, which GetTypeInfo casts
        /// straight to this enum.
        /// </summary>
        public enum TypeInfoMajorId
        {
            Bluetooth_SPA = 1,
            Wireless_LAN_SPA = 2,
            IEEE802_15_4_SPA = 3,
            N_A = 4,
            Bluetooth_EPA = 5,
            Wireless_LAN_EPA = 6
        }

        /// <summary>
        /// Second field of the same reply; a number with no named member still casts without error
        /// and simply shows as a number.
        /// </summary>
        public enum TypeInfoMinorId
        {
            OEMSPA310 = 0,
            OEMSPA311 = 1,
            OEMSPA331 = 2,
            OEMSPA312 = 3,
            OEMSPA332 = 4,
            OEMSPA333 = 5,
            OBS411 = 6,
            OBS433 = 7,
            OBS410 = 8,
            OBS413 = 9,
            OBS421 = 10,
            OBS421_RD = 11,
            OLS425_OLS426 = 12,
            OBS418 = 13,
            OBS419 = 14
        }

        /// <summary>
        /// Pair parsed by GetTypeInfo and kept in m_TypeInformation.
        /// </summary>
        public struct TypeInfo
        {
            public TypeInfoMajorId majorId; // Major identification
            public TypeInfoMinorId minorId; // Minor identification
        }

        /// <summary>
		/// Creates and initializes a BlueTooth module on the given serial port and with the specified baudrate.
		/// </summary>
		/// <param name="aComPortNr">The port to which the Blue Tooth device is connected.</param>
        /// <param name="baudRate">An baudrate usually 921600</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public BluetoothModule(int aComPortNr, int baudRate)
        {
            // The baud rate must be stored before ConnectComPort copies it, and the listener list
            // must exist before any handler can be attached.
            m_BaudRate = baudRate;
            m_DataReceivedListeners = new List<BluetoothDataReceivedEventHandler>();
            // InitComPort has to run first because ConnectComPort dereferences m_btComm, which
            // only InitComPort creates.
            InitComPort(aComPortNr);
            ConnectComPort();
		}

		/// <summary>
		/// Initializes the comport.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void InitComPort(int aComPortNr)
		{
			// On later calls only the stored number changes; it reaches the comm object when
			// ConnectComPort runs, which in this class happens only from the constructor.
			m_ComPortNr = aComPortNr;

            // The comm object is created once, so calling this again reuses it and keeps any
            // attached handlers subscribed.
            if (m_btComm == null)
            {
                m_btComm = new BluetoothComm(false);
            }

			m_Trace.TraceInformation("Create Bluetooth at COM{0}", aComPortNr);
		}

        /// <summary>
        /// Connects to comport.
        /// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void ConnectComPort()
		{
            // Port and baud rate are copied before Connect(true); DisconnectComPort and Dispose
            // call the same Connect with false.
            m_btComm.ComPortNr = m_ComPortNr;
            m_btComm.BaudRate = m_BaudRate;
            m_btComm.Connect(true);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public string[] SendData(string data)
		{
            // The check uses the tracked m_btMode, so it reflects the last SetOperationMode call
            // rather than a query of the device.
            if ( m_btMode == BluetoothMode.ATMode)
            {   // connect not possible in AT mode
                // Returns a one-element array holding an empty string instead of null, so callers
                // that read element 0 still get a value.
                return new string[1] { "" };
            }
			// Raw data goes through the same request/response call as the AT queries, with the
			// default read timeout.
			return m_btComm.SendAndReceive(data, BluetoothComm.DefaultReadTimeout);
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void AttachDataReceivedHandler(BluetoothDataReceivedEventHandler eventHandler)
        {
            // The handler is both recorded and subscribed; attaching the same delegate twice
            // subscribes it twice, and DetachInputEvents later removes both subscriptions.
            m_DataReceivedListeners.Add(eventHandler);
            m_btComm.DataReceived += eventHandler;
        }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void EscapeSTM32()
		{
            /*
			TERMINATE ALL PROFILES AND DISCONNECT FROM REMOTE DEVICE IN DATA MODE:
			To exit the module from Data Mode and to enter AT Mode, send the Escape Sequence "///" (three forward slashes, without a carriage return or any other characters) and wait at least 1000ms. 
			You receive the response "*" (asterisk).
			Note: It is important not to send any additional character like carriage return or line feed because this breaks the Escape Sequence response.
			 */
			try
			{
				// A full second of silence on each side keeps the three slashes apart from other
				// traffic, so each call blocks for at least two seconds.
				System.Threading.Thread.Sleep(1000);
                m_btComm.SendOnly("///");
				System.Threading.Thread.Sleep(1000);
			}
			catch (Exception e)
			{
				// Failures are only traced, so SetOperationMode still records AT mode even when
				// the escape was not sent.
				m_Trace.TraceException("Could not send escape sequence", e);
			}


		}

        /// <summary>
		/// Restore Factory Settings.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void FactoryReset()
		{
            /*
			AT&F
			RESTORE FACTORY SETTINGS
			This command overrides all existing settings (Serial Port Settings, User Defined Settings, Watchdog Settings) and restores the factory settings. If the "Factory Reset" functionality is configured via DIO input line, the corresponding I/O is polled periodically and the module automatically resets to factory settings. Therefore this AT command cannot work if a DIO line is used to implement this functionality.
			Response when successful: * (asterisk); no OK response follows.
			Response when not successful: 3 (ERROR)
			Note: The module is automatically reset and the new settings become effective directly after the command is issued.
			Bluetooth® specific command
			 */
			try
			{
                // Errors are traced and swallowed; the caller gets no sign of whether the reset
                // happened.
                m_btComm.SendOnlyCheckOK("AT&F");
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not restore factory settngs", e);
			}
		}

		/// <summary>
		/// Enables or Disables the echoing of send bytes.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Echo(bool bEchoEnable)
		{
            /*
			Parameters:
			0 = Echo disabled
			1 = Echo enabled
			 */
			try
			{
				// Sends ATE1 for true and ATE0 for false; a failed command is only traced.
				if (bEchoEnable)
				{
                    m_btComm.SendOnlyCheckOK("ATE1");
				}
				else
				{
                    m_btComm.SendOnlyCheckOK("ATE0");

				}
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not set echo", e);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private int ReadSRegister(SRegister register)
		{
			try
			{
                // The register enum is appended through its string form, giving "ATS<register>?",
                // and the first reply line must hold nothing but the decimal number for
                // Convert.ToInt32 to succeed.
                string data = m_btComm.SendAndReceive("ATS" + register + "?", BluetoothComm.DefaultReadTimeout)[0];
				return Convert.ToInt32(data);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read S-Register", e);
				// Unlike WriteSRegister, a failed read is rethrown after tracing, so callers must
				// handle it.
				throw e;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void WriteSRegister(SRegister register, int value)
		{
			try
			{
                // Builds "ATS<register>=<value>"; any failure is traced and swallowed.
                m_btComm.SendOnlyCheckOK("ATS" + register + "=" + value);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not write S-Register", e);

			}
		}

		public DiscoverabilityMode DiscoverMode
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Queries only while the cache is UnDefined; every later read returns the
					// cached value without touching the device.
					if (_discoverabilityMode == DiscoverabilityMode.UnDefined)
					{
						int index = 0;
						int index2 = 0;

						string op = m_btComm.SendAndReceive("AT*AGDM?", BluetoothComm.DefaultReadTimeout)[0];
						// The text after "*AGDM:" is converted to a number and cast to the enum,
						// so a reply "*AGDM:3" yields the member with value 3.
						index = op.IndexOf("*AGDM:");
						index = index + "*AGDM:".Length;
						index2 = op.Length;
						_discoverabilityMode = (DiscoverabilityMode)Convert.ToDecimal(op.Substring(index, index2 - index));

					}
					return _discoverabilityMode;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read discoverable mode", e);
					// Read failures are rethrown, so callers must expect exceptions from this
					// getter.
					throw e;

				}

			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					// GAP_limited_discoverable is never sent: assigning it leaves both the device
					// and the cache untouched, without a trace message.
					if (value != DiscoverabilityMode.GAP_limited_discoverable)
					{
                        // The enum's number is sent followed by ",1", and the cache changes only
                        // after SendOnlyCheckOK returns.
                        m_btComm.SendOnlyCheckOK("AT*AGDM=" + ((short)value) + ",1");
						_discoverabilityMode = value;
					}

				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not write discoverable mode", e);

				}
			}
		}

		public ConnectivityMode ConnectMode
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Cached the same way as DiscoverMode, but parsed from the "*AGCM:" reply.
					if (_connectivityMode == ConnectivityMode.UnDefined)
					{
						int index = 0;
						int index2 = 0;

						string op = m_btComm.SendAndReceive("AT*AGCM?", BluetoothComm.DefaultReadTimeout)[0];
						index = op.IndexOf("*AGCM:");
						index = index + "*AGCM:".Length;
						index2 = op.Length;
						_connectivityMode = (ConnectivityMode)Convert.ToDecimal(op.Substring(index, index2 - index));
					}
					return _connectivityMode;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read connectivity mode", e);
					// Unlike DiscoverMode, a failed read returns UnDefined instead of throwing and
					// leaves the cache unread, so the next call queries again.
					return ConnectivityMode.UnDefined;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Every value is sent with ",1" appended; the cache updates only after the
                    // write is acknowledged, and failures are swallowed.
                    m_btComm.SendOnlyCheckOK("AT*AGCM=" + ((short)value) + ",1");
					_connectivityMode = value;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not write connectivity mode", e);

				}
			}
		}

		public PairingMode PairingMode
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					if (_pairingMode == PairingMode.UnDefined)
					{
						// ReadAT sends "AT*AGPM?" and returns the text after "*AGPM:", which is
						// converted and cast to the enum.
						string data = ReadAT("AGPM");
						_pairingMode = (PairingMode)Convert.ToDecimal(data);
					}
					return _pairingMode;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read pairing mode", e);
					throw e;

				}

			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Pairing and security writes append ",0", where the discoverability and
                    // connectivity writes append ",1".
                    m_btComm.SendOnlyCheckOK("AT*AGPM=" + ((short)value) + ",0");
					_pairingMode = value;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not write pairing mode", e);

				}
			}
		}

		public SecurityMode SecurityMode
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					if (_securityMode == SecurityMode.UnDefined)
					{
						// Same pattern as PairingMode with the AGSM command; read failures are
						// rethrown.
						string data = ReadAT("AGSM");
						_securityMode = (SecurityMode)Convert.ToDecimal(data);
					}
					return _securityMode;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read security mode", e);
					throw e;

				}

			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    m_btComm.SendOnlyCheckOK("AT*AGSM=" + ((short)value) + ",0");
					_securityMode = value;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not write security mode", e);

				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string GetDeviceName(string bdAddr)
		{
			try
			{
				int index = 0;
				int index2 = 0;
                // The address is appended unchanged and the reply's text after "*AGND:" is
                // returned as the name; any failure gives an empty string.
                string data = m_btComm.SendAndReceive("AT*AGND=" + bdAddr, BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*AGND:");
				index = index + "*AGND:".Length;
				index2 = data.Length;
				return data.Substring(index, index2 - index);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not retrieve the device name", e);
				return "";
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string GetDeviceName(string bdAddr, int mode, int timeout)
		{
			try
			{
				int index = 0;
				int index2 = 0;
                // Same parsing as the one-argument overload, with mode and timeout added as
                // further comma-separated parameters.
                string data = m_btComm.SendAndReceive("AT*AGND=" + bdAddr + "," + mode + "," + timeout, BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*AGND:");
				index = index + "*AGND:".Length;
				index2 = data.Length;
				return data.Substring(index, index2 - index);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not retrieve the device name", e);
				return "";
			}
		}

		/// <summary>
		/// perform a bluetooth device discovery based on given string
		/// </summary>
		/// <param name="inqType">It can be Limited, General, LimitedWithRSSI or GeneralWithRSSI</param>
		/// <param name="inqLength">in seconds</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public int DeviceDiscovery(InquiryType inqType, int inqLength, out DiscoveryField[] field)
		{
			// field stays null on every early return, so callers must check the returned count
			// before using it.
			field = null;
			try
			{
				int index = 0;
				int index2 = 0;
				int nrOfDevices = 0;
				string[] op;

                // The reply timeout is two thousand milliseconds per second of inquiry: a
                // 10-second inquiry waits up to 20000 ms for the result lines.
                op = m_btComm.SendAndReceive("AT*AGDD=" + (short)inqType + "," + inqLength, inqLength * 2000);
                // A null reply means nothing arrived and is reported as zero devices.
                if (op == null)
				{
					return 0;
				}
				try
				{
					// The first line carries the device count after "*AGDD:", for example
					// "*AGDD:2" for two devices; if it does not parse, the comm object is cleared
					// and zero is returned.
					index = op[0].IndexOf("*AGDD:");
					index = index + "*AGDD:".Length;
					index2 = op[0].Length;
					nrOfDevices = Convert.ToInt16(op[0].Substring(index, index2 - index));
				}
				catch (Exception e)
				{
					Console.WriteLine("Could not decode reply {0}: {1}", op[0], e);
					m_btComm.Clear();
					return 0;
				}

				// The reply must hold exactly one line per counted device after the header: with
				// "*AGDD:2" but only two lines in total the check fails, the comm object is
				// cleared and zero is returned.
				if (op.Length - 1 != nrOfDevices)
				{
					m_btComm.Clear();
					return 0;
				}

				// Sized from the checked count; zero devices gives an empty array and a return of
				// 0.
				field = new DiscoveryField[nrOfDevices];

				for (int i = 0; i < nrOfDevices; i++)
				{
					// Each result line is split at commas into address, class of device,
					// name-valid flag, a quoted name and, for RSSI inquiries, a signal strength.
					index = op[i + 1].IndexOf("*AGDDE:");
					index = index + "*AGDDE:".Length;
					index2 = op[i + 1].IndexOf(',', index);
					field[i].bdAddr = op[i + 1].Substring(index, index2 - index);

					index = ++index2;
					index2 = op[i + 1].IndexOf(',', index);
					// ++index2 steps past the comma, so each field starts right after the
					// separator that ended the one before.
					field[i].cod = Convert.ToInt32(op[i + 1].Substring(index, index2 - index));

					index = ++index2;
					index2 = op[i + 1].IndexOf(',', index);
					short devNameValid = Convert.ToInt16(op[i + 1].Substring(index, index2 - index));
					// Convert.ToBoolean maps any nonzero flag to true and 0 to false.
					field[i].deviceNameValid = Convert.ToBoolean(devNameValid);

					// Skips both the comma and the opening quote of the name.
					index = ++index2 + 1;

					// Limited and General (values 1 and 2) carry no RSSI, so the name runs to the
					// line's last character, the closing quote, which is excluded.
					if (inqType < InquiryType.LimitedWithRSSI)
					{
						index2 = op[i + 1].Length - 1;
						// For a line ending in ,1,"Dev" this yields Dev, and rssi keeps its
						// default 0.
						field[i].deviceName = op[i + 1].Substring(index, index2 - index);
					}
					else
					{
						// With RSSI the name ends one character before the next comma, which drops
						// the closing quote.
						index2 = op[i + 1].IndexOf(',', index) - 1;
						field[i].deviceName = op[i + 1].Substring(index, index2 - index);

						// ++index2 moves from the quote to the comma and +1 past it, so for
						// ,1,"Dev",-60 the name is Dev and rssi is -60.
						index = ++index2 + 1;
						index2 = op[i + 1].Length;
						field[i].rssi = Convert.ToInt16(op[i + 1].Substring(index, index2 - index));
					}
				}

				return nrOfDevices;
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not discovery any devices", e);
				// Errors after the count check, such as a malformed result line, are traced and
				// rethrown, leaving field partly filled.
				throw e;

			}

		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string Inquiry(InquiryType inquiryType, Int32 inquiryLength, Int32 maxResponses)
		{
			try
			{
				int index = 0;
				int index2 = 0;
                // Sends type, length and maximum responses as numbers and returns the raw text
                // after "*AGI:" unparsed; errors give an empty string.
                string data = m_btComm.SendAndReceive("AT*AGI=" + (short)inquiryType + "," + inquiryLength + "," + maxResponses, BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*AGI:");
				index = index + "*AGI:".Length;
				index2 = data.Length;
				return data.Substring(index, index2 - index);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not inquiry", e);
				return "";
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private BondStatus GetBondStatus(string bdAddr)
		{
			try
			{
				int index = 0;
				int index2 = 0;
                string data = m_btComm.SendAndReceive("AT*AGB=" + bdAddr, BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*AGB:");
				index = index + "*AGB:".Length;
				index2 = data.Length;
				// The text after "*AGB:" is cast to BondStatus; any failure, including a
				// non-numeric reply, yields BondStatus.UnDefined.
				return (BondStatus)Convert.ToDecimal(data.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not get bond status", e);
				return BondStatus.UnDefined;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private BondStatus GetBondStatus(string bdAddr, int mode)
		{
			// Mode 1 is turned down locally with UnDefined and nothing is sent.
			if (mode == 1)
			{
				m_Trace.TraceInformation("Mode not supported");
				return BondStatus.UnDefined;
			}
			try
			{
				int index = 0;
				int index2 = 0;
                string data = m_btComm.SendAndReceive("AT*AGB=" + bdAddr + "," + mode, BluetoothComm.DefaultReadTimeout)[0];
				// This overload does not look for the "*AGB:" marker; everything after the first
				// comma is taken as the status.
				index = data.IndexOf(',');
				index++;
				index2 = data.Length;
				return (BondStatus)Convert.ToDecimal(data.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not get bond status", e);
				return BondStatus.UnDefined;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void UnBond(string bdAddr)
		{
			try
			{
				// Sends the un-bond command for one address; failures are only traced.
				m_btComm.SendOnlyCheckOK("AT*AGUB=" + bdAddr);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not un-bond", e);

			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void QueryBondedDevices()
		{
			try
			{
				string opCode = m_btComm.SendAndReceive("AT*AGBD?", BluetoothComm.DefaultReadTimeout)[0];
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read bonded devices", e);


			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void QueryBondedDevices(int mode)
		{
			try
			{
				string opCode = m_btComm.SendAndReceive("AT*AGBD=" + mode, BluetoothComm.DefaultReadTimeout)[0];
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read bonded devices", e);

			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void ClearBondings()
		{
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void UserConfirmation(string bdAddr, bool accept)
		{
			try
			{
				// Convert.ToDecimal turns accept into 1 or 0, so accepting sends
				// "AT*AGUC=<addr>,1".
				string txStr = "AT*AGUC=" + bdAddr + "," + Convert.ToDecimal(accept);
				string opCode = m_btComm.SendAndReceive(txStr, BluetoothComm.DefaultReadTimeout)[0];
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not set user configuration", e);

			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void UserPasskeyEntry(string bdAddr, bool accept, int passkey)
		{
			try
			{
				// Same 1 or 0 flag, followed by the passkey as a decimal number.
				string txStr = "AT*AGUPE=" + bdAddr + "," + Convert.ToDecimal(accept) + "," + passkey;
				string opCode = m_btComm.SendAndReceive(txStr, BluetoothComm.DefaultReadTimeout)[0];
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not set user passkey entry", e);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string GetLocalName()
		{
			// The name comes back quoted after "*AGLN:"; the search for the closing quote starts
			// at 2 to skip the opening one, so for "Scan" in quotes it finds index 5 and returns
			// the four characters Scan.
			string local = ReadAT("AGLN");
			int n = local.IndexOf('"', 2);
			return local.Substring(1, n - 1);
		}

		public String LocalName
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// An empty cache triggers a device read; exceptions from GetLocalName are
					// traced and rethrown.
					if (localName == "")
					{
						localName = GetLocalName();
					}
					return localName;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read local name", e);
					throw e;

				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					// The current name is read first so that assigning an unchanged value sends
					// nothing.
					if (localName == "")
					{
						localName = GetLocalName();
					}
					if (value == localName)
					{
						return;
					}

					string lName = value;
					// Names longer than 31 characters are cut to their first 31 before sending,
					// and the cache stores the cut form, so a 40-character value is kept as its
					// first 31 characters.
					if (lName.Length > 31)
					{
						lName = lName.Substring(0, 31);
					}
                    // Sent in quotes with ",1"; the cache changes only if the write is
                    // acknowledged, and any failure, including the initial read, is swallowed.
                    m_btComm.SendOnlyCheckOK("AT*AGLN=\"" + lName + "\",1");
					localName = lName;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set local name", e);

				}
			}
		}

		public String PinCode
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					if (pinCode == "")
					{
						// The raw text after "*AGFP:" is cached as returned, with no quote
						// stripping as LocalName does.
						pinCode = ReadAT("AGFP");
					}
					return pinCode;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read local name", e);
					throw e;

				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					string lPin = value;
                    // The value is wrapped in quotes with ",1" appended and cached unchanged after
                    // an acknowledged write.
                    m_btComm.SendOnlyCheckOK("AT*AGFP=\"" + lPin + "\",1");
					pinCode = lPin;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set Pin Code", e);

				}
			}
		}

		public Int32 LocalCOD
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// -1 means unread; the AGLC reply is parsed as a decimal integer and cached.
					if (localCOD == -1)
					{
						String userCOD = ReadAT("AGLC");
						localCOD = Convert.ToInt32(userCOD);
					}
					return localCOD;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read local cod", e);
					throw e;

				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Sent as a decimal number followed by ",1"; the cache follows only after
                    // acknowledgement.
                    m_btComm.SendOnlyCheckOK("AT*AGLC=" + value.ToString() + ",1");
					localCOD = value;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set local cod", e);
				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private Int16 GetServiceStatus(string service)
		{
			return -1;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void SetServiceStatus(string service, bool enabled)
		{
		}

		private Int16 MasterSlaveRolePolicy
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Same -1 caching as LocalCOD, using the AGMSP reply.
					if (-1 == masterSlaveRolePolicy)
					{
						String userCOD = ReadAT("AGMSP");
						masterSlaveRolePolicy = Convert.ToInt16(userCOD);
					}
					return masterSlaveRolePolicy;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read master slave role policy", e);
					throw e;

				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					// Only 0 and 1 are written; any other value is ignored without a trace message
					// and the cache stays as it was.
					if (value == 0 || value == 1)
					{
                        m_btComm.SendOnlyCheckOK("AT*AGMSP=" + value + ",1");
						masterSlaveRolePolicy = value;
					}

				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read master slave role policy", e);
				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private short GetRssi(string bdAddr)
		{
			try
			{
				int index = 0;
				int index2 = 0;
                // Returns the signed number after "*AGRSS:"; -1 stands for any failure, so it
                // cannot be told apart from a reported -1.
                string data = m_btComm.SendAndReceive("AT*AGRSS=" + bdAddr, BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*AGRSS:");
				index = index + "*AGRSS:".Length;
				index2 = data.Length;
				return Convert.ToInt16(data.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read RSSI", e);
				return -1;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private short GetLinkQuality(string bdAddr)
		{
			try
			{
				int index = 0;
				int index2 = 0;
                // Same parsing for link quality after "*AGLQ:", with -1 again meaning failure.
                string data = m_btComm.SendAndReceive("AT*AGLQ=" + bdAddr, BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*AGLQ:");
				index = index + "*AGLQ:".Length;
				index2 = data.Length;
				return Convert.ToInt16(data.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read link quality", e);
				return -1;
			}
		}

		private LowEnergyMode LowEnergyMode
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Not cached: every read queries AGLE, and a failure returns Disabled rather
					// than throwing.
					String data = ReadAT("AGLE");
					return (LowEnergyMode)Convert.ToDecimal(data);
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read low energy mode", e);
					return LowEnergyMode.Disabled;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // The written value is not mirrored in any field, so the next read asks the
                    // device again.
                    m_btComm.SendOnlyCheckOK("AT*AGLE=" + (short)value + ",1");
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not write low energy mode", e);

				}
			}
		}

		private char[] LowEnergyAdvertiseData
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Returns the reply text as characters, unchanged; null on failure.
					String data = ReadAT("AGAD");
					return data.ToCharArray();
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read low energy advertise data", e);
					return null;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // The characters are joined back into one string and sent with ",0".
                    m_btComm.SendOnlyCheckOK("AT*AGAD=" + new String(value) + ",0");
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not write low energy advertise data", e);

				}
			}
		}

		private char[] LowEnergyScanResponseData
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Same as the advertise data, through the AGSD command.
					String data = ReadAT("AGSD");
					return data.ToCharArray();
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read low energy scan response data", e);
					return null;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    m_btComm.SendOnlyCheckOK("AT*AGSD=" + new String(value) + ",0");
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not write low energy scan response data", e);

				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private Int16 RSSIServiceStatus(string bdAddr, ServiceSearchProfile profile, Int32 index3)
		{
			try
			{
				int index = 0;
				int index2 = 0;
                // Sends address, profile number and index, and returns the number after "*ARSS:",
                // or 0 on failure.
                string data = m_btComm.SendAndReceive("AT*ARSS=" + bdAddr + "," + (short)profile + "," + index3, BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*ARSS:");
				index = index + "*ARSS:".Length;
				index2 = data.Length;
				return Convert.ToInt16(data.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read low energy scan response data", e);
				return 0;
			}
		}

		public DataMode DataMode
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Cached like the other mode properties; the reply is parsed after "*ADDM:".
					if (_dataMode == DataMode.UnDefined)
					{
						int index = 0;
						int index2 = 0;

						string op = m_btComm.SendAndReceive("AT*ADDM?", BluetoothComm.DefaultReadTimeout)[0];
						index = op.IndexOf("*ADDM:");
						index = index + "*ADDM:".Length;
						index2 = op.Length;
						_dataMode = (DataMode)Convert.ToDecimal(op.Substring(index, index2 - index));

					}
					return _dataMode;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read data mode", e);
					throw e;

				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // The mode is written with ",0" and then the bare AT*ADDM command is sent;
                    // both must be acknowledged before the cache changes, and SetOperationMode
                    // uses this setter for every move into a different data mode.
                    m_btComm.SendOnlyCheckOK("AT*ADDM=" + ((short)value) + ",0");
                    m_btComm.SendOnlyCheckOK("AT*ADDM");
					_dataMode = value;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not write data mode", e);

				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private Int16 ConnectSerialServicesDataMode(string bdAddr, ServiceSearchProfile profile, Int16 serverChannel, bool flag)
		{
			int index = 0;
			int index2 = 0;
			try
			{
                // flag is sent as 1 or 0; the number after "*ADCP:" is returned, and 0 is returned
                // on failure.
                string data = m_btComm.SendAndReceive("AT*ADCP=" + bdAddr + "," + (short)profile + "," + serverChannel + "," + Convert.ToDecimal(flag), BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*ADCP:");
				index = index + "*ADCP:".Length;
				index2 = data.Length;
				return Convert.ToInt16(data.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not connect to serial service data mode", e);
				return 0;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void CloseSerialConnectionDataMode(Int16 connectionHandle)
		{
			try
			{
                // Sends the handle as a decimal number; failures are only traced.
                m_btComm.SendOnlyCheckOK("AT*ADCC=" + connectionHandle);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not close serial connection data mode", e);

			}
		}

		public ServerClientProfile DefaultClientProfile
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					int index = 0;
					int index2 = 0;
					// Not cached; a failed read returns SPP instead of throwing.
					string data = m_btComm.SendAndReceive("AT*ADDCP?", BluetoothComm.DefaultReadTimeout)[0];
					index = data.IndexOf("*ADDCP:");
					index = index + "*ADDCP:".Length;
					index2 = data.Length;
					return (ServerClientProfile)Convert.ToDecimal(data.Substring(index, index2 - index));
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read default client profile", e);
					return ServerClientProfile.SPP;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Written with ",0" and not cached.
                    m_btComm.SendOnlyCheckOK("AT*ADDCP=" + ((short)value) + ",0");
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set default client profile", e);

				}
			}
		}

		public ServerClientProfile DefaultServerProfile
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					int index = 0;
					int index2 = 0;
                    string data = m_btComm.SendAndReceive("AT*ADDSP?", BluetoothComm.DefaultReadTimeout)[0];
					index = data.IndexOf("*ADDSP:");
					index = index + "*ADDSP:".Length;
					index2 = data.Length;
					string result = data.Substring(index, index2 - index);
					return (ServerClientProfile)Convert.ToDecimal(result);
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read default server profile", e);
					return ServerClientProfile.SPP;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					// SerialPortBTClassic is never written; assigning it does nothing, and other
					// values are sent with ",1".
					if (value != ServerClientProfile.SerialPortBTClassic)
					{
                        m_btComm.SendOnlyCheckOK("AT*ADDSP=" + ((short)value) + ",1");
					}
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set default server profile", e);

				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string GetServiceName(ServiceNameProfile profile)
		{
			try
			{
				int index = 0;
				int index2 = 0;
                // Returns the text after "*ADRSN:" unchanged, or an empty string on failure.
                string data = m_btComm.SendAndReceive("AT*ADRSN=" + (short)profile, BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*ADRSN:");
				index = index + "*ADRSN:".Length;
				index2 = data.Length;
				return data.Substring(index, index2 - index);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read service name", e);
				return "";
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void SetServiceName(ServiceNameProfile profile, string name)
		{
			try
			{
				// Names are cut to 15 characters and sent unquoted between the profile number and
				// ",0".
				if (name.Length > 15)
				{
					name = name.Substring(0, 15);
				}
				string txStr = "AT*ADWSN=" + (short)profile + "," + name + ",0";
                m_btComm.SendOnlyCheckOK(txStr);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not write service name", e);

			}
		}

		private Int16 MaxNoOfRemotePeers
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				return -1;
			}
		}

		public Int16 NoOfRemotePeers
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// -1 means unread; the ADNRP reply is parsed once and cached.
					if (-1 == noOfRemotePeers)
					{
						String data = ReadAT("ADNRP");
						noOfRemotePeers = Convert.ToInt16(data);
					}
					return noOfRemotePeers;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read no of remote peers", e);
					throw e;

				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Written with ",0"; the cache follows only after acknowledgement.
                    m_btComm.SendOnlyCheckOK("AT*ADNRP=" + value + ",0");
					noOfRemotePeers = value;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set no of remote peers", e);

				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void ReadDefaultRemotePeer(short peerId, out string bdAddr, out short connectScheme, out short updateRemotePeerOnIncoming, out string deviceName)
		{
			// Outputs are preset so a failed read leaves empty strings and zeros, or whatever
			// fields were parsed before the failure.
			bdAddr = "";
			connectScheme = 0;
			updateRemotePeerOnIncoming = 0;
			deviceName = "";

			try
			{
				int index = 0;
				int index2 = 0;
                string data = m_btComm.SendAndReceive("AT*ADRDRP=" + peerId, BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*ADRDRP:");
				index = index + "*ADRDRP:".Length;
				// Fields after "*ADRDRP:" are address, connect scheme, update flag and name,
				// separated by commas; the name takes the rest of the line as sent, quotes
				// included.
				index2 = data.IndexOf(',', index);
				bdAddr = data.Substring(index, index2 - index);

				index = ++index2;
				index2 = data.IndexOf(',', index);
				connectScheme = Convert.ToInt16(data.Substring(index, index2 - index));

				index = ++index2;
				index2 = data.IndexOf(',', index);
				updateRemotePeerOnIncoming = Convert.ToInt16(data.Substring(index, index2 - index));

				index = ++index2;
				index2 = data.Length;
				deviceName = data.Substring(index, index2 - index);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read default remote peer", e);

			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void WriteDefaultRemotePeer(short peerId, string bdAddr, short connectScheme, short updateRemotePeerOnIncoming, string deviceName)
		{
			try
			{
				// Names over 32 characters are cut to 32; only the name is quoted in the command,
				// and ",1" ends it.
				if (deviceName.Length > 32)
				{
					deviceName = deviceName.Substring(0, 32);
				}
				string txStr = "AT*ADWDRP=" + peerId + "," + bdAddr + "," + connectScheme + "," + updateRemotePeerOnIncoming + ",\"" + deviceName + "\",1";
                m_btComm.SendOnlyCheckOK(txStr);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not set default remote peer", e);

			}
		}

		public Int16 InactivityTick
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				return 0;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
			}
		}



		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void ReadWirelessMultidropConfig(out Int16 enabled, out Int16 autoForward)
		{
			// Both outputs start at 0 and stay there if the query or parsing fails.
			enabled = 0;
			autoForward = 0;

			try
			{
				int index = 0;
				int index2 = 0;
                string data = m_btComm.SendAndReceive("AT*ADWM?", BluetoothComm.DefaultReadTimeout)[0];
				index = data.IndexOf("*ADWM:");
				index = index + "*ADWM:".Length;
				// Two fields: the value before the comma is enabled and the rest autoForward, so
				// "*ADWM:1,0" gives 1 and 0.
				index2 = data.IndexOf(',', index);
				enabled = Convert.ToInt16(data.Substring(index, index2 - index));

				index = ++index2;
				index2 = data.Length;
				autoForward = Convert.ToInt16(data.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read wireless multidrop config", e);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void WriteWirelessMultidropConfig(short enabled, short autoForward)
		{
			try
			{
                // Sends both values followed by ",1"; failures are only traced.
                string txStr = "AT*ADWM=" + enabled + "," + autoForward + ",1";
                m_btComm.SendOnlyCheckOK(txStr);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not set wireless multidrop config", e);
			}
		}

		public Int16 IPhoneEnable
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Same -1 caching, using the ADIPE reply.
					if (-1 == iPhoneEnable)
					{
						String data = ReadAT("ADIPE");
						iPhoneEnable = Convert.ToInt16(data);
					}
					return iPhoneEnable;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read iphone enabled parameter", e);
					throw e;

				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Written with ",0"; the cache follows only after acknowledgement.
                    m_btComm.SendOnlyCheckOK("AT*ADIPE=" + value + ",0");
					iPhoneEnable = value;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set iphone enabled parameter", e);

				}
			}
		}

		public byte[] AndroidSetting
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Each character is copied as its two in-memory UTF-16 bytes, so a
					// 32-character reply becomes a 64-byte array in the machine's byte order.
					String data = ReadAT("ADUUID");
					char[] chars = data.ToCharArray();
					var bytes = new byte[chars.Length * sizeof(char)];
					System.Buffer.BlockCopy(chars, 0, bytes, 0, bytes.Length);
					return bytes;
				}
				catch (Exception e)
				{
					// Failures are logged as a warning with event id 1 and return null.
					m_Trace.TraceEvent(System.Diagnostics.TraceEventType.Warning, 1, "Could not read android setting", e);
					return null;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					// The setter reverses the getter: every two bytes become one character, so 64
					// bytes give a 32-character string, sent with ",1".
					char[] chars = new char[value.Length / 2];
					System.Buffer.BlockCopy(value, 0, chars, 0, value.Length);
                    m_btComm.SendOnlyCheckOK("AT*ADUUID=" + new String(chars) + ",1");
				}
				catch (Exception e)
				{
					m_Trace.TraceEvent(System.Diagnostics.TraceEventType.Warning, 1, "Could not set android setting", e);

				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string ReadAT(string name)
		{
			// For "AGPM" this builds "AT*AGPM?" and expects "*AGPM:"; the first reply line is cut
			// after that marker, so "*AGPM:2" returns "2". Exceptions are left to the caller.
			string command = string.Format("AT*{0}?", name);
			string response = string.Format("*{0}:", name);

			int index = 0;
			int index2 = 0;
            string data = m_btComm.SendAndReceive(command, BluetoothComm.DefaultReadTimeout)[0];
			index = data.IndexOf(response);
			index = index + response.Length;
			index2 = data.Length;
			return data.Substring(index, index2 - index);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void ReadDeviceIdentifierRecord(out Int16 vendorId, out Int16 vendorIdSource, out Int16 productId, out Int16 version)
		{
			vendorId = 0;
			vendorIdSource = 0;
			productId = 0;
			version = 0;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void WriteDeviceIdendifierRecord(Int16 vendorId, Int16 vendorIdSource, Int16 productId, Int16 version)
		{
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void ReadGATTDeviceInfoService(out string manufacturer, out string modelNr, out string fwRevision, out string swRevision)
		{
			manufacturer = "";
			modelNr = "";
			fwRevision = "";
			swRevision = "";

		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void WriteGATTDeviceInfoService(string manufacturer, string modelNr, string fwRevision, string swRevision)
		{
			try
			{
				// The four strings are sent unquoted and comma-separated, followed by ",0".
				string txStr = "AT*ADDIS=" + manufacturer + "," + modelNr + "," + fwRevision + "," +
								swRevision + ",0";
                m_btComm.SendOnlyCheckOK(txStr);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not set GATT device info service", e);

			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public string ReadDeviceAddress()
		{
			string devAddr = "";

			try
			{
                string op = m_btComm.SendAndReceive("AT*AILBA?",BluetoothComm.DefaultReadTimeout)[0];
				// Exactly 12 characters after "*AILBA:" are taken as the address; a shorter
				// remainder throws, which is traced and yields an empty string.
				devAddr = op.Substring(op.IndexOf("*AILBA:") + "*AILBA:".Length, 12);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read device address", e);

			}

			return devAddr;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public VersionInfo ReadVersion()
		{
			VersionInfo devVersion = new VersionInfo();
			int index = 0;
			int index2 = 0;

			try
			{
                string op = m_btComm.SendAndReceive("AT*AILVI?", BluetoothComm.DefaultReadTimeout)[0];
				index = op.IndexOf("*AILVI:", index);
				// The +1 skips the opening quote of the first field, and each Substring length
				// subtracts one to drop the closing quote before the comma.
				index = index + "*AILVI:".Length + 1;
				index2 = op.IndexOf(',', index);
				devVersion.manufacturer = op.Substring(index, index2 - index - 1);

				// ++index2 steps over the comma and +1 over the next opening quote.
				index = ++index2 + 1;
				index2 = op.IndexOf(',', index);

				// The software version runs to the second comma after its start, so its text keeps
				// one embedded comma.
				index2 = op.IndexOf(',', ++index2);
				devVersion.swVer = op.Substring(index, index2 - index - 1);

				index = ++index2 + 1;
				index2 = op.IndexOf(',', index);
				devVersion.hostStackSwVer = op.Substring(index, index2 - index - 1);

				index = ++index2 + 1;
				index2 = op.IndexOf(',', index);
				devVersion.linkManagerSwVer = op.Substring(index, index2 - index - 1);

				index = ++index2 + 1;
				index2 = op.IndexOf('"', index);
				// The last field ends at the next quote rather than a comma.
				devVersion.bluetoothHwManufacturer = op.Substring(index, index2 - index);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read version", e);

			}

			return devVersion;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private TypeInfo GetTypeInfo()
		{
			TypeInfo typeInfo = new TypeInfo();
			int index = 0;
			int index2 = 0;
			try
			{
                // The reply is "*AILTI:major,minor"; for "*AILTI:1,2" majorId becomes
                // Bluetooth_SPA and minorId OEMSPA331.
                string op = m_btComm.SendAndReceive("AT*AILTI?", BluetoothComm.DefaultReadTimeout)[0];
				index = op.IndexOf("*AILTI:", index);
				index = index + "*AILTI:".Length;
				index2 = op.IndexOf(',', index);
				typeInfo.majorId = (TypeInfoMajorId)Convert.ToDecimal(op.Substring(index, index2 - index));
				index = index2 = index2 + 1;
				index2 = op.Length;
				typeInfo.minorId = (TypeInfoMinorId)Convert.ToDecimal(op.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read type", e);
				// Rethrown so ReadTypeInfo and TestConnection can report failure.
				throw e;
			}
			return typeInfo;
		}

		private RS232Settings RS232Settings
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				RS232Settings ret = new RS232Settings();
				try
				{
					// Five comma-separated fields (baud rate, data bits, stop bits, parity, flow
					// control) are each cast to their enum; from the first failing field on, the
					// struct keeps its default values.
					string op = ReadAT("AMRS");
					index2 = op.IndexOf(',', index);
					ret.baudRate = (BaudRate)Convert.ToDecimal(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.dataBits = (DataBits)Convert.ToDecimal(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.stopBits = (StopBits)Convert.ToDecimal(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.parity = (Parity)Convert.ToDecimal(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.Length;
					ret.flowControl = (FlowControl)Convert.ToDecimal(op.Substring(index, index2 - index));
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read RS232 settings", e);

				}
				return ret;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Writes the five values as numbers followed by ",1,0"; nothing is cached.
                    m_btComm.SendOnlyCheckOK("AT*AMRS=" + (short)value.baudRate + "," + (short)value.dataBits + "," + (short)value.stopBits + "," +
                                       (short)value.parity + "," + (short)value.flowControl + ",1,0");
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set RS232 settings", e);

				}
			}
		}

		private InterfaceType SerialInterfaceType
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				InterfaceType ret = new InterfaceType();
				try
				{
					// Only the first comma-separated field is read into serialInterfaceType; on
					// failure the default struct is returned.
					string op = ReadAT("AMSIT");
					index2 = op.IndexOf(',', index);
					ret.serialInterfaceType = (SerialInterfaceType)Convert.ToDecimal(op.Substring(index, index2 - index));
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read serial interface type", e);

				}
				return ret;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Both struct fields are sent as numbers, so storeInStartupDatabase sends 0
                    // for TEMP_SETTINGS or 1 for STORE_SETTINGS.
                    m_btComm.SendOnlyCheckOK("AT*AMSIT=" + (short)value.serialInterfaceType + "," + (short)value.storeInStartupDatabase);
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set serial interface type", e);
				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private Favorites GetFavorites()
		{
			return new Favorites();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void SetCfavorites(Favorites favorites)
		{
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void Call(string address)
		{
		}

		public bool AllowConfigOverBluetooth
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				try
				{
                    string op = m_btComm.SendAndReceive("AT*ACCB?", BluetoothComm.DefaultReadTimeout)[0];
					index = op.IndexOf("*ACCB:", index);
					index = index + "*ACCB:".Length;
					index2 = op.Length;
					// Any nonzero value reads as true; read failures are rethrown.
					return Convert.ToBoolean(Convert.ToInt16(op.Substring(index, index2 - index)));
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read allow config over bluetooth", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Sends 1 for true and 0 for false, followed by ",0".
                    m_btComm.SendOnlyCheckOK("AT*ACCB=" + Convert.ToDecimal(value) + ",0");

				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set allow config over bluetooth", e);

				}
			}
		}

		public PowerSaveMode PowerSaveMode
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Cached like the other mode properties, using the AMPM reply.
					if (_powerSaveMode == PowerSaveMode.UnDefined)
					{
						string data = ReadAT("AMPM");
						_powerSaveMode = (PowerSaveMode)Convert.ToDecimal(data);
					}
					return _powerSaveMode;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read power save mode", e);
					throw e;
				}

			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					// OnlineMode32MHz is never written and leaves the cache unchanged; other
					// values go out with ",1".
					if (value != PowerSaveMode.OnlineMode32MHz)
					{
                        m_btComm.SendOnlyCheckOK("AT*AMPM=" + (short)value + ",1");
						_powerSaveMode = value;
					}
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set power save mode", e);
				}
			}
		}

		public Int16 MaxOutputPower
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					if (-1 == maxOutputPower)
					{
						int index = 0;
						int index2 = 0;
                        string data = m_btComm.SendAndReceive("AT*AMMP?", BluetoothComm.DefaultReadTimeout)[0];
						index = data.IndexOf("*AMMP:", index);
						index = index + "*AMMP:".Length;
						index2 = data.Length;
						maxOutputPower = Convert.ToInt16(data.Substring(index, index2 - index));
					}
					return maxOutputPower;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read max output power", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					short val = value;
					// Clamps to 0..255 before sending: 300 is sent as 255 and -5 as 0, and the
					// clamped value is what gets cached.
					if (val > 255)
					{
						val = 255;
					}
					if (val < 0)
					{
						val = 0;
					}
                    m_btComm.SendOnlyCheckOK("AT*AMMP=" + val.ToString() + ",1");
					maxOutputPower = val;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set max output power", e);

				}
			}
		}

		public EscSequenceTiming EscSequenceTiming
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				EscSequenceTiming ret = new EscSequenceTiming();
				try
				{
					string op = ReadAT("AMET");
					// Two fields, minimum time before and minimum time after; the read is not
					// cached and failures are rethrown.
					index2 = op.IndexOf(',', index);
					ret.minBeforeTime = Convert.ToInt16(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.Length;
					ret.minAfterTime = Convert.ToInt16(op.Substring(index, index2 - index));
					return ret;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read esc sequence timing", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    // Sends both times followed by ",0".
                    m_btComm.SendOnlyCheckOK("AT*AMET=" + value.minBeforeTime + "," + value.minAfterTime + ",0");
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set esc sequence timing", e);
				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void GetButtonOperationMode(Int16 button, out Int16 operationMode, out Int16 parameter)
		{
			operationMode = 0;
			parameter = 0;
			int index = 0;
			int index2 = 0;

			try
			{
				// Parses "*AMBOR:mode,param"; both outputs stay 0 on failure.
				string str = m_btComm.SendAndReceive("AT*AMBOR=" + button, BluetoothComm.DefaultReadTimeout)[0];

				index = str.IndexOf("*AMBOR:", index);
				index = index + "*AMBOR:".Length;
				index2 = str.IndexOf(',', index);
				operationMode = Convert.ToInt16(str.Substring(index, index2 - index));

				index = index2 = index2 + 1;
				index2 = str.Length;
				parameter = Convert.ToInt16(str.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read button operation mode", e);

			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void SetButtonOperationMode(Int16 button, Int16 operationMode, Int16 parameter)
		{
			try
			{
                // Sends button, mode and parameter followed by ",0".
                m_btComm.SendOnlyCheckOK("AT*AMBOR=" + button + "," + operationMode + "," + parameter + ",0");
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not set button operation mode", e);
			}
		}

		private LEDOperationMode LEDOperationMode
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				LEDOperationMode ret = new LEDOperationMode();
				try
				{
					// Two fields, operation mode and general parameter; not cached, failures
					// rethrown.
					string op = ReadAT("AMLO");
					index2 = op.IndexOf(',', index);
					ret.operationMode = Convert.ToInt16(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.Length;
					ret.generalParam = Convert.ToInt16(op.Substring(index, index2 - index));
					return ret;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read LED operation mode", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    m_btComm.SendOnlyCheckOK("AT*AMLO=" + value.operationMode + "," + value.generalParam + ",0");
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set LED operation mode", e);
				}
			}
		}




		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void StoreFactorySetings()
		{
            /*
			 STORE FACTORY SETTINGS
			 This command overrides all stored settings in flash memory and restores the factory settings. Factory settings become effective after the next restart of the module.
			 Response when successful: * (asterisk).
			 Response when not successful: 3 (ERROR)
			 Bluetooth® specific command
			 */
			try
			{
                // Failures are only traced.
                m_btComm.SendOnlyCheckOK("AT*AMSF");
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not store factory settings", e);

			}
		}

		public WatchdogSettings WatchdogSettings
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				WatchdogSettings ret = new WatchdogSettings();
				try
				{
					// Five fields in the order write timeout, inactivity timeout, connect timeout,
					// disconnect reset and reset; the setter sends them back in the same order
					// with ",0".
					string op = ReadAT("AMWS");
					index2 = op.IndexOf(',', index);
					ret.btWriteTimeout = Convert.ToInt16(op.Substring(index, index2 - index));


					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.btInactivityTimeout = Convert.ToInt16(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.btConnectTimeout = Convert.ToInt16(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.btDisconnectReset = Convert.ToInt16(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.Length;
					ret.reset = Convert.ToInt16(op.Substring(index, index2 - index));
					return ret;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read watchdog settings", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					string txStr = "AT*AMWS=" + value.btWriteTimeout + "," +
						value.btInactivityTimeout + "," + value.btConnectTimeout + "," +
						value.btDisconnectReset + "," + value.reset + ",0";
                    m_btComm.SendOnlyCheckOK(txStr);
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set watchdog settings", e);
				}
			}
		}

		public DTRDSRSettings DTRDSRSettings
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				DTRDSRSettings ret = new DTRDSRSettings();
				try
				{
					// Two fields, DTR then DSR configuration; the setter writes them in that order
					// with ",0".
					string op = ReadAT("AMDS");
					index2 = op.IndexOf(',', index);
					ret.dtrCfg = Convert.ToInt16(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.Length;
					ret.dsrCfg = Convert.ToInt16(op.Substring(index, index2 - index));
					return ret;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read DTR DSR settings", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					string txStr = "AT*AMDS=" + value.dtrCfg + "," + value.dsrCfg + ",0";
                    m_btComm.SendOnlyCheckOK(txStr);
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set DTR DSR settings", e);

				}
			}
		}

		private DTRDSRSettings DTRDSRSettingsLowEnergy
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				DTRDSRSettings ret = new DTRDSRSettings();
				try
				{
					// Same layout as DTRDSRSettings, read and written through the AMDS2 command.
					string op = ReadAT("AMDS2");
					index2 = op.IndexOf(',', index);
					ret.dtrCfg = Convert.ToInt16(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.Length;
					ret.dsrCfg = Convert.ToInt16(op.Substring(index, index2 - index));
					return ret;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read DTR DSR Low Energy settings", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					string txStr = "AT*AMDS2=" + value.dtrCfg + "," + value.dsrCfg + ",0";
                    m_btComm.SendOnlyCheckOK(txStr);
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set DTR DSR Low Energy settings", e);

				}
			}
		}

		private Int16 PowerSaveFeatureLowEnergy
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				try
				{
					// Same -1 caching, using the AMPSF reply.
					if (-1 == powerSaveFeatureLowEnergy)
					{
						string data = ReadAT("AMPSF");
						powerSaveFeatureLowEnergy = Convert.ToInt16(data);
					}
					return powerSaveFeatureLowEnergy;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read power save feature low energy", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
                    m_btComm.SendOnlyCheckOK("AT*AMPSF=" + value.ToString() + ",0");
					powerSaveFeatureLowEnergy = value;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set power save feature low energy", e);

				}
			}
		}

		public LinkPolicy LinkPolicy
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				LinkPolicy ret = new LinkPolicy();
				try
				{
					// Two fields, policy then parameter; the setter writes them in that order with
					// ",0".
					string op = ReadAT("AMLP");
					index2 = op.IndexOf(',', index);

					ret.linkPolicy = Convert.ToInt16(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.Length;
					ret.parameter = Convert.ToInt16(op.Substring(index, index2 - index));

					return ret;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read link policy", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					string txStr = "AT*AMLP=" + value.linkPolicy + "," + value.parameter + ",0";
                    m_btComm.SendOnlyCheckOK(txStr);
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set link policy", e);

				}
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public Int16 ReadFeatureMask(Int16 featureMaskId)
		{
			int index = 0;
			int index2 = 0;
			try
			{
                string op = m_btComm.SendAndReceive("AT*AMRFM=" + featureMaskId, BluetoothComm.DefaultReadTimeout)[0];
				index = op.IndexOf("*AMRFM:", index);
				index = index + "*AMRFM:".Length;

				// The reply holds two fields; the first is parsed, so it must be numeric, but only
				// the second is returned.
				index2 = op.IndexOf(',', index);
				Int16 firstParam = Convert.ToInt16(op.Substring(index, index2 - index));

				index = index2 = index2 + 1;
				index2 = op.Length;

				return Convert.ToInt16(op.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read feature mask", e);
				throw e;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void WriteFeatureMask(Int16 featureMaskId, Int16 featureMask)
		{
			try
			{
				// Sends id and mask followed by ",0"; failures are only traced.
				string txStr = "AT*AMWFM=" + featureMaskId + "," + featureMask + ",0";
                m_btComm.SendOnlyCheckOK(txStr);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not set feature mask", e);
			}
		}

		public ChannelMap ChannelMap
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				ChannelMap ret = new ChannelMap();
				try
				{
					string op = ReadAT("AMCM");
					index2 = op.IndexOf(',', index);
					// The first four fields are parsed as Int32 and the last as Int16; the setter
					// writes all five back in the same order with ",0".
					ret.channel0to15 = Convert.ToInt32(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.channel16to31 = Convert.ToInt32(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.channel32to47 = Convert.ToInt32(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.channel48to63 = Convert.ToInt32(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.Length;
					ret.channel64to78 = Convert.ToInt16(op.Substring(index, index2 - index));
					return ret;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read channel map", e);
					throw e;
				}
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			set
			{
				try
				{
					string txStr = "AT*AMCM=" + value.channel0to15 + "," + value.channel16to31 + "," +
						value.channel32to47 + "," + value.channel48to63 + "," + value.channel64to78 + ",0";
                    m_btComm.SendOnlyCheckOK(txStr);
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not set feature mask", e);

				}
			}
		}

		public ChannelMap DynamicChannelMap
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get
			{
				int index = 0;
				int index2 = 0;
				ChannelMap ret = new ChannelMap();
				try
				{
					string op = ReadAT("AMCM");
					index2 = op.IndexOf(',', index);
					ret.channel0to15 = Convert.ToInt32(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.channel16to31 = Convert.ToInt32(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.channel32to47 = Convert.ToInt32(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.IndexOf(',', index);
					ret.channel48to63 = Convert.ToInt32(op.Substring(index, index2 - index));

					index = index2 = index2 + 1;
					index2 = op.Length;
					ret.channel64to78 = Convert.ToInt16(op.Substring(index, index2 - index));

					return ret;
				}
				catch (Exception e)
				{
					m_Trace.TraceException("Could not read dynamic channel map", e);
					throw e;
				}
			}
		}

		public TypeInfo TypeInformation
		{
			// No device access: returns whatever ReadTypeInfo or TestConnection last stored.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get { return m_TypeInformation; }
		}


		/// <summary>
		/// Values are sent as numbers by ConfigIO, ReadIO and WriteIO; the I2C pins take 19 and 20
		/// while the SPI and ADC pins fill 10 to 18.
		/// </summary>
		public enum IOPins
		{
			UART_DTR = 0,
			SW0 = 1,
			Red = 2,
			Green_SW1 = 3,
			Blue = 4,
			UART_CTS = 5,
			UART_Tx = 6,
			UART_RTS = 7,
			UART_Rx = 8,
			UART_DSR = 9,
			I2C_CLK_SS1 = 19,
			I2C_Data_SS0 = 20,
			SPI_Irq = 10,
			SPI_Miso = 11,
			SPI_Clk = 12,
			SPI_Mosi = 13,
			SPI_SS = 14,
			ADC_IN0 = 15,
			ADC_IN1 = 16,
			ADC_IN2 = 17,
			ADC_IN3 = 18
		}

		public enum IOConfig
		{
			OutputPushPull = 0,
			InputPullUp = 1,
			InputPullDown = 2,
			InputFloating = 3
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void ConfigIO(IOPins ioPin, IOConfig ioConfig)
		{
			try
			{
                // Pin and configuration go out as numbers, so configuring Red as InputPullUp sends
                // "AT*AMCIO=2,1".
                m_btComm.SendOnlyCheckOK("AT*AMCIO=" + (short)ioPin + "," + (short)ioConfig);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not config IO", e);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public Int16 ReadIO(IOPins ioPin)
		{
			int index = 0;
			int index2 = 0;
			try
			{
                // Returns the value after "*AMRIO:"; failures are rethrown.
                string op = m_btComm.SendAndReceive("AT*AMRIO=" + (short)ioPin, BluetoothComm.DefaultReadTimeout)[0];
				index = op.IndexOf("*AMRIO:", index);
				index = index + "*AMRIO:".Length;
				index2 = op.Length;

				return Convert.ToInt16(op.Substring(index, index2 - index));
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not read IO", e);
				throw e;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void WriteIO(IOPins ioPin, Int16 value)
		{
			try
			{
                // For Blue and 1 this sends "AT*AMWIO=4,1"; failures are only traced.
                m_btComm.SendOnlyCheckOK("AT*AMWIO=" + (short)ioPin + "," + value);
			}
			catch (Exception e)
			{
				m_Trace.TraceException("Could not write IO", e);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SetOperationMode(BluetoothMode bluetoothMode)
		{
			// The transition is chosen from the tracked current mode and the requested one; asking
			// for the current mode sends nothing.
			switch (m_btMode)
			{
				case BluetoothMode.ATMode:
					switch (bluetoothMode)
					{
						case BluetoothMode.ATMode:
							break;

						case BluetoothMode.DataMode:
							// From AT mode no escape is needed; writing DataMode selects plain or
							// extended data mode.
							DataMode = DataMode.DataMode;
							break;

						case BluetoothMode.ExtendedDataMode:
							DataMode = DataMode.ExtendedDataMode;
							break;
					}
					break;

				case BluetoothMode.DataMode:
					switch (bluetoothMode)
					{
						case BluetoothMode.ATMode:
							// Leaving data mode needs the escape sequence first; moving to
							// extended data mode then also writes DataMode.
							EscapeSTM32();
							break;

						case (BluetoothMode.ExtendedDataMode):
							EscapeSTM32();
							DataMode = DataMode.ExtendedDataMode;
							break;
					}
					break;

				case BluetoothMode.ExtendedDataMode:
					switch (bluetoothMode)
					{
						case BluetoothMode.DataMode:
							// Leaving extended data mode likewise escapes first and, for plain
							// data mode, writes DataMode.
							EscapeSTM32();
							DataMode = DataMode.DataMode;
							break;

						case BluetoothMode.ATMode:
							EscapeSTM32();
							break;
					}
					break;
				// Any other tracked value sends nothing.
				default:
					break;
			}
			// Both mode records update even when the escape or the DataMode write failed, because
			// those failures are swallowed; the comm object's BluetoothMode is set to the same
			// value.
			m_btMode = bluetoothMode;
            m_btComm.BluetoothMode = bluetoothMode;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void EnableLoopback(bool bEnable = true)
		{
            // Passes the flag straight to the comm object; with no argument it enables loopback.
            m_btComm.LoopBack(bEnable);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void DisconnectComPort()
		{
            // Same Connect call as ConnectComPort, with false.
            m_btComm.Connect(false);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Dispose()
        {
            // The finalizer is suppressed after the managed cleanup, since Dispose(false) would
            // only set the flag.
            Dispose(true);
            GC.SuppressFinalize(this);
		}

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing.
            if (!_isDisposed)
            {
                // Only an explicit Dispose touches the comm object; from the finalizer the managed
                // objects may already be finalized, so only the flag is set.
                if (disposing)
                {
                    // Unsubscribes every recorded handler before the comm object is closed and
                    // disposed.
                    DetachInputEvents();

                    // Disconnect comm
                    m_btComm.Connect(false);
                    m_btComm.Dispose();
                }

                _isDisposed = true;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void DetachInputEvents()
        {
            // Each recorded entry removes one subscription, matching duplicates added by
            // AttachDataReceivedHandler; the list is then cleared so a later detach does nothing.
            foreach (var listener in m_DataReceivedListeners)
            {
                m_btComm.DataReceived -= listener;
            }
            m_DataReceivedListeners.Clear();
        }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		~BluetoothModule()
		{
            // Runs only when Dispose was never called.
            Dispose(false);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public TypeInfo? ReadTypeInfo()
        {
            try
            {
				// The query runs between a switch to AT mode and a switch back to data mode; from
				// data mode the first switch includes the two-second escape wait.
				SetOperationMode(BluetoothMode.ATMode);
                m_TypeInformation= GetTypeInfo();
				SetOperationMode(BluetoothMode.DataMode);
                return m_TypeInformation;
            }
            catch (Exception)
            {
                // Any failure returns null and skips the switch back, so the tracked mode can
                // remain AT mode and SendData will then return an empty reply.
                return null;
            }
        }

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool TestConnection()
        {
            bool bret;
            try
            {
				// Reads the serial settings and the type information in AT mode, logging the
				// settings and the configured baud rate; success needs both reads to complete.
				SetOperationMode(BluetoothMode.ATMode);
                string sSerialSettings = ReadAT("AMRS");
                m_Trace.TraceInformation("Bluetooth serial settings: {0}", sSerialSettings);
                m_Trace.TraceInformation("Baudrate = {0}", m_BaudRate);
                m_TypeInformation = GetTypeInfo();
                bret = true;
				// A failure before this point leaves the tracked mode at AT mode.
				SetOperationMode(BluetoothMode.DataMode);
            }
            catch (System.Exception ex)
            {
                bret = false;
                // The warning, event id 12, carries the baud rate tried and the exception message.
                m_Trace.TraceEvent(System.Diagnostics.TraceEventType.Warning, 12, "Bluetooth modul connection Test failed with BaudRate {0}: {1}", m_BaudRate, ex.Message);
            }
            return bret;
        }

        /// <summary>
        /// One entry per result line of DeviceDiscovery; rssi stays 0 for Limited and General
        /// inquiries.
        /// </summary>
        public struct DiscoveryField
        {
            public string bdAddr;
            public int cod;
            public bool deviceNameValid;
            public string deviceName;
            public int rssi;
        }

        public struct Favorites
        {
            public int noOfStoredFavorites;
            public string[] deviceAddres;
            public string[] favoriteName;
        }

        /// <summary>
        /// Sent as numbers in AT*AGDD and AT*AGI; DeviceDiscovery treats values from 3 up as
        /// replies that carry an RSSI field.
        /// </summary>
        public enum InquiryType
        {
            Limited = 1,
            General = 2,
            LimitedWithRSSI = 3,
            GeneralWithRSSI = 4
        }

        /// <summary>
        /// Sent whole by the SerialInterfaceType setter; its getter fills only serialInterfaceType.
        /// </summary>
        public struct InterfaceType
        {
            public SerialInterfaceType serialInterfaceType;
            public StoreInStartupDatabase storeInStartupDatabase;
        }

        /// <summary>
        /// Sent as the second number of AT*AMSIT by the SerialInterfaceType setter.
        /// </summary>
        public enum StoreInStartupDatabase
        {
            TEMP_SETTINGS = 0,
            STORE_SETTINGS = 1
        }

	}
}
