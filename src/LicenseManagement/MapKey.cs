/*
 * Decodes a base-36 license string into typed license fields. SetLicenseKey turns the 14- or
 * 20-character string into two or three 32-bit words with GetKeyArrayFromString, transforms each
 * word by a fixed modular exponentiation, reads the key type from the first word and then unpacks
 * the bit fields that type carries into private members. The getters return 0 and write their ref
 * argument only when the current state and decoded key type permit that field; otherwise they
 * return 1 and leave it untouched. SetLicenseKey and Clear both reset the state through Init
 * first, so one instance holds one key at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Alrinor.Scanning.P20.LicenseManagement
{
    internal class MapKey
    {
        public MapKey()
        {
            // Starting in IDLE_MODE makes every getter return 1 until a key has been set.
            Init();
        }

        /// <summary>
        /// Returns to IDLE_MODE and resets the decoded fields to their invalid or zero values;
        /// m_pulArticleNumber is left unchanged here.
        /// </summary>
        private void Init()
        {
            v_State = State.IDLE_MODE;
            m_menKeyType = SecurityKeyType.LOD_INVALID_SEC_KEY;
            m_pulSerialNumber = 0;
            m_pusExpireDay = 0;
            m_menSensorType = SensorType.INVALID_SENSOR_TYPE;
            m_menEdmType = EdmType.LOD_EDM_UNDEFINED;
            m_pulProcBoardNo = 0;
            m_menInfoFlag = InfoFlag.LOD_NO_FLAG;
            m_usHwOption = 0;
        }

        /// <summary>
        /// Uses the LOD_SENSOR transformation, the only one SetLicenseKeyEx accepts.
        /// </summary>
        public int SetLicenseKey(String szLicenseKey)
        {
            return SetLicenseKeyEx(KryptType.LOD_SENSOR, szLicenseKey);
        }

        /// <summary>
        /// Returns 0 when decoded, 1 when the words parse but their type or reserved bits match no
        /// known layout, and 2 when the string has the wrong length or characters, a digit group
        /// overflows, or dwKryptType is not LOD_SENSOR.
        /// </summary>
        private int SetLicenseKeyEx(KryptType dwKryptType, String szLicenseKey)
        {
            // cArrayLen goes in as the capacity of ulKeys so GetKeyArrayFromString can check that
            // the string fits, and comes back as the number of words actually filled, 2 or 3.
            char cArrayLen = (char)3;
            ulong[] ulKeys = new ulong[3];

            Init();

            // The state changes before parsing, so GetKeyType still returns 0 after a failed call;
            // callers must check this method's return value first.
            v_State = State.LICENSE_KEY_SET_MODE;

            int iRes = GetKeyArrayFromString(szLicenseKey, ref cArrayLen, ref ulKeys);
            if (iRes == 0)
            {
                SecurityKeyType menType;

                // decode key-type
                if (cArrayLen > 0)
                {
                    // Every word is transformed before any field is read, so all bit layouts below
                    // describe the transformed words.
                    for (int i = 0; i < cArrayLen; i++)
                    {
                        // Encrypt License or Type key
                        if (dwKryptType == KryptType.LOD_SENSOR)
                        {
                            QModulo(ref ulKeys[i]);
                        }
                        else
                        {
                            // unsupported Feld...
                            return 2;
                        }
                    }

                    // Bits 28-31 and 20-23 of word 0 must be zero; bits 24-27 hold the key type
                    // and the other bits carry per-type fields.
                    if ((ulKeys[0] & 0xF0F00000) != 0)
                    {
                        return 1;
                    }

                    menType = (SecurityKeyType)(((uint)(ulKeys[0] >> 24)) & 0x0F);
                }
                else
                {
                    return 1;
                }

                // Each case checks the word count and the reserved high bits of its layout before
                // unpacking; every case takes the serial number from the low 12 bits of words 0
                // and 1.
                switch (menType)
                {

                    case (SecurityKeyType.LOD_MAINTENANCE_SEC_KEY):
                    case (SecurityKeyType.LOD_SENSOR_DEMO_SEC_KEY):
                        {
                            if (dwKryptType != KryptType.LOD_SENSOR)
                            {
                                return 1;
                            }

                            if (cArrayLen != 2)
                            {
                                return 1;
                            }

                            m_menKeyType = menType;

                            if ((ulKeys[1] & 0xFFF00000) != 0)
                            {
                                return 1;
                            }

                            GetSerialNumber(cArrayLen, ulKeys, ref m_pulSerialNumber);

                            // The 16-bit expiry offset is built from four nibbles: word 0 bits
                            // 12-15 into bits 0-3, word 1 bits 12-15 into bits 4-7, word 1 bits
                            // 16-19 into bits 8-11 and word 0 bits 16-19 into bits 12-15. Example:
                            // with only word 1 bit 12 set, (ulKeys[1] >> 8) & 0xF0 yields 0x10, an
                            // offset of 16.
                            m_pusExpireDay = (ushort)((ulKeys[0] >> 12) & 0x0000000F);
                            m_pusExpireDay |= (ushort)((ulKeys[0] >> 4) & 0x0000F000);

                            m_pusExpireDay |= (ushort)((ulKeys[1] >> 8) & 0x000000F0);
                            m_pusExpireDay |= (ushort)((ulKeys[1] >> 8) & 0x00000F00);

                            break;
                        }

                    // Three-word layout: word 1 bits 20-27 and word 2 bits 24-27 form the sensor
                    // type, word 2 bits 20-23 the EdmType and bits 16-19 the info flag, and the
                    // board number takes the rest.
                    case (SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY):
                        {
                            if (dwKryptType != KryptType.LOD_SENSOR)
                            {
                                return 1;
                            }

                            if (cArrayLen != 3)
                            {
                                return 1;
                            }

                            if ((ulKeys[1] & 0xF0000000) != 0)
                            {
                                return 1;
                            }

                            if ((ulKeys[2] & 0xF0000000) != 0)
                            {
                                return 1;
                            }

                            m_menKeyType = menType;

                            GetSerialNumber(cArrayLen, ulKeys, ref m_pulSerialNumber);

                            // Board number: word 0 bits 12-19 become bits 24-31, word 1 bits 12-19
                            // become bits 16-23 and word 2 bits 0-15 stay bits 0-15.
                            m_pulProcBoardNo = (ulKeys[0] << 12) & 0xFF000000;
                            m_pulProcBoardNo |= (ulKeys[1] << 4) & 0x00FF0000;
                            m_pulProcBoardNo |= (ulKeys[2]) & 0x0000FFFF;

                            // Word 2 bits 24-27 land in sensor-type bits 8-11 and word 1 bits
                            // 20-27 in bits 0-7; the ushort cast drops higher bits before masking.
                            m_menSensorType = (SensorType)((ushort)(ulKeys[2] >> 16) & 0x0F00);
                            m_menSensorType |= (SensorType)((ushort)(ulKeys[1] >> 20) & 0x00FF);
                            m_menEdmType = (EdmType)((ushort)(ulKeys[2] >> 20) & 0x000F);
                            m_menInfoFlag = (InfoFlag)(int)((ushort)(ulKeys[2] >> 16) & 0x000F);

                            break;
                        }

                    // Same serial and board-number layout as the sensor-type key, but word 1 bits
                    // 20-31 and word 2 bits 16-31 must be zero because no sensor fields are read.
                    case (SecurityKeyType.LOD_DELETE_ALL_KEYS_KEY):
                        {
                            if (dwKryptType != KryptType.LOD_SENSOR)
                            {
                                return 1;
                            }

                            if (cArrayLen != 3)
                            {
                                return 1;
                            }

                            if ((ulKeys[1] & 0xFFF00000) != 0)
                            {
                                return 1;
                            }

                            if ((ulKeys[2] & 0xFFFF0000) != 0)
                            {
                                return 1;
                            }

                            m_menKeyType = menType;

                            GetSerialNumber(cArrayLen, ulKeys, ref m_pulSerialNumber);

                            m_pulProcBoardNo = (ulKeys[0] << 12) & 0xFF000000;
                            m_pulProcBoardNo |= (ulKeys[1] << 4) & 0x00FF0000;
                            m_pulProcBoardNo |= (ulKeys[2]) & 0x0000FFFF;

                            break;
                        }

                    case (SecurityKeyType.LOD_APPL_OPT_SEC_KEY):
                        {
                            if (dwKryptType != KryptType.LOD_SENSOR)
                            {
                                return 1;
                            }

                            if (cArrayLen != 2)
                            {
                                return 1;
                            }

                            m_menKeyType = menType;

                            if ((ulKeys[1] & 0xF0000000) != 0)
                            {
                                return 1;
                            }

                            GetSerialNumber(cArrayLen, ulKeys, ref m_pulSerialNumber);

                            // Article number is 24 bits: word 1 bits 12-27 become bits 8-23 and
                            // word 0 bits 12-19 become bits 0-7.
                            m_pulArticleNumber = (ulKeys[1] >> 4) & 0x00FFFF00;
                            m_pulArticleNumber |= (ulKeys[0] >> 12) & 0x000000FF;

                            break;
                        }

                    case (SecurityKeyType.LOD_HW_OPTION_SEC_KEY):
                        {
                            if (dwKryptType != KryptType.LOD_SENSOR)
                            {
                                return 1;
                            }

                            if (cArrayLen != 2)
                            {
                                return 1;
                            }

                            m_menKeyType = menType;

                            if ((ulKeys[1] & 0xFFF00000) != 0)
                            {
                                return 1;
                            }

                            GetSerialNumber(cArrayLen, ulKeys, ref m_pulSerialNumber);

                            // Word 1 bits 12-19 become the high byte and word 0 bits 12-19 the low
                            // byte of the 16-bit option value.
                            m_usHwOption = (ushort)((ulKeys[1] >> 4) & 0x0000FF00);
                            m_usHwOption |= (ushort)((ulKeys[0] >> 12) & 0x000000FF);

                            break;
                        }

                    // A type nibble matching none of the five layouts is rejected.
                    default:
                        {
                            return 1;
                        }
                }

                
                return 0;
            }
            else
            {
                return iRes;
            }
        }

        /// <summary>
        /// Raises the word to a fixed exponent modulo a fixed modulus below 2^32, replacing it in
        /// place.
        /// </summary>
        private void QModulo(ref ulong pulValue)
        {
            ModExp(1461733151, 4284888277, ref pulValue);
        }

        /// <summary>
        /// Left-to-right square-and-multiply. The first loop finds the highest set bit of ulExp, so
        /// ulExp must be nonzero or that loop never ends; the second copies the bits into
        /// aiExponent; the third squares once per bit and multiplies by the base where the bit is
        /// 1. With pulValue and ulMod below 2^32, every product stays below 2^64 and fits a ulong.
        /// </summary>
        private void ModExp(ulong ulExp, ulong ulMod, ref ulong pulValue)
        {
            short nIndex;
            int[] aiExponent = new int[32];

            ulong ulResult;
            ulong ulCarry = 0x80000000;
            ulResult = 0x00000001;

            short nBits = 0x001F;

            while ((ulExp & ulCarry) == 0)
            {
                ulCarry >>= 0x01;
                nBits--;
            }

            for (nIndex = nBits; nIndex >= 0; nIndex--)
            {
                if ((ulExp & ulCarry) != 0)
                    aiExponent[nIndex] = 1;
                else
                    aiExponent[nIndex] = 0;

                ulCarry >>= 1;
            }

            // Example: ulExp 5 (binary 101) gives nBits 2, and the result runs 1 to v, then v^2,
            // then v^4 times v = v^5, each step reduced mod ulMod.
            for (nIndex = nBits; nIndex >= 0; nIndex--)
            {
                ulResult = (ulResult * ulResult) % ulMod;
                if (aiExponent[nIndex] == 1)
                {
                    ulResult = (ulResult * (ulong)pulValue) % ulMod;
                }
            }

            pulValue = ulResult;
        }

        public int GetArticleNumber(ref ulong pulArticleNumber)
        {
            // Only an application-option key carries an article number.
            if (((v_State == State.LICENSE_KEY_SET_MODE) && (m_menKeyType == SecurityKeyType.LOD_APPL_OPT_SEC_KEY))
                || (v_State == State.MEMBER_SET_MODE))
            {
                pulArticleNumber = m_pulArticleNumber;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public int GetKeyType(ref SecurityKeyType pKeyType)
        {
            if (v_State != State.IDLE_MODE)
            {
                pKeyType = m_menKeyType;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// Fails only in IDLE_MODE or when the stored type is none of the six listed, since every
        /// decoded layout sets a serial number.
        /// </summary>
        public int GetSensorSerialNumber(ref ulong pulSerialNumber)
        {
            if (((v_State == State.LICENSE_KEY_SET_MODE) && ((m_menKeyType == SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY) ||
                                                             (m_menKeyType == SecurityKeyType.LOD_MAINTENANCE_SEC_KEY) ||
                                                             (m_menKeyType == SecurityKeyType.LOD_SENSOR_DEMO_SEC_KEY) ||
                                                             (m_menKeyType == SecurityKeyType.LOD_DELETE_ALL_KEYS_KEY) ||
                                                             (m_menKeyType == SecurityKeyType.LOD_APPL_OPT_SEC_KEY) ||
                                                             (m_menKeyType == SecurityKeyType.LOD_HW_OPTION_SEC_KEY)))
                || (v_State == State.MEMBER_SET_MODE))
            {
                pulSerialNumber = m_pulSerialNumber;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public int GetSensorType(ref SensorType punSensorType)
        {
            if (((v_State == State.LICENSE_KEY_SET_MODE) && (m_menKeyType == SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY))
                || (v_State == State.MEMBER_SET_MODE))
            {
                punSensorType = m_menSensorType;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// LOD_EDM_UNDEFINED passes through unchanged and values from LOD_EDM_1000M to LOD_EDM_420M
        /// are shifted up by 69; any other decoded value returns 1 without writing puiEdmType, even
        /// in an allowed state.
        /// </summary>
        public int GetEdmType(ref EdmType puiEdmType)
        {
            if (((v_State == State.LICENSE_KEY_SET_MODE) && (m_menKeyType == SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY))
               || (v_State == State.MEMBER_SET_MODE))
            {
                if (m_menEdmType == EdmType.LOD_EDM_UNDEFINED)
                {
                    puiEdmType = m_menEdmType;
                    return 0;
                }
                else if ((m_menEdmType >= EdmType.LOD_EDM_1000M) && (m_menEdmType <= EdmType.LOD_EDM_420M))
                {
                    puiEdmType = m_menEdmType + 69;
                    return 0;
                }
            }

            return 1;
        }

        public int GetInfoFlag(ref InfoFlag pinfoFlag)
        {
            if (((v_State == State.LICENSE_KEY_SET_MODE) && (m_menKeyType == SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY))
               || (v_State == State.MEMBER_SET_MODE))
            {
                pinfoFlag = m_menInfoFlag;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public int GetProcBoardNo(ref ulong pulProcBoardNo)
        {
            if (((v_State == State.LICENSE_KEY_SET_MODE) && ((m_menKeyType == SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY) ||
                                                             (m_menKeyType == SecurityKeyType.LOD_DELETE_ALL_KEYS_KEY)))
                || (v_State == State.MEMBER_SET_MODE))
            {
                pulProcBoardNo = m_pulProcBoardNo;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public int GetHwOption(ref ushort punHwOption)
        {
            if (((v_State == State.LICENSE_KEY_SET_MODE) && (m_menKeyType == SecurityKeyType.LOD_HW_OPTION_SEC_KEY))
                || (v_State == State.MEMBER_SET_MODE))
            {
                punHwOption = m_usHwOption;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// The value is a day offset; TPS1200SystemDecoder adds LOD_MODJUL_SEC_KEY_START_TIME to
        /// it.
        /// </summary>
        public int GetExpireDay(ref ushort punExpireDay)
        {
            if (((v_State == State.LICENSE_KEY_SET_MODE) && ((m_menKeyType == SecurityKeyType.LOD_MAINTENANCE_SEC_KEY) ||
                                                             (m_menKeyType == SecurityKeyType.LOD_SENSOR_DEMO_SEC_KEY)))
                || (v_State == State.MEMBER_SET_MODE))
            {
                punExpireDay = m_pusExpireDay;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// After Clear every getter returns 1 until the next SetLicenseKey.
        /// </summary>
        public void Clear()
        {
            Init();
        }

        /// <summary>
        /// Word 0 bits 0-11 form the high half and word 1 bits 0-11 the low half of a 24-bit
        /// serial; word 0 ending 0x001 and word 1 ending 0x002 give 0x001002 = 4098.
        /// </summary>
        private static int GetSerialNumber(char cArrayLen, ulong[] ulKeys, ref ulong pSerialNumber)
        {
            if ((cArrayLen == 3) || (cArrayLen == 2))
            {
                pSerialNumber = ((ulKeys[0] << 12) & 0x00FFF000) | (ulKeys[1] & 0x00000FFF);
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Reads the string as base-36 digits in groups of five, five and four (14 characters) or
        /// four groups of five (20 characters), checks that each five-digit group fits 24 bits and
        /// the four-digit group 16 bits, then packs the group bits big-endian into 32-bit words.
        /// Any other length, any non-alphanumeric character or an oversized group returns 2.
        /// </summary>
        private int GetKeyArrayFromString(string szLicenseKey, ref char cArrayLen, ref ulong[] ulKeys)
        {
            List<ulong> key = new List<ulong>();
            if ((szLicenseKey.Length == 14) ||
                (szLicenseKey.Length == 20))
            {
                // ulKeys must hold 2 words for a 14-character key and 3 for a 20-character key,
                // else 1 is returned.
                if ((szLicenseKey.Length == 14) &&
                    (cArrayLen < 2))
                {
                    return 1;
                }
                else if ((szLicenseKey.Length == 20) &&
                         (cArrayLen < 3))
                {
                    return 1;
                }


                int ulCount;
                char cNumber;
                for (ulCount = 0; ulCount < szLicenseKey.Length; ulCount++)
                {
                    // Letters are case-insensitive: 'k' becomes 'K' and then digit 20.
                    cNumber = Char.ToUpper(szLicenseKey.ElementAt(ulCount));


                    if ((cNumber >= '0') && (cNumber <= '9'))
                    {
                        cNumber = Convert.ToChar(cNumber - '0');
                        key.Add((ulong)cNumber);
                    }
                    else if ((cNumber >= 'A') && (cNumber <= 'Z'))
                    {
                        cNumber = Convert.ToChar(cNumber - 'A' + 10);
                        key.Add((ulong)cNumber);
                    }
                    else
                    {
                        return 2;
                    }
                }

                int ulValue = 0;
                ulong[] ulHelp = new ulong[4];
                ulHelp[0] = 0;

                for (int i = 0; i < 5; i++)
                {
                    // Math.Pow returns a double; adding 0.5 and flooring rounds it to the exact
                    // integer power. Weights run 36^4 down to 36^0, so "00010" is 36.
                    ulHelp[0] += key.ElementAt(ulValue) * (ulong)Math.Floor(Math.Pow(36, (4 - i)) + 0.5);
                    ulValue++;
                }

                // Five digits can reach 36^5 - 1 = 60,466,175, above 16,777,215, so a group such
                // as "ZZZZZ" returns 2.
                if (ulHelp[0] > 0xFFFFFF)
                {
                    return 2;
                }

                ulHelp[1] = 0;

                for (int i = 0; i < 5; i++)
                {
                    ulHelp[1] += key[ulValue] * (ulong)Math.Floor(Math.Pow(36, (4 - i)) + 0.5);
                    ulValue++;
                }

                if (ulHelp[1] > 0xFFFFFF)
                {
                    return 2;
                }

                if (szLicenseKey.Length == 14)
                {
                    ulHelp[2] = 0;

                    for (int i = 0; i < 4; i++)
                    {
                        ulHelp[2] += key[ulValue] * (ulong)Math.Floor(Math.Pow(36, (3 - i)) + 0.5);
                        ulValue++;
                    }

                    // Four digits can reach 36^4 - 1 = 1,679,615, above 65,535.
                    if (ulHelp[2] > 0xFFFF)
                    {
                        return 2;
                    }

                    // 64 bits in two words: word 0 is group 0 followed by the top 8 bits of group
                    // 1, and word 1 is the low 16 bits of group 1 followed by group 2.
                    ulKeys[0] = (ulHelp[0] << 8) & 0xFFFFFF00 | (ulHelp[1] >> 16) & 0x000000FF;
                    ulKeys[1] = (ulHelp[1] << 16) & 0xFFFF0000 | ulHelp[2] & 0x0000FFFF;
                    cArrayLen = (char)2;
                    return 0;
                }
                else if (szLicenseKey.Length == 20)
                {
                    ulHelp[2] = 0;

                    for (int i = 0; i < 5; i++)
                    {
                        ulHelp[2] += key[ulValue] * (ulong)Math.Floor(Math.Pow(36, (4 - i)) + 0.5);
                        ulValue++;
                    }

                    if (ulHelp[2] > 0xFFFFFF)
                    {
                        return 2;
                    }

                    ulHelp[3] = 0;

                    for (int i = 0; i < 5; i++)
                    {
                        ulHelp[3] += key[ulValue] * (ulong)Math.Floor(Math.Pow(36, (4 - i)) + 0.5);
                        ulValue++;
                    }

                    if (ulHelp[3] > 0xFFFFFF)
                    {
                        return 2;
                    }

                    // 96 bits in three words: word 1 holds the low 16 bits of group 1 and the top
                    // 16 of group 2, and word 2 the low 8 bits of group 2 and all 24 of group 3.
                    ulKeys[0] = (ulHelp[0] << 8) & 0xFFFFFF00 | (ulHelp[1] >> 16) & 0x000000FF;
                    ulKeys[1] = (ulHelp[1] << 16) & 0xFFFF0000 | (ulHelp[2] >> 8) & 0x0000FFFF;
                    ulKeys[2] = (ulHelp[2] << 24) & 0xFF000000 | ulHelp[3] & 0x00FFFFFF;
                    cArrayLen = (char)3;
                    return 0;
                }

                return 2;
            }
            else
            {
                return 2;
            }
        }

        /// <summary>
        /// IDLE_MODE after Init, LICENSE_KEY_SET_MODE once SetLicenseKeyEx starts; the getters also
        /// accept MEMBER_SET_MODE whatever the key type.
        /// </summary>
        private State v_State;

        // Common fields for all license key types.
        private SecurityKeyType m_menKeyType;
        /// <summary>
        /// 24-bit value assembled by GetSerialNumber.
        /// </summary>
        private ulong m_pulSerialNumber;

        /// <summary>
        /// Day offset, not yet a date.
        /// </summary>
        private ushort m_pusExpireDay;

        private SensorType m_menSensorType;

        private EdmType m_menEdmType;
        /// <summary>
        /// 32-bit value assembled from all three words.
        /// </summary>
        private ulong m_pulProcBoardNo;
        private InfoFlag m_menInfoFlag;

        private ushort m_usHwOption;
        private ulong m_pulArticleNumber;
    }
}
