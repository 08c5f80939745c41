// Stand-in for the framework's upside-down detection contract.
using System;

namespace Alrinor.Scanning.Measurement
{
    public class UpsideDownEventArgs : EventArgs
    {
        public UpsideDownEventArgs(bool upsideDown)
        {
            UpsideDown = upsideDown;
        }

        public bool UpsideDown { get; private set; }
    }

    public interface IUpsideDownDetector
    {
        bool UpsideDown { get; }

        event EventHandler<UpsideDownEventArgs> UpsideDownChanged;
    }
}
