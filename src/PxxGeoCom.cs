using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Text;
using System.Text.RegularExpressions;
using Alrinor.Scanning;
using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Mathematics;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Adds a CRC-16 field to each GeoCom request and checks and strips the one in each reply.
    /// Transport, retries and the header check stay in P20GeoCom.
    /// </summary>
    public class PxxGeoCom : P20GeoCom
    {
        public PxxGeoCom(int comPortNumber)
            : base(comPortNumber)
        {

        }

        /// <summary>
		/// This is a send and wait command adding a CRC to the byte interface specification. It uses the system memory buffer and incorporates a transaction ID.
		/// Each response is checked against this transaction ID if is equals (and is therefore matching).
		/// </summary>
		/// <param name="inRequest">request </param>
        /// <param name="szReply">reply or return value  </param>
		/// <param name="timeout">timeout period </param>
		/// <returns> the GeoCom error return code</returns>
		public override short COM_SendAndWait(string inRequest, ref string szReply, short timeout)
		{
            short commonReturnValue, stat;
            int retries = 0;
		    bool shouldRetry = false;
		    string errorText = String.Empty;
            // The id is read once from the request before any CRC is added. A request with fewer
            // than three header fields yields 0.
            short currentTransactionId = GetTransactionId(inRequest);
            string answer = String.Empty;

            do
            {
                // Built from the unchanged inRequest on every pass, so a retry sends one CRC field
                // rather than stacking them.
                string requestWithCrc = InsertCrcInRequest(inRequest);

                // Send command to sensor bypassing our CRC handling 
                commonReturnValue = stat = base.COM_SendAndWait(requestWithCrc, ref answer, timeout);

                // A transport error skips the header check and goes to the switch as it is.
                if (stat == 0) // there was no communication error -> this does not mean it was a protocol error
                    stat = CheckHeader(currentTransactionId, answer);

                switch (stat)
                {
                    case 0:
                        // reply will be checked for common errors ... no com errors
                        shouldRetry = false;
                        break;
                    // These codes are resent. With retries capped at 3, the request is sent at
                    // most three times.
                    case (short)ERROR_CODE.COM_FORMATERROR:
                    case (short)ERROR_CODE.COM_VERSIONERROR:
                    case (short)ERROR_CODE.COM_RDWR_MAINCPU_ERROR:
                    case (short)ERROR_CODE.RS_MAXNO:
                    case (short)ERROR_CODE.RS_SELECTERROR:
                    case (short)ERROR_CODE.COM_BCC_ERROR:
                        {
                            // retry
                            retries++;

                            COM_GetErrorText(stat, ref errorText);

                            Tracer.TraceEvent(TraceEventType.Warning, 0, "Request failed {0} => {1} - Retry {2}", requestWithCrc, answer, retries);
                            shouldRetry = true;
                            // In a do-while, continue jumps to the loop condition, so the retry
                            // cap still applies.
                            continue;
                        }
                    default:
                        // otherwise we are done
                        shouldRetry = false;
                        break;
                }
            } while (shouldRetry == true && retries < 3);

            // The reply of the last attempt is returned even when that attempt failed.
            szReply = RemoveCrcFromReply(answer);

		    // a CRC mismatch or the retries used up fail the request; the reply's own return code is left to the caller
		    return shouldRetry || stat == (short)ERROR_CODE.COM_CLIENT_BCC_ERROR ? stat : commonReturnValue;
		}

		

        /// <summary>
        /// Only headers with at least four fields carry a CRC, in codes[3]; shorter ones go
        /// straight to the base check. A CRC mismatch is not in the retry list, so it ends the
        /// exchange at once.
        /// </summary>
        protected override short CheckHeader(short transactionId, string answer)
		{
            // Look for a message containing an error.  If found, extract the
            // return code from the reply as an integer, and change the TPS
            // communication status to error.
            string[] codes, args;
            args = answer.Split(delimeters[1]);
            codes = args[0].Split(delimeters[0]);
            if (codes.Length >= 4 && VerifyCrc(answer) == false)
            {
                return (short)ERROR_CODE.COM_CLIENT_BCC_ERROR;
            }
            
            return base.CheckHeader(transactionId, answer);
		}

        private short GetTransactionId(string request)
        {
            string[] codes, args;
            args = request.Split(delimeters[1]);
            codes = args[0].Split(delimeters[0]);
            if (codes.Length < 3)
            {
                return 0;
            }
            // A non-numeric or out-of-range id makes Convert.ToInt16 throw.
            return Convert.ToInt16(codes[2]);
        }

        /// <summary>
        /// The CRC covers the ASCII bytes of the whole request and is inserted in decimal before
        /// the first ':', so "a,1,2:x" becomes "a,1,2,&lt;crc&gt;:x". A request without ':' makes
        /// Insert throw.
        /// </summary>
        public static string InsertCrcInRequest(string inRequest)
        {
            ushort crc = CRCCalculator.Crc16(Encoding.ASCII.GetBytes(inRequest));
            // Append translation- and op-code with crc
            int insertPos = inRequest.IndexOf(':');
            return inRequest.Insert(insertPos, "," + crc);
        }


        /// <summary>
        /// Removes only the first ",digits:" match and keeps the colon, so "a,0,7,4660:0,5" becomes
        /// "a,0,7:0,5".
        /// </summary>
        public static string RemoveCrcFromReply(string inReply)
        {
            
            const string pattern = @",-?[0-9]+:";
            const string replacement = @":";
            Regex rgx = new Regex(pattern);
            string result = rgx.Replace(inReply, replacement, 1);
            return result;
        }

        private bool VerifyCrc(string answer)
        {
            string[] codes, args; 
            args = answer.Split(delimeters[1]);
            codes = args[0].Split(delimeters[0]);

            // A non-numeric or out-of-range CRC field makes Convert.ToUInt16 throw.
            ushort crc = Convert.ToUInt16(codes[3]);
            ushort recomputedCrc = ComputeCrc16(args);

            if (crc != recomputedCrc)
            {
                if (Tracer != null && Tracer.Switch.ShouldTrace(TraceEventType.Error))
                {
                    Tracer.TraceEvent(TraceEventType.Warning, 0, "CRC Checksum mismatch => {0}", answer);
                    
                }   
                return false;            
            }
            return true;
        }

        /// <summary>
        /// Recomputes the CRC over the reply as it reads without its CRC field. The caller's args
        /// array is changed in place: args[0] is replaced.
        /// </summary>
        private ushort ComputeCrc16(string[] args)
        {
            string[] codesToVerify;
            string argsToValidate;

            codesToVerify = args[0].Split(delimeters[0]);

            // remove CRC field
            string[] argsToVerify = args;
            // Only the first three header fields are kept, so the CRC and anything after it are
            // left out of the rejoined text.
            argsToVerify[0] = String.Join(delimeters[0].ToString(), codesToVerify, 0, 3);

            // 1. rebuild original reply less crc 
            argsToValidate = String.Join(delimeters[1].ToString(), argsToVerify);

            return CRCCalculator.Crc16(Encoding.ASCII.GetBytes(argsToValidate));
        }
	}
}
