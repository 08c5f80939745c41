// Stand-in for the framework's trace helpers: they only write to the trace and never throw.
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Alrinor
{
    public static class TraceSourceExtensions
    {
        public static void TraceException(this TraceSource source, Exception exception)
        {
            TraceException(source, "Exception", exception);
        }

        public static void TraceException(this TraceSource source, string message, Exception exception)
        {
            try
            {
                source.TraceEvent(TraceEventType.Error, 0, "{0}: {1}", message, exception);
            }
            catch
            {
                // tracing must not disturb the caller
            }
        }

        public static void TraceFaultedTask(this TraceSource source, Task task, string message)
        {
            if (task.IsFaulted) TraceException(source, message, task.Exception);
        }
    }
}
