using System;
using System.IO;
using System.Threading;
using Alrinor.Scanning.Devices;

namespace Alrinor.Scanning.P20.Tests
{
    /// <summary>The plug-in started as the host starts it, over the stand-in devices, in a fresh scanner folder.</summary>
    public class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            ScannerEnvironment.Initialize(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            Board = new BaseBoardDevice();
            Plugin = new P20SensorPlugin();
        }

        public BaseBoardDevice Board { get; private set; }

        public P20SensorPlugin Plugin { get; private set; }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public virtual void Dispose()
        {
            Plugin.Dispose();
            Board.Dispose();
        }
    }
}
