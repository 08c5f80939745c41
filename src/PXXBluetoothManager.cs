/*
 * Manages a Bluetooth module attached to a serial port on the scanner. It powers the module
 * through the base board, opens a BluetoothModule on a COM port, configures it in AT mode and
 * returns it to data mode. It tracks a BluetoothState that raises StateChanged on each change.
 * Settings (switch, device address, baud rate) persist as DataContract XML that Initialize and
 * SetBluetoothConfiguration read back into fields. Initialize sets the port and loads that file,
 * and only an AlwaysOn switch makes it connect, with one retry at the other default baud rate.
 * Incoming GPS messages drive a background worker that holds the state at Connectable while data
 * keeps arriving.
 */
namespace Alrinor.Scanning.P20
{
	using System;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Runtime.CompilerServices;
	using System.Runtime.Serialization;
	using System.Text;
	using System.Threading;

	using Bluetooth;

	using Alrinor.Scanning;

    /// <summary>
    /// Implements IBluetoothManager over the BluetoothModule held in _tc65iModule, which is
    /// replaced on each connection attempt and created on demand by the version and address reads.
    /// </summary>
    public class PXXBluetoothManager : IBluetoothManager, IDisposable
    {
        /// <summary>
        /// Device address loaded from and written back to the configuration file, and reported by
        /// GetBluetoothConfiguration.
        /// </summary>
        protected ulong _deviceAddress;

        /// <summary>
        /// Written by the data-received handler and cleared by the background worker, which run on
        /// different threads; volatile makes each write visible to the worker's one-second polling
        /// loop.
        /// </summary>
        private volatile bool _dataReceived;

        /// <summary>
        /// Runs DoWorkBluetoothConnectionStatus, which keeps State at Connectable until ten quiet
        /// seconds pass; it is started only from the InActive branch of OnModuleDataReceived.
        /// </summary>
        private BackgroundWorker _bluetoothConnectionBackgroundWorker;

        /// <summary>
        /// Log prefix built from the connect string and the module's minor type id once the module
        /// answers; until then it is null, and the enable and disable traces format it as an empty
        /// string.
        /// </summary>
        private string _bluetoothBeforeString;

        private readonly ILicenseManager _licenseManager;

        private BluetoothModule _tc65iModule;

        private IP20BaseBoard _theBaseBoard;

        /// <summary>
        /// Multicast delegate behind StateChanged, swapped atomically by the event accessors and
        /// invoked from OnStateChanged.
        /// </summary>
        private EventHandler<BluetoothStateChangedEventArgs> _stateChanged;

        /// <summary>
        /// Each read rebuilds the name from scanner type and serial number, so the module's local
        /// name and the name saved in the configuration file follow the license data; assigned
        /// values are discarded.
        /// </summary>
        protected string _name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return BuildDefaultName();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // No longer supported 
            }
        }

        /// <summary>
        /// Starts at the library default and is replaced by the port passed to Initialize; each new
        /// BluetoothModule opens this port.
        /// </summary>
        private int _comPortId = BluetoothComm.DefaultComPortNr;

        /// <summary>
        /// Stays NoSuchDevice until the first state change; SetBluetoothConfiguration and
        /// BluetoothProductionTest treat it as a sign that the startup sequence has not run yet.
        /// </summary>
        protected Control.BluetoothState _state = Control.BluetoothState.NoSuchDevice;

        /// <summary>
        /// Loaded from the configuration file; AlwaysOn connects at Initialize, and On or AlwaysOn
        /// makes ReConfigureModule leave the module powered and connectable.
        /// </summary>
        protected Control.BluetoothSwitch _bluetoothSwitch = Control.BluetoothSwitch.Off;

        /// <summary>
        /// Used only as the first word of _bluetoothBeforeString, which prefixes the enable and
        /// disable trace messages.
        /// </summary>
        private string _bluetoothConnectString = "connectBlue";

        /// <summary>
        /// One serializer for both writing and reading the config file, so the file holds the
        /// DataContract XML of BluetoothConfiguration.
        /// </summary>
        private readonly DataContractSerializer _serializer = new DataContractSerializer(typeof(Control.BluetoothConfiguration));

        /// <summary>
        /// Settings file in the scanner's user config folder; each save replaces it whole because
        /// it is opened with FileMode.Create.
        /// </summary>
        private readonly string _bluetoothConfigPath = Path.Combine(ScannerEnvironment.Instance.UserConfigFolder, "Bluetooth.config");

        private readonly TraceSource _tracer = new TraceSource("BLUETOOTH");

        /// <summary>
        /// Only wires the worker events; the module is neither powered nor opened until Initialize
        /// or another entry point runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PXXBluetoothManager(ILicenseManager licenseManager, IP20BaseBoard theBaseBoard)
        {
            _licenseManager = licenseManager;
            _theBaseBoard = theBaseBoard;
            _bluetoothConnectionBackgroundWorker = new BackgroundWorker();
            _bluetoothConnectionBackgroundWorker.DoWork += DoWorkBluetoothConnectionStatus;
            _bluetoothConnectionBackgroundWorker.RunWorkerCompleted += WorkCompletedBluetoothConnectionStatus;
        }

        /// <summary>
        /// Joins the feature-table prefix for this scanner type with the serial number as
        /// prefix_serial; for example prefix P and serial 123 give "P_123".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string BuildDefaultName()
        {
            var lBtPrefix = Measurement.FeatureTableHelper.Get(_licenseManager.ScannerType).WifiAndBtDefaultPrefix;
            return string.Format("{0}_{1}", lBtPrefix, _licenseManager.SerialNumber);
        }

        /// <summary>
        /// Zero until ReadBluetoothConfigFile loads the stored rate or falls back to
        /// DefaultBaudRate_421; TryReconfigureModule toggles it between the two default rates and
        /// saves the one that answered.
        /// </summary>
        private int _baudRate;

        // Reset bluetooth module always starts with command UP, which means UART-BYPASS mode: send AT command set 
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Initialize(int comPort)
        {
            // Any failure is traced and swallowed, so the scanner starts even when the module is
            // absent or fails; State keeps whatever value it had reached.
            try
            {
                _comPortId = comPort;
                _name = BuildDefaultName(); // New name will be set with next configuration

                // Check if this is a resume
                if(_tc65iModule != null)
                {
                    // Signal shutdown event of connection status
                    SetUserModeConnectable(false);

                    // On a resume the old module object is discarded after being made
                    // non-discoverable and non-connectable, so the next connection attempt opens
                    // the port fresh.
                    _tc65iModule.Dispose();
                    _tc65iModule = null;
                }

                // Read Bluetooth config file (written on last scanner shutdown)
                ReadBluetoothConfigFile();

                // Only AlwaysOn connects at startup; with On or Off, State stays as it was
                // (NoSuchDevice on a first start) and setup waits for SetBluetoothConfiguration or
                // the diagnostic methods.
                if(_bluetoothSwitch == Control.BluetoothSwitch.AlwaysOn)
                {
                    SetStartupModeAndBluetoothPower();
                }
                else
                {
                    _tracer.TraceEvent(
                        TraceEventType.Information, 
                        1, 
                        "BluetoothSwitch is not set to AlwaysOn -> BT module will not be established");
                }
            }
            catch(Exception e)
            {
                _tracer.TraceEvent(TraceEventType.Error, 1, "Bluetooth modul not connected or hw failure: {0}", e);
            }
        }

        /// <summary>
        /// Runs the setup steps in order: power-cycle and open the port with one baud-rate retry,
        /// write the fixed module settings, apply the switch through ReConfigureModule, then attach
        /// the data handler. A failed connection powers the module down and leaves State at Error;
        /// an exception also sets Error and drops the module object.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetStartupModeAndBluetoothPower()
        {
            try
            {
                _tracer.TraceEvent(
                        TraceEventType.Information, 
                        1, 
                        "BluetoothSwitch is set -> try to establish connection to the BT module");

                // TC65I must always be power cycled after scanner startup to support
                // firmware download and keep sensor present detection high.
                var connectSucceeded = TryConnectBluetooth();
                // DisableModule sets State to Disabled first, so the following assignment to Error
                // is the value that remains, and it raises its own StateChanged.
                if(!connectSucceeded)
                {
                    _tracer.TraceEvent(TraceEventType.Warning, 1, "Connection Failed, Disabling Module");
                    DisableModule();
                    State = Control.BluetoothState.Error;
                    return;
                }

                // Needs a successful connect because it reads the module's type information and
                // writes settings through the open port.
                SetEscapeSequenceAndCidBootSignal();
                ReConfigureModule();
                // Attached last, so OnModuleDataReceived sees data only after configuration is
                // finished; from then on GPS messages drive State.
                AttachDataReceivedHandler(OnModuleDataReceived);

                _tracer.TraceEvent(
                    TraceEventType.Information, 1, "Bluetooth modul {0} initialized", _tc65iModule.LocalName);
            }
            catch(Exception e)
            {
                State = Control.BluetoothState.Error;
                _tracer.TraceEvent(TraceEventType.Error, 1, "Bluetooth modul not connected or hw failure: {0}", e);
                // With the field null, SetUserModeConnectable skips the module, and
                // ReadVersionInformation and ReadDeviceAddress create a new one.
                if(_tc65iModule != null)
                {
                    _tc65iModule.Dispose();
                    _tc65iModule = null;
                }
            }
        }

        /// <summary>
        /// Writes the AT-mode settings and then returns to data mode: local name, SPP server
        /// profile (written only when it differs), multidrop config and just-works security.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetEscapeSequenceAndCidBootSignal()
        {
            // From here on the enable and disable traces carry the connect string and the module's
            // minor id.
            _bluetoothBeforeString = string.Format("{0} {1}", _bluetoothConnectString, _tc65iModule.TypeInformation.minorId);
            _tc65iModule.SetOperationMode(BluetoothMode.ATMode);
            
            _tc65iModule.LocalName = _name;

            if (_tc65iModule.DefaultServerProfile != ServerClientProfile.SPP)
            {
                _tc65iModule.DefaultServerProfile = ServerClientProfile.SPP;
            }

            _tc65iModule.WriteWirelessMultidropConfig(0, 0);
            _tc65iModule.SecurityMode = SecurityMode.Enabled_Just_Works;
            _tc65iModule.SetOperationMode(BluetoothMode.DataMode);
        }

        /// <summary>
        /// Power-cycles through the base board, opens the module at the current baud rate and tests
        /// it; if the test fails, TryReconfigureModule tries once more at the other default rate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryConnectBluetooth()
        {
            // With State still at NoSuchDevice, GetConnectionState reports Connectable, so
            // DisableModule really drops the enable line; EnableModule then raises it again and
            // waits three seconds.
            DisableModule();
            EnableModule();

            _tc65iModule = new BluetoothModule(_comPortId, _baudRate);

            var connectSucceeded = IsBluetoothConnected();

            if(!connectSucceeded)
            {
                connectSucceeded = TryReconfigureModule();
            }

            return connectSucceeded;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TryReconfigureModule()
        {
            _tc65iModule.Dispose();

            // Any rate other than DefaultBaudRate_419, zero included, switches to 421's partner
            // 419, and 419 switches to 421; for example a missing config file yields 421, and a
            // failed test at 421 retries at 419.
            _baudRate = _baudRate == BluetoothComm.DefaultBaudRate_419 ? BluetoothComm.DefaultBaudRate_421 : BluetoothComm.DefaultBaudRate_419;

            DisableModule();
            EnableModule();

            _tc65iModule = new BluetoothModule(_comPortId, _baudRate);

            // Only switch, address and rate are set here; SetBluetoothConfigFile fills in the name
            // and sets BaudRate from _baudRate before writing.
            var config = new Control.BluetoothConfiguration
            {
                BluetoothSwitch = _bluetoothSwitch, 
                DeviceAddress = _deviceAddress,
                BaudRate = _baudRate
            };

            var connectSucceeded = IsBluetoothConnected();

            // The file is saved only on success, so the next start opens the port at the rate that
            // answered.
            if(connectSucceeded)
            {
                SetBluetoothConfigFile(config);
            }
            else
            {
                _tracer.TraceEvent(
                    TraceEventType.Error, 1, "Bluetooth modul not connected or hw failure");
            }
            
            return connectSucceeded;
        }

        // This event handler is called when the thread reads some data from the module
        // Attention: At the moment only new designed messages from the base station are managed
        //            The old messages are don't managed
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnModuleDataReceived(EventArgs e)
        {
            // Only BluetoothGpsMessage instances are handled; any other event args are ignored
            // without a trace.
            if(e is Bluetooth.BluetoothComm.BluetoothGpsMessage)
            {
                var message = e as Bluetooth.BluetoothComm.BluetoothGpsMessage;

                // The first message while InActive moves State to Connectable and starts the idle
                // timer; later messages while Connectable only reset that timer; any other state
                // is traced.
                switch (_state)
                {
                    case Control.BluetoothState.InActive:
                        // At the moment only new messages from the base station are interpreted
                        State = Control.BluetoothState.Connectable;
                        // The worker's completion moves State back to InActive, so a message that
                        // arrives after that idle period starts a new run.
                        _bluetoothConnectionBackgroundWorker.RunWorkerAsync();
                        break;

                    // Only a flag is set; the worker polls it once per second and is not
                    // signalled.
                    case Control.BluetoothState.Connectable:
                        // Set flag when data received
                        _dataReceived = true;
                        break;

                    default:
                        _tracer.TraceEvent(
                            TraceEventType.Warning, 
                            1, 
                            "BT state {0}", 
                            _state.ToString());
                        break;
                }

                _tracer.TraceEvent(
                    TraceEventType.Information, 1, "New Bluetooth Data received", message.Message);
            }
        }

        /// <summary>
        /// Runs after the worker finishes; the check leaves any state set in the meantime, such as
        /// Disabled or Error, and only ends a Connectable period.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void WorkCompletedBluetoothConnectionStatus(object sender, RunWorkerCompletedEventArgs e)
        {
            if(State == Control.BluetoothState.Connectable)
            {
                State = Control.BluetoothState.InActive;
            }
        }

        /// <summary>
        /// Idle timer: it sleeps one second per pass and counts passes since data was last seen,
        /// ending at ten. With a message seen on pass 3, the counter resets to 0 and becomes 1, so
        /// the loop ends on pass 12, about 12 seconds after start; with no data it ends after about
        /// ten seconds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoWorkBluetoothConnectionStatus(object sender, DoWorkEventArgs e)
        {
            // Signal first received data with connect
            var remainingTimeAfterReceivedData = 0;
            do
            {
                Thread.Sleep(1000);
                if(_dataReceived)
                {
                    remainingTimeAfterReceivedData = 0;
                    _dataReceived = false;
                }

                // Now loop
                remainingTimeAfterReceivedData++;
            }
            while(remainingTimeAfterReceivedData < 10);
        }

        // The following methods are just wrapper for the real bluetooth module
        // If we change the module, we don't have to change the rest of the code
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsBluetoothConnected()
        {
            // The connection test is delegated entirely to the module object, which must already
            // be open on the port.
            return _tc65iModule.TestConnection();
        }

        /// <summary>
        /// Snapshot of the current fields without the baud rate; the name comes from the license
        /// data.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Control.BluetoothConfiguration GetBluetoothConfiguration()
        {
            var theConfiguration = new Control.BluetoothConfiguration
                                       {
                                           Name = _name, 
                                           DeviceAddress = _deviceAddress, 
                                           State = _state, 
                                           BluetoothSwitch = _bluetoothSwitch
                                       };

            return theConfiguration;
        }

        /// <summary>
        /// Forwards to the current module object, so _tc65iModule must exist; a new module object
        /// created later starts without this handler.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void AttachDataReceivedHandler(BluetoothDataReceivedEventHandler handler)
        {
            _tc65iModule.AttachDataReceivedHandler(handler);
        }

        /// <summary>
        /// Saves the configuration, reloads it so the switch, address and rate fields match the
        /// file, then applies the switch. When nothing has been set up yet (NoSuchDevice), the full
        /// startup runs only if a handler is given, and that handler is attached too; otherwise
        /// only the file and fields change.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBluetoothConfiguration(Control.BluetoothConfiguration configuration,
                                              BluetoothDataReceivedEventHandler handler)
        {
            // The write replaces Name and BaudRate on the caller's object with the current values
            // before saving.
            SetBluetoothConfigFile(configuration);
            ReadBluetoothConfigFile();

            // Reconfigure the module
            if(State == Control.BluetoothState.NoSuchDevice)
            {
                if(handler != null)
                {
                    SetStartupModeAndBluetoothPower();
                    AttachDataReceivedHandler(handler);
                }
                return;
            }

            // Reconfigure the module, we won't detach the data received handler
            ReConfigureModule();
        }

        /// <summary>
        /// Passes no handler, so on a module that was never set up this call only saves and reloads
        /// the configuration.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBluetoothConfiguration(Control.BluetoothConfiguration configuration)
        {
            SetBluetoothConfiguration(configuration, null);
        }

        /// <summary>
        /// Throws ArgumentNullException for null; otherwise stamps the current name and baud rate
        /// onto the object and overwrites the file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetBluetoothConfigFile(Control.BluetoothConfiguration theConfiguration)
        {
            if(theConfiguration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            theConfiguration.Name = _name;
            theConfiguration.BaudRate = _baudRate;

            using(var theStream = File.Open(_bluetoothConfigPath, FileMode.Create))
            {
                _serializer.WriteObject(theStream, theConfiguration);
            }
        }
         
        /// <summary>
        /// On or AlwaysOn power-cycles the module and makes it discoverable and connectable. Off
        /// first makes it non-connectable while it is still powered, and then powers it down.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ReConfigureModule()
        {
            if (_bluetoothSwitch == Control.BluetoothSwitch.On
                || _bluetoothSwitch == Control.BluetoothSwitch.AlwaysOn)
            {
                DisableModule();
                EnableModule();
                SetUserModeConnectable(true);
                return;
            }
            
            SetUserModeConnectable(false);
            DisableModule();
        }

        /// <summary>
        /// Does nothing when no module object exists; discoverability and connectability always
        /// change together, and the module is left in data mode.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetUserModeConnectable(bool connectableFrom)
        {
            if (_tc65iModule == null)
            {
                return;
            }
            
            // Use control mode
            _tc65iModule.SetOperationMode(BluetoothMode.ATMode);
            _tc65iModule.DiscoverMode = connectableFrom
                                            ? DiscoverabilityMode.Discoverable
                                            : DiscoverabilityMode.NonDiscoverable;
            _tc65iModule.ConnectMode = connectableFrom
                                           ? ConnectivityMode.ConnectableFrom
                                           : ConnectivityMode.NotConnectable;
            _tc65iModule.SetOperationMode(BluetoothMode.DataMode);
        }

        /// <summary>
        /// Raises the base-board enable line only when State is Disabled or Disabling, and in that
        /// case State passes through Off. In every case State ends as InActive, and each change
        /// raises StateChanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void EnableModule()
        {
            var connectionState = GetConnectionState();
            switch(connectionState)
            {
                case BluetoothConnectionState.NotConnected:

                    // Reset - Give bluetooth module some time to start up
                    State = Control.BluetoothState.Off;
                    _theBaseBoard.BluetoothEnable(true);
                    // Startup delay after the enable line rises; each real power-up blocks the
                    // caller for three seconds.
                    Thread.Sleep(3000);
                    _tracer.TraceEvent(TraceEventType.Information, 1, "{0} enabled", _bluetoothBeforeString);
                    break;

                case BluetoothConnectionState.Connectable:
                case BluetoothConnectionState.Connected:
                    _tracer.TraceEvent(
                        TraceEventType.Information, 1, "{0} already enabled", _bluetoothBeforeString);
                    break;
            }

            State = Control.BluetoothState.InActive;
        }

        /// <summary>
        /// Drops the base-board enable line only when State is not already Disabled or Disabling;
        /// either way State ends as Disabled, and the module object itself is kept.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DisableModule()
        {
            var connectionState = GetConnectionState();
            switch(connectionState)
            {
                case BluetoothConnectionState.NotConnected:
                    _tracer.TraceEvent(
                        TraceEventType.Information, 1, "{0} already disabled", _bluetoothBeforeString);
                    break;

                case BluetoothConnectionState.Connectable:
                case BluetoothConnectionState.Connected:

                    // Set enable = false
                    State = Control.BluetoothState.Disabling;
                    _theBaseBoard.BluetoothEnable(false);

                    _tracer.TraceEvent(TraceEventType.Information, 1, "{0} disabled", _bluetoothBeforeString);
                    break;
            }

            State = Control.BluetoothState.Disabled;
        }
        
        /// <summary>
        /// Turning loopback on powers up the module, makes it connectable, then enables loopback.
        /// Turning it off runs the same steps in reverse and ends with the module powered down.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BluetoothLoopback(bool bEnable = true)
        {
            _tracer.TraceEvent(TraceEventType.Information, 1, "Bluetooth Loopback Enable: {0}", bEnable);

            if (bEnable)
            {
                EnableModule();
                SetUserModeConnectable(true);
                _tc65iModule.EnableLoopback(bEnable);
            }
            else
            {
                _tc65iModule.EnableLoopback(bEnable);
                SetUserModeConnectable(false);
                DisableModule();
            }
        }

        /// <summary>
        /// Builds a string of uppercase ASCII letters: 26 * NextDouble() + 65 floors to 65..90,
        /// which is 'A'..'Z'; for example NextDouble 0.5 gives 78, 'N'.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string Randomize(int length)
        {
            var result = new StringBuilder();
            for(var i = 0; i < length; i++)
            {
                var ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * Random.NextDouble() + 65)));
                result.Append(ch);
            }

            return result.ToString();
        }

        /// <summary>
        /// Points the module at one remote peer with the SPP client profile, waits, sends 20 random
        /// 1024-character messages and requires each reply to match. It returns "0" if setup
        /// throws, otherwise the success flag and the kbit/s figure separated by a comma. After the
        /// send phase it resets the peer entry and powers the module down.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string BluetoothProductionTest(string bdAddr, int buildConnectionTimeInSec)
        {
            // Converts seconds to milliseconds for the wait before sending; for example 5 gives
            // 5000.
            var sleepTimeMs = buildConnectionTimeInSec*1000;

            // Restore original module configuration before the testing can start
            if(State == Control.BluetoothState.NoSuchDevice)
            {
                // A module that was never set up is first brought to its saved configuration, on
                // the same path as an AlwaysOn startup.
                ReadBluetoothConfigFile();
                SetStartupModeAndBluetoothPower();
            }

            var success = true;
            var throughput = 0d;
            _tracer.TraceEvent(TraceEventType.Information, 1, "Setting up Bluetooth for production test.");
            try
            {
                EnableModule();
                SetUserModeConnectable(true);
                _tc65iModule.SetOperationMode(BluetoothMode.ATMode);

                // Profile writes are skipped when the module already holds the wanted value.
                if(_tc65iModule.DefaultServerProfile != ServerClientProfile.NoProfile)
                {
                    _tc65iModule.DefaultServerProfile = ServerClientProfile.NoProfile;
                }

                if(_tc65iModule.DefaultClientProfile != ServerClientProfile.SPP)
                {
                    _tc65iModule.DefaultClientProfile = ServerClientProfile.SPP;
                }

                _tc65iModule.NoOfRemotePeers = 1;
                _tc65iModule.WriteDefaultRemotePeer(0, bdAddr, 2, 0, "");
                _tc65iModule.SetOperationMode(BluetoothMode.DataMode);
                _tc65iModule.EnableLoopback(false);
            }
            catch(Exception e)
            {
                Console.WriteLine("Could not start bluetooth test", e);
                _tracer.TraceEvent(
                    TraceEventType.Error, 1, "Could not start bluetooth test \r\n Error Message: {0}", e.Message);
                return "0";
            }

            _tracer.TraceInformation(
                "Waiting for connection to build up ({0} sec.)", buildConnectionTimeInSec);
            Thread.Sleep(sleepTimeMs);
            _tracer.TraceEvent(TraceEventType.Information, 1, "Bluetooth production test started");
            try
            {
                var messageLength = 1024;
                var noOfMessages = 20;
                var sendMessage = Randomize(messageLength);
                var testTimer = DateTime.Now;
                for(var i = 0; i < noOfMessages; i++)
                {
                    var receivedString = _tc65iModule.SendData(sendMessage);
                    // A reply can come back split over several strings; they are joined into
                    // element 0 and trimmed of surrounding whitespace before the comparison.
                    if(receivedString.Length > 1)
                    {
                        for(var lm = 1; lm < receivedString.Length; lm++)
                        {
                            receivedString[0] = receivedString[0] + receivedString[lm];
                        }
                    }

                    receivedString[0] = receivedString[0].Trim();
                    // The first mismatch marks the test failed and stops the loop.
                    if(sendMessage != receivedString[0])
                    {
                        success = false;
                        Console.WriteLine(
                            "TEST FAILED: \n Sent: \n'{0}' \n Received: \n'{1}'", sendMessage, receivedString[0]);
                        _tracer.TraceEvent(
                            TraceEventType.Warning, 
                            1, 
                            "TEST FAILED: \n Sent: \n'{0}' \n Received: \n'{1}'", 
                            sendMessage, 
                            receivedString[0]);
                        break;
                    }
                }

                var testDuration = DateTime.Now.Subtract(testTimer);
                // Counts 20 messages of 1024 characters: 20 * 1024 / 1024 * 8 = 160 kbit, divided
                // by elapsed seconds and rounded to three decimals; for example 4 seconds gives
                // 40.
                throughput = Math.Round(
                    ((noOfMessages*messageLength) / 1024d) * 8.0 / testDuration.TotalSeconds, 3);
                if (success)
                {
                    Console.WriteLine(
                        "TEST PASSED: Time:{0} / Throughput [kbit/sec]: {1}", testDuration.TotalSeconds, throughput);

                    _tracer.TraceInformation(
                        "TEST PASSED: Time:{0} / Throughput [kbit/sec]: {1}",
                        testDuration.TotalSeconds,
                        throughput);
                }
            }
            catch(Exception e)
            {
                success = false;
                Console.WriteLine("Could not send data to devices", e);
                _tracer.TraceEvent(TraceEventType.Error, 1, "Could not send data to device \r\n Error Message: {0}", e.Message);
            }

            // Overwrites remote peer 0 in AT mode and returns to data mode, then makes the module
            // non-connectable and powers it down.
            _tc65iModule.SetOperationMode(BluetoothMode.ATMode);
            _tc65iModule.WriteDefaultRemotePeer(0, "000000000000", 0, 0, "");
            _tc65iModule.SetOperationMode(BluetoothMode.DataMode);
            SetUserModeConnectable(false);
            DisableModule();

            // The bool is concatenated as "True" or "False", giving a result such as "True,40".
            return success + "," + throughput;
        }

        /// <summary>
        /// A different value raises StateChanged synchronously on the calling thread; assigning the
        /// current value raises nothing. Only this class can set it.
        /// </summary>
        public Control.BluetoothState State
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _state;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                if (_state == value)
                {
                    return;
                }

                _state = value;
                this.OnStateChanged(value);
            }
        }
       
        /// <summary>
        /// One generator shared by all instances, seeded from the current tick count cast to int.
        /// </summary>
        private static Random Random = new Random((int)DateTime.Now.Ticks);  

        /// <summary>
        /// Loads switch, device address and baud rate. A stored rate of zero, a missing file or an
        /// unreadable file all fall back to DefaultBaudRate_421, and in the last two cases switch
        /// and address keep their earlier values. Only SystemException and its subclasses are
        /// caught.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ReadBluetoothConfigFile()
        {
            if(File.Exists(_bluetoothConfigPath))
            {
                try
                {
                    using(var theStream = File.Open(_bluetoothConfigPath, FileMode.Open))
                    {
                        var theConfiguration = (Control.BluetoothConfiguration)_serializer.ReadObject(theStream);

                        _bluetoothSwitch = theConfiguration.BluetoothSwitch;
                        _deviceAddress = theConfiguration.DeviceAddress;
                        _name = theConfiguration.Name;
                        _baudRate = theConfiguration.BaudRate != 0 ? theConfiguration.BaudRate : BluetoothComm.DefaultBaudRate_421;
                        _tracer.TraceEvent(
                            TraceEventType.Information, 
                            1, 
                            "Bluetooth Configuration: deviceAddress: {0} BaudRate: {1}", 
                            _deviceAddress,
                            _baudRate);
                    }
                }
                catch(SystemException e)
                {
                    _tracer.TraceEvent(
                        TraceEventType.Warning, 
                        1, 
                        "Could not read bluetooth Configuration at {0}", 
                        _bluetoothConfigPath);
                    _tracer.TraceEvent(TraceEventType.Error, 1, e.Message);
                    _baudRate = BluetoothComm.DefaultBaudRate_421;
                }
            }
            else
            {
                _baudRate = BluetoothComm.DefaultBaudRate_421;
            }
        }

        /// <summary>
        /// Derived only from State and never queries the module. Disabling and Disabled map to
        /// NotConnected; every other state, NoSuchDevice and Error included, maps to Connectable.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Alrinor.Scanning.BluetoothConnectionState GetConnectionState()
        {
            if(State == Control.BluetoothState.Disabling || State == Control.BluetoothState.Disabled)
            {
                return Alrinor.Scanning.BluetoothConnectionState.NotConnected;
            }

            return Alrinor.Scanning.BluetoothConnectionState.Connectable;
        }

        /// <summary>
        /// Powers the module up, opening a module object at the current baud rate if none exists,
        /// and reads version data in AT mode. It joins manufacturer, software, host stack, link
        /// manager and hardware manufacturer with commas. The module is powered down again only if
        /// State was Disabled before the call; any exception yields "0".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReadVersionInformation()
        {
            var versionString = "";
            try
            {
                var oldState = State;
                EnableModule();
                // turn bluetooth modul on.
                if(_tc65iModule == null)
                {
                    _tc65iModule = new BluetoothModule(_comPortId, _baudRate);
                }

                _tc65iModule.SetOperationMode(BluetoothMode.ATMode);
                var versionInfo = _tc65iModule.ReadVersion();
                _tc65iModule.SetOperationMode(BluetoothMode.DataMode);

                versionString += versionInfo.manufacturer;
                versionString += ",";
                versionString += versionInfo.swVer;
                versionString += ",";
                versionString += versionInfo.hostStackSwVer;
                versionString += ",";
                versionString += versionInfo.linkManagerSwVer;

                versionString += ",";
                versionString += versionInfo.bluetoothHwManufacturer;

                if(oldState == Control.BluetoothState.Disabled)
                {
                    DisableModule();
                }
            }
            catch(Exception e)
            {
                _tracer.TraceException("Could not read BT version information", e);
                return "0";
            }

            return versionString;
        }

        /// <summary>
        /// Lock-free subscription: each accessor builds the new delegate from the one it read, and
        /// retries when CompareExchange finds that another thread changed the field in between.
        /// </summary>
        public event EventHandler<BluetoothStateChangedEventArgs> StateChanged
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                EventHandler<BluetoothStateChangedEventArgs> handler;
                EventHandler<BluetoothStateChangedEventArgs> currentHandler = _stateChanged;
                
                do
                {
                    handler = currentHandler;
                    var combinedHandler = (EventHandler<BluetoothStateChangedEventArgs>)Delegate.Combine(handler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref _stateChanged, combinedHandler, handler);
                }
                while(currentHandler != handler);
            }
            
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                EventHandler<BluetoothStateChangedEventArgs> handler;
                EventHandler<BluetoothStateChangedEventArgs> currentHandler = _stateChanged;

                do
                {
                    handler = currentHandler;
                    var combinedHandler = (EventHandler<BluetoothStateChangedEventArgs>)Delegate.Remove(handler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref _stateChanged, combinedHandler, handler);
                }
                while(currentHandler != handler);
            }
        }

        /// <summary>
        /// Follows the same enable, read and restore sequence as ReadVersionInformation, and
        /// returns the address string the module reports, or "0" on any exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ReadDeviceAddress()
        {
            var deviceAddress = "";
            try
            {
                var oldState = State;
                EnableModule();
                if(_tc65iModule == null)
                {
                    _tc65iModule = new BluetoothModule(_comPortId, _baudRate);
                }

                _tc65iModule.SetOperationMode(BluetoothMode.ATMode);
                deviceAddress = _tc65iModule.ReadDeviceAddress();
                _tc65iModule.SetOperationMode(BluetoothMode.DataMode);
                if(oldState == Control.BluetoothState.Disabled)
                {
                    DisableModule();
                }
            }
            catch(Exception e)
            {
                _tracer.TraceException("Could not read BT device address", e);
                return "0";
            }

            return deviceAddress;
        }
        
        /// <summary>
        /// Disposal goes through EnableModule: the enable line is raised, with the three-second
        /// wait, when State is Disabled or Disabling, and State ends as InActive.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] 
        public void Dispose()
        {
            EnableModule();
        }

        /// <summary>
        /// Handlers run synchronously on the thread that changed State, before the State setter
        /// returns.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnStateChanged(Alrinor.Scanning.Control.BluetoothState state)
        {
            if(this._stateChanged != null)
            {
                this._stateChanged(this, new BluetoothStateChangedEventArgs(state));
            }
        }
    }
}
