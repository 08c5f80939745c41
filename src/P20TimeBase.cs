/*
 * Supplies timestamps as the local DateTime.Now tick count; disposing releases nothing.
 */
using System;

namespace Alrinor.Scanning.P20
{
    public class P20TimeBase : Alrinor.Scanning.Hardware.ITimeBase, IDisposable
    {
        public long GetTimeStamp()

        {

            return System.DateTime.Now.Ticks;

        }

        public void Dispose()

        {

        }
    }
}
