/*
 * Talks to a scanner over a serial port using a line-based command/reply protocol. Each public
 * command method does the same steps. It takes the next transaction ID from GetNextTransID and
 * builds a request shaped like "%R1Q,<code>,<id>:<params>". It sends that through COM_SendAndWait
 * and, when a reply arrives, checks it with CheckHeader before pulling numbered fields out with
 * the reply_Get_* helpers. The constructor opens the port and proves the link with null requests,
 * falling back from 57600 to 9600 baud. Port traffic, ID allocation and the request/reply history
 * all lock the same CommPort instance. Results come back as short error codes, which
 * COM_GetErrorText turns into text.
 */
using System;
using Alrinor.Scanning.Hardware;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// a subset of GeoCom as supported by the scanner
    /// </summary>
    public class P20GeoCom : IGeoCom
    {
        /// <summary>
        /// Trace source shared by every instance; most call sites test it for null before use.
        /// </summary>
        public static TraceSource Tracer = new TraceSource("GeoCom");



        /// <summary>
        /// Serial connection created by COM_Init, assigned once per constructor call. It is also
        /// the lock object for sending, reading, transaction ID allocation and history access, so
        /// all of those are serialized per instance.
        /// </summary>
        CommPort _oCommHelper;
        /// <summary>
        /// Last transaction ID handed out. GetNextTransID advances it under the lock and keeps it
        /// within 0..99, so the first request after construction carries ID 1.
        /// </summary>
        protected short transID;
        /// <summary>
        /// Backing store for the static COM_SendStringSize property, shared by all instances; no
        /// other member of this class reads it.
        /// </summary>
        private static int iCOM_SendStringSize;
        /// <summary>
        /// Number of failed reads in a row. COM_SendAndWait resets it on every successful read and
        /// uses it to tell occasional timeouts from a link that stays silent.
        /// </summary>
        int _numberOfConsecutiveTimeouts;
        /// <summary>
        /// Reply timeout in seconds for the two-argument COM_SendAndWait; it is multiplied by 1000
        /// at the read, so the default 20 becomes 20000 ms.
        /// </summary>
        short _Timeout = 20;
        //---------------------------------

        protected char[] delimeters = { ',', ':' };

        //---------------------



        readonly Queue<Tuple<bool, string, DateTime, StackTrace>> _callHistory = new Queue<Tuple<bool, string, DateTime, StackTrace>>();


        /// <summary>
        /// default constructor
        /// </summary>
       
        [MethodImpl(MethodImplOptions.NoInlining)]
        public P20GeoCom(int comPortNumber)
        {
            // Must run before anything else, because COM_OpenConnection_0 and the locks in
            // COM_SendAndWait and GetNextTransID all use _oCommHelper.
            COM_Init();
            COM_PORT comPort;
            COM_BAUD_RATE eBaudRate;
            // Only port numbers 1 to 4 are accepted; any other value, 0 included, throws before
            // the port is touched.
            switch (comPortNumber)
            {
                case 1: comPort = COM_PORT.COM_PORT_1; break;
                case 2: comPort = COM_PORT.COM_PORT_2; break;
                case 3: comPort = COM_PORT.COM_PORT_3; break;
                case 4: comPort = COM_PORT.COM_PORT_4; break;
                default: throw new InvalidDataException("Com port is out of range");
            }

            // first time OPEN connection: try init with max. baudrate 
            eBaudRate = COM_BAUD_RATE.COM_B57600;
            // The open attempt sends up to three null requests. A read failure on each of them
            // comes back from COM_SendAndWait as ERR_CMD_STR_SIZE, which is the code tested next.
            short nError = COM_OpenConnection_0(comPort, ref eBaudRate, (short)BOOLE.BOOLE_TRUE);
            // Only that specific code triggers the 9600 baud retry; any other result of the first
            // attempt leaves the constructor without a retry or an exception.
            if (nError == (short)COM_ERROR.ERR_CMD_STR_SIZE)
            {
                if (Tracer != null) Tracer.TraceEvent(TraceEventType.Warning, 0, "Retry with other baudrate");
                // second time OPEN connection: retry init with min. baudrate 
                eBaudRate = COM_BAUD_RATE.COM_B9600;
                // The port is closed first because COM_OpenConnection_0 creates and opens it again
                // through CreateAndOpen.
                _oCommHelper.Close();
                nError = COM_OpenConnection_0(comPort, ref eBaudRate, (short)BOOLE.BOOLE_TRUE);
                // On the second attempt any result other than ERR_OK aborts construction with an
                // exception.
                if (nError != (short)ERROR_CODE.ERR_OK)
                 {
                    throw new Exception("Failed to open GeoCom port");
                }
            }
        }

        /// <summary>
        /// Process-wide value shared by all instances. The setter ignores an assignment of the
        /// current value, clamps negative values to 0 and traces each change it stores. Example:
        /// assigning -5 while the stored value is 3 stores 0.
        /// </summary>
        public static int COM_SendStringSize
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return iCOM_SendStringSize; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // The equality test runs before clamping, so assigning -1 while 0 is stored passes
                // this test, stores 0 again and still writes a trace line.
                if (iCOM_SendStringSize == value) return;
                if (value < 0) value = 0;
                iCOM_SendStringSize = value;
                Tracer.TraceEvent(TraceEventType.Information, 0, "SendStringSize changed to {0}", value);
            }
        }

       

        [MethodImpl(MethodImplOptions.NoInlining)]
        private short COM_Init()
        {
            // Only creates the port object; the port is opened later by COM_OpenConnection_0. The
            // method reports ERR_OK unconditionally.
            _oCommHelper = new CommPort();
            return (short)ERROR_CODE.ERR_OK;
        }


        /// <summary>
        /// Maps the enums to a port index and a speed, opens the port, then sends up to three null
        /// requests and returns the result of the last one it tried.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private short COM_OpenConnection_0(COM_PORT eComPort, ref COM_BAUD_RATE eMaxComRate, short nRetries)
        {
            // A port enum value outside the four cases leaves the index at 0, which is passed to
            // CreateAndOpen as it is.
            byte chosenPortIndex = 0;
            switch (eComPort)
            {
                case COM_PORT.COM_PORT_1: chosenPortIndex = 1; break;
                case COM_PORT.COM_PORT_2: chosenPortIndex = 2 ; break;
                case COM_PORT.COM_PORT_3: chosenPortIndex = 3; break;
                case COM_PORT.COM_PORT_4: chosenPortIndex = 4; break;             
                default:break;
            }
            int speed = 0;
            
            // The default label shares the 9600 case, so every rate other than COM_B57600 opens at
            // 9600 baud. eMaxComRate is passed by ref but this method does not change it.
            switch (eMaxComRate)
            {
                default:
                case COM_BAUD_RATE.COM_B9600: speed = 9600; break;
                case COM_BAUD_RATE.COM_B57600:
                  speed =  57600;
                  break;
            }
            _oCommHelper.CreateAndOpen(chosenPortIndex, speed);
            short nError = (short)ERROR_CODE.ERR_OK;
            // The loop stops at the first ERR_OK; if all three attempts fail, the code of the
            // third is returned. Example: timeout, timeout, OK gives ERR_OK after three round
            // trips.
            for (short i = 0, retries = 3; i < retries; ++i)
            {
                if ((nError = COM_NullProc_0()) == (short)ERROR_CODE.ERR_OK)break; 
            }
            return nError;
        }


        /// <summary>
        /// Reads the stored value without contacting the device; always returns ERR_OK.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public short COM_GetTimeOut(ref short nSeconds)
        {
            nSeconds = _Timeout;
            return (short)ERROR_CODE.ERR_OK;
        }
         [MethodImpl(MethodImplOptions.NoInlining)]
        public short COM_SetTimeOut(short nSeconds)
        {
            // Affects only later calls of the two-argument COM_SendAndWait; methods that pass
            // their own timeout (60 seconds) ignore it. No range check is made, so 0 or a negative
            // value reaches ReadLine after multiplying by 1000.
            _Timeout = nSeconds;
            return (short)ERROR_CODE.ERR_OK;
        }

        /// <summary>
        /// frees the occupied Stream Object
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public short COM_CloseConnection()
        {
            // Closes the port but keeps the object, which is still used as the lock by the other
            // methods.
            _oCommHelper.Close();
            return (short)ERROR_CODE.ERR_OK;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short COM_End()
        {
            // Does nothing beyond returning ERR_OK; the port itself is released by
            // COM_CloseConnection.
            return (short)ERROR_CODE.ERR_OK;
        }

        /// <summary>
        /// Transfers the answer of a sent command or request
        /// </summary>
        /// <param name="szRequest">the unformated Request to be sent</param>
        /// <param name="szReply">the formated Request to be answered</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public short COM_SendAndWait(string szRequest, ref string szReply)
        {
            // Uses the instance timeout _Timeout, which is 20 seconds unless COM_SetTimeOut
            // changed it.
            return COM_SendAndWait(szRequest, ref szReply , _Timeout);
        }

        /// <summary>
        /// Builds a text dump of the recorded exchanges under the same lock as COM_SendAndWait, so
        /// no exchange is added while the dump is being formatted. Passing clear=true empties the
        /// queue in that same locked section.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GeoComHistory(bool clear)
        {
            StringBuilder sb = new StringBuilder();


            lock (_oCommHelper)
            {
                foreach (var tuple in _callHistory)
                {
                    // Entries are stamped with DateTime.Now, which is already local time, so this
                    // conversion leaves the value unchanged.
                    var local =  tuple.Item3.ToLocalTime() ;
                    // Each line has the form hour:minute:second.millisecond:Request|Response:text
                    // without zero padding, e.g. "9:5:3.42:Request:%R1Q,0,1:".
                    sb.AppendLine(string.Format("{0}:{1}:{2}.{3}:{4}:{5}", local.Hour, local.Minute, local.Second, local.Millisecond, tuple.Item1? "Request":"Response", tuple.Item2));
                    // Only request entries carry the stack trace captured at send time, so the
                    // dump shows which caller issued each request; response entries store null
                    // here.
                    if (tuple.Item4 != null)
                        sb.AppendLine(string.Format("{0}", tuple.Item4));
                }
                // Clearing inside the lock means nothing can be recorded between formatting and
                // clearing, so no entry is lost without appearing in the returned text.
                if (clear)
                    while ( _callHistory.Count > 0 )
                        _callHistory.Dequeue();
            }
            
            // Returns an empty string when no exchanges are recorded.
            return sb.ToString();

        }
        

        /// <summary>
        /// Core exchange. It writes one request line, waits up to timeout seconds for one reply
        /// line and records both in the history. The whole exchange runs under the port lock, so
        /// concurrent callers are served one at a time. When the read fails, szReply keeps whatever
        /// value the caller passed in.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual short COM_SendAndWait(string szRequest, ref string szReply, short timeout)
        {
            short retVal = (short)ERROR_CODE.ERR_OK;
            lock (_oCommHelper)
            {
                // Trimming happens before this call adds its own entries. The queue therefore
                // holds at most 32 items after an exchange, which is about the last 16 round
                // trips.
                while (this._callHistory.Count > 30 )
                    this._callHistory.Dequeue();

                // ShouldTrace is checked first so that the request text is traced only when
                // verbose output is switched on.
                if (Tracer != null && Tracer.Switch.ShouldTrace(TraceEventType.Verbose))
                    Tracer.TraceInformation(szRequest);
                //send command
                _oCommHelper.WriteLine(szRequest, true); // write request
                // A new StackTrace is captured for every request. This adds cost to each exchange
                // but lets GeoComHistory show who sent it.
                _callHistory.Enqueue(Tuple.Create(true, szRequest, DateTime.Now, new StackTrace()));

                try
                {
                    // timeout is in seconds and ReadLine takes milliseconds; e.g. 60 becomes
                    // 60000.
                    szReply = _oCommHelper.ReadLine(timeout * 1000);
                    // Any line that is read resets the failure count, whatever it contains;
                    // malformed replies are only caught later by CheckHeader.
                    _numberOfConsecutiveTimeouts = 0;
                    if (Tracer != null && Tracer.Switch.ShouldTrace(TraceEventType.Verbose))
                        Tracer.TraceInformation(szReply);
                    _callHistory.Enqueue(Tuple.Create(false, szReply , DateTime.Now, (StackTrace) null));
                }
                catch
                {
                    // Every exception from ReadLine lands here and is logged as a timeout,
                    // whatever its actual cause. The request has already been written at this
                    // point.
                    _callHistory.Enqueue(Tuple.Create(false,string.Format("Timeout after {0}sec", timeout), DateTime.Now, (StackTrace)null));
                    
                        _numberOfConsecutiveTimeouts++;
                        // Failures 1 to 10 in a row return ERR_CMD_STR_SIZE, the code the
                        // constructor answers with a 9600 baud retry. From the 11th failure on,
                        // COM_TIMEDOUT is returned until a read succeeds again.
                        if (_numberOfConsecutiveTimeouts > 10)
                        {
                            retVal = (short)(COM_ERROR.COM_TIMEDOUT);
                        }
                        else
                        {
                            retVal = (short)(COM_ERROR.ERR_CMD_STR_SIZE);
                        }
                    
                }
            }
            return retVal;
        }



        /// <summary>
        /// Instance wrapper over the static lookup. It always returns ERR_OK, even when the code is
        /// unknown and the text comes back empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public short COM_GetErrorText(short retCode, ref string szErrText)
        {
            szErrText = COM_GetErrorText(retCode);
            return (short)ERROR_CODE.ERR_OK;
        }

        /// <summary>
        /// Maps a result code to fixed English text with a switch; unknown codes produce an empty
        /// string rather than an error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string COM_GetErrorText(short retCode)
        {
            string szErrText ;
            switch (retCode)
            {
                case ((short)ERROR_CODE.ERR_OK): szErrText = ("Function successfully completed."); break;
                case ((short)ERROR_CODE.ERR_UNDEFINED): szErrText = ("Unknown error, result unspecified."); break;
                case ((short)ERROR_CODE.ERR_IVPARAM): szErrText = ("Invalid parameter detected. Result unspecified."); break;
                case ((short)ERROR_CODE.ERR_IVRESULT): szErrText = ("Invalid result."); break;
                case ((short)ERROR_CODE.ERR_FATAL): szErrText = ("Fatal error."); break;
                case ((short)ERROR_CODE.ERR_NOT_IMPL): szErrText = ("Not implemented yet."); break;
                case ((short)ERROR_CODE.ERR_TIME_OUT): szErrText = ("Function execution timed out.\nResult unspecified."); break;
                case ((short)ERROR_CODE.ERR_SETUP): szErrText = ("Parameter setup for subsystem is incomplete."); break;
                case ((short)ERROR_CODE.ERR_ABORT): szErrText = ("Function execution has been aborted."); break;
                case ((short)ERROR_CODE.ERR_MEMORY): szErrText = ("Fatal error - not enough memory."); break;
                case ((short)ERROR_CODE.ERR_NOTINIT): szErrText = ("Fatal error - subsystem not initialized."); break;
                // COM_TIMEDOUT is the code COM_SendAndWait returns after more than ten read
                // failures in a row.
                case ((short)ERROR_CODE.COM_TIMEDOUT): szErrText = ("Subsystem is down."); break;
                case ((short)ERROR_CODE.ERR_OUT_OF_RANGE): szErrText = ("Value out of range"); break;

                case (((short)(ERROR_CODE.ERR_INCTRIG))): szErrText = ("Inclination plane out of time range"); break;
                case (((short)(ERROR_CODE.ERR_INCSENS))): szErrText = ("Inclination no plane available"); break;
                case (((short)(ERROR_CODE.ERR_INCACC))): szErrText = ("Inclination accuracy not reached"); break;
                // This code is matched as a bare literal rather than through an ERROR_CODE member.
                case 789: szErrText = ("WFD Initialization Error!"); break;

                case (((short)(ERROR_CODE.ERR_INITLASERNOTNADIR))): szErrText = ("Laser not in nadir position during initialization"); break;
                case (((short)(ERROR_CODE.ERR_INITLASERCALFAILED))): szErrText = ("Laser calibration failed"); break;
                case (((short)(ERROR_CODE.ERR_INITVERTENCODERMOTORERR))): szErrText = ("Vertical encoder/moter error"); break;
                case (((short)(ERROR_CODE.ERR_INITHORIZENCODERMOTORERR))): szErrText = ("Horizontal encoder/moter error"); break;
                case (((short)(ERROR_CODE.ERR_INITBOTHENCODERMOTORERR))): szErrText = ("Horizontal and vertical encoder/moter error"); break;
                case (((short)(ERROR_CODE.ERR_INITHORIZMOTORERR))): szErrText = ("Horizontal moter error"); break;
                case (((short)(ERROR_CODE.ERR_INITVERTMOTORERR))): szErrText = ("Vertical moter error"); break;
                case (((short)(ERROR_CODE.ERR_INITTIMEOUT))): szErrText = ("General timeout"); break;
                case (((short)(ERROR_CODE.ERR_INITHORIZTIMEOUT))): szErrText = ("Timeout of azimuth positioning system"); break;
                case (((short)(ERROR_CODE.ERR_INITVERTTIMEOUT))): szErrText = ("Timeout of elevation positioning system"); break;
                case (((short)(ERROR_CODE.ERR_INITSCANSTOPPED))): szErrText = ("Scan stopped (during scan)"); break;
                case (((short)(ERROR_CODE.ERR_TOO_SLOW_AZIMUTHAL_SPEED))): szErrText = ("Requested azimutal speed too low"); break;
                case (((short)(ERROR_CODE.ERR_TOO_SLOW_ELEVATION_SPEED))): szErrText = ("Requested elevation speed too low"); break;

                // COM_COMMUERROR also gets a timeout text, separate from ERR_TIME_OUT and
                // COM_TIMEDOUT above.
                case (((short)(ERROR_CODE.COM_COMMUERROR))): szErrText = ("Request timed out."); break;
                case (((short)(ERROR_CODE.COM_FORMATERROR))): szErrText = ("Packet format error."); break;
                case (((short)(ERROR_CODE.COM_VERSIONERROR))): szErrText = ("Version mismatch between client and server."); break;
                case (((short)(ERROR_CODE.COM_RDWR_MAINCPU_ERROR))): szErrText = ("WFD Mainboard FL not available."); break;
                // RS_MAXNO is what CheckHeader returns when a reply carries a different
                // transaction ID than its request.
                case (((short)(ERROR_CODE.RS_MAXNO))): szErrText = ("Transaction id mismatch or out of range."); break;
                // RS_SELECTERROR is what CheckHeader returns when the reply header has fewer than
                // three comma-separated fields.
                case (((short)(ERROR_CODE.RS_SELECTERROR))): szErrText = ("Protocol not recognizable."); break;
                case (((short)(ERROR_CODE.COM_BCC_ERROR))): szErrText = ("Invalid checksum on server side received."); break;
                case (((short)(ERROR_CODE.COM_CLIENT_BCC_ERROR))): szErrText = ("Invalid checksum on client side received."); break;
                // Any code not listed falls here, so callers cannot tell an unknown code from a
                // known one with empty text by the return value alone.
                default: szErrText =("");break;
            } 

            return szErrText;
        }


       


        //--------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short COM_NullProc_0()
        {

            // Request code 0 with no parameters, e.g. "%R1Q,0,1:". It carries no data and only
            // proves that a well-formed reply with a matching ID comes back, which is how
            // COM_OpenConnection_0 tests the link.
            short nTransID = GetNextTransID();
            string Reply = "";
            string szSend = String.Format("%R1Q,0,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            // A transport failure is returned as it is; only a reply that was actually read goes
            // through CheckHeader.
            if(retVal == (short)ERROR_CODE.ERR_OK)
                return CheckHeader(nTransID, Reply);

            return retVal;
        }




        //---------------------------------------------------------

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short COM_GetSWVersion_110(ref short nRel, ref short nVer, ref short nSubVer)
        {

            // Same pattern as every command below: get an ID, format, send, check the header, and
            // parse fields only on ERR_OK. For this request, the three version numbers sit in
            // fields 0 to 2 after the return code, e.g. "%R1P,0,4:0,1,2,3" gives 1, 2 and 3.
            short nTransID = GetNextTransID();
            string Reply = "";
            string szSend = String.Format("%R1Q,110,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    // The ref outputs are written only when both the transport and the header
                    // report ERR_OK; on any failure the caller's values stay untouched.
                    nRel = reply_Get_short(Reply, 0);
                    nVer = reply_Get_short(Reply, 1);
                    nSubVer = reply_Get_short(Reply, 2);
                }
                return retVal;
            }

            return retVal;
        }


		[MethodImpl(MethodImplOptions.NoInlining)]
        public short CSV_GetTemp_5158(uint ulSensorID, ref double dTemperature)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // The sensor ID follows the colon as a plain decimal number, e.g. sensor 2 with ID 7
            // gives "%R1Q,5158,7:2".
            string szSend = String.Format("%R1Q,5158,{0}:{1}", nTransID, ulSensorID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    // Parsed with the invariant culture, so "21.5" reads as 21.5 whatever the
                    // thread culture is.
                    dTemperature = reply_Get_double(Reply, 0);
                }
                return retVal;
            }

            return retVal;
        }

        


        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_GetSWVersion_1054(ref short nRel, ref short nVer, ref short nSubVer)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Same three-field version reply as COM_GetSWVersion_110, but for request code 1054.
            string szSend = String.Format("%R1Q,1054,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    nRel = reply_Get_short(Reply, 0);
                    nVer = reply_Get_short(Reply, 1);
                    nSubVer = reply_Get_short(Reply, 2);
                }
                return retVal;
            }
            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_GetCalValue_1105(uint ulIndex, ref string szValue)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // The index is sent as a plain unsigned number after the colon.
            string szSend = String.Format("%R1Q,1105,{0}:{1}", nTransID, ulIndex);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    szValue = reply_Get_String(Reply, 0);
                    // Removes every double quote, not only the surrounding ones, so a quote inside
                    // the value is dropped as well.
                    szValue = szValue.Replace("\"", "");
                }
                return retVal;
            }
            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_SetCalValue_1104(uint ulIndex, string szValue)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // The value is wrapped in double quotes without escaping, e.g. index 3 and "1.2" give
            // "%R1Q,1104,9:3,\"1.2\"".
            string szSend = String.Format("%R1Q,1104,{0}:{1},\"{2}\"", nTransID, ulIndex, szValue);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }
            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_GetTemp_1093(ushort unSensor, ref double rdTemp)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // The sensor number is sent as an unsigned decimal after the colon.
            string szSend = String.Format("%R1Q,1093,{0}:{1}", nTransID, unSensor);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    rdTemp = reply_Get_double(Reply, 0);
                }
                return retVal;
            }
            return retVal;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public short recalibwfd()
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Produces the same request as EDM_SetCalValue_1104(1, "600"); here the index and the
            // quoted value are fixed.
            string szSend = String.Format("%R1Q,1104,{0}:1,\"600\"", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }
            return retVal;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_GetStatus_1097(ref UInt32 rulStatus)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            string szSend = String.Format("%R1Q,1097,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    // reply_Get_Int parses a signed 32-bit value, and Convert.ToUInt32 throws
                    // OverflowException when that value is negative. The status therefore has to
                    // arrive as a number from 0 to 2147483647.
                    rulStatus = Convert.ToUInt32(reply_Get_Int(Reply, 0));
                }
                return retVal;
            }
            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_LaserOnOff_1090(ON_OFF_TYPE eOnOff)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // The enum is sent as its integer value.
            string szSend = String.Format("%R1Q,1090,{0}:{1}", nTransID, (int)eOnOff);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }
            return retVal;
        }


		[MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_Laserpointer_1004(ON_OFF_TYPE eSwitch)
        {

            short nTransID = GetNextTransID();
            string Reply = "";
            // The enum is sent as its integer value, just as in EDM_LaserOnOff_1090.
            string szSend = String.Format("%R1Q,1004,{0}:{1}", nTransID, (int)eSwitch);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }
            return retVal;



        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_GetSingleDist_1094(uint ulAccu, ref double rdDistance)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // ulAccu is sent as a plain unsigned number; the distance comes back in field 0.
            string szSend = String.Format("%R1Q,1094,{0}:{1}", nTransID, ulAccu);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    // Parsed with the invariant culture, so the decimal point in the reply is
                    // always '.'.
                    rdDistance = reply_Get_double(Reply, 0);
                }
                return retVal;
            }
            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_StoreCalibration_1102()
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Takes no parameters; only the result code is checked.
            string szSend = String.Format("%R1Q,1102,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
                return CheckHeader(nTransID, Reply);
            return retVal;
        }


		[MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_ExecGeneric_1074(string inParam, ref string outParam)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // inParam is placed between double quotes without escaping.
            string szSend = String.Format("%R1Q,1074,{0}:\"{1}\"", nTransID, inParam);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {

                    // Only field 0 is inspected. If it is non-empty after trimming the quotes,
                    // outParam receives the entire raw reply including the header, so callers
                    // parse it themselves. A field holding only "\"\"" yields an empty string.
                    string buffer = reply_Get_String(Reply, 0);
                    buffer = buffer.Trim(new char[]{'\"'});
                    int buffersize = buffer.Length;
                    outParam = buffersize > 0 ? Reply : "";
                }
                return retVal;
            }
            return retVal;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public short ANG_SetElOffset_3022(double dElOffset, BOOLE bCalWrite)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Formatted with the invariant culture so the offset uses '.' as decimal point; a
            // culture with ',' as decimal separator would make it clash with the ',' parameter
            // separator. bCalWrite is sent as 1 or 0.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,3022,{0}:{1},{2}", nTransID, dElOffset, bCalWrite == BOOLE.BOOLE_TRUE ? 1 : 0);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }
            return retVal;

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short ANG_GetElOffset_3023(ref double dElOffset)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // No parameters; the offset comes back in field 0 and is parsed with the invariant
            // culture.
            string szSend = String.Format("%R1Q,3023,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    dElOffset = reply_Get_double(Reply, 0); ;
                }
                return retVal;
            }
            return retVal;

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short ANG_ExecGeneric_3011(ushort unFunctionID, string InParam, ref string OutParam)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Sends the function ID, the length of InParam and InParam in quotes, e.g. ID 12 and
            // "AB" give "%R1Q,3011,<id>:12,2,\"AB\"". A null InParam throws at .Length before
            // anything is sent.
            string szSend = string.Format("%R1Q,3011,{0}:{1},{2},\"{3}\"", nTransID, unFunctionID, InParam.Length, InParam);
            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    // Field 0 is parsed as a short. A positive value returns the whole raw reply,
                    // while zero or a negative value returns an empty string. A non-numeric field
                    // throws FormatException.
                    var s = reply_Get_short(Reply, 0);
                    OutParam = s > 0 ? Reply : "";
                }
                
                return retVal;
            }
             
            return retVal; 
        }






        #region TMC

		[MethodImpl(MethodImplOptions.NoInlining)]
        public short TMC_GetRawAngle_2169(ref TMC_HZ_V_ANG RawAngle)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // No parameters; the horizontal and vertical values come back in fields 0 and 1.
            string szSend = String.Format("%R1Q,2169,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    // RawAngle is passed by ref, so its fields are written into the caller's
                    // struct in place.
                    RawAngle.dHz = reply_Get_double(Reply, 0);
                    RawAngle.dV = reply_Get_double(Reply, 1);
                }
                return retVal;
            }
            return retVal;
            
        }


		[MethodImpl(MethodImplOptions.NoInlining)]
        public short TMC_GetInclineIndex_2071(out double dL_Index, out double dQ_Index)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            string szSend = String.Format("%R1Q,2071,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);
            // Both outputs are set to NaN before the result is looked at. This assigns them on
            // every return path and marks the values as missing whenever the request fails.
            dL_Index = double.NaN; 
            dQ_Index = double.NaN; 
            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    dL_Index = reply_Get_double(Reply, 0);
                    dQ_Index = reply_Get_double(Reply, 1);
                }
                 return retVal;
            }

 
 
            return retVal; 


        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short TMC_StartDetFineInclIdx_2175(ushort unNumberOfInclValues)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            string szSend = String.Format("%R1Q,2175,{0}:{1}", nTransID, unNumberOfInclValues);

            // Uses a fixed 60 second timeout instead of _Timeout.
            short retVal = COM_SendAndWait(szSend, ref Reply , 60);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }
            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short TMC_GetDetFineIncIdxResultIdx_2176(out double dL_Index, out double dQ_Index)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            string szSend = String.Format("%R1Q,2176,{0}:", nTransID);

            // Also uses the fixed 60 second timeout rather than _Timeout.
            short retVal = COM_SendAndWait(szSend, ref Reply , 60);
            dL_Index = double.NaN; 
            dQ_Index = double.NaN; 
            if (retVal == (short)ERROR_CODE.ERR_OK)
            {

                retVal = CheckHeader(nTransID, Reply);
                // ERR_INCACC replies still carry values, which are parsed, so the caller gets both
                // the indices and the code saying the accuracy was not reached.
                if (retVal == (short)ERROR_CODE.ERR_OK || retVal == (short)ERROR_CODE.ERR_INCACC)
                {
                    dL_Index = reply_Get_double(Reply, 0);
                    dQ_Index = reply_Get_double(Reply, 1);
                }

                
                return retVal;
            }
            return retVal;
        }






		[MethodImpl(MethodImplOptions.NoInlining)]
        public short TMC_SetFineInclineIndex_2076(double dL_Index, double dQ_Index)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Both indices are formatted with the invariant culture so that their decimal point
            // cannot be confused with the ',' separator.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,2076,{0}:{1},{2}", nTransID, dL_Index, dQ_Index);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }
            return retVal;



        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public short TMC_GetOriAngle_2170(ref TMC_HZ_V_ANG OriAngle)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Same reply layout as TMC_GetRawAngle_2169, horizontal value in field 0 and vertical
            // in field 1.
            string szSend = String.Format("%R1Q,2170,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    OriAngle.dHz = reply_Get_double(Reply, 0);
                    OriAngle.dV = reply_Get_double(Reply, 1);
                }
                return retVal;
            }
            return retVal;
        }

				[MethodImpl(MethodImplOptions.NoInlining)]
        public short TMC_GetIncline_2001(TMC_INCLINE_MODE eMode, ref TMC_INCLINE Incline)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // The mode is sent as its integer value.
            string szSend = String.Format("%R1Q,2001,{0}:{1}", nTransID, (int)eMode);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                // The header result is kept in its own variable. On success the method returns
                // retVal, which is ERR_OK here, and on a header error it returns headerVal.
                short headerVal = CheckHeader(nTransID, Reply);
                if (headerVal == (short)ERROR_CODE.ERR_OK)
                {
                    Incline.dLengthIncline = reply_Get_double(Reply, 0);
                    Incline.dCrossIncline = reply_Get_double(Reply, 1);
                    Incline.dAccuracyIncline = reply_Get_double(Reply, 2);
                }
                else
                {
                    return (headerVal);
                }
            }
            // Also reached on a transport failure, in which case the transport code is returned
            // and Incline is left untouched.
            return retVal;

        }
        #endregion





        #region MOT

		[MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_SetVelocity_6004(MOT_COM_PAIR RefOmega)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Both velocity values are formatted with the invariant culture.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,6004,{0}:{1},{2}", nTransID, RefOmega.adValue0, RefOmega.adValue1);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }
            return retVal;

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_GetSpeed_6049(ref double dHz_Speed, ref double dV_Speed)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // No parameters; horizontal and vertical speed come back in fields 0 and 1.
            string szSend = String.Format("%R1Q,6049,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    dHz_Speed = reply_Get_double(Reply, 0);
                    dV_Speed = reply_Get_double(Reply, 1);
                }
                return retVal;
            }
            return retVal;


        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_StopScan_6056()
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Request code 6056 with no parameters; only the result code matters.
            string szSend = String.Format("%R1Q,6056,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }

            return retVal;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_Scan_6057()
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Request code 6057 with no parameters; only the result code matters.
            string szSend = String.Format("%R1Q,6057,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }

            return retVal;
        }


		[MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_ScanInit_6058(double dCenter_Hz, double dCenter_V, double dWindowWidth,
                                                double dWindowHeight, uint ulNumberLines, uint ulNumberPoints,
                                                double dLineTime, MOT_SCAN_MODE unScanMode, ref double dScanDuration)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Nine parameters in fixed order. Doubles are formatted with the invariant culture,
            // the counts as unsigned integers and the scan mode as its integer value.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,6058,{0}:{1},{2},{3},{4},{5},{6},{7},{8}",
                nTransID, dCenter_Hz,dCenter_V,dWindowWidth,dWindowHeight,
                ulNumberLines,ulNumberPoints, dLineTime,(int)unScanMode);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    // The expected scan duration is returned in field 0 and written only on
                    // ERR_OK.
                    dScanDuration = reply_Get_double(Reply, 0);
                }
                return retVal;
            }

            return retVal;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_ScanSpeed_6059(double dWindowWidth, double dWindowHeight,
                                                uint ulNumberLines, uint ulNumberPoints, double dMaxLidarSpeed,
                                                MOT_SCAN_MODE unScanMode,ref double dLineTime,ref double dTopSpeed,
                                                ref double dScanDuration)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Six parameters; the device computes line time, top speed and duration from them.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,6059,{0}:{1},{2},{3},{4},{5},{6}", 
                nTransID,dWindowWidth, dWindowHeight, ulNumberLines,ulNumberPoints,dMaxLidarSpeed,(int)unScanMode);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    // The three computed values arrive in fields 0, 1 and 2, in that order.
                    dLineTime = reply_Get_double(Reply, 0);
                    dTopSpeed = reply_Get_double(Reply, 1);
                    dScanDuration = reply_Get_double(Reply, 2);
                }
                return retVal;
            }

            return retVal;
        }
        #endregion



        [MethodImpl(MethodImplOptions.NoInlining)]
        public short AUT_MakePositioning_9027(double dHz, double dV, AUT_POSMODE ePOSMode,
                                                AUT_ATRMODE eATRMode, BOOLE bDummy)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // bDummy is never sent; the last parameter is always the literal 0.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,9027,{0}:{1},{2},{3},{4},{5}", nTransID,  dHz, dV, (int)ePOSMode, (int)eATRMode, 0);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }

            return retVal;
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public short AUT_TestTriggerAngle_9096(double dElTrgAngle, uint ulNumberTrg, double dDeltaAngle)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Two angles formatted with the invariant culture around an unsigned count.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,9096,{0}:{1},{2},{3}", nTransID, dElTrgAngle, ulNumberTrg, dDeltaAngle);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }

            return retVal;
        }



        //------------------------------



        [MethodImpl(MethodImplOptions.NoInlining)]
        private double reply_Get_double(string strReply, ushort nPos)
        {
            // Splits the reply at ':' and then the part after it at ','. The fields are assumed to
            // contain neither character. A reply without ':' makes cDelim[1] throw
            // IndexOutOfRangeException.
            string[] cDelim = (strReply.Split(delimeters[1]));
            string[] aRequestPara =cDelim[1].Split(delimeters[0]);
            // Index 1 + nPos skips the return code in field 0; e.g. "%R1P,0,3:0,1.5,2.25" with
            // nPos 1 reads "2.25".
            return (Convert.ToDouble(aRequestPara[1 + nPos], CultureInfo.InvariantCulture));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private short reply_Get_short(string strReply, ushort nPos)
        {
            string[] cDelim = (strReply.Split(delimeters[1]));
            string[] aRequestPara = cDelim[1].Split(delimeters[0]);
            // Uses the current culture and throws FormatException for non-numeric text or
            // OverflowException outside -32768..32767.
            return (Convert.ToInt16(aRequestPara[1 + nPos]));
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private BOOLE reply_Get_short_as_BOOLE(string strReply, ushort nPos)
        {
            string[] cDelim = (strReply.Split(delimeters[1]));
            string[] aRequestPara = cDelim[1].Split(delimeters[0]);
            // Zero maps to BOOLE_FALSE and any other value to BOOLE_TRUE.
            if (Convert.ToInt16(aRequestPara[1 + nPos]) == 0) return BOOLE.BOOLE_FALSE;
            return BOOLE.BOOLE_TRUE;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int reply_Get_Int(string strReply, ushort nPos)
        {
            string[] cDelim = (strReply.Split(delimeters[1]));
            string[] aRequestPara = cDelim[1].Split(delimeters[0]);
            // Same splitting as reply_Get_double, parsed as a signed 32-bit integer.
            return (Convert.ToInt32(aRequestPara[1 + nPos]));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private uint reply_Get_UInt(string strReply, ushort nPos)
        {
            string[] cDelim = (strReply.Split(delimeters[1]));
            string[] aRequestPara = cDelim[1].Split(delimeters[0]);
            // Convert.ToUInt32 throws OverflowException for a negative number in the field.
            return (Convert.ToUInt32(aRequestPara[1 + nPos]));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string reply_Get_String(string strReply, ushort nPos)
        {
            string[] cDelim = (strReply.Split(delimeters[1]));
            string[] aRequestPara = cDelim[1].Split(delimeters[0]);
            // Returns the raw field, including any quotes the device sent; callers strip them
            // where needed.
            return (aRequestPara[1 + nPos]);
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        private short reply_Get_ReturnCode(string szAnswer)
        {
            string[] szDelim = (szAnswer.Split(delimeters[1]));
            string[] szRequestPara = szDelim[1].Split(delimeters[0]);
            // Field 0 after the colon is the device's return code for the request; it is only read
            // after CheckHeader has matched the transaction ID.
            return (Convert.ToInt16(szRequestPara[0]));
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        protected short GetNextTransID()
        {
            // Locks the same object as COM_SendAndWait, so two threads never receive the same ID
            // from one counter step.
            lock (_oCommHelper)
            {
                transID++;
                //for correct error mapping, both device firmwares need to agree on the allowed range of transaction IDs. Currently, we use a 0..99 range.
                if (transID > 99)
                {
                    transID = 0;
                }
                // With the increment before the wrap, consecutive calls yield 1, 2, …, 99, 0, 1
                // and so on.
                return (transID);
            }
        }




        /// <summary>
        /// Checks a reply against its request. The header before ':' is split at ',' and its third
        /// field is compared with the expected ID. A match returns the device's own return code. A
        /// mismatch returns RS_MAXNO, and a header with fewer than three fields returns
        /// RS_SELECTERROR.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual short CheckHeader(short transactionId, string answer)
        {
            //%R1P,0,0:0
            string[] szDelim = (answer.Split(delimeters[1]));
            string[] szRequestPara = szDelim[0].Split(delimeters[0]);

            if (szRequestPara.Length >= 3)
            {
                // Convert.ToInt16 throws on a non-numeric ID field instead of producing an error
                // code.
                short receivedTransId = Convert.ToInt16(szRequestPara[2]);

                //Why does transaction need to match?
                //eg. if takes 2 second to send. wait 10 seconds. 
                //we have 2 transactions going on at the same time
 
                if (receivedTransId != transactionId)
                {
                    if (Tracer != null && Tracer.Switch.ShouldTrace(TraceEventType.Warning))
                        Tracer.TraceEvent(TraceEventType.Warning, 0, "Transaction id mismatch. Recevied {0} Expected: {1}", receivedTransId, transactionId);

                    // A reply that arrives after its own request timed out is read by the next
                    // request instead. This check turns that case into RS_MAXNO rather than
                    // returning stale data as the new answer.
                    return (short)ERROR_CODE.RS_MAXNO;
                }
                else
                {
                    // The device code may be non-zero, and callers then skip parsing the payload
                    // and return that code.
                    return reply_Get_ReturnCode(answer);
                }

            }
            // Reached when the header has fewer than three fields; a reply with no ':' at all is
            // checked as one whole header.
            if (Tracer != null && Tracer.Switch.ShouldTrace(TraceEventType.Warning))
                Tracer.TraceEvent(TraceEventType.Warning, 0, "Failed to parse GeoCom message:{0}", answer);
            return (short)ERROR_CODE.RS_SELECTERROR;
        }
        #region ADD
        [MethodImpl(MethodImplOptions.NoInlining)]
        public short TMC_UpdateKinParameters_2171(double dTemperature, double dElevationOffset, double dRangeOffset)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // All three values are formatted with the invariant culture.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,2171,{0}:{1},{2},{3}", nTransID, dTemperature, dElevationOffset, dRangeOffset);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return (CheckHeader(nTransID, Reply));
            }
            else
            {
                return (retVal);
            }
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public short TMC_GetTilt_2174(TMC_SCN_INCLINE_PRG eTiltPrg, ref double dLengthIncl, ref double dCrossIncl)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // The tilt program is sent as its integer value.
            string szSend = String.Format("%R1Q,2174,{0}:{1}", nTransID, (int)eTiltPrg);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                // ERR_OUT_OF_RANGE replies still carry values, which are parsed, so callers get
                // both the readings and the out-of-range code.
                if ((retVal == (short)ERROR_CODE.ERR_OK) || (retVal == (short)ERROR_CODE.ERR_OUT_OF_RANGE))
                {
                    dLengthIncl = reply_Get_double(Reply, 0);
                    dCrossIncl = reply_Get_double(Reply, 1);
                }
                return retVal;
            }

            return retVal;
        }
        #endregion





        #region MOT P20

		[MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_ScanInit_6082(double dCenter_Hz, double dCenter_V, double dWindowWidth,
                                                double dWindowHeight, uint ulNumberLines, uint ulNumberPoints,
                                                double dLineTime, MOT_SCAN_MODE unScanMode, MOT_WFD_MODE ulWfdMode,
                                                 MOT_SC_ANGLE_MODE eAngMode, ref double dScanDuration)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Eleven parameters. They are the ones of MOT_ScanInit_6058 followed by the WFD mode
            // and the angle mode, all enums sent as integers and doubles formatted with the
            // invariant culture.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,6082,{0}:{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}",
                nTransID, dCenter_Hz, dCenter_V, dWindowWidth, dWindowHeight,
                ulNumberLines, ulNumberPoints, dLineTime,
                (int)unScanMode, (int)ulWfdMode, (int)eAngMode);
            // Uses a fixed 60 second timeout instead of _Timeout.
            short retVal = COM_SendAndWait(szSend, ref Reply, 60);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    dScanDuration = reply_Get_double(Reply, 0);
                }
                return retVal;
            }

            return retVal;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_ScanSpeed_6081(double dWindowWidth, double dWindowHeight,
                                                uint ulNumberLines, uint ulNumberPoints, double dMaxLidarSpeed,
                                                MOT_SCAN_MODE unScanMode, MOT_WFD_MODE ulWfdMode, ref double dLineTime,
                                                ref double dTopSpeed, ref double dScanDuration,
                                                ref uint ulFrontScanLines, ref uint ulBackScanLines)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Seven parameters: those of MOT_ScanSpeed_6059 plus the WFD mode.
            string szSend = String.Format(CultureInfo.InvariantCulture, "%R1Q,6081,{0}:{1},{2},{3},{4},{5},{6},{7}",
                nTransID, dWindowWidth, dWindowHeight, ulNumberLines,
                ulNumberPoints, dMaxLidarSpeed, (int)unScanMode, (int)ulWfdMode);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    // Five results in fixed order. The last two are line counts parsed as unsigned
                    // integers, and a negative value in either throws OverflowException.
                    dLineTime = reply_Get_double(Reply, 0);
                    dTopSpeed = reply_Get_double(Reply, 1);
                    dScanDuration = reply_Get_double(Reply, 2);
                    ulFrontScanLines = reply_Get_UInt(Reply, 3);
                    ulBackScanLines = reply_Get_UInt(Reply, 4);
                }
                return retVal;
            }

            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_StopScan_6052()
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Request code 6052 with no parameters, separate from the 6056 stop request above.
            string szSend = String.Format("%R1Q,6052,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }

            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_PauseScan_6053()
        {
              short nTransID = GetNextTransID();
            string Reply = "";
            // Request code 6053 with no parameters; only the result code matters.
            string szSend = String.Format("%R1Q,6053,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }

            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_HaltScan_6085()
        {
              short nTransID = GetNextTransID();
            string Reply = "";
            // Request code 6085 with no parameters; only the result code matters.
            string szSend = String.Format("%R1Q,6085,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }

            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_ResumeInit_6054(uint ulLine)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // The line number is sent as a plain unsigned decimal after the colon.
            string szSend = String.Format("%R1Q,6054,{0}:{1}", nTransID, ulLine);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }

            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_ResumeScan_6055()
        {
              short nTransID = GetNextTransID();
            string Reply = "";
            // Request code 6055 with no parameters; only the result code matters.
            string szSend = String.Format("%R1Q,6055,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }

            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short CSV_GetStatusInfo_5115(ref Int32 rlStatusWord, ref Int32 rlError)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // No parameters; the status word and the error come back as signed 32-bit values in
            // fields 0 and 1.
            string szSend = String.Format("%R1Q,5115,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    rlStatusWord = reply_Get_Int(Reply, 0);
                    rlError = reply_Get_Int(Reply, 1);
                }
                return retVal;
            }
            return retVal;
        }

        #endregion

        #region CSV


        [MethodImpl(MethodImplOptions.NoInlining)]
        public short CSV_ExecGeneric_5142(ushort unFunctionID, string InParam, ref string OutParam)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Same request and reply layout as ANG_ExecGeneric_3011, with request code 5142.
            string szSend = string.Format("%R1Q,5142,{0}:{1},{2},\"{3}\"", nTransID, unFunctionID, InParam.Length, InParam);
            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    var s = reply_Get_short(Reply, 0);
                    OutParam = s > 0 ? Reply : "";
                }

                return retVal;
            }

            return retVal;
        }

        #endregion

        #region EDM
        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_GetBoardId(ref string boardId)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // Sends request code 1074 with the fixed quoted argument 250, the same request
            // EDM_ExecGeneric_1074("250") would send.
            string szSend = String.Format(@"%R1Q,1074,{0}:""{1}""", nTransID, (ushort) 250);

            short retVal = COM_SendAndWait(szSend, ref Reply); //returns VersionID and board ID

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    boardId = reply_Get_String(Reply, 0);
                    // Drops the first six characters of field 0; a field shorter than six
                    // characters makes Remove throw ArgumentOutOfRangeException.
                    boardId = boardId.Remove(0, 6);
                }
                return retVal;
            }
            return retVal;
        }
        #endregion

        #region MOT
        [MethodImpl(MethodImplOptions.NoInlining)]
        public short MOT_SetVoltageSupply_6084(MOT_VOLTAGE_SUPPLY voltageSupply)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // The supply enum is sent as its integer value.
            string szSend = String.Format("%R1Q,6084,{0}:{1}", nTransID, (int)voltageSupply);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                return CheckHeader(nTransID, Reply);
            }
            return retVal;
            
        }

        #endregion



        #region ?


        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_GetOpticalRevision(ref short rev)
        {
            // Sends no request; the output is always 0 and the result always ERR_OK.
            rev = 0;
            return (short)ERROR_CODE.ERR_OK;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_GetLaserSafetySwitch(ref short laserSafety)
        {
            // Sends no request; the output is always 0 and the result always ERR_OK.
            laserSafety = 0;
            return (short)ERROR_CODE.ERR_OK;
        }

               

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short EDM_CheckNadirAndCalibrate_1096(ref long status)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // No parameters; the status comes back as text in field 0.
            string szSend = String.Format("%R1Q,1096,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)ERROR_CODE.ERR_OK)
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)ERROR_CODE.ERR_OK)
                {
                    string sStatus = reply_Get_String(Reply, 0);
                    // Parsed as a 32-bit integer and then widened to long. Text outside the int
                    // range, or text that still holds quotes, throws instead of returning a code.
                    status = Convert.ToInt32(sStatus);
                }
                return retVal;
            }

            return retVal;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public short CSV_GetSynchState_5172(ref BOOLE bIsSynchronized)
        {
            short nTransID = GetNextTransID();
            string Reply = "";
            // No parameters; the flag comes back as a number in field 0.
            string szSend = String.Format("%R1Q,5172,{0}:", nTransID);

            short retVal = COM_SendAndWait(szSend, ref Reply);

            if (retVal == (short)(ERROR_CODE.ERR_OK))
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)(ERROR_CODE.ERR_OK))
                {
                    // Any non-zero field counts as synchronized.
                    bIsSynchronized = reply_Get_short_as_BOOLE(Reply, 0);
                }
                return retVal;
            }
            return retVal;
        }





        [MethodImpl(MethodImplOptions.NoInlining)]
        public short Read_FPGA_Register_6066(uint address, out uint value)
        {
            short nTransID = GetNextTransID();
            // The address is formatted as uppercase hex without a prefix, e.g. 6699 becomes
            // "1A2B".
            string addrstring = string.Format("{0:X}",address);
            // Sends sub-function 201, the length of the hex text and the quoted hex text, e.g.
            // "%R1Q,6066,5:201,4,\"1A2B\"".
            string szSend = String.Format("%R1Q,{0},{1}:{2},{3},\"{4}\"", 6066, nTransID, 201, addrstring.Length, addrstring);
            string Reply = "";
            
            short retVal = COM_SendAndWait(szSend, ref Reply);
            // value is assigned before the result is checked so the out parameter is set on every
            // path; every failed call returns this fixed number.
            value = 815;
            if (retVal == (short)(ERROR_CODE.ERR_OK))
            {
                retVal = CheckHeader(nTransID, Reply);
                if (retVal == (short)(ERROR_CODE.ERR_OK))
                {
                    // Looks for "Read: " followed by 'x', digits and lowercase hex letters, then a
                    // space; group 1 holds that number text.
                    var matches = Regex.Matches(Reply, ".??Read: ([x0123456789abcdef]+) .*");
                    var nums = matches.GetEnumerator();
                    // The result of MoveNext is not checked, so the reply is expected to contain
                    // at least one match.
                    nums.MoveNext();
                    var val1 = ((Match)nums.Current).Groups[1].Value;

                    // Base 16 conversion also accepts a "0x" prefix, so "0x1f" yields 31.
                    value = Convert.ToUInt32(val1, 16);
                }
                return retVal;
            }
            return retVal;
        }

        #endregion
    }
}
