/*
 * Declares the WCF contract of the process manager service, covering shutdown, restart, update,
 * keep-alive and write-filter control. A static factory builds a client channel to this service on
 * localhost over net.tcp. Create configures an unsecured binding without time limits, builds the
 * endpoint URL from the binding type and opens the channel eagerly. It returns null when opening
 * fails with a timeout or a communication error.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Alrinor.Scanning.P20;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Service contract of the process manager
    /// </summary>
    [ServiceContract]
    public interface IProcMan
    {
        /// <summary>
        /// One-way operations return once the message is sent and pass no result or service fault
        /// back to the caller. Only SendKeepAliveMsg and IsWriteFilterEnabled are request-reply and
        /// wait for the service.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ShutdownSystem();

        [OperationContract(IsOneWay = true)]
        void RestartSystem();

        [OperationContract(IsOneWay = true)]
        void RestartApplications();

        [OperationContract(IsOneWay = true)]
        void UpdateSystem(string fullPath);

        [OperationContract]
        void SendKeepAliveMsg(string appName);

        [OperationContract(IsOneWay = true)]
        void CommitPersistentData(bool keepEWFOn);

        [OperationContract(IsOneWay = true)]
        void EnableWriteFilter();

        [OperationContract]
        bool IsWriteFilterEnabled();
    }

    #region binding

    /// <summary>
    /// Factory class whichs main purpose is to create and initialize a WCF client.
    /// </summary>
    public class ProcmanFactory
    {
        /// <summary>
        /// With a private constructor, the class is used only through its static members.
        /// </summary>
        private ProcmanFactory()
        {
            
        }

        /// <summary>
        /// With address localhost, a NetTcpBinding yields the net.tcp scheme, port 8215 and path
        /// ProcMan, and a NetNamedPipeBinding yields the net.pipe scheme and path ProcMan with no
        /// port. A null address returns null, and any other binding type throws
        /// NotImplementedException.
        /// </summary>
        public static string GetServiceURL(string address, Binding b)
        {
            if (address == null)
                return null;

            if (b is NetTcpBinding)
                return string.Format("net.tcp://{0}:{1}/{2}", address, 8215, "ProcMan");
            if (b is NetNamedPipeBinding)
                return string.Format("net.pipe://{0}/{1}", address, "ProcMan");

            throw new NotImplementedException();
        }

        #region Factory methods

        public static Binding GetNetTcpBinding()
        {
            NetTcpBinding tcpCommunicationBinding = new NetTcpBinding();
            tcpCommunicationBinding.MaxReceivedMessageSize = int.MaxValue;  // sensor driver messages can have large file messages (FullFileData message) 
                                                              // with payloads of more than 4MB, so an unlimited message size
                                                              // is required
            tcpCommunicationBinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            // Only responses are streamed; requests stay buffered.
            tcpCommunicationBinding.TransferMode = TransferMode.StreamedResponse;
            // All three timeouts are TimeSpan.MaxValue, so the binding itself puts no time limit
            // on opening, sending or receiving.
            tcpCommunicationBinding.ReceiveTimeout = System.TimeSpan.MaxValue;
            tcpCommunicationBinding.OpenTimeout = System.TimeSpan.MaxValue;
            tcpCommunicationBinding.SendTimeout = System.TimeSpan.MaxValue;
            tcpCommunicationBinding.Security.Mode = SecurityMode.None;
            return tcpCommunicationBinding;
        }

        /// <summary>
        /// Failures in Create are traced under the PowerManagement source name.
        /// </summary>
        static TraceSource logger = new TraceSource("PowerManagement");

        /// <summary>
        /// Only TimeoutException and CommunicationException are caught; any other exception from
        /// channel creation or Open reaches the caller.
        /// </summary>
        public static IProcMan Create()
        {
            Binding netcpb = GetNetTcpBinding();
           
            try
            {
                string serviceUrl = GetServiceURL("localhost", netcpb);
                IProcMan pm = ChannelFactory<IProcMan>.CreateChannel(netcpb, new EndpointAddress(serviceUrl));
                ICommunicationObject o = pm as ICommunicationObject;
                if (o != null)
                {
                    o.Faulted += (a, b) =>
                    {
                        // A faulted WCF channel cannot be used again, so it is aborted to release
                        // it.
                        o.Abort();
                        if (a is IProcMan)
                        {
                            Binding tcpBinding = ProcmanFactory.GetNetTcpBinding();
                            string url = ProcmanFactory.GetServiceURL("localhost", tcpBinding);
                            a = ChannelFactory<IProcMan>.CreateChannel(tcpBinding, new EndpointAddress(url));
                        }
                    };
                    // Opening explicitly makes connection failures surface here, inside the try,
                    // and not at the first service call.
                    o.Open();
                }
               
                return pm;
            }
            catch (TimeoutException te)
            {
                logger.TraceEvent(TraceEventType.Warning, 0, "Timout happend at establishing communication channel to procman");
                logger.TraceEvent(TraceEventType.Error, 0, te.Message); 
            }
            catch (CommunicationException ce)
            {
                logger.TraceEvent(TraceEventType.Warning, 0, "Could not establish communication to procman");
                logger.TraceEvent(TraceEventType.Error, 0, ce.Message);
            }

            // Reached only after a caught failure, so callers must handle a null client.
            return null; 

        }
        #endregion
    }
    #endregion
}
