/*
 * Manages the scanner's licence keys, persisted licence state and licence-derived feature flags.
 * The constructor reloads the persistence file and restores sensor type, serial number and info
 * flag from the stored serial-number key. Later calls validate, store and remove keys through the
 * shared Persistency singleton. Every licence query re-decodes stored keys through the single
 * m_decoder instance, whose fields describe only the key it decoded last. The file also answers
 * feature questions from a per-scanner feature table, checks firmware package headers with a
 * CRC-16 and maintenance dates, derives a daily unlocking key from SHA-1 hashes, and reads version
 * and hardware details from files, the baseboard and WMI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

using Alrinor.Scanning.Hardware;
using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.P20.LicenseManagement
{
    public class LicenseManagement : ILicenseManager, IFeatureManager
    {
        /// <summary>
        /// Together with _baseKeyPlus2, this constant surrounds the serial number in the first
        /// SHA-1 input of GenerateSn1PlusBaseKeyPlus, so changing either value changes every
        /// unlocking key.
        /// </summary>
        private const string _baseKeyPlus = "UNLOCKING_KEY_SALT_1_PLACEHOLDER";
        private const string _baseKeyPlus2 = "UNLOCKING_KEY_SALT_2_PLACEHOLDER";

        private readonly IP20BaseBoard m_baseBoard;
        /// <summary>
        /// Shared, stateful decoder: each DecodeLicense call overwrites KeyType, SerialNumber,
        /// ArticleNumber, HwOption and the other fields. Any reader must take them straight after
        /// its own DecodeLicense call, with no other decode in between.
        /// </summary>
        private readonly TPS1200SystemDecoder m_decoder;
        private IProcMan m_procMan;

        /// <summary>
        /// Zero until a serial-number key is restored or installed. Maintenance, option, demo and
        /// delete-all keys validate only when their embedded serial equals this value.
        /// </summary>
        private UInt64 m_serialNumber;
        /// <summary>
        /// Starts invalid, so ScannerType reports UNKNOWN and the feature table lookup uses that
        /// type until a serial-number key sets the sensor.
        /// </summary>
        private SensorType m_sensortype = SensorType.INVALID_SENSOR_TYPE;
        private InfoFlag m_infoFlag;
        private EventHandler m_licenceChanged;
        /// <summary>
        /// Stays null until AngleRingBoardTypeAvailableEventHandler receives a message, and
        /// HasEpcRingBoard reports false until then.
        /// </summary>
        private AngleRingBoardTypes m_angleRingBoardTypes = null;

        /// <summary>
        /// Lazy cache for HasBaseboard3. The baseboard is queried once, and later reads reuse the
        /// stored answer.
        /// </summary>
        private bool? _hasBaseboard3 = null;

        /// <summary>
        /// Lazy cache for TotalPhysicalMemoryInGB, filled by the first WMI query.
        /// </summary>
        private double? _totalPhysicalMemoryInGB = null;

        /// <summary>
        /// The fields must be assigned before ValidateLicenseKey runs, because validation reads the
        /// board's unique ID and uses the decoder.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LicenseManagement(IP20BaseBoard baseboard, IProcMan procMan)
        {
            // Reloading first means the serial-number key read below comes from the file on disk
            // rather than from older in-memory data.
            Persistency.Persistency.Instance.ReloadPersistenceFile();
            m_baseBoard = baseboard;
            m_decoder = new TPS1200SystemDecoder();
            m_procMan = procMan;

            string serialNumberLicenseKey = Persistency.Persistency.Instance.data.serialNumberLicenseKey;

            // At this point m_serialNumber is still zero. The serial-number key passes only
            // through its own branch, which compares against the baseboard unique ID instead of
            // the serial.
            if(ValidateLicenseKey(serialNumberLicenseKey))
            {
                // The key is decoded again so the decoder fields reliably describe this key before
                // they are copied into the sensor information.
                bool decodeWorked = m_decoder.DecodeLicense(serialNumberLicenseKey);
                if(decodeWorked && m_decoder.KeyType == SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY)
                {
                    SetSensorinformation(m_decoder.SensorType, m_decoder.SerialNumber, m_decoder.InfoFlag);

                    // When the restored key does not carry the production flag, the write filter
                    // is switched on if it is off. With the production flag, the write filter is
                    // left as it is.
                    if(m_decoder.InfoFlag != InfoFlag.LOD_PRODUCTION_FLAG &&
                       !m_procMan.IsWriteFilterEnabled())
                    {
                        m_procMan.EnableWriteFilter();
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime GetCurrentDate()
        {
            return m_baseBoard.GetDateTime();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCurrentDate(DateTime dateTime)
        {
            m_baseBoard.SetDateTime(dateTime);
        }

        /// <summary>
        /// The private setter ignores null or empty input, but the persistence file is still
        /// written in that case.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetEquipmentNo(string equipmentNo)
        {
            EquipmentNumber = equipmentNo;
            PersistData();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UInt64 GetUniqueId()
        {
            return m_baseBoard.GetUniqueId();
        }

        /// <summary>
        /// Accepts four fixed command strings and, otherwise, decoded keys that are bound to this
        /// device. Serial-number keys are tied to the baseboard unique ID. All other accepted key
        /// types are tied to m_serialNumber. A serial-number key must therefore be installed before
        /// other device keys can pass, except for keys whose embedded serial is zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateLicenseKey(string key)
        {
            if (key == "end demo")
            {
                return true;
            }

            if (key == "remove API license")
            {
                return true;
            }

            // The wireless toggles are accepted only on a production-type scanner or while the
            // production info flag is set. They are rejected everywhere else.
            if (key == "enable wireless" || key == "disable wireless")
            {
                if (FeatureTable.IsProductionType || ProductionModeActive)
                {
                    return true;
                }
                return false;
            }

            // Every key type not listed in the switch below falls through to false, even when it
            // decodes.
            bool decodeWorked = m_decoder.DecodeLicense(key);
            if (decodeWorked)
            {
                switch (m_decoder.KeyType)
                {
                    case SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY:
                        // The key must have been issued for this processor board, meaning
                        // ProcBoardNumber matches the baseboard unique ID. It must also name one
                        // of the eleven sensor types that ScannerType maps to a known scanner.
                        if (m_decoder.ProcBoardNumber == GetUniqueId())
                        {
                            if (m_decoder.SensorType == SensorType.HDSPXX || m_decoder.SensorType == SensorType.HDSP20 || m_decoder.SensorType == SensorType.HDSP15 ||
                                m_decoder.SensorType == SensorType.ProfilerP01 || m_decoder.SensorType == SensorType.HDSPX0 || m_decoder.SensorType == SensorType.HDSP30 ||
                                m_decoder.SensorType == SensorType.HDSP40 || m_decoder.SensorType == SensorType.HDSP50 || m_decoder.SensorType == SensorType.ProfilerP02 ||
                                m_decoder.SensorType == SensorType.HDSP1X || m_decoder.SensorType == SensorType.HDSP16)
                            {
                                return true;
                            }
                        }
                        break;
                    case SecurityKeyType.LOD_MAINTENANCE_SEC_KEY:
                    case SecurityKeyType.LOD_APPL_OPT_SEC_KEY:
                    case SecurityKeyType.LOD_DELETE_ALL_KEYS_KEY:
                    case SecurityKeyType.LOD_HW_OPTION_SEC_KEY:
                    case SecurityKeyType.LOD_SENSOR_DEMO_SEC_KEY:
                        // A key with a different embedded serial is refused. For example, if the
                        // stored serial is 1234, a maintenance key decoded with serial 1235
                        // returns false.
                        if (m_decoder.SerialNumber == m_serialNumber)
                        {
                            return true;
                        }
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Invalid keys return silently: nothing is stored and no event is raised. Valid command
        /// strings run their action. Decoded keys are stored by type, then the file is written and
        /// reloaded. The licence-change event is raised after every valid key, including the
        /// command strings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLicenseKey(string key)
        {
            if (!ValidateLicenseKey(key))
            {
                return;
            }

            // Same article number that IsApiEnabledSupported searches for, so "remove API license"
            // blanks exactly the slots that grant that feature.
            const UInt64 ApiArticleNumber = 807280;
            if (key == "end demo")
            {
                ClearDemoFlag();
            }
            else if (key == "remove API license")
            {
                ClearApplicationKey(ApiArticleNumber);
            }
            else if (key == "enable wireless")
            {
                SetHasWirelessConnections(true);
            }
            else if (key == "disable wireless")
            {
                SetHasWirelessConnections(false);
            }
            else
            {
                // ValidateLicenseKey already decoded this key. Decoding again makes sure the
                // switch reads this key's fields.
                bool decodeWorked = m_decoder.DecodeLicense(key);
                if (decodeWorked)
                {
                    switch (m_decoder.KeyType)
                    {

                        case SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY:
                            // Storing the raw key lets the constructor restore the sensor
                            // information on the next start.
                            Persistency.Persistency.Instance.data.serialNumberLicenseKey = key;
                            SetSensorinformation(m_decoder.SensorType, m_decoder.SerialNumber, m_decoder.InfoFlag);
                            // CommitPersistentData receives false for a production-flagged key and
                            // true for any other info flag.
                            if(m_decoder.InfoFlag == InfoFlag.LOD_PRODUCTION_FLAG)
                            {
                                m_procMan.CommitPersistentData(false);
                            }
                            else
                            {
                                m_procMan.CommitPersistentData(true);
                            }
                            break;

                        // Option keys are stored in a slot table. An identical key is not stored
                        // twice, a slot blanked by ClearApplicationKey or ClearAllApplicationKeys
                        // is reused, and only then is the table grown.
                        case SecurityKeyType.LOD_APPL_OPT_SEC_KEY:

                            bool keyStored = false;
                            // Pass one: find an exact duplicate of this key.
                            for (int i = 0; i < Persistency.Persistency.Instance.data.countOptionLicenseKeys; i++)
                            {
                                if ((string)Persistency.Persistency.Instance.data.optionLicenseKeys[i] == key)
                                {
                                    keyStored = true;
                                    break;
                                }
                            }

                            // Pass two: put the key into the first empty slot. For example, with
                            // count 3 and slot 1 blank, the key goes into slot 1 and the count
                            // stays 3.
                            if (keyStored == false)
                            {
                                for (int i = 0; i < Persistency.Persistency.Instance.data.countOptionLicenseKeys; i++)
                                {
                                    if ((string)Persistency.Persistency.Instance.data.optionLicenseKeys[i] == string.Empty)
                                    {
                                        Persistency.Persistency.Instance.data.optionLicenseKeys[i] = key;
                                        keyStored = true;
                                        break;
                                    }
                                }
                            }
                            // Pass three: append at index countOptionLicenseKeys and raise the
                            // count, so slots 0 to count-1 are the ones all readers iterate.
                            if (keyStored == false)
                            {
                                Persistency.Persistency.Instance.data.optionLicenseKeys[Persistency.Persistency.Instance.data.countOptionLicenseKeys] = key;
                                Persistency.Persistency.Instance.data.countOptionLicenseKeys++;
                            }
                            break;

                        // Blanks maintenance and demo keys and marks the stored info flag invalid.
                        // The serial-number key and the in-memory sensor information are kept.
                        case SecurityKeyType.LOD_DELETE_ALL_KEYS_KEY:
                            Persistency.Persistency.Instance.data.maintenanceLicenseKey = string.Empty;
                            Persistency.Persistency.Instance.data.sensorDemoKey = string.Empty;
                            Persistency.Persistency.Instance.data.infoFlag = (int)InfoFlag.LOD_INVALID_FLAG;
                            // ClearAllOptionKeys resets the count to zero and writes the file
                            // itself, before PersistData below writes it again.
                            ClearAllOptionKeys();
                            break;

                        case SecurityKeyType.LOD_MAINTENANCE_SEC_KEY:
                            Persistency.Persistency.Instance.data.maintenanceLicenseKey = key;
                            break;

                        case SecurityKeyType.LOD_SENSOR_DEMO_SEC_KEY:
                            Persistency.Persistency.Instance.data.sensorDemoKey = key;
                            break;


                        // A device holds one hardware-option key per serial. A newer one
                        // overwrites the slot of the earlier key for this serial, so feature
                        // checks that stop at the first matching key see the latest options.
                        case SecurityKeyType.LOD_HW_OPTION_SEC_KEY:
                            bool hwKeyStored = false;
                            // Decoding each stored entry here overwrites the decoder state. That
                            // is harmless only because the switch has already branched on this
                            // key's type.
                            for (int i = 0; i < Persistency.Persistency.Instance.data.countOptionLicenseKeys; i++)
                            {
                                Persistency.Persistency.PersistData.StringSizeConst255AsString keyInTable = Persistency.Persistency.Instance.data.optionLicenseKeys[i];
                                if (m_decoder.DecodeLicense((string)keyInTable)
                                    && m_decoder.KeyType == SecurityKeyType.LOD_HW_OPTION_SEC_KEY
                                    && m_decoder.SerialNumber == m_serialNumber)
                                {
                                    Persistency.Persistency.Instance.data.optionLicenseKeys[i] = key;
                                    hwKeyStored = true;
                                    break;
                                }
                            }
                            // No earlier hardware key for this serial was found, so fall back to
                            // looking for an exact duplicate of the new key.
                            if (!hwKeyStored)
                            {
                                for (int i = 0; i < Persistency.Persistency.Instance.data.countOptionLicenseKeys; i++)
                                {
                                    if ((string)Persistency.Persistency.Instance.data.optionLicenseKeys[i] == key)
                                    {
                                        hwKeyStored = true;
                                        break;
                                    }
                                }
                            }
                            // Neither a replacement nor a duplicate was found, so the key is
                            // appended after the last used slot, as in the option-key case.
                            if (!hwKeyStored)
                            {
                                Persistency.Persistency.Instance.data.optionLicenseKeys[Persistency.Persistency.Instance.data.countOptionLicenseKeys] = key;
                                Persistency.Persistency.Instance.data.countOptionLicenseKeys++;
                            }
                            break;

                        // A decoded key type without a storage rule is reported to the caller as
                        // unsupported instead of being ignored.
                        default:
                            throw new LicenseNotSupportedException(key);
                    }

                    // The file is written first and then reread, so the in-memory data matches
                    // what was persisted before listeners are notified.
                    PersistData();
                    ReloadFeatures();
                }
                else
                {
                    throw new LicenseNotSupportedException(key);
                }
            }

            // Copying the delegate to a local means a handler removed on another thread between
            // the null test and the call cannot leave a null to invoke.
            EventHandler handler = m_licenceChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PersistData()
        {
            Persistency.Persistency.Instance.WritePersistenceFile();
        }

        /// <summary>
        /// Blanks every application-option slot but keeps the count, so later option keys reuse the
        /// slots. Hardware-option keys in the same table are left alone. No licence-change event is
        /// raised.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearAllApplicationKeys()
        {
            for (int i = 0; i < Persistency.Persistency.Instance.data.countOptionLicenseKeys; i++)
            {
                string iKey = Persistency.Persistency.Instance.data.optionLicenseKeys[i];
                if (m_decoder.DecodeLicense(iKey) && m_decoder.KeyType == SecurityKeyType.LOD_APPL_OPT_SEC_KEY)
                {
                    Persistency.Persistency.Instance.data.optionLicenseKeys[i] = string.Empty;
                }
            }
            PersistData();
        }

        /// <summary>
        /// Blanks only application-option slots whose decoded article number equals articleNumber.
        /// The file is written even if nothing matched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearApplicationKey(ulong articleNumber)
        {
            for (int i = 0; i < Persistency.Persistency.Instance.data.countOptionLicenseKeys; i++)
            {
                string iKey = Persistency.Persistency.Instance.data.optionLicenseKeys[i];
                if (m_decoder.DecodeLicense(iKey) && m_decoder.KeyType == SecurityKeyType.LOD_APPL_OPT_SEC_KEY && m_decoder.ArticleNumber == articleNumber)
                {
                    Persistency.Persistency.Instance.data.optionLicenseKeys[i] = string.Empty;
                }
            }
            PersistData();
        }

        /// <summary>
        /// Unlike the clear methods above, this drops the whole slot table and sets the count to
        /// zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearAllOptionKeys()
        {
            Persistency.Persistency.Instance.data.countOptionLicenseKeys = 0;
            Persistency.Persistency.Instance.data.optionLicenseKeys = null;
            PersistData();
        }

        /// <summary>
        /// The list order is fixed: serial-number key, demo key, maintenance key, then every option
        /// slot up to the count, blank slots included. The feature getters scan this list in order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> GetLicenceKeys()
        {
            List<string> keys = new List<string>();
            keys.Add(Persistency.Persistency.Instance.data.serialNumberLicenseKey);
            keys.Add(Persistency.Persistency.Instance.data.sensorDemoKey);
            keys.Add(Persistency.Persistency.Instance.data.maintenanceLicenseKey);
            for (int i = 0; i < Persistency.Persistency.Instance.data.countOptionLicenseKeys; i++)
            {
                keys.Add((string)Persistency.Persistency.Instance.data.optionLicenseKeys[i]);
            }
            return keys;
        }

        /// <summary>
        /// Blanking the demo key makes SensorDemoFlagActivated false, because an empty string no
        /// longer decodes to a matching demo key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearDemoFlag()
        {
            Persistency.Persistency.Instance.data.sensorDemoKey = string.Empty;
            Persistency.Persistency.Instance.WritePersistenceFile();
        }

        /// <summary>
        /// The date comes from the stored maintenance key only when it decodes as a maintenance key
        /// for this serial. Otherwise the fixed fallback date is returned, which
        /// ValidateFirmwarePackage compares against.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime GetMaintenanceDate()
        {
            string key = Persistency.Persistency.Instance.data.maintenanceLicenseKey;
            bool decodeWorked = m_decoder.DecodeLicense(key);
            if (decodeWorked && m_decoder.KeyType == SecurityKeyType.LOD_MAINTENANCE_SEC_KEY &&
                m_decoder.SerialNumber == m_serialNumber)
            {
                int year;
                int month;
                int day;
                // ExpireDay holds a Modified Julian Day number, and the decoder converts it to
                // year, month and day.
                TPS1200SystemDecoder.ModifiedJulianDateToGregorianDate(m_decoder.ExpireDay, out year, out month, out day);
                DateTime maintenanceExpireDate = new DateTime(year, month, day);
                return maintenanceExpireDate;
            }
            return new DateTime(2000, 1, 1);
        }

        public string EquipmentNumber
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                // Empty input cannot clear a stored equipment number. Such a call leaves the old
                // value in place.
                if(string.IsNullOrEmpty(value))
                {
                    return;
                }
                Persistency.Persistency.Instance.data.aisInstrumentNumber = value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // A null stored value is returned as an empty string, so callers never receive
                // null.
                string retStr = Persistency.Persistency.Instance.data.aisInstrumentNumber;
                if (string.IsNullOrEmpty(retStr))
                {
                    retStr = string.Empty;
                }
                return retStr;
            }
        }

        public Version OverAllFwPackageVersionInfo
        {
            // NoInlining matters here. GetCallingAssembly must report the caller of this getter,
            // and inlining would move the call into a different frame.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The fallback is the calling assembly's version reduced to major, minor and
                // build. It is used when versions.ini is absent or has no FirmwareVersion line.
                Version ret = Assembly.GetCallingAssembly().GetName().Version;
                Version pack_version = new Version(ret.Major, ret.Minor, ret.Build);
                const string VersionFile = "d:\\versions.ini";

                if (File.Exists(VersionFile))
                {
                    using (StreamReader sr = new StreamReader(VersionFile))
                    {
                        string line = string.Empty;
                        // Every FirmwareVersion line is parsed, so the last one in the file wins.
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.Contains("FirmwareVersion"))
                            {
                                // The text after the first '=' is trimmed and parsed. For example,
                                // "FirmwareVersion = 2.1.3" gives Version 2.1.3.
                                string b = line.Substring(line.IndexOf("=") + 1).Trim();
                                pack_version = new Version(b);
                            }
                        }
                    }
                }
                return pack_version;
            }
        }

        /// <summary>
        /// The answer is picked in order of priority. The first line of the scanner apps version
        /// file wins when it is non-empty. Otherwise the last SBCVersion value in versions.ini is
        /// used. Otherwise the calling assembly's three-part version is returned.
        /// </summary>
        public string AppsVersionInfo
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                string sbc_version = string.Empty;
                string line = string.Empty;
                const string VersionFile = "d:\\versions.ini";

                if (File.Exists(VersionFile))
                {
                    using (StreamReader sr = new StreamReader(VersionFile))
                    {
                        // When this loop ends, line is null. That keeps a versions.ini line from
                        // being mistaken below for the apps version file's content.
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line.Contains("SBCVersion"))
                            {
                                sbc_version = line.Substring(line.IndexOf("=") + 1).Trim();
                            }
                        }
                    }
                }

                // An SBCVersion line with nothing after '=' counts as missing, so the assembly
                // version is used.
                if (string.IsNullOrEmpty(sbc_version))
                {
                    Version ret = Assembly.GetCallingAssembly().GetName().Version;
                    sbc_version = new Version(ret.Major, ret.Minor, ret.Build).ToString();
                }

                // Only the first line of this file is read, and it replaces everything found so
                // far.
                const string ScannerAppsVersionFile = @"d:\apps\Scanner\version.ver";
                if (File.Exists(ScannerAppsVersionFile))
                {
                    using (StreamReader sr = new StreamReader(ScannerAppsVersionFile))
                    {
                        line = sr.ReadLine();
                    }
                }


                if (!string.IsNullOrEmpty(line))
                {
                    sbc_version = line;
                }


                return sbc_version;
            }
        }

        /// <summary>
        /// Only the maintenance-date rule in ValidateFirmwarePackage gates the update here. The
        /// header CRCs in CheckFirmwarePackage are not consulted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UpdateScanner(string pathToPackage)
        {
            if (File.Exists(pathToPackage) && ValidateFirmwarePackage(pathToPackage))
            {
                m_procMan.UpdateSystem(pathToPackage);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Computes a CRC-16 with zero start value, processing bits least significant first. The
        /// two bytes at ulPosOfCRC16 and ulPosOfCRC16+1 are fed in as zero, so a header can be
        /// checked with its own CRC field in place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UInt16 calcCRC(byte[] pBuf, UInt32 ulBufLen, UInt32 ulPosOfCRC16)
        {
            UInt16 wResult = 0;
            byte ubLoop = 8;
            UInt16 uwValue = 0;
            UInt32 ulByteCounter = 0;

            // The guard is needed because the do-while would read pBuf[0] at least once. The
            // unsigned decrement from zero would also wrap to UInt32.MaxValue.
            if (ulBufLen > 0)
            {
                do
                {
                    // Next data byte to include in CRC
                    uwValue = (UInt16)pBuf[ulByteCounter++];
                    // ulByteCounter has already been advanced, so ulByteCounter - 1 is the index
                    // just read. With ulPosOfCRC16 = 20, bytes 20 and 21 are treated as zero.
                    if (ulPosOfCRC16 == ulByteCounter - 1 || ulPosOfCRC16 + 1 == ulByteCounter - 1) // CRC 16 is part of the buffer and must not be included in CRC calculation
                    {
                        uwValue = 0;
                    }
                    // For all values

                    ubLoop = 8;
                    // The post-decrement test runs the body eight times for ubLoop starting at 8,
                    // once per bit of the byte.
                    do
                    {
                        // XOR result with data and test LSB
                        if (IsBitSet((byte)(wResult ^ uwValue), (byte)0))
                        {
                            // Polynom divisor selected
                            wResult ^= 0x4002;

                            // Rotation and set MSB to 1
                            wResult >>= 1;
                            // XOR with 0x4002, shift right, then set the top bit equals (wResult
                            // >> 1) ^ 0xA001. That is the reflected form of the CRC-16 polynomial
                            // 0x8005.
                            wResult |= 0x8000;
                        }
                        else
                        {
                            // Rotation of CRC value
                            wResult >>= 1;
                        }
                        // Next data value
                        uwValue >>= 1;

                    }
                    while (1 < ubLoop--);

                } while (0 < --ulBufLen);
            }

            return wResult;
        }


        /// <summary>
        /// Same CRC-16 as the overload above, but every byte counts and no position is zeroed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UInt16 calcCRC(byte[] pBuf, UInt32 ulBufLen)
        {
            UInt16 wResult = 0;
            byte ubLoop = 8;
            UInt16 uwValue = 0;
            UInt32 ulByteCounter = 0;

            if (ulBufLen > 0)
            {
                do
                {
                    // Next data byte to include in CRC
                    uwValue = (UInt16)pBuf[ulByteCounter++];
                    // For all values

                    ubLoop = 8;
                    do
                    {
                        // XOR result with data and test LSB
                        if (IsBitSet((byte)(wResult ^ uwValue), (byte)0))
                        {
                            // Polynom divisor selected
                            wResult ^= 0x4002;

                            // Rotation and set MSB to 1
                            wResult >>= 1;
                            wResult |= 0x8000;
                        }
                        else
                        {
                            // Rotation of CRC value
                            wResult >>= 1;
                        }
                        // Next data value
                        uwValue >>= 1;

                    }
                    while (1 < ubLoop--);

                } while (0 < --ulBufLen);
            }

            return wResult;
        }

        /// <summary>
        /// Fields are read in the fixed on-disk order as little-endian values through BinaryReader.
        /// The name lengths are read first and decide how many bytes follow, so reordering any read
        /// shifts every later field.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private CommonPhyHdrT ReadCommonPhysicalHeader(BinaryReader binaryReader)
        {
            CommonPhyHdrT dummy = new CommonPhyHdrT();
            dummy.unHeaderLength = binaryReader.ReadUInt16();
            dummy.unType = binaryReader.ReadUInt16();
            dummy.unRelease = binaryReader.ReadUInt16();
            dummy.unVersion = binaryReader.ReadUInt16();
            dummy.uiNameLength = binaryReader.ReadByte();
            dummy.acName = binaryReader.ReadBytes(dummy.uiNameLength);
            dummy.ulBodyLength = binaryReader.ReadUInt32();
            dummy.unBodyCRC16 = binaryReader.ReadUInt16();
            dummy.ulBodyOffset = binaryReader.ReadUInt32();
            dummy.uiHeaderRelease = binaryReader.ReadByte();
            dummy.uiHeaderVersion = binaryReader.ReadByte();
            dummy.unHeaderCRC16 = binaryReader.ReadUInt16();
            dummy.ulBuild = binaryReader.ReadUInt32();
            dummy.uiReleaseDateDay = binaryReader.ReadByte();
            dummy.uiReleaseDateMonth = binaryReader.ReadByte();
            dummy.unReleaseDateYear = binaryReader.ReadUInt16();
            dummy.uiNativeNameLength = binaryReader.ReadByte();
            // The native name is stored as UTF-16 little-endian, two bytes per character, so twice
            // the length in bytes is read.
            byte[] nativeName = binaryReader.ReadBytes(2 * dummy.uiNativeNameLength);
            dummy.acNativeName = System.Text.Encoding.Unicode.GetString(nativeName);
            dummy.ulReserved1 = binaryReader.ReadUInt32();
            dummy.ulReserved2 = binaryReader.ReadUInt32();
            return dummy;
        }

        /// <summary>
        /// Parses the package's logical header, its physical headers and bodies, then checks every
        /// header CRC. It returns (false, null) on a CRC mismatch or a SystemException. When the
        /// device has camera filter V2, a metal coated prism or an EPC ring board and the package
        /// is older than the feature table's minimum for that option, it returns (true, 1.0.build).
        /// Otherwise it returns (true, version from the header).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Tuple<bool, Version> CheckFirmwarePackage(string pathToPackage)
        {
            try
            {

                System.IO.FileStream fileStream = new FileStream(pathToPackage, FileMode.Open, FileAccess.Read, FileShare.Read);
                Version minVersion = null;
                using (BinaryReader binaryReader = new BinaryReader(fileStream))
                {
                    LogObjHdrT logicalHeader = new LogObjHdrT();
                    logicalHeader.cmnHdr = ReadCommonPhysicalHeader(binaryReader);

                    ushort version_build;
                    ushort version_major;
                    byte version_month;
                    byte version_day;
                    ushort version_year;
                    logicalHeader.cmnHdr.ResolveBuildNumber(out version_build, out version_major, out version_month, out version_day, out version_year);
                    // The package version is built from the resolved build, major and year parts
                    // in that order, and that order decides how Version comparisons below rank
                    // packages.
                    minVersion = new Version(version_build, version_major, version_year);

                    logicalHeader.ulArticleNumber = binaryReader.ReadUInt32();
                    logicalHeader.unNumOfPhysicalObj = binaryReader.ReadUInt16();

                    // The capacity is set to the header's object count, and the loop bound reads
                    // that capacity, so exactly unNumOfPhysicalObj headers are read.
                    List<CommonPhyHdrT> phyHdrs = new List<CommonPhyHdrT>(logicalHeader.unNumOfPhysicalObj);
                    for (int i = 0; i < phyHdrs.Capacity; i++)
                    {
                        phyHdrs.Add(ReadCommonPhysicalHeader(binaryReader));
                    }

                    // Two padding bytes sit between the last physical header and the first body,
                    // and reading them aligns the body reads.
                    UInt16 paddingBytes = binaryReader.ReadUInt16();

                    List<byte[]> phyBodys = new List<byte[]>(logicalHeader.unNumOfPhysicalObj);
                    for (int i = 0; i < phyBodys.Capacity; i++)
                    {
                        phyBodys.Add(binaryReader.ReadBytes((int)phyHdrs[i].ulBodyLength));
                    }

                    // check CRC code
                    UInt16 logicalCRC16 = calcCRC(logicalHeader.GetObjectByteData(), (uint)logicalHeader.cmnHdr.unHeaderLength, Convert.ToUInt32(CommonPhyHdrT.POS_OF_HDRCRC16_NO_NAME + logicalHeader.cmnHdr.uiNameLength));
                    // The CRC field sits after the variable-length name, so its offset is the
                    // no-name position plus uiNameLength. A mismatch on the logical header rejects
                    // the whole package.
                    if (logicalCRC16 != logicalHeader.cmnHdr.unHeaderCRC16)
                    {
                        return Tuple.Create<bool, Version>(false, null);
                    }
                    // Each physical header is checked the same way, with its own name length
                    // shifting its CRC offset.
                    foreach (var item in phyHdrs)
                    {
                        logicalCRC16 = calcCRC(item.GetObjectByteData(), (uint)item.unHeaderLength, Convert.ToUInt32(CommonPhyHdrT.POS_OF_HDRCRC16_NO_NAME + item.uiNameLength));
                        if (logicalCRC16 != item.unHeaderCRC16)
                        {
                            return Tuple.Create<bool, Version>(false, null);
                        }
                    }
                }
                fileStream.Close();

                // These checks run in order, and the first hardware option whose minimum version
                // exceeds the package version decides the result.
                if (HasCameraFilterV2)
                {
                    Version minVersionForCameraFilterV2 = FeatureTableHelper.Get(ScannerType).MinVersionForCameraFilterV2;
                    if (minVersion < minVersionForCameraFilterV2)
                    {
                        // The package is still reported valid, but with major 1, minor 0 and the
                        // original build component. That marks it as below the option's required
                        // version.
                        return new Tuple<bool, Version>(true, new Version(1, 0, minVersion.Build));
                    }
                }

                if (HasMetalCoatedPrism)
                {
                    Version minVersionForMetalCoatedPrism = FeatureTableHelper.Get(ScannerType).MinVersionForMetalCoatedPrism;
                    if (minVersion < minVersionForMetalCoatedPrism)
                    {
                        return new Tuple<bool, Version>(true, new Version(1, 0, minVersion.Build));
                    }
                }

                if (HasEpcRingBoard)
                {
                    Version minVersionForEpcRingBoard = FeatureTableHelper.Get(ScannerType).MinVersionForEpcRingBoard;
                    if (minVersion < minVersionForEpcRingBoard)
                    {
                        return new Tuple<bool, Version>(true, new Version(1, 0, minVersion.Build));
                    }
                }

                return new Tuple<bool, Version>(true, minVersion);
            }
            catch (SystemException e)
            {
                Console.WriteLine("Caught unexpected exception " + e.Message);
            }
            return new Tuple<bool, Version>(false, null);
        }

        /// <summary>
        /// Production-type scanners, the production flag and demo mode accept every package.
        /// Otherwise the package's release date must be on or before the maintenance expiry date.
        /// An unreadable file or an invalid date returns false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateFirmwarePackage(string pathToPackage)
        {
            if (FeatureTable.IsProductionType || ProductionModeActive || DemoModeActive)
            {
                return true;
            }

            DateTime maintenanceExpireDate = GetMaintenanceDate();

            try
            {
                byte version_day = 1;
                byte version_month = 1;
                ushort version_year = 2000;
                using (System.IO.FileStream fileStream = new FileStream(pathToPackage, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (BinaryReader binaryReader = new BinaryReader(fileStream))
                    {
                        // The header fields before the release date are read only to move the
                        // stream to the date. Their values are not used.
                        UInt16 logHeaderlength = binaryReader.ReadUInt16();
                        UInt16 logHeaderObjectType = binaryReader.ReadUInt16();
                        UInt16 logRelease = binaryReader.ReadUInt16();
                        UInt16 logVersion = binaryReader.ReadUInt16();
                        byte logNameLength = binaryReader.ReadByte();
                        byte[] logObjName = binaryReader.ReadBytes(logNameLength);
                        UInt32 bodyLength = binaryReader.ReadUInt32();
                        UInt16 bodyCRC16 = binaryReader.ReadUInt16();
                        UInt32 bodyOffset = binaryReader.ReadUInt32();
                        byte headerRelease = binaryReader.ReadByte();
                        byte headerVersion = binaryReader.ReadByte();
                        UInt16 headerCRC16 = binaryReader.ReadUInt16();
                        UInt32 buildNo = binaryReader.ReadUInt32();
                        version_day = binaryReader.ReadByte();
                        version_month = binaryReader.ReadByte();
                        version_year = binaryReader.ReadUInt16();
                    }
                }
                // A header date that is not a real calendar date throws
                // ArgumentOutOfRangeException, which the SystemException handler turns into false.
                DateTime packageDate = new DateTime(version_year, version_month, version_day);
                // The comparison is inclusive. A package dated on the expiry day passes, and one
                // dated a day later is refused.
                if (packageDate <= maintenanceExpireDate)
                {
                    return true;
                }
                return false;
            }
            catch (SystemException e)
            {
                Console.WriteLine("Caught unexpected exception " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Tests one bit by shifting 1 left by bit. For example, value 0x05 with bit 0 gives true
        /// and with bit 1 gives false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsBitSet(byte value, byte bit)
        {
            return !((value & (1 << bit)) == 0);
        }

        /// <summary>
        /// All three values change together. The serial number gates key validation, and the sensor
        /// type picks the feature table.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetSensorinformation(SensorType sensorType, ulong sensorSerial, InfoFlag infoFlag)
        {
            m_sensortype = sensorType;
            m_serialNumber = sensorSerial;
            m_infoFlag = infoFlag;
        }

        public string SerialNumber
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return m_serialNumber.ToString();
            }
        }

        /// <summary>
        /// Maps each of the eleven sensor types accepted by ValidateLicenseKey to a scanner type.
        /// Any other value, including the initial invalid type, gives UNKNOWN.
        /// </summary>
        public ScannerType ScannerType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                switch (m_sensortype)
                {
                    case SensorType.HDSPXX:
                        return ScannerType.HDS6100;

                    case SensorType.HDSP20:
                        return ScannerType.HDS6200;

                    case SensorType.HDSP15:
                        return ScannerType.HDS6150;

                    case SensorType.ProfilerP01:
                        return ScannerType.P15;

                    case SensorType.HDSPX0:
                        return ScannerType.HDSPX0;

                    case SensorType.HDSP30:
                        return ScannerType.HDS7000;

                    case SensorType.HDSP40:
                        return ScannerType.HDS7100;

                    case SensorType.ProfilerP02:
                        return ScannerType.P40;

                    case SensorType.HDSP50:
                        return ScannerType.HDS7000FA;

                    case SensorType.HDSP1X:
                        return ScannerType.HDS6000FA;

                    case SensorType.HDSP16:
                        return ScannerType.HDS6100FA;

                    default:
                        return ScannerType.UNKNOWN;
                }
            }
        }

        /// <summary>
        /// The table is looked up again on every read, so it follows a sensor type change right
        /// after a new serial-number key.
        /// </summary>
        private IFeatureTable FeatureTable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return FeatureTableHelper.Get(ScannerType);
            }
        }

        /// <summary>
        /// Only the production info flag counts. Every other flag value, including the invalid one
        /// set by a delete-all key, gives false.
        /// </summary>
        private bool ProductionFlagActivated
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (m_infoFlag == InfoFlag.LOD_PRODUCTION_FLAG)
                {
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        /// Rereads the persistence file so in-memory key data matches the disk after a write. The
        /// sensor information held in the fields is left unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReloadFeatures()
        {
            Persistency.Persistency.Instance.ReloadPersistenceFile();
        }

        #region IFeatureManager
        public bool IsCameraSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return FeatureTable.IsCameraSupported;
            }
        }

        public float MaxRangeSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The feature table's range is a distance type, and it is narrowed to float metres
                // for this interface.
                return (float)FeatureTable.MaxRangeSupported.Meters;
            }
        }

        public bool IsMaxRangeSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return FeatureTable.IsMaxRangeSupported;
            }
        }

        public bool IsFullSpeedSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return true;
            }
        }

        public bool IsCompensationSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return true;
            }
        }

        public bool IsCheckAndAdjustSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return FeatureTable.IsCheckAndAdjustSupported;
            }
        }

        /// <summary>
        /// Production type, the production flag or demo mode grant the API without a key. Otherwise
        /// an application-option key for this serial with the API article number must be stored.
        /// </summary>
        public bool IsApiEnabledSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                const UInt64 ApiArticleNumber = 807280;
                if (FeatureTable.IsProductionType || ProductionModeActive || DemoModeActive)
                {
                    return true;
                }

                // The list includes blank slots and the non-option keys, and only decoded entries
                // matching all three conditions count.
                List<string> licenceKeys = GetLicenceKeys();

                foreach (var key in licenceKeys)
                {
                    bool decodeWorked = m_decoder.DecodeLicense(key);

                    // check if this key is for API
                    if (decodeWorked &&
                        (m_decoder.KeyType == SecurityKeyType.LOD_APPL_OPT_SEC_KEY) &&
                        (m_decoder.SerialNumber == m_serialNumber) &&
                        (m_decoder.ArticleNumber == ApiArticleNumber))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// True only when the stored demo key decodes as a demo key for the current serial. After a
        /// new serial-number key with a different serial, an older demo key stops counting.
        /// </summary>
        private bool SensorDemoFlagActivated
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                bool decodeWorked = m_decoder.DecodeLicense(Persistency.Persistency.Instance.data.sensorDemoKey);
                if (decodeWorked && m_decoder.KeyType == SecurityKeyType.LOD_SENSOR_DEMO_SEC_KEY &&
                    m_decoder.SerialNumber == m_serialNumber)
                {
                    return true;
                }
                return false;
            }
        }

        public bool DemoModeActive
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return SensorDemoFlagActivated;
            }
        }

        public bool ProductionModeActive
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ProductionFlagActivated;
            }
        }

        public bool ResectionSetupMethodSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return FeatureTable.ResectionSetupMethodSupported;
            }
        }

        public bool SetAzimuthSetMethodSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return FeatureTable.SetAzimuthSetMethodSupported;
            }
        }

        public bool IsPhaseBased
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return true;
            }
        }

        public bool HasFiberLaser
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return FeatureTable.HasFiberLaser;
            }
        }

        /// <summary>
        /// The first stored hardware-option key for this serial decides, and later keys are never
        /// looked at. For example, HwOption 0x0003 gives true here and in HasMetalCoatedPrism,
        /// while 0x0002 gives false here.
        /// </summary>
        public bool HasCameraFilterV2
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                const int AdvFilterCameraMask = 0x0001;

                List<string> licenceKeys = GetLicenceKeys();

                foreach (var key in licenceKeys)
                {
                    bool decodeWorked = m_decoder.DecodeLicense(key);

                    // check if this key is for HwOption class
                    if (decodeWorked &&
                        (m_decoder.KeyType == SecurityKeyType.LOD_HW_OPTION_SEC_KEY) &&
                        (m_decoder.SerialNumber == m_serialNumber))
                    {
                        // Once a matching hardware key is found, the result is final even when its
                        // bit is clear.
                        if ((m_decoder.HwOption & AdvFilterCameraMask) == AdvFilterCameraMask)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Same scan as HasCameraFilterV2, but the second option bit decides, so the two flags come
        /// from one key.
        /// </summary>
        public bool HasMetalCoatedPrism
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                const int MetalCoatedPrismMask = 0x0002;

                List<string> licenceKeys = GetLicenceKeys();

                foreach (var key in licenceKeys)
                {
                    bool decodeWorked = m_decoder.DecodeLicense(key);

                    // check if this key is for HwOption class
                    if (decodeWorked &&
                        (m_decoder.KeyType == SecurityKeyType.LOD_HW_OPTION_SEC_KEY) &&
                        (m_decoder.SerialNumber == m_serialNumber))
                    {
                        if ((m_decoder.HwOption & MetalCoatedPrismMask) == MetalCoatedPrismMask)
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                return false;
            }
        }


        /// <summary>
        /// Same rule as IsApiEnabledSupported, with the article number for this feature taking the
        /// place of the API one.
        /// </summary>
        public bool IsExtCameraSupported
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                const UInt64 ExternalCameraArticleNumber = 822999;
                if (FeatureTable.IsProductionType || ProductionModeActive || DemoModeActive)
                {
                    return true;
                }

                List<string> licenceKeys = GetLicenceKeys();

                foreach (var key in licenceKeys)
                {
                    bool decodeWorked = m_decoder.DecodeLicense(key);

                    // check if this key is for the external camera
                    if (decodeWorked &&
                        (m_decoder.KeyType == SecurityKeyType.LOD_APPL_OPT_SEC_KEY) &&
                        (m_decoder.SerialNumber == m_serialNumber) &&
                        (m_decoder.ArticleNumber == ExternalCameraArticleNumber))
                    {
                        return true;
                    }
                }
                return false;
            }
        }


        /// <summary>
        /// Subscriptions are added and removed without locks. The loop retries until
        /// CompareExchange confirms that no other thread changed the delegate between the read and
        /// the swap.
        /// </summary>
        public event EventHandler LicenceChange
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                EventHandler originalValue;
                EventHandler exchangedValue = m_licenceChanged; // read atomic the eventHandler
                do
                {
                    originalValue = exchangedValue;
                    EventHandler desiredValue = (EventHandler)Delegate.Combine(originalValue, value);
                    // CompareExchange returns the value it found. If that differs from
                    // originalValue, another thread won the race, and the loop combines again with
                    // the newer delegate.
                    exchangedValue = System.Threading.Interlocked.CompareExchange(ref m_licenceChanged, desiredValue, originalValue);
                }
                while (exchangedValue != originalValue);
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                EventHandler originalValue;
                EventHandler exchangedValue = m_licenceChanged; // read atomic the eventHandler
                do
                {
                    originalValue = exchangedValue;
                    // Delegate.Remove leaves the list unchanged when value was never added, so the
                    // swap then just stores the same list again.
                    EventHandler desiredValue = (EventHandler)Delegate.Remove(originalValue, value);
                    exchangedValue = System.Threading.Interlocked.CompareExchange(ref m_licenceChanged, desiredValue, originalValue);
                }
                while (exchangedValue != originalValue);
            }
        }

        /// <summary>
        /// Production-flagged devices, unknown scanners and serial numbers with fewer than three
        /// digits skip the check and report true. Otherwise both the loader and runware versions
        /// must pass, and any exception counts as a failure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateBaseboardVersion()
        {
            // A serial below 100, including the initial zero that gives "0", is shorter than three
            // characters and skips validation.
            if (ProductionFlagActivated || ScannerType == ScannerType.UNKNOWN || SerialNumber.Length < 3)
            {
                return true;
            }
            try
            {
                return VersionValidator.Validate(Component.BaseboardLoader, m_baseBoard.GetLoaderVersion()) &&
                    VersionValidator.Validate(Component.BaseboardRunware, m_baseBoard.GetRunwareVersion());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The expected key depends on the baseboard clock's current day. Changing the date with
        /// SetCurrentDate changes which key is accepted, and the comparison is case-sensitive.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ValidateUnlockingKey(string key)
        {
            DateTime today = this.GetCurrentDate();

            // The serial is narrowed to int before hashing, and the same narrowed number appears
            // in both hash inputs.
            string unlockingKey = GenerateSn1PlusBaseKeyPlus((int)m_serialNumber, today);

            return unlockingKey.Equals(key);
        }

        /// <summary>
        /// Hashes the salted serial, hashes the date-plus-serial string, then hashes the two hex
        /// digests joined together. The result is the first ten hex characters of that final
        /// digest.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GenerateSn1PlusBaseKeyPlus(int num, DateTime date)
        {
            string serialNumberInFlp = GetBaseKeyPlus(string.Concat(_baseKeyPlus, num, _baseKeyPlus2));
            string baseKeyPlusCalc = GenerateBaseKeyPlusDatePlusBaseKey(date, num);
            return GetBaseKeyPlus(serialNumberInFlp + baseKeyPlusCalc).Substring(0, 10);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GenerateBaseKeyPlusDatePlusBaseKey(DateTime today, int serialNumber)
        {
            // The date is written as eight digits followed by the decimal serial. For example,
            // serial 42 gives yyyyMMdd42.
            string tmpString = string.Format("{0:yyyyMMdd}{1}", today, serialNumber);
            return GetBaseKeyPlus(tmpString);
        }

        /// <summary>
        /// Returns the SHA-1 digest of the ASCII bytes as 40 lowercase hex characters, two per
        /// byte.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetBaseKeyPlus(string enCode)
        {
            SHA1CryptoServiceProvider md5 = new SHA1CryptoServiceProvider();
            string baseKeyPlus = null;
            // ASCII encoding turns any non-ASCII character into '?', so such inputs hash the same
            // as their '?' form.
            byte[] bMsg = Encoding.ASCII.GetBytes(enCode);
            byte[] dMsg = md5.ComputeHash(bMsg);
            foreach (byte b in dMsg)
            {
                // Convert.ToString drops the leading zero, so byte 0x0A gives "a" and is padded to
                // "0a" to keep each byte at two characters.
                string tmp = Convert.ToString(b, 16);
                if (tmp.Length == 1)
                    tmp = "0" + tmp;
                baseKeyPlus += tmp;
            }
            return baseKeyPlus;
        }

        /// <summary>
        /// The feature-change event shares the licence-change delegate, so subscribers of either
        /// one are notified by SetLicenseKey.
        /// </summary>
        event EventHandler IFeatureManager.FeatureChange
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add
            {
                LicenceChange += value;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove
            {
                LicenceChange -= value;
            }
        }

        /// <summary>
        /// False until angle ring board types arrive. After that, true when either the azimuth or
        /// the elevation board is an EPC ring. CheckFirmwarePackage can therefore answer
        /// differently before and after the message.
        /// </summary>
        public bool HasEpcRingBoard
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (m_angleRingBoardTypes == null)
                {
                    return false;
                }

                if (m_angleRingBoardTypes.AzAngleRingBoardType == AngleRingBoardType.epc_ring ||
                    m_angleRingBoardTypes.ElAngleRingBoardType == AngleRingBoardType.epc_ring
                    )
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Each message replaces the previous types. A message whose types are null resets
        /// HasEpcRingBoard to false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AngleRingBoardTypeAvailableEventHandler(AngleRingBoardTypesMessage args)
        {
            m_angleRingBoardTypes = args.AngleRingBoardTypes;
        }

        /// <summary>
        /// The file name is fixed and combined with the factory licensing folder from the scanner
        /// environment, and both wireless members use it.
        /// </summary>
        public string PathFeatureManager
        {

            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return Path.Combine(ScannerEnvironment.Instance.FactoryLicensingFolder, "FeatureManger" + ".bin"); }
        }

        /// <summary>
        /// Only the first byte is read. 0x0e gives true and 0x0d gives false. A missing file, an
        /// empty file or any other first byte gives true.
        /// </summary>
        public bool HasWirelessConnections
        {

            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (File.Exists(PathFeatureManager))
                {
                    byte[] buffer = File.ReadAllBytes(PathFeatureManager);

                    if(buffer.Length > 0)
                    {
                        if (buffer[0] == 0x0e)
                        {
                            return true;
                        }

                        if (buffer[0] == 0x0d)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }


        /// <summary>
        /// Only the first byte is changed. A 16-byte file keeps its other bytes, while a missing
        /// file or one of any other length is replaced by 16 bytes with all bytes after the first
        /// set to zero.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHasWirelessConnections(bool value)
        {
            byte[] buffer = null;

            if (File.Exists(PathFeatureManager))
            {
                 buffer = File.ReadAllBytes(PathFeatureManager);
            }

            if ((null ==buffer) || (buffer.Length != 16))
            {
                buffer = new byte[16];
            }
            buffer[0] = value ? (byte)0x0e : (byte)0x0d;
            File.WriteAllBytes(PathFeatureManager, buffer);
        }

        public bool HasBaseboard3
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_hasBaseboard3.HasValue == false)
                {
                    string versionStr = m_baseBoard.GetHardwareInfo(HardwareInfoClient.BaseBoard, HardwareInfoField.HardwareVersion);
                    // The comparison is case-sensitive, and only "V2" or "B" count as baseboard 3.
                    // The cached value is kept even if the version string changes later.
                    _hasBaseboard3 = ((versionStr.Equals("V2")) || versionStr.Equals("B"));

                }
                return _hasBaseboard3.Value;
            }
        }

        /// <summary>
        /// The first read queries WMI and caches the result, and later reads return the cached
        /// value.
        /// </summary>
        public double TotalPhysicalMemoryInGB
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (_totalPhysicalMemoryInGB == null)
                {
                    //Using Managment class to get total RAM of pc
                    using (ManagementClass mc = new ManagementClass("Win32_ComputerSystem"))
                    using (ManagementObjectCollection moc = mc.GetInstances())
                    {
                        foreach (var item in moc)
                        {
                            // TotalPhysicalMemory is in bytes and is divided by 1024 cubed. For
                            // example, 8589934592 bytes gives 8.0. If several instances are
                            // returned, the last one is kept.
                            _totalPhysicalMemoryInGB = Convert.ToDouble(item["TotalPhysicalMemory"]) * 1 / Math.Pow(1024, 3);
                            item.Dispose();
                        }
                    }
                }
                return _totalPhysicalMemoryInGB.Value;
            }
        }

        #endregion

    }
}
