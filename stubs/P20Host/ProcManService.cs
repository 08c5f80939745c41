// Stand-in for the scanner's process manager (ProcMan), the service that shuts down, restarts and updates the
// system and keeps the Windows Embedded write filter (EWF): a WCF NetTcp service at ProcmanFactory's own address
// that keeps the write-filter state and records every request it receives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Alrinor.Scanning.P20;

namespace Alrinor.Scanning.Host
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ProcManService : IProcMan, IDisposable
    {
        private readonly List<string> requests = new List<string>();
        private readonly ServiceHost host;

        /// <summary>Opens the service on net.tcp://localhost:8215/ProcMan.</summary>
        public ProcManService()
        {
            var binding = (NetTcpBinding)ProcmanFactory.GetNetTcpBinding();
            binding.TransferMode = TransferMode.Buffered;   // Mono's service side does not stream; the client's StreamedResponse talks to it
            host = new ServiceHost(this);
            host.AddServiceEndpoint(typeof(IProcMan), binding, ProcmanFactory.GetServiceURL("localhost", binding));
            host.Open();
        }

        public bool WriteFilterEnabled { get; set; }

        /// <summary>Every request received, in order, e.g. "UpdateSystem /path" or "CommitPersistentData keepEWFOn=True".</summary>
        public IList<string> Requests
        {
            get { lock (requests) return requests.ToList(); }
        }

        private void Record(string request)
        {
            lock (requests) requests.Add(request);
        }

        public void ShutdownSystem()
        {
            Record("ShutdownSystem");
        }

        public void RestartSystem()
        {
            Record("RestartSystem");
        }

        public void RestartApplications()
        {
            Record("RestartApplications");
        }

        public void UpdateSystem(string fullPath)
        {
            Record("UpdateSystem " + fullPath);
        }

        public void SendKeepAliveMsg(string appName)
        {
            Record("SendKeepAliveMsg " + appName);
        }

        /// <summary>Commits what was written to the protected volume; the filter stays on only if asked to.</summary>
        public void CommitPersistentData(bool keepEWFOn)
        {
            Record("CommitPersistentData keepEWFOn=" + keepEWFOn);
            WriteFilterEnabled = WriteFilterEnabled && keepEWFOn;
        }

        public void EnableWriteFilter()
        {
            Record("EnableWriteFilter");
            WriteFilterEnabled = true;
        }

        public bool IsWriteFilterEnabled()
        {
            return WriteFilterEnabled;
        }

        public void Dispose()
        {
            host.Abort();
        }
    }
}
