namespace Alrinor.Scanning.P20
{
    /// <summary>A PPS pulse as the FPGA time-stamped it: its timer value (100 ns ticks) and the pulse's counter.</summary>
    public class P20PPSTimeStamp
    {
        public P20PPSTimeStamp(ulong timerValue, uint counterValue)
        {
            // The cast keeps the bits, so timer values above long.MaxValue come out negative.
            TimeStamp = (long)timerValue;
            Id = counterValue;
        }

        public long TimeStamp { get; private set; }

        public uint Id { get; private set; }
    }
}
