/*
 * Wraps a fixed 64-byte array that callers read and write one byte at a time by index.
 */
namespace Alrinor.Scanning.P20
{
    public class OneWireBlock
    {
        private byte[] mData;

        public OneWireBlock()
        {
            // Indexes outside 0 to 63 throw IndexOutOfRangeException from the array access.
            this.mData = new byte[64];
        }

        public byte this[int index]
        {
            get
            {
                return this.mData[index];
            }
            set
            {
                this.mData[index] = value;
            }
        }
    }
}
