/*
 * Serializes a logical object header: the nested common header's bytes first, then ulArticleNumber
 * and unNumOfPhysicalObj, all through one BinaryWriter.
 */
namespace Alrinor.Scanning.P20.LicenseManagement
{
    using System.IO;
    using System.Runtime.CompilerServices;

    public class LogObjHdrT
    {
        public CommonPhyHdrT cmnHdr;
        public uint ulArticleNumber;
        public ushort unNumOfPhysicalObj;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public byte[] GetObjectByteData()
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(output))
                {
                    // cmnHdr must be set. Its byte image is written raw with no length prefix, so
                    // the offsets of the two trailing fields shift with its name lengths.
                    writer.Write(this.cmnHdr.GetObjectByteData());
                    writer.Write(this.ulArticleNumber);
                    writer.Write(this.unNumOfPhysicalObj);
                    return output.ToArray();
                }
            }
        }
    }
}
