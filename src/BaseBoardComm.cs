/*
 * Runs a line-based serial link to the Base Board microcontroller. Connect(true) opens the port
 * and starts two background workers. The receiver reads carriage-return-terminated lines and
 * parses them into messages. It hands Return answers, and comm-range Error messages when a handler
 * is subscribed, to a waiting SendAndReceive call through latestRxMessage and an auto-reset event.
 * It queues unsolicited Note and Error messages for the poster, which raises AsyncNoteMsgRx on its
 * own thread. Callers must connect before sending. Connect(false) stops the receiver before
 * closing the port, and Dispose disconnects before releasing the port, workers and events.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;

namespace Alrinor.Scanning.P20
{  
  /// <summary>
  /// Owns the serial port, both workers, three wait handles and the optional log writer;
  /// Dispose(true) releases all of them after disconnecting.
  /// </summary>
  internal class BaseBoardComm : IDisposable 
  {
    public int BaudRate
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    public int ComPortNr
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      set;
    }

    public bool Connected
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }

    /// <summary>
    /// Raised on the poster's thread, not the caller's; the receiver queues Note and Error messages
    /// only while at least one handler is attached, so messages arriving with no subscriber are
    /// dropped.
    /// </summary>
    public event EventHandler<MessageArgs> AsyncNoteMsgRx;

    public const int DefaultBaudRate = 115200;

    public const int DefaultComPortNr = 1;

    /// <summary>
    /// Used as the time SendAndReceive waits for an answer event, not as the port's read timeout,
    /// which is ReceiverRoundTimeout.
    /// </summary>
    public const int DefaultReadTimeout = 2000;

    public const int DefaultWriteTimeout = 2000;

    // Mono's SerialPort.Close does not end another thread's pending read: that reader goes on polling the closed
    // descriptor's number, which the process soon gives to another file or port. So the reader comes round this
    // often, and the port is closed once it has stopped.
    private const int ReceiverRoundTimeout = 200;

    private bool isDisposed = false; 
    private bool loggingIsEnabled;
    private SerialPort pBaseBoard = null;
    /// <summary>
    /// Set by the receiver when an answer or comm error arrives; SendAndReceive waits on it.
    /// </summary>
    private AutoResetEvent msgAnsReceivedEvent;
    /// <summary>
    /// Wakes the poster; Connect(false) also sets it so a poster blocked in WaitOne can see its
    /// cancellation and leave.
    /// </summary>
    private AutoResetEvent msgRxedEvent;
    private BackgroundWorker msgReceiver;
    private BackgroundWorker msgPoster;
    /// <summary>
    /// Created signaled and reset on each connect, so Connect(false) blocks only while a receiver
    /// loop is actually running.
    /// </summary>
    private ManualResetEvent msgReceiverStopped;
    /// <summary>
    /// Written by the receiver thread and read by the sending thread after msgAnsReceivedEvent has
    /// fired.
    /// </summary>
    private BaseBoardSerialMessage latestRxMessage;
    private Queue<BaseBoardSerialMessage> rxedNoteErrorMessagesQueue;
    private TextWriter logWriter = null;
    private string logFileName = Scanning.ScannerEnvironment.Instance.LogFolder + @"\BaseBoardCommLog.txt";

    #region Construction

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BaseBoardComm( bool isLoggingEnabled)
    {
      loggingIsEnabled = isLoggingEnabled;
      msgAnsReceivedEvent = new AutoResetEvent(false);
      msgRxedEvent = new AutoResetEvent(false);
      msgReceiverStopped = new ManualResetEvent(true);
      rxedNoteErrorMessagesQueue = new Queue<BaseBoardSerialMessage>();

      pBaseBoard = new SerialPort();

      msgReceiver = new BackgroundWorker();
      msgReceiver.DoWork += new DoWorkEventHandler(BaseBoardRxMessageHandler);
      msgReceiver.WorkerSupportsCancellation = true;

      msgPoster = new BackgroundWorker();
      msgPoster.DoWork += new DoWorkEventHandler(MessagePoster);
      msgPoster.WorkerSupportsCancellation = true;

      BaudRate = DefaultBaudRate;
      ComPortNr = DefaultComPortNr;

      if (loggingIsEnabled)
      {
        // The StreamWriter path constructor overwrites any existing log file, so each new instance
        // starts a fresh log.
        var streamWriter = new StreamWriter(logFileName);
        streamWriter.AutoFlush = true;
        logWriter = TextWriter.Synchronized(streamWriter);   // the caller's, the receiver's and the poster's thread write to it
      }
    }

    #endregion

    #region Externals

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Connect(bool doConnect)
    {
      if (doConnect && !Connected)
      {

        // With ComPortNr 1 this gives "COM1".
        pBaseBoard.PortName = string.Format("COM{0}", ComPortNr);
        pBaseBoard.BaudRate = BaudRate;
        // WriteLine appends this CR to every outgoing message and ReadLine splits incoming data on
        // it; the receiver trims each line, which also drops a stray LF.
        pBaseBoard.NewLine = "\r";
        pBaseBoard.Parity = Parity.None;
        pBaseBoard.DataBits = 8;
        pBaseBoard.Handshake = Handshake.None;
        pBaseBoard.WriteTimeout = DefaultWriteTimeout;
        // The short read timeout makes ReadLine throw TimeoutException every 200 ms when the line
        // is idle, so the receiver loop regularly rechecks CancellationPending.
        pBaseBoard.ReadTimeout = ReceiverRoundTimeout;
        pBaseBoard.Open();

        msgPoster.RunWorkerAsync();
        // Reset before the receiver starts, so a later disconnect waits for this run's loop to
        // exit.
        msgReceiverStopped.Reset();
        msgReceiver.RunWorkerAsync();
        
        Connected = true;
      }
      else if (!doConnect && Connected)
      {
        msgReceiver.CancelAsync();
        // Blocks for at most about one read round before the port is closed.
        msgReceiverStopped.WaitOne();
        pBaseBoard.Close();
        msgPoster.CancelAsync();
        msgRxedEvent.Set();
        Connected = false;
      }
    }

    /// <summary>
    /// Sends a message to the Base Board microcontroller and waits for its answer message 
    /// or timeout.
    /// </summary>
    /// <param name="aTxMessage">The message to send.</param>
    /// <returns>The corresponding answer message, or null when none came in time or it was an error or for another address.</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BaseBoardSerialMessage SendAndReceive(BaseBoardSerialMessage aTxMessage)
    {
      if (Connected)
      {
        try
        {
          // Serialises senders so only one call waits on the shared answer event and reads
          // latestRxMessage at a time.
          lock (pBaseBoard)
          {
            // Clears a signal left by a message that arrived with no caller waiting, so it is not
            // taken as the answer to this message.
            msgAnsReceivedEvent.Reset();
            pBaseBoard.WriteLine(aTxMessage.MsgString);
            if (loggingIsEnabled) logWriter.WriteLine(">> " + DateTime.Now.ToString() + "  " + aTxMessage.MsgString);

            if (msgAnsReceivedEvent.WaitOne(DefaultReadTimeout) == false)   
            {
              string strMes = String.Format("COM{0}: Timeout ({1}ms) occurred. No answer received!", ComPortNr, 
                                            DefaultReadTimeout);
              throw new BaseBoardCommException(strMes);
            }

            // latestRxMessage may be either a Return or a comm-range Error, because the receiver
            // stores both; only a Return whose address matches the sent one is accepted.
            if (latestRxMessage.Descriptor == BaseBoardSerialMessageDescriptors.Return)
            {
              if (aTxMessage.Address != latestRxMessage.Address)
              {
                throw new BaseBoardCommException(String.Format("Wrong answer address received! Tx:{0} Rx:{1}", 
                                                                aTxMessage.MsgString, latestRxMessage.MsgString));
              }
            }
            else if (latestRxMessage.Descriptor == BaseBoardSerialMessageDescriptors.Error)
            {
              throw new BaseBoardCommException(String.Format("Error answer received! Message:{0}", latestRxMessage.MsgString));
            }
            else
            {
              throw new BaseBoardCommException(String.Format("Wrong answer decriptor received! Tx:{0} Rx:{1}",
                                                              aTxMessage.MsgString, latestRxMessage.MsgString));
            }
          }
        }
        catch (Exception ex)
        {
          if (loggingIsEnabled) 
            logWriter.WriteLine("!! " + DateTime.Now.ToString() + "  " + ex.Message);
          return null;
        }
      }
      
      // When not connected nothing is sent, and the last message the receiver stored is returned
      // unchanged.
      return latestRxMessage;
    }

    /// <summary>
    /// Sends a message to the Base Board microcontroller.
    /// </summary>
    /// <param name="aTxMessage">The message to send.</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendOnly(BaseBoardSerialMessage aTxMessage)
    {
      // Waits for no answer; any reply still goes through the receiver and lands in
      // latestRxMessage.
      if (Connected)
      {
        try
        {
          lock (pBaseBoard)
          {
            pBaseBoard.WriteLine(aTxMessage.MsgString);
            if (loggingIsEnabled) logWriter.WriteLine(">> " + DateTime.Now.ToString() + "  " + aTxMessage.MsgString);
          }
        }
        catch (Exception ex)
        {
          if (loggingIsEnabled) 
            logWriter.WriteLine("!! " + DateTime.Now.ToString() + "  " + ex.Message);
          // Unlike SendAndReceive, failures here are logged and then passed on to the caller.
          throw ex;
        }
      }
    }

    #endregion

    #region Internals

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BaseBoardRxMessageHandler(object sender, DoWorkEventArgs e)
    {
      while (!msgReceiver.CancellationPending)
      {
        try
        {
          var aRxMessageString = pBaseBoard.ReadLine();

          aRxMessageString = aRxMessageString.Trim();

          if (loggingIsEnabled) logWriter.WriteLine("<< " + DateTime.Now.ToString() + "  " + aRxMessageString);

          var aRxMessage = new BaseBoardSerialMessage(aRxMessageString);

          // Return messages go only to the waiting sender. Comm-range Errors (data 1 to 31, e.g.
          // 5) with a subscriber go to both the sender and the event queue. Notes and other Errors
          // (e.g. data 40) go only to the queue. A comm-range Error with no subscriber matches no
          // branch and is ignored, so a waiting sender times out.
          if (aRxMessage.Descriptor == BaseBoardSerialMessageDescriptors.Return)
          {
            latestRxMessage = aRxMessage;
            msgAnsReceivedEvent.Set();
          }
          else if (aRxMessage.Descriptor == BaseBoardSerialMessageDescriptors.Error &&
                    BaseBoardErrorCode.IsComError(aRxMessage.Data) && AsyncNoteMsgRx != null)
          {
            // we have an un-asked error message from the Base board (coming asynchronous)
            latestRxMessage = aRxMessage;
            msgAnsReceivedEvent.Set();
            lock (rxedNoteErrorMessagesQueue) rxedNoteErrorMessagesQueue.Enqueue(aRxMessage);
            msgRxedEvent.Set();
          }
          else if ((aRxMessage.Descriptor == BaseBoardSerialMessageDescriptors.Note)
                   || ((aRxMessage.Descriptor == BaseBoardSerialMessageDescriptors.Error) &&
                        !BaseBoardErrorCode.IsComError(aRxMessage.Data)))
          {
            //we have a note message from the Base board (coming asynchronous)
            //or a caller error from the Base board (coming asynchronous)
            if (AsyncNoteMsgRx != null)
            {
              lock (rxedNoteErrorMessagesQueue) rxedNoteErrorMessagesQueue.Enqueue(aRxMessage);
              msgRxedEvent.Set();
            }
          }
        }
        catch (Exception ex)
        {
          // The TimeoutException from each idle round is expected, and errors raised while
          // cancelling, such as from the closing port, are not logged either.
          if (!msgReceiver.CancellationPending && !(ex is TimeoutException))
          {
            if (loggingIsEnabled) logWriter.WriteLine(
              "!! " + DateTime.Now.ToString() + "  " + ex.Message);
          }
        }
      }
      // Lets Connect(false) close the port only after the loop has stopped reading.
      msgReceiverStopped.Set();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void MessagePoster(object sender, DoWorkEventArgs e)
    {
      while (!msgPoster.CancellationPending)
      {
        try
        {
          // Several Set calls before this wait are merged into one signal by the auto-reset event,
          // so the inner loop drains the whole queue each time it wakes.
          msgRxedEvent.WaitOne();

          while (rxedNoteErrorMessagesQueue.Count > 0)
          {
            BaseBoardSerialMessage readMsg;
            // Taken under the same lock the receiver uses to enqueue, since both threads touch the
            // queue.
            lock (rxedNoteErrorMessagesQueue) readMsg = rxedNoteErrorMessagesQueue.Dequeue();
            MessageArgs msgArgs = new MessageArgs(readMsg);
            if ((readMsg.Descriptor == BaseBoardSerialMessageDescriptors.Note) ||
                (readMsg.Descriptor == BaseBoardSerialMessageDescriptors.Error))
            {
              // The handler runs synchronously on the poster thread, so a slow handler delays
              // every later queued message.
              if (AsyncNoteMsgRx != null)
                AsyncNoteMsgRx(this, msgArgs);
            }
          }
        }
        catch (Exception ex)
        {
          if (loggingIsEnabled) 
            logWriter.WriteLine(
            "!! " + DateTime.Now.ToString() + "  " + ex.Message);
          // Rethrowing ends the poster's loop; the BackgroundWorker passes the exception to its
          // completion event instead of crashing the thread.
          throw;
        }
      }
    }

    /// <summary>
    /// Implements IDisposable
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Dispose(bool disposing)
    {
      if (!isDisposed)
      {
        if (disposing)
        {
          // Disconnecting first stops both workers before the port and the wait handles they use
          // are disposed.
          this.Connect(false);
          msgPoster.Dispose();
          msgReceiver.Dispose();
          pBaseBoard.Dispose();
          msgAnsReceivedEvent.Dispose();
          msgRxedEvent.Dispose();
          msgReceiverStopped.Dispose();
          if (logWriter != null) logWriter.Dispose();
        }
      }
      isDisposed = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    ~BaseBoardComm()
    {
      // With disposing false nothing is released; the object is only marked disposed.
      Dispose(false);
    }

    #endregion 
  }

  /// <summary>
  /// Base Board error codes.
  /// Make sure that the distribution of error codes is consistent between
  /// BaseBoard and this application SW! 
  /// </summary>
  public class BaseBoardErrorCode
  {
    public const int UndefinedError = 0;       
    
    /// <summary>
    /// IsComError(1) and IsComError(31) are true, while 0 (UndefinedError) and 32 fall outside the
    /// range and are false.
    /// </summary>
    public const int ComErrorRangeStart = 1;    
    public const int ComErrorRangeEnd = 31;
    
    public const int GerneralErrorRangeStart = 32;
    public const int GerneralErrorRangeEnd = 4095;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsComError(int anErrorCode)      
    {
      return
        anErrorCode >= ComErrorRangeStart &&
        anErrorCode <= ComErrorRangeEnd;
    }
  }

  /// <summary>
  /// Holds the base board message in asynchronous events handled from
  /// BaseBoardComm internal BackgroundWorkers.
  /// </summary>
  public class MessageArgs : System.EventArgs
  {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MessageArgs(BaseBoardSerialMessage aMessage)
    {
      Message = aMessage;
    }

    /// <summary>
    /// Set only by the constructor, so each event argument carries exactly one received message.
    /// </summary>
    public BaseBoardSerialMessage Message
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get;
      [MethodImpl(MethodImplOptions.NoInlining)]
      private set;
    }
  }

  /// <summary>
  /// Represents errors that occur within the communication to the Basboard.
  /// </summary>
  public class BaseBoardCommException : Exception
  {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BaseBoardCommException()
    {
    }

    /// <summary>
    /// SendAndReceive throws this for a timeout, a wrong address, an error answer or an unexpected
    /// descriptor, and catches it itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BaseBoardCommException(string message)
      : base(message)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public BaseBoardCommException(string message, Exception innerException)
      : base(message, innerException)
    {
    }
  }

}
