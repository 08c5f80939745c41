/*
 * Holds the fields of one license string as public members and converts day numbers to calendar
 * dates. DecodeLicense runs a MapKey over the string, reads the key type, calls only the getters
 * that type supports and copies their results into the matching public fields; it returns false if
 * decoding or any getter fails, or if the type is not one of the six it handles. No field is
 * written on a failing path, and DecodeLicense never clears fields, so a reused instance keeps
 * earlier values in fields the new key type doesn't set. Expiry values become Modified Julian
 * Dates that ModifiedJulianDateToGregorianDate can turn into year, month and day.
 */
using System;
using System.Linq;

namespace Alrinor.Scanning.P20.LicenseManagement
{
    public class TPS1200SystemDecoder
    {
        public TPS1200SystemDecoder()
        {
        }

        /// <summary>
        /// Base added to the 16-bit day offset of maintenance and demo keys, so expiry can lie 0 to
        /// 65535 days after it.
        /// </summary>
        public const double LOD_MODJUL_SEC_KEY_START_TIME = 52275.0;

        public SecurityKeyType KeyType;
        public ulong ProcBoardNumber;
        public ulong SerialNumber;
        /// <summary>
        /// Only a sensor-type key that passes every check overwrites this initial value.
        /// </summary>
        public SensorType SensorType = SensorType.INVALID_SENSOR_TYPE;
        public InfoFlag InfoFlag;
        public double ExpireDay;
        public ulong ArticleNumber;
        public ushort HwOption;

        /// <summary>
        /// Floor-based remainder whose sign follows b, unlike C#'s %, which follows a: Fmod(-1, 5)
        /// is 4 where -1 % 5 is -1.
        /// </summary>
        private static double Fmod(double a, double b)
        {
            return a - b * Math.Floor((a / b));
        }

        // Helper functions
        private static bool IsGregorianLeapYear(int year)
        {
            // A century year is a leap year only when divisible by 400.
            return (year % 4 == 0) && (!((year % 100 == 0)) || year % 400 == 0);
        }

        /// <summary>
        /// Despite its name, this returns a Julian Date: year 1, month 1, day 1 gives 1721424.5 +
        /// floor(5/12 + 1) = 1721425.5, the origin that ModifiedJulianDateToGregorianDate
        /// subtracts, so both sides compare on the JD scale. The month term counts days as if
        /// February had 30 days, then subtracts 1 in leap years or 2 otherwise from March on.
        /// </summary>
        private static double GregorianDateToModifiedJulianDate(int year, int month, int day)
        {
            return 1721424.5 +
                   365 * (year - 1) + // days of normal years
                   Math.Floor(((double)(year - 1) / 4)) + // leap days
                   -Math.Floor(((double)(year - 1) / 100)) + // negative leaps days
                   Math.Floor(((double)(year - 1) / 400)) + // positive leap days
                   Math.Floor(((double)(367 * month - 362) / 12) + // mid-month days
                    (month <= 2 ? 0 : IsGregorianLeapYear(year) ? -1 : -2) +
                    day); // today's days
        }


        /// <summary>
        /// Converts Modified Julian date to Gregorian date in the form yyyy/mm/dd; The preferred
        /// format for ISO 8601.
        /// </summary>
        /// <param name="dMJD"></param>
        /// <param name="pYear"></param>
        /// <param name="pMonth"></param>
        /// <param name="pDay"></param>
        public static void ModifiedJulianDateToGregorianDate(double dMJD,
                                              out int pYear,
                                              out int pMonth,
                                              out int pDay)
        {
            //converting from modified julian day to julian day
            double JD = dMJD + 2400000.5;

            // Snaps to the preceding midnight, which falls on .5 in Julian Dates: JD 2400000.9
            // becomes floor(2400000.4) + 0.5 = 2400000.5.
            double I = Math.Floor(JD - 0.5) + 0.5;
            // F is whole days since the start of year 1 as GregorianDateToModifiedJulianDate
            // computes it; F = 0 yields year 1, day of year 0, month floor(373/367) = 1 and day 1.
            double F = I - 1721425.5;
            // F is split into 400-year cycles of 146097 days, centuries of 36524, 4-year cycles of
            // 1461 and years of 365; Fmod keeps each remainder nonnegative.
            double Q = Math.Floor(F / 146097);
            double R = Fmod(F, 146097);
            double N = Math.Floor(R / 36524);
            double S = Fmod(R, 36524);
            double S0 = Math.Floor(S / 1461);
            double S1 = Fmod(S, 1461);
            double M = Math.Floor(S1 / 365);

            // The counts are completed years, hence the +1 below; N or M reaches 4 only on the
            // final leap day of a 400-year or 4-year cycle, where the count already equals the
            // year, so the +1 is skipped. Example: R = 146096 gives N = 4 and M = 0, so the year
            // is Q*400 + 400.
            pYear = (int)(Q * 400 + N * 100 + S0 * 4 + M);

            if (N != 4 && M != 4)
                pYear = pYear + 1;

            // Compute month and day
            double dDayOfYear = I - GregorianDateToModifiedJulianDate(pYear, 1, 1);

            // setting the correction for leap Year
            int iLeapCorr = (I < GregorianDateToModifiedJulianDate(pYear, 3, 1) ? 0 : (IsGregorianLeapYear(pYear) ? 1 : 2));
            // The leap correction makes every year look like one with a 30-day February before the
            // month is read off; day of year 59 in a common year plus 2 gives floor((61*12 +
            // 373)/367) = floor(1105/367) = 3.
            pMonth = (int)Math.Floor((((dDayOfYear + iLeapCorr) * 12) + 373) / 367);
            pDay = (int)(I - GregorianDateToModifiedJulianDate(pYear, pMonth, 1) + 1);
        }

        public bool DecodeLicense(string szLicenseKey)
        {
            MapKey clMapKey = new MapKey();
            SecurityKeyType menKeyType = SecurityKeyType.LOD_INVALID_SEC_KEY;
            ulong lNo = 0;
            SensorType menSensorType = SensorType.INVALID_SENSOR_TYPE;
            ulong pulSerialNumber = 0;
            InfoFlag menInfoFlag = InfoFlag.LOD_NO_FLAG;
            ushort pusExpireDay = 0;
            ulong pulArticleNumber = 0;
            ushort punHwOption = 0;

            // GetKeyType cannot fail once SetLicenseKey has returned 0, since the state is then no
            // longer IDLE_MODE.
            if ((clMapKey.SetLicenseKey(szLicenseKey) == 0) &&
               (clMapKey.GetKeyType(ref menKeyType) == 0))
            {
                // check for BLS key
                if (SecurityKeyType.LOD_SERIAL_NO_SENSOR_TYPE_KEY == menKeyType)
                {
                    // The && chain stops at the first failing getter, and no field is written
                    // unless every getter and the sensor-type range test pass.
                    if ((clMapKey.GetProcBoardNo(ref lNo) == 0) &&
                        (clMapKey.GetSensorType(ref menSensorType) == 0) &&
                        (clMapKey.GetSensorSerialNumber(ref pulSerialNumber) == 0) &&
                        (clMapKey.GetInfoFlag(ref menInfoFlag) == 0) &&
                        // Only PHI sensor
                        (menSensorType >= SensorType.LOD_PHI_MIN_SENSOR_TYPE) &&
                        (menSensorType <= SensorType.LOD_PHI_MAX_SENSOR_TYPE))
                    {
                        this.KeyType = menKeyType;
                        this.ProcBoardNumber = lNo;
                        this.SensorType = menSensorType;
                        this.SerialNumber = pulSerialNumber;
                        this.InfoFlag = menInfoFlag;
                    }
                    else
                    {
                        return false;
                    }
                }
                // check for maintenance key
                else
                {
                    if (SecurityKeyType.LOD_MAINTENANCE_SEC_KEY == menKeyType)
                    {
                        if ((clMapKey.GetExpireDay(ref pusExpireDay) == 0) &&
                            (clMapKey.GetSensorSerialNumber(ref pulSerialNumber) == 0))
                        {
                            this.KeyType = menKeyType;
                            // Adding the base turns the offset into an MJD; an offset of 10 gives
                            // 52285.0.
                            this.ExpireDay = (double)(pusExpireDay) + LOD_MODJUL_SEC_KEY_START_TIME;
                            this.SerialNumber = pulSerialNumber;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    // check for HW-Installation key
                    else
                    {
                        if (SecurityKeyType.LOD_DELETE_ALL_KEYS_KEY == menKeyType)
                        {
                            if ((clMapKey.GetProcBoardNo(ref lNo) == 0) &&
                                (clMapKey.GetSensorSerialNumber(ref pulSerialNumber) == 0))
                            {
                                this.KeyType = menKeyType;
                                this.ProcBoardNumber = lNo;
                                this.SerialNumber = pulSerialNumber;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        // check for sales key
                        else
                        {
                            if (SecurityKeyType.LOD_APPL_OPT_SEC_KEY == menKeyType)
                            {
                                if ((clMapKey.GetSensorSerialNumber(ref pulSerialNumber) == 0) &&
                                    (clMapKey.GetArticleNumber(ref pulArticleNumber) == 0))
                                {
                                    this.KeyType = menKeyType;
                                    this.SerialNumber = pulSerialNumber;
                                    this.ArticleNumber = pulArticleNumber;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            // check for demo key
                            else
                            {
                                if (SecurityKeyType.LOD_SENSOR_DEMO_SEC_KEY == menKeyType)
                                {
                                    if ((clMapKey.GetExpireDay(ref pusExpireDay) == 0) &&
                                        (clMapKey.GetSensorSerialNumber(ref pulSerialNumber) == 0))
                                    {
                                        this.KeyType = menKeyType;
                                        this.ExpireDay = (double)(pusExpireDay) + LOD_MODJUL_SEC_KEY_START_TIME;
                                        this.SerialNumber = pulSerialNumber;
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                // new key for changing sensor hardware options (Vreka, S9-IM)
                                else
                                {
                                    if (SecurityKeyType.LOD_HW_OPTION_SEC_KEY == menKeyType)
                                    {
                                        if ((clMapKey.GetSensorSerialNumber(ref pulSerialNumber) == 0) &&
                                            (clMapKey.GetHwOption(ref punHwOption) == 0))
                                        {
                                            this.KeyType = menKeyType;
                                            this.SerialNumber = pulSerialNumber;
                                            this.HwOption = punHwOption;
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                    else
                                    {
                                        // Key types outside the six handled here are reported as
                                        // failures.
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                return false;
            }

            // Reached only after the branch for the decoded type has copied its fields.
            return true;
        }
    }
}
