/*
 * Wraps EDSDK property reads in typed helpers and builds a lookup from numeric codes to durations.
 * The table getter parses an embedded text list once into a static dictionary and returns that
 * same instance on later calls. Each EdsGetPropertyData overload allocates an unmanaged buffer,
 * has EDSDK.EdsGetPropertyData fill it, marshals the bytes into the requested managed type and
 * returns the SDK status code unchanged. The array and picture-style overloads first call
 * EdsGetPropertySize to size the buffer, and UnmanagedMemory ties the buffer's lifetime to a using
 * block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using EDSDKLib;
using Alrinor.Scanning.Hardware.ExtCam;
namespace Alrinor.Scanning.P20.ExtCam
{
    internal class EdsdkHelper
    {
        /// <summary>
        /// Null until the first read of GetTvTable, then shared by every later caller.
        /// </summary>
        static Dictionary<uint, TimeSpan> tvTableCache;

        public static Dictionary<uint, TimeSpan> GetTvTable { get {
            {
                if (tvTableCache != null) return tvTableCache;
                // The dictionary is assigned before parsing, so the early return above hands back
                // this same instance from then on.
                tvTableCache = new Dictionary<uint, TimeSpan>();
                // Entries are separated by ';' and each one is "hexKey,value", where value is
                // milliseconds given either as a whole number or as a fraction n/d.
                var tvTable = @"0xA0,1000/8000;
                0x9D,1000/6400;
                0x9C,1000/6000;
                0x9B,1000/5000;
                0x98,1000/4000;
                0x95,1000/3200;
                0x94,1000/3000;
                0x93,1000/2500;
                0x90,1000/2000;

                0x8D,1000/1600;
                0x8C,1000/1500;
                0x8B,1000/1250;
                0x88,1000/1000;
                0x85,1000/800;
                0x84,1000/750;
                0x83,1000/640;
                0x80,1000/500;

                0x7D,1000/400;
                0x7C,1000/350;
                0x7B,1000/320;
                0x78,1000/250;
                0x75,1000/200;
                0x74,1000/180;
                0x73,1000/160;
                0x70,1000/125;

                0x6D,1000/100;
                0x6C,1000/90;
                0x6B,1000/80;
                0x68,1000/60;
                0x65,1000/50;
                0x64,1000/45;
                0x63,1000/40;
                0x60,1000/30;

                0x5D,1000/25;
                0x5C,1000/20;
                0x5B,1000/20;
                0x58,1000/15;
                0x55,1000/13;
                0x54,1000/10;
                0x53,1000/10;
                0x50,1000/8;

                0x4D,1000/6;
                0x4C,1000/6;
                0x4B,1000/5;
                0x48,1000/4;
                0x45,1000/3;
                0x44,300;
                0x43,400;
                0x40,500;

                0x3D,600;
                0x3C,700;
                0x3B,800;
                0x38,1000;
                0x35,1300;
                0x34,1500;
                0x33,1600;
                0x30,2000;

                0x2D,2500;
                0x2C,3000;
                0x2B,3200;
                0x28,4000;
                0x25,5000;
                0x24,6000;
                0x23,6000;
                0x20,8000;

                0x1D,10000;
                0x1C,10000;
                0x1B,13000;
                0x18,15000;
                0x15,20000;
                0x14,20000;
                0x13,25000;
                0x10,30000;
                ";

                // The piece after the final ';' is only whitespace, so it fails the two-value
                // check and is skipped.
                foreach (var item in tvTable.Split(';'))
                {
                    var splitItem = item.Trim(new char[] { ' ', '\n', '\r' });
                    string[] values = splitItem.Split(',');
                    if (values.Length != 2)
                        continue;

                    // TrimStart strips the leading '0', 'x' and 'X' characters, so "0xA0" becomes
                    // "A0", because HexNumber parsing does not accept a prefix.
                    if (!uint.TryParse(values[0].TrimStart(new char[] { '0', 'X', 'x' }), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint tvKey))
                        continue;

                    var tvValues = values[1].Split('/');

                    uint nominator;
                    if (tvValues.Length < 1 || !uint.TryParse(tvValues[0], NumberStyles.Any, CultureInfo.InvariantCulture, out nominator))
                        continue;

                    int denominator;
                    // A plain value is taken as whole milliseconds: "0x44,300" gives 300 ms.
                    if (tvValues.Length == 1)
                        tvTableCache.Add(tvKey, TimeSpan.FromMilliseconds(nominator));
                    else if (tvValues.Length == 2 && int.TryParse(tvValues[1], NumberStyles.Any, CultureInfo.InvariantCulture, out denominator) && denominator > 0)
                        tvTableCache.Add(tvKey, TimeSpan.FromTicks(TimeSpan.TicksPerMillisecond * nominator / denominator));
                }
                return tvTableCache;
            }
        }

        }

        /// <summary>
        /// Yields only the first NumElements entries of PropDesc, lazily, each time the sequence is
        /// enumerated.
        /// </summary>
        public static IEnumerable<int> Vals(EDSDK.EdsPropertyDesc edsPropertyDesc)
        {
            for (int i = 0; i < edsPropertyDesc.NumElements; i++)
            {
                yield return edsPropertyDesc.PropDesc[i];
            }
        }

        /// <summary>
        /// The value is read back from the buffer whatever ret is, so callers must check ret before
        /// trusting outPropertyData.
        /// </summary>
        public static uint EdsGetPropertyData(IntPtr inRef, PropId inPropertyID, int inParam, out uint outPropertyData)
        {
            int size = Marshal.SizeOf(typeof(uint));
            using (var mem = new UnmanagedMemory(size))
            {
                uint ret = EDSDK.EdsGetPropertyData(inRef, (uint)inPropertyID, inParam, size, mem.Ptr);
                outPropertyData = (uint)Marshal.PtrToStructure(mem.Ptr, typeof(uint));

                return ret;
            }
        }

        public static uint EdsGetPropertyData(IntPtr inRef, PropId inPropertyID, int inParam, out EDSDK.EdsTime outPropertyData)
        {
            int size = Marshal.SizeOf(typeof(EDSDK.EdsTime));
            var mem = Marshal.AllocHGlobal(size);
            uint ret = EDSDK.EdsGetPropertyData(inRef, (uint)inPropertyID, inParam, size, mem);
            outPropertyData = (EDSDK.EdsTime)Marshal.PtrToStructure(mem, typeof(EDSDK.EdsTime));
            Marshal.FreeHGlobal(mem);
            return ret;
        }

        private static DateTime ToDateTime(EDSDK.EdsTime edsTime)
        {
            // Field values outside DateTime's ranges make this constructor throw
            // ArgumentOutOfRangeException.
            return new DateTime(edsTime.Year, edsTime.Month, edsTime.Day, edsTime.Hour, edsTime.Minute, edsTime.Second, edsTime.Milliseconds);
        }

        public static string EdsTimeToString(EDSDK.EdsTime edsTime)
        {
            // The invariant culture fixes the text format regardless of the machine's regional
            // settings.
            return ToDateTime(edsTime).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses a fixed 256-byte buffer and reads it as an ANSI string up to the first NUL byte.
        /// </summary>
        public static uint EdsGetPropertyData(IntPtr inRef, PropId inPropertyID, int inParam, out string outPropertyData)
        {
            int size = 256;
            var mem = Marshal.AllocHGlobal(size);
            uint ret = EDSDK.EdsGetPropertyData(inRef, (uint)inPropertyID, inParam, size, mem);
            outPropertyData = Marshal.PtrToStringAnsi(mem);
            Marshal.FreeHGlobal(mem);
            return ret;
        }

        public static uint EdsGetPropertyData(IntPtr inRef, PropId inPropertyID, int inParam, out uint[] val)
        {
            // The size query tells how many bytes to allocate. When it fails, the method returns
            // its code with val set to null, without reading any data.
            var ret = EDSDK.EdsGetPropertySize(inRef, (uint)inPropertyID, inParam, out EDSDKLib.EDSDK.EdsDataType dataType, out int dataSize);
            if (ret != 0)
            {
                val = null;
                return ret;
            }
            using (var mem = new UnmanagedMemory(dataSize))
            {
                ret = EDSDK.EdsGetPropertyData(inRef, (uint)inPropertyID, inParam, dataSize, mem.Ptr);

                // The element count is dataSize / 4, so trailing bytes that do not fill an int are
                // ignored. The int-to-uint cast keeps the bit pattern, so -1 becomes 4294967295.
                int[] val0 = new int[dataSize / Marshal.SizeOf(typeof(int))];
                // The empty call keeps mem referenced past this point, so its finalizer cannot
                // free the buffer while Ptr is still being read.
                mem.KeepAlive();
                Marshal.Copy(mem.Ptr, val0, 0, val0.Length);
                val = val0.Select(a => (uint)a).ToArray();

                return ret;
            }
        }

        public static uint EdsGetPropertyData(IntPtr inRef, PropId inPropertyID, int inParam, out EDSDKLib.EDSDK.EdsPictureStyleDesc val)
        {
            var ret = EDSDK.EdsGetPropertySize(inRef, (uint)inPropertyID, inParam, out EDSDKLib.EDSDK.EdsDataType dataType, out int dataSize);
            if (ret != 0)
            {
                // On a failed size query the caller gets a default struct along with the error
                // code.
                val = default(EDSDK.EdsPictureStyleDesc);
                return ret;
            }
            using (var mem = new UnmanagedMemory(dataSize))
            {
                ret = EDSDK.EdsGetPropertyData(inRef, (uint)inPropertyID, inParam, dataSize, mem.Ptr);
                mem.KeepAlive();
                val = (EDSDK.EdsPictureStyleDesc)Marshal.PtrToStructure(mem.Ptr, typeof(EDSDK.EdsPictureStyleDesc));
                return ret;
            }
        }

        /// <summary>
        /// Owns one HGlobal block; Dispose frees it, and the finalizer frees it too if Dispose was
        /// never called.
        /// </summary>
        private class UnmanagedMemory : IDisposable
        {
            IntPtr _ptr;
            public IntPtr Ptr
            {
                get => _ptr;
                private set => _ptr = value;
            }


            public UnmanagedMemory(int size)
            {
                this.Ptr = Marshal.AllocHGlobal(size);
            }

            ~UnmanagedMemory()
            {
                Dispose();
            }

            public void Dispose()
            {
                var ptr = this.Ptr;
                // Clearing Ptr before freeing makes a second Dispose, or the finalizer after
                // Dispose, do nothing.
                this.Ptr = IntPtr.Zero;
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
                GC.SuppressFinalize(this);
            }

            internal void KeepAlive()
            {
            }
        }
    }
}
