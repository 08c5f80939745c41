using System;
using System.Threading;
using System.IO.Ports;
using System.ComponentModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Alrinor.Scanning.Control;

namespace Alrinor.Scanning.P20.Bluetooth
{
    /// <summary>
    /// Class to communicate over bluetooth with the iMetric Collector.
    /// First set the port number, then connect
    /// </summary>
    public class BluetoothComm : IDisposable
    {
        /// <summary>
        /// Built whenever an instance is created, even with logging off, so ScannerEnvironment must
        /// be usable at construction.
        /// </summary>
        private readonly string logFile = ScannerEnvironment.Instance.LogFolder + "\\BluetoothCommLog.txt";

        #region CTor & DTor

        /// <summary>
        /// Constructs a Bluetooth comm object.
        /// </summary>
        /// <param name="isLoggingEnabled">Should debugging parameters be logged to disk</param>
        public BluetoothComm(bool isLoggingEnabled)
        {
            isLogging = isLoggingEnabled;

            //serial port
            gate = new AutoResetEvent(false);
            // Both events start unsignalled and reset themselves after releasing one waiter.
            rxGate = new AutoResetEvent(false);
            m_asyncMessageQueue = new Queue<string>();   //receive queue for all asynchronous messages from collector
            m_syncMessageQueue = new Queue<string>();       //receive queue for all synchronous messages from collector
            
            m_comPort = new SerialPort();
            m_comPort.DataReceived += new SerialDataReceivedEventHandler(m_comPort_DataReceived);
            //serial port related worker threads
            m_rxListenerWorker = new BackgroundWorker();
            m_rxListenerWorker.DoWork += new DoWorkEventHandler(RxListenerDoWork);
            m_rxListenerWorker.WorkerSupportsCancellation = true;

            m_rxAsyncMsgHandlerWorker = new BackgroundWorker();
            m_rxAsyncMsgHandlerWorker.DoWork += new DoWorkEventHandler(RxAsyncMsgHandlerDoWork);
            m_rxAsyncMsgHandlerWorker.WorkerSupportsCancellation = true;

            // BaudRate gets no default here. The caller must set it before Connect, because
            // SerialPort rejects a rate that is not positive.
            ComPortNr = DefaultComPortNr;

            if (isLogging)
            {
                //write logging infos
                commLogger = new StreamWriter(logFile);
                // The writer above replaces any existing log file. AutoFlush keeps each line on
                // disk if the process ends abruptly.
                commLogger.AutoFlush = true;
            }
        }

        private bool disposed = false;
        /// <summary>
        /// Dtor
        /// </summary>
        ~BluetoothComm()
        {
            // Call Dispose with false.  Since we're in the destructor call, the managed resources will be disposed of anyways.
            Dispose(false);
        }
        #endregion CTor & DTor

        #region Public Methods
        /// <summary>
        /// Connect to the collector. Also starts the reception of messages.
        /// </summary>
        /// <param name="doConnect">true for Connect,false for Disconnect</param>
        public void Connect(bool doConnect)
        {
            // Acts only on a change of state, so calling with the current state does nothing.
            if (doConnect && !Connected)
            {
                //port name to open
                m_comPort.PortName = string.Format("COM{0}", ComPortNr);
                m_comPort.BaudRate = BaudRate;

                //port options
                m_comPort.NewLine = "\r";
                m_comPort.Parity = System.IO.Ports.Parity.None;
                m_comPort.DataBits = 8;
                // RequestToSend selects RTS/CTS hardware flow control.
                m_comPort.Handshake = Handshake.RequestToSend;

                m_comPort.WriteTimeout = DefaultWriteTimeout;

                //open the port
                m_comPort.Open();

                //go into pending receive
                m_rxAsyncMsgHandlerWorker.RunWorkerAsync();
                // RunWorkerAsync throws if a worker from an earlier connection is still running,
                // so a reconnect must wait until both loops have ended.
                m_rxListenerWorker.RunWorkerAsync();

                Connected = true;
            }
            else if (!doConnect && Connected)
            {
                //stop pending receive
                m_rxListenerWorker.CancelAsync();
                // The port closes after the listener is cancelled. A port call that then fails
                // inside the listener is swallowed without logging, because cancellation is
                // already pending.
                m_comPort.Close();

                m_rxAsyncMsgHandlerWorker.CancelAsync();

                // Wakes the async handler blocked on gate so it sees the cancellation, and
                // releases any sender waiting on rxGate.
                gate.Set();
                rxGate.Set();

                Connected = false;
            }
        }

        /// <summary>
        /// Set Loopback mode Enabled. Only for testing/debugging purposes
        /// </summary>
        public void LoopBack(bool bLoopEnable)
        {
            this.m_bLoopBackEnabled = bLoopEnable;
        }

        /// <summary>
        /// Clears all the buffers on the port.
        /// </summary>
        public void Clear()
        {
            //clear the asynchronous queue
            lock (m_asyncMessageQueue)
            {
                m_asyncMessageQueue.Clear();
            }

            //clear the synchronous queue
            lock (m_syncMessageQueue)
            {
                m_syncMessageQueue.Clear();
            }
        }

        /// <summary>
        /// Send and receive over bluetooth.
        /// </summary>
        /// <param name="aTxMessage">Message to be sent. Must end with '\r'</param>
        /// <returns>Array of strings containing the replies of the Collector, maximum is only one string</returns>
        public string[] SendAndReceive(string aTxMessage, int timeout = DefaultReadTimeout)
        {
            // Returns null when not connected, whereas a timeout throws BluetoothCommException.
            if (!Connected)
                return null;

            try
            {
                // m_sendLock is static, so sends are serialized across all instances, not just per
                // port.
                lock (m_sendLock)
                {
                    //initialize the wait gate we wait for a reply
                    rxGate.Reset();

                    //mark that a synchron receive is pending
                    syncReceivePending = true;

                    // The gate reset and pending flag come before the write, so an immediate reply
                    // is neither missed nor routed to the async queue. In AT mode the command is
                    // remembered so its echo is dropped, and CR is appended. In data mode the
                    // caller supplies any terminator.
                    if (BluetoothMode == BluetoothMode.ATMode)
                    {
                        cmdMessage = aTxMessage;
                        m_comPort.Write(aTxMessage + "\r");
                    }
                    else
                    {
                        m_comPort.Write(aTxMessage);
                    }

                    //log before waiting for the synchronous reply
                    if (isLogging)
                        commLogger.WriteLine(">> " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + "  " + Thread.CurrentThread.ManagedThreadId + "  " + aTxMessage);

                    // In AT mode a plain "OK" releases this wait without queuing anything, so the
                    // result can be an empty array.
                    WaitForReceive(timeout);
                    
                    string[] retMessage = new string[0];

                    //dump the queue
                    lock (m_syncMessageQueue)
                    {
                        //mark end of synchronous receive..
                        syncReceivePending = false;

                        if (m_syncMessageQueue.Count > 0)
                        {
                            // Every queued line is returned, so the array can hold several
                            // replies.
                            retMessage = new string[m_syncMessageQueue.Count];

                            int deq = 0;
                            while (m_syncMessageQueue.Count > 0)
                            {
                                string message = m_syncMessageQueue.Dequeue();
                                BluetoothMessageArgs args = new BluetoothMessageArgs(message);
                                retMessage[deq++] = args.Message;
                            }
                        }
                    }

                    //here we can lost the synchronous replay of "OK" response!!
                    if (BluetoothMode == BluetoothMode.ATMode && rxGate.WaitOne(100))
                    {
                        // In AT mode a further line, such as a trailing OK, may arrive within 100
                        // ms. Whatever it queued is discarded so it does not become the reply to
                        // the next command.
                        lock (m_syncMessageQueue)
                        {
                            while (m_syncMessageQueue.Count > 0)
                            {
                                m_syncMessageQueue.Dequeue();
                            }
                        }
                    }

                    return retMessage;
                }
            }
            catch (Exception ex)
            {
                if (isLogging)
                    commLogger.WriteLine("!! " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + " SendAndReceive " + ex.Message);

                throw;
            }
        }

        private void WaitForReceive(int timeout)
        {
            // Clearing the flag on timeout makes a late data-mode reply go to the async queue
            // rather than into the next caller's result.
            if (!rxGate.WaitOne(timeout))
            {
                syncReceivePending = false;
                string str = string.Format("COM{0}: Timeout ({1}ms) occurred. No answer received!", ComPortNr, timeout);
                throw new BluetoothCommException(str);
            }
        }

        /// <summary>
        /// Send a binary message and don't wait for a reply
        /// </summary>
        /// <param name="aTxMessage">message to transmit</param>
        public void SendOnly(string aTxMessage)
        {
            if (!Connected)
                return;

            try
            {
                lock (m_sendLock)
                {
                    // No CR is added and no reply is awaited. In data mode anything sent back goes
                    // to the async queue.
                    m_comPort.Write(aTxMessage);

                    if (isLogging)
                        commLogger.WriteLine(">> " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + "  " + Thread.CurrentThread.ManagedThreadId + "  " + aTxMessage);
                }
            }
            catch (Exception ex)
            {
                if (isLogging)
                    commLogger.WriteLine("!! " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + " SendOnly  " + ex.Message);

                throw;
            }
        }

        /// <summary>
        /// Send a message and wait for the OK reply
        /// </summary>
        /// <param name="aTxMessage">message to transmit</param>
        public void SendOnlyCheckOK(string aTxMessage)
        {
            if (!Connected)
                return;

            try
            {
                lock (m_sendLock)
                {
                    //initialize the wait gate we wait for a reply
                    rxGate.Reset();
                    // CR is appended and the echo filtered regardless of BluetoothMode, so this
                    // always uses AT framing.
                    cmdMessage = aTxMessage;

                    //mark that a synchron receive is pending
                    syncReceivePending = true;

                    // Any non-echo line releases the wait, not only OK, and such a line stays in
                    // the sync queue for the next SendAndReceive. An ERROR reply releases nothing
                    // and shows up here as a timeout.
                    m_comPort.Write(aTxMessage + "\r");

                    if (isLogging)
                        commLogger.WriteLine(">> " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + "  " + Thread.CurrentThread.ManagedThreadId + "  " + aTxMessage);

                    //wait for message reception
                    WaitForReceive(DefaultReadTimeout);

                    //mark end of synchronous receive..
                    syncReceivePending = false;
                }
            }
            catch (Exception ex)
            {
                if (isLogging)
                    commLogger.WriteLine("!! " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + " SendOnlyCheckOK  " + ex.Message);

                throw;
            }
        }

        #endregion Public Methods

        #region Private Methods

        void m_comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (m_syncBuffer)
            {
                // Runs on a SerialPort event thread. The lock guards rxIncoming against the
                // listener, and resetting rxTimer restarts the quiet-time count.
                rxIncoming += m_comPort.ReadExisting();
                rxTimer.Reset();
            }
        }

        /// <summary>
        /// Serial port receive listener worker thread
        /// </summary>
        private void RxListenerDoWork(object sender, DoWorkEventArgs e)
        {

            // Declared outside the loop, so an unfinished tail carries over to the next pass.
            string rxBuffer = string.Empty;

            while (!m_rxListenerWorker.CancellationPending)
            {
                try
                {
                    // The stopwatch accumulates only while nothing arrives: each pass adds about
                    // TimePoll, and incoming data resets it. With TimePoll 100 and TimeWaitEnd
                    // 200, the loop ends after about two silent polls.
                    do
                    {
                        rxTimer.Start();

                        lock (m_syncBuffer)
                        {
                            rxBuffer += rxIncoming;
                            rxIncoming = "";
                        }

                        // Past MaxRxBuffer the buffer is processed without waiting for the line to
                        // go quiet.
                        if (rxBuffer.Length > MaxRxBuffer)
                        {
                            break;
                        }

                        Thread.Sleep(TimePoll);
                        // Passing null args works because the handler does not read them.
                        if (m_comPort.BytesToRead > 0) m_comPort_DataReceived(m_comPort, null);   // Mono never raises DataReceived

                        rxTimer.Stop();

                    } while (rxTimer.ElapsedMilliseconds < TimeWaitEnd);



                    if (BluetoothMode != BluetoothMode.ATMode)
                    {
                        if (rxBuffer.Length > 0)
                        {
                            string sMessage;
                            // Searching from index 3 skips the '$' that opens the current message,
                            // which then runs up to the next '$'. "$GPGGA,...\r\n$GPRMC,...\r\n"
                            // yields the GGA text and keeps "$GPRMC,..." for a later pass. Only
                            // one message is taken per quiet period; buffers of 3 characters or
                            // fewer are taken whole.
                            int iStart = (rxBuffer.Length > 3) ? rxBuffer.IndexOf('$', 3) : -1;

                            if (iStart >= 0)
                            {
                                sMessage = rxBuffer.Substring(0, iStart);
                                rxBuffer = rxBuffer.Remove(0, iStart);
                            }
                            else
                            {
                                sMessage = rxBuffer;
                                rxBuffer = string.Empty;
                            }

                            sMessage = sMessage.Replace("\n", string.Empty);
                            sMessage = sMessage.Replace("\r", string.Empty);

                            //lets sort the messages in Async/Sync
                            //are we in synchronous receive?
                            if (syncReceivePending)
                            {
                                // Data mode routes by the pending flag. During SendAndReceive or
                                // SendOnlyCheckOK the message is the reply; otherwise it goes to
                                // the async handler.
                                lock (m_syncMessageQueue)
                                {
                                    m_syncMessageQueue.Enqueue(sMessage);
                                }

                                rxGate.Set();
                            }
                            else //its an asynchronous receive
                            {
                                lock (m_asyncMessageQueue)
                                {
                                    m_asyncMessageQueue.Enqueue(sMessage);
                                }

                                //set the event to message pending
                                gate.Set();
                            }
                        }
                    }
                    else
                    {
                        // Bytes that arrived during the last poll are merged now, so AT lines are
                        // split without another quiet period.
                        lock (m_syncBuffer)
                        {
                            rxBuffer += rxIncoming;
                            rxIncoming = "";
                        }


                        // Only complete CR LF lines are taken; a partial line stays in rxBuffer.
                        while (rxBuffer.Contains("\r\n"))
                        {
                            string reply = rxBuffer.Substring(0, rxBuffer.IndexOf("\r\n"));
                            rxBuffer = rxBuffer.Remove(0, rxBuffer.IndexOf("\n") + 1);


                            reply = reply.Trim();

                            if (isLogging)
                            {
                                commLogger.WriteLine("<< " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + "  " + Thread.CurrentThread.ManagedThreadId + "  " + reply);
                            }
                            //Echo check, was command submitted?
                            if (cmdMessage != reply)
                            {
                                // A line equal to the last command counts as its echo and is
                                // dropped. cmdMessage is empty until the first command, so blank
                                // lines are dropped until then and queued as replies afterwards.
                                if (reply == "OK")
                                {
                                    rxGate.Set();
                                }
                                else if (reply == "ERROR")
                                {
                                    string str = string.Format("Error answer received!");
                                    // The throw ends this pass and the catch below logs it. rxGate
                                    // stays unsignalled, and the remaining lines are handled on
                                    // the next pass.
                                    throw new BluetoothCommException(str);
                                }
                                else
                                {
                                    // AT mode ignores syncReceivePending, so every non-echo line
                                    // lands in the sync queue and the async handler receives
                                    // nothing.
                                    lock (m_syncMessageQueue)
                                    {
                                        m_syncMessageQueue.Enqueue(reply);
                                        rxGate.Set();
                                    }
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // After Disconnect closes the port, failures here are expected and go
                    // unlogged.
                    if (!m_rxListenerWorker.CancellationPending && isLogging)
                        commLogger.WriteLine("!! " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + " RxListenerDoWork  " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Message handler for asynchronous receives from serial port
        /// </summary>
        private void RxAsyncMsgHandlerDoWork(object sender, DoWorkEventArgs e)
        {
            while (!m_rxAsyncMsgHandlerWorker.CancellationPending)
            {
                try
                {
                    //wait for message pending event            
                    gate.WaitOne();

                    // gate auto-resets and several Sets can collapse into one wake, so the whole
                    // queue is drained each time.
                    while (true)
                    {
                        string msg;
                        lock (m_asyncMessageQueue)
                        {
                            if (m_asyncMessageQueue.Count == 0) break;
                            msg = m_asyncMessageQueue.Dequeue();
                        }

                        // Only messages starting with "$GP" raise DataReceived; others are dropped
                        // unless loopback echoes them.
                        if (msg.StartsWith("$GP"))
                        {
                            //use the GPS message handler
                            OnDataReceived(new BluetoothGpsMessage(msg, GpsPositionSource.Bluetooth));
                        }

                        if (m_bLoopBackEnabled)
                        {
                            // Echoes every message, GPS ones included. SendOnly waits on
                            // m_sendLock while another send is in progress.
                            SendOnly(msg);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A subscriber exception is logged and ends this drain. Remaining messages
                    // wait for the next gate signal.
                    if (isLogging)
                        commLogger.WriteLine("!! " + DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff tt") + " RxAsyncMsgHandlerDoWork " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Subscribers run on the async handler's worker thread.
        /// </summary>
        private void OnDataReceived(EventArgs e)
        {
            //raise the event
            if (DataReceived != null)
                DataReceived(e);
        }

        #endregion Private Methods

        #region IDisposable Members

        /// <summary>
        /// Dispose pattern
        /// </summary>
        public void Dispose()
        {
            //first we dispose of managed resources (those aren't garbage collected)
            //if called by destructor disposing is false
            Dispose(true);

            //now we have no reason for the destructor to execute, so disable it
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose pattern
        /// </summary>
        /// <param name="disposing">true, if disposing has to happen</param>
        protected virtual void Dispose(bool disposing)
        {
            //do the stuff only if not already disposed
            if (!this.disposed)
            {
                //If disposing equals true, dispose all managed
                //and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    Connect(false);
                    // Connect(false) above runs first, so both loops are cancelled and waiters
                    // released before the port and events they use are disposed.
                    m_rxAsyncMsgHandlerWorker.Dispose();
                    m_rxListenerWorker.Dispose();

                    m_comPort.Dispose();

                    gate.Dispose();
                    rxGate.Dispose();

                    if (commLogger != null)
                        commLogger.Dispose();
                }

                //Note disposing has been executed
                this.disposed = true;
            }
        }

        #endregion IDisposable Members

        #region Child Classes
        /// <summary>
        /// Class to pass the GPS messages to subscriber of the GPS event
        /// </summary>
        public class BluetoothGpsMessage : EventArgs, IGpsMessage
        {
            #region CTor
            /// <summary>
            /// Message and Source are fixed at construction.
            /// </summary>
            public BluetoothGpsMessage(string message, GpsPositionSource source)
            {
                Message = message;
                Source = source;
            }
            #endregion CTor

            #region Properties
            public string Message { get; private set; }

            public GpsPositionSource Source { get; private set; }
            #endregion Properties
        }

        /// <summary>
        /// Class to pass the bluetooth message to subscriber of the bluetooth event
        /// </summary>
        public class BluetoothMessageArgs : EventArgs
        {
            #region CTor
            public BluetoothMessageArgs(string aMessage)
            {
                Message = aMessage;
            }
            #endregion CTor

            #region Properties
            public string Message { get; private set; }
            #endregion Properties
        }

        /// <summary>
        /// Exception class for BluetoothComm related exceptions
        /// </summary>
        public class BluetoothCommException : Exception
        {
            #region CTor
            /// <summary>
            /// Constructs empty BluetoothCommException
            /// </summary>
            public BluetoothCommException()
                : base()
            {
            }

            /// <summary>
            /// Constructs BluetoothCommException with message
            /// </summary>
            public BluetoothCommException(string message)
                : base(message)
            {
            }

            /// <summary>
            /// Creates a BluetootchCommException with actual message and the exception occurred before this exception
            /// </summary>
            public BluetoothCommException(string message, Exception innerException)
                : base(message, innerException)
            {
            }
            #endregion
        }
        #endregion Child Classes

        /// <summary>
        /// Raised when a GPS message has been received from the collector
        /// </summary>
        public event BluetoothDataReceivedEventHandler DataReceived;

        /// <summary>
        /// Number of port to use for operation
        /// </summary>
        public int ComPortNr { get; set; }

        /// <summary>
        /// Gets true if communication is in operation
        /// </summary>
        public bool Connected { get; private set; }

        public int BaudRate { get; set; }

        /// <summary>
        /// Read by the listener on every pass, so changing it while connected changes how following
        /// bytes are split and routed.
        /// </summary>
        public BluetoothMode BluetoothMode {get; set;}

        /// <summary>
        /// Default baudrate for 419 and 420 collector is 57600
        /// </summary>
        public const int DefaultBaudRate_419 = 57600;

        /// <summary>
        /// Default baudrate for 421 collector is 115200
        /// </summary>
        public const int DefaultBaudRate_421 = 115200;

        /// <summary>
        /// Default comport to use is 7
        /// </summary>
        public const int DefaultComPortNr = 7;

        /// <summary>
        /// Default timeout in milli seconds for read operation
        /// </summary>
        public const int DefaultReadTimeout = 2000;

        /// <summary>
        /// Write timeout in milli sec
        /// </summary>
        public const int DefaultWriteTimeout = 2000;

        /// <summary>
        /// Static, so one lock covers all instances.
        /// </summary>
        private static object m_sendLock = new object();

        #region Private and Protected data members
        /// <summary>
        /// Determines whether loopback mode is enabled or not
        /// </summary>
        private bool m_bLoopBackEnabled;

        /// <summary>
        /// Represents a synchronous message receive pending
        /// </summary>
        private bool syncReceivePending;

        /// <summary>
        /// Measures time since data last arrived; DataReceived resets it.
        /// </summary>
        private Stopwatch rxTimer = new Stopwatch();

        /// <summary>
        /// Serial port used for the bluetooth connection
        /// </summary>
        SerialPort m_comPort;

        /// <summary>
        /// Listens on the COM port for any messages being sent from the Collector.
        /// </summary>
        private BackgroundWorker m_rxListenerWorker;

        private BackgroundWorker m_rxAsyncMsgHandlerWorker;

        /// <summary>
        /// Signals the asynchronous message handler that a message is pending
        /// </summary>
        private AutoResetEvent gate;

        /// <summary>
        /// Signals the calling thread that a synchronous reply has been received
        /// </summary>
        private AutoResetEvent rxGate;

        /// <summary>
        /// Receive queue for all asynchronous messages from collector
        /// </summary>
        private Queue<string> m_asyncMessageQueue;

        /// <summary>
        /// Receive queue for all synchronous messages from collector
        /// </summary>
        private Queue<string> m_syncMessageQueue;

        private StreamWriter commLogger;

        /// <summary>
        /// Last command written with CR. A received line equal to it is treated as its echo and
        /// dropped.
        /// </summary>
        private string cmdMessage = "";

        private bool isLogging;

        private readonly object m_syncBuffer = new object();
        private string rxIncoming = "";
        /// <summary>
        /// In milliseconds: the buffer is processed once TimeWaitEnd passes with no data, that is,
        /// after two silent TimePoll sleeps.
        /// </summary>
        private const int TimeWaitEnd = 200;
        private const int TimePoll = 100;
        private const int MaxRxBuffer = 4096;

        #endregion Private and Protected data members
    }
}
