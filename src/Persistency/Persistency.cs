using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Alrinor.Scanning.P20.Persistency
{
    /// <summary>
    /// singleton for access the persistent data in the scanner
    /// </summary>
    public sealed class Persistency
    {
        /// <summary>
        /// Guards only the first creation of the singleton; reads and writes of the data lock on
        /// the instance itself.
        /// </summary>
        private static object syncRoot = new Object();

        /// <summary>
        /// Structure holding persistent data
        /// !WARNING: Struct must match interface to hardware and be byte alligned!
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PersistData
        {
            /// <summary>
            /// Fields are laid out in declaration order with Pack = 1, so no padding is inserted
            /// and the byte image is exactly the sum of the field sizes. New files get the value 1
            /// here.
            /// </summary>
            public UInt64 versionPersistenceHeader; // fixed value

            /// <summary>
            /// Marshalled as a fixed 255-byte slot that includes the terminating null, so at most
            /// 254 characters survive a round trip.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public String serialNumberLicenseKey; // 255 Byte string

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public String maintenanceLicenseKey;  // 255 Byte string

            public Int32 countOptionLicenseKeys;  // actual count of option license keys

            /// <summary>
            /// Always marshalled as 50 fixed 255-byte slots, whatever countOptionLicenseKeys says.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=50)]
            public StringSizeConst255AsString[] optionLicenseKeys;	// 50 * 255 Byte strings

            public UInt64 processorBoardNumber;		/* 8-Byte number */

            // Added FW 3.39 : sensor type
            public UInt16 sensorType;

            public UInt64 serialNumber;

            public Int32 infoFlag;        /* flag whether AIS Instrument is present */

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public String aisInstrumentNumber;          /* FFFF-FFFF by default */

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)] 
            public String sensorDemoKey;                /* This Key is available for Scanning Application */
            // Additional Structure Members must be added at the END for Compatibility!

            public struct StringSizeConst255AsString
            {
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
                private string value;

                public static implicit operator string(StringSizeConst255AsString source)
                {
                    return source.value;
                }

                public static implicit operator StringSizeConst255AsString(string source)
                {
                    // The limit of 254 characters leaves room for the terminating null in the
                    // 255-byte slot.
                    if (source.Length >= 255)
                    {
                        throw new Exception("String too large for field: " + source);
                    }
                    return new StringSizeConst255AsString { value = source };
                }
            }
        }

        /// <summary>
        /// (Windows XP) this is the old, wrong persistence file path that was used before the correct one
        /// was defined and can be found also as fallback.
        /// </summary>
        public static string PathOld
        {
            get { return @"d:\persistence.dat";}
        }

        /// <summary>
        /// (Windows XP) path to the persistence file that is placed in the output folder of the factory licensing software.
        /// </summary>
        public static string PathFactory
        {
            get { return Path.Combine(
                ScannerEnvironment.Instance.FactoryLicensingFolder
                , @"LicenseKeys.dat"); }
        }

        /// <summary>
        /// (Windows XP) path to the persistence file that is placed in the operating software licensing persistence folder.
        /// </summary>
        public static string PathUser
        {
            get { return Path.Combine (
                ScannerEnvironment.Instance.UserLicensingFolder,          
                @"LicenseKeys.dat"); }
        }

        /// <summary>
        /// private constructor to make singleton
        /// 
        /// Reads the default Persistency file contents
        /// </summary>
        private Persistency()
        {
            // now get the data
            ReloadPersistenceFile();
        }

        /// <summary>
        /// Access to Singleton Instance
        /// </summary>
        public static Persistency Instance
        {
            get
            {
                // Double-checked locking: the field is volatile, so the unlocked check sees a
                // fully constructed instance. If the constructor throws during file I/O, the field
                // stays null and the next access tries again.
                if (instance == null)
                {
                    // explicit lock so no other thread can gain control between
                    // validating instance to be null (the reason of locking!) and
                    // calling the creator of the singleton
                    lock (syncRoot)
                    {

                        if (instance == null)
                        {
                            instance = new Persistency();
                        }
                    }
                }
                return instance;
            }
        }
        // singleton instance of Persistency
        private static volatile Persistency instance;

        /// <summary>
        /// A public mutable field: callers change it directly and then call WritePersistenceFile to
        /// store it.
        /// </summary>
        public PersistData data; // public struct holding the data

        /// <summary>
        /// Helper method can be used to preset a factory persistence file on the host file system.
        /// </summary>
        /// <param name="path">Complete patho to the file to create.</param>
        private static void CreateFactoryEmptyFile(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read))
            {
                // FileMode.Create truncates any existing file. The file is then preset to 2 MiB
                // (2,097,152 bytes). Later writes overwrite only the leading struct-sized bytes,
                // so the rest stays zero.
                fs.SetLength(2 * 1024 * 1024);
            }
        }

        /// <summary>
        /// Pack the raw byte during serialization from struct the linear byte data layout.
        /// </summary>
        /// <param name="structure">
        /// The struct from which to create the byte array.
        /// </param>
        /// <returns>The byte array with the struct data copied.</returns>
        private byte[] StructureToBytePackedArray(PersistData structure)
        {
            // Marshal.SizeOf returns the packed size. The buffer is pinned so StructureToPtr can
            // write into it, and false is passed because the fresh buffer holds nothing to
            // release.
            var buf = new byte[Marshal.SizeOf(structure)];
            var handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
            handle.Free();
            return buf;
        }

        /// <summary>
        /// Pack the raw byte data from the linear in memory layout during deserialization into struct.
        /// </summary>
        private void ByteArrayToStructure(byte[] buffer, out PersistData structure)
        {
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            structure =
                (PersistData)
                Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof (PersistData));
            handle.Free();
        }

        /// <summary>
        /// Writes the current state of the persistent data to all persistence files.
        /// </summary>
        public void WritePersistenceFile()
        {
            // The factory file is written first, then the user file. Each write is followed by a
            // read-back of that same file into data.
            WriteSinglePersistPath(PathFactory);
            WriteSinglePersistPath(PathUser);
        }

        private void WriteSinglePersistPath(string path)
        {
            // FileMode.Open requires the file to exist, which is why callers create it first.
            // Writing starts at offset 0 without truncating, so the preset file length is kept.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                using (BinaryWriter w = new BinaryWriter(fs))
                {
                    // Keeps a concurrent reload from replacing data while it is being serialized.
                    lock (this)
                    {
                        var bytes = StructureToBytePackedArray(this.data);
                        w.Write(bytes);
                    }
                }
            }

            // make the hardware re-read the data
            RereadPersistenceFileAccordingly(path);
        }


        // file read functions readin the persistence file information
        public void ReloadPersistenceFile()
        {
            // Source order is the user file, then the factory file, then the old path, then
            // built-in defaults. A missing counterpart file is recreated from whatever data was
            // loaded.
            if (File.Exists(PathUser))
            {
                RereadPersistenceFileAccordingly(PathUser);

                // we are save to go with this user-modified file
                // now update the factory file since it is missing
                if (!File.Exists(PathFactory))
                {
                    CreateFactoryEmptyFile(PathFactory);
                    // initialize the stupid factory layout with valid data
                    WriteSinglePersistPath(PathFactory);
                }
            }
            else
            {
                if (File.Exists(PathFactory))
                {
                    RereadPersistenceFileAccordingly(PathFactory);

                    // the user files is missing and since we have read the factory file data
                    // we can write this to the user file to have it defined now
                    if (!File.Exists(PathUser))
                    {
                        CreateFactoryEmptyFile(PathUser);
                        WriteSinglePersistPath(PathUser);
                    }
                }
                else
                {
                    // There persistence files are missing. Is there maybe an old persistence file left
                    // over from an old layout?
                    if (File.Exists(PathOld))
                    {
                        RereadPersistenceFileAccordingly(PathOld);
                        
                        // now create new files and update them with the old data
                        CreateFactoryEmptyFile(PathFactory);
                        WriteSinglePersistPath(PathFactory);
                        CreateFactoryEmptyFile(PathUser);
                        WriteSinglePersistPath(PathUser);

                        // finally erasing old files so we don't need new to think about it anymore
                        File.Delete(PathOld);
                    } 
                    else
                    {
                        // really no file there that we can reuse. We have to create files
                        // from scratch.
                        // init empty default data
                        this.data = new PersistData();
                        // All other fields keep their defaults: null strings and zero numbers.
                        this.data.versionPersistenceHeader = 1;

                        // create empty files
                        CreateFactoryEmptyFile(PathFactory);
                        // write data to the file
                        WriteSinglePersistPath(PathFactory);

                        // create empty files
                        CreateFactoryEmptyFile(PathUser);
                        // write data to the file
                        WriteSinglePersistPath(PathUser);
                    }
                }
            }
        }

        private void RereadPersistenceFileAccordingly(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                using (BinaryReader r = new BinaryReader(fs))
                {
                    // Only the first SizeOf bytes of the file are used. The buffer starts zeroed,
                    // so in a shorter file the unread tail converts as zeros.
                    r.BaseStream.Position = 0;

                    var bytes = new byte[Marshal.SizeOf(this.data)];
                    var bytesRead = r.Read(bytes, 0, bytes.Length);
                    lock (this)
                    {
                        // everything is read
                        // now convert it to the struct
                        ByteArrayToStructure(bytes, out this.data);
                    }
                }
            }
        }
    }
}
