/*
 * Holds a header as public fields and turns it into bytes. GetObjectByteData writes the fields in
 * declaration order through a BinaryWriter, so multi-byte values come out little-endian. The name
 * and native-name bytes are written only when their length bytes are nonzero. ResolveBuildNumber
 * splits the packed ulBuild value into five bit fields. Nothing here reads bytes back or computes
 * the CRC fields; they are written as they were set.
 */
namespace Alrinor.Scanning.P20.LicenseManagement
{
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Text;

    public class CommonPhyHdrT
    {
        /// <summary>
        /// Equals the byte offset of unHeaderCRC16 in GetObjectByteData's output when uiNameLength
        /// is 0: 2+2+2+2+1 for the leading fields, then 4+2+4+1+1 up to the CRC, gives 21.
        /// </summary>
        public const int POS_OF_HDRCRC16_NO_NAME = 0x15;
        public ushort unHeaderLength;
        public ushort unType;
        public ushort unRelease;
        public ushort unVersion;
        public byte uiNameLength;
        public byte[] acName;
        public uint ulBodyLength;
        public ushort unBodyCRC16;
        public uint ulBodyOffset;
        public byte uiHeaderRelease;
        public byte uiHeaderVersion;
        public ushort unHeaderCRC16;
        public uint ulBuild;
        public byte uiReleaseDateDay;
        public byte uiReleaseDateMonth;
        public ushort unReleaseDateYear;
        public byte uiNativeNameLength;
        public string acNativeName;
        public uint ulReserved1;
        public uint ulReserved2;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetObjectByteData()
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(output))
                {
                    writer.Write(this.unHeaderLength);
                    writer.Write(this.unType);
                    writer.Write(this.unRelease);
                    writer.Write(this.unVersion);
                    writer.Write(this.uiNameLength);
                    if (this.uiNameLength != 0)
                    {
                        // The whole acName array is written without a length prefix; uiNameLength
                        // is not used to trim it, and a null array with a nonzero length throws
                        // ArgumentNullException.
                        writer.Write(this.acName);
                    }
                    writer.Write(this.ulBodyLength);
                    writer.Write(this.unBodyCRC16);
                    writer.Write(this.ulBodyOffset);
                    writer.Write(this.uiHeaderRelease);
                    writer.Write(this.uiHeaderVersion);
                    writer.Write(this.unHeaderCRC16);
                    writer.Write(this.ulBuild);
                    writer.Write(this.uiReleaseDateDay);
                    writer.Write(this.uiReleaseDateMonth);
                    writer.Write(this.unReleaseDateYear);
                    writer.Write(this.uiNativeNameLength);
                    if (this.uiNativeNameLength != 0)
                    {
                        // Written as UTF-16 little-endian, two bytes per character; the length
                        // byte comes from uiNativeNameLength, not from the string.
                        writer.Write(Encoding.Unicode.GetBytes(this.acNativeName));
                    }
                    writer.Write(this.ulReserved1);
                    writer.Write(this.ulReserved2);
                    return output.ToArray();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResolveBuildNumber(out ushort unVersionNr, out ushort unReleaseNr, out byte uiSpecialInfo, out byte uiIterationNr, out ushort unBuildNr)
        {
            uint ulBuild = this.ulBuild;
            // Bit layout from the low end: build in bits 0-11, iteration 12-15, special info
            // 16-18, release 19-25 and version 26-31. For example, 0x0C292064 yields build 100,
            // iteration 2, special 1, release 5 and version 3.
            unBuildNr = (ushort) (ulBuild & 0xfff);
            ulBuild = ulBuild >> 12;
            uiIterationNr = (byte) (ulBuild & 15);
            ulBuild = ulBuild >> 4;
            uiSpecialInfo = (byte) (ulBuild & 7);
            ulBuild = ulBuild >> 3;
            unReleaseNr = (ushort) (ulBuild & 0x7f);
            ulBuild = ulBuild >> 7;
            unVersionNr = (ushort) (ulBuild & 0x3f);
        }
    }
}
