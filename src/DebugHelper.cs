using System;
using System.Diagnostics;
using System.Threading;

namespace Alrinor.Scanning.P20
{
    /// <summary>Memory diagnostics for the traces.</summary>
    public static class DebugHelper
    {
        private static readonly TraceSource Tracer = new TraceSource("DEBUGHELPER");
        private static readonly TimeSpan RepeatInterval = TimeSpan.FromSeconds(10);
        private static DateTime lastRepeat = DateTime.MinValue;

        /// <summary>Traces the memory in use, after a full collection if asked.</summary>
        public static void PrintMemInfo(bool doForceGc = false)
        {
            if (doForceGc) GcAll(0);
            // The check avoids querying the process and building the text when verbose tracing is
            // off.
            if (Tracer.Switch.ShouldTrace(TraceEventType.Verbose)) Tracer.TraceEvent(TraceEventType.Verbose, 0, GetMemUsageInfo());
        }

        /// <summary>A full collection with the finalizers run, then a pause of waitMs.</summary>
        public static void GcAll(int waitMs)
        {
            // The first collection queues finalizable objects, then their finalizers run. The
            // second collection reclaims what they released.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Thread.Sleep(waitMs);
        }

        /// <summary>True at most once in ten seconds: for traces of periodic actions.</summary>
        public static bool RepeatAction()
        {
            // Reading and updating under one lock means two threads never both get true within the
            // same interval.
            lock (Tracer)
            {
                // lastRepeat starts at MinValue, so the first call returns true. UtcNow is not
                // shifted by daylight saving changes.
                if (DateTime.UtcNow - lastRepeat < RepeatInterval) return false;
                lastRepeat = DateTime.UtcNow;
                return true;
            }
        }

        public static string GetMemUsageInfo()
        {
            // 1048576 is 1024 * 1024, so 52428800 bytes prints as 50.0 MB.
            using (var process = Process.GetCurrentProcess())
                return string.Format("Memory: managed {0:F1} MB, working set {1:F1} MB, private {2:F1} MB",
                    GC.GetTotalMemory(false) / 1048576.0, process.WorkingSet64 / 1048576.0, process.PrivateMemorySize64 / 1048576.0);
        }
    }
}
