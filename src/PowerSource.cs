using System;

using Alrinor.Scanning.Measurement;

namespace Alrinor.Scanning.P20
{
    /// <summary>
    /// Contains all sensor informations about a power source in sensor control
    /// </summary>
    public class PowerSource
    {
        /// <summary>
        /// Latched cold state, changed only by the Cold getter; it starts false, so a first reading
        /// between 5 and 10 degC reports not cold.
        /// </summary>
        private bool mSwitch;                   // used by Cold
        private OneWireBlock mOneWireDataBlock;

        /// <summary>
        /// Gets id of the power source
        /// </summary>
        public PowerSourceId PowerSourceId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the power source type
        /// </summary>
        public PowerSourceType Type
        {
            get;
            set;
        }

        /// <summary>
        /// Gets if the power source is active or not
        /// </summary>
        public bool Active
        {
            get;
            set;
        }

        /// <summary>
        /// Gets if this is a detected power source or not
        /// </summary>
        public bool Detected
        {
            get;
            set;
        }

        /// <summary>
        /// Gets if the power source state is ok
        /// </summary>
        public bool ReadyToUse
        {
            get
            {
                // Only detection and the low-voltage flag count here; Active and Cold do not.
                return ((this.Detected) && (!this.VoltageLow));
            }
        }
        
        /// <summary>
        /// Gets if the power source state shlould indicates a cold power source condition.
        /// That is true, when the battery temperature is lower than 5 degC.
        /// When true, this flag stays stable until battery temperature did'nt got higher than 10 degC.
        /// When false, this flag stays stable until battery temperature did'nt got lower than 5 degC.
        /// </summary>
        public bool Cold
        {
            get
            {
                bool aCold;
                
                // Reading this property updates mSwitch. Temperatures from 5 to 10 degC inclusive
                // keep the previous state, e.g. 4 gives cold, then 7 still cold, 11 not cold, 7
                // still not cold.
                if (this.IsOneWireDevice)
                {
                    double aTemperature;
                    aTemperature = this.Temperature;
                    if (10 < aTemperature)
                    {
                        this.mSwitch = false;
                    }
                    else  if (5 > aTemperature)
                    {
                        this.mSwitch = true;
                    }
                    aCold = this.mSwitch;
                }
                else
                {
                    // Without a one-wire device the latch is left untouched and the result is
                    // always false.
                    aCold = false;
                }
                return aCold;
            }
        }

        /// <summary>
        /// Gets if this power source has a one wire device or not
        /// </summary>
        public bool IsOneWireDevice
        {
            get;
            set;
        }

        /// <summary>
        /// Gets if the power source state is VoltageLow
        /// </summary>
        public bool VoltageLow
        {
            get;
            set;
        }

        /// <summary>
        /// Gets Temperature in degree celcius.
        /// This information is only valid when IsOneWireDevice is set to true
        /// </summary>
        public double Temperature
        {
            get
            {
                short aTmp;

                // Both bytes are read under the block's lock, which the setter also takes, so the
                // block cannot be swapped between the two reads.
                lock (this.OneWireDataBlock)
                {
                    // Signed 16-bit value, high byte at index 2 and low byte at index 1, in 1/256
                    // degC. The compound shift narrows back to short, which keeps the sign:
                    // 0x19,0x80 gives 6528 / 256 = 25.5; 0xFB,0x00 gives -1280 / 256 = -5.0.
                    aTmp = OneWireDataBlock[2];
                    aTmp <<= 8;
                    aTmp += OneWireDataBlock[1];
                }

                return (aTmp / 256.0);
            }
        }

        /// <summary>
        /// Gets the external Voltage.
        /// </summary>
        public double ExternalVoltage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the internal Current Sense Voltage.
        /// </summary>
        public double InternalCurrentSenseVoltage
        {
            get
            {
                short aTmp;

                lock (this.OneWireDataBlock)
                {
                    // Same signed layout, high byte 6 and low byte 5, in 1/4096 units: 0x01,0x00
                    // gives 256 / 4096 = 0.0625.
                    aTmp = OneWireDataBlock[6];
                    aTmp <<= 8;
                    aTmp += OneWireDataBlock[5];
                }

                return (aTmp / 4096.0);
            }
        }

        /// <summary>
        /// Gets the internal discharge current for this power source.
        /// </summary>
        public double InternalDischargeCurrent
        {
            get
            {
                double aInternalDischargeCurrent;

                aInternalDischargeCurrent = 0.0;
                // A zero sense resistor yields 0.0 instead of a division by zero. The result has
                // the opposite sign to the sense voltage.
                if (this.SenseResistor > 0.0)
                {
                    aInternalDischargeCurrent = -(this.InternalCurrentSenseVoltage / this.SenseResistor);
                }

                return aInternalDischargeCurrent;
            }
        }

        /// <summary>
        /// Gets the sense resistor value
        /// </summary>
        public double SenseResistor
        {
            get
            {
                byte aData;

                // One byte in thousandths, e.g. 20 gives 0.02. A zero byte makes every quotient
                // that divides by this value infinite or NaN.
                aData = OneWireDataBlock[29];

                return (aData / 1000.0);
            }
        }

        /// <summary>
        /// Gets the Current available in the power source at this time and temperature.
        /// </summary>
        public double Ica
        {
            get
            {
                byte aData;

                aData = OneWireDataBlock[12];

                // Byte 82 with a 0.02 resistor gives 82 / 40.96, about 2.0.
                return aData / (2048.0 * this.SenseResistor);
            }
        }

        /// <summary>
        /// Gets the Cumulated Charging Current since the first use.
        /// </summary>
        public double Cca
        {
            get
            {
                ushort aData;

                lock (this.OneWireDataBlock)
                {
                    // Unsigned 16-bit, high byte 61 and low byte 60, so no sign applies: 0x01,0x00
                    // with a 0.02 resistor gives 256 / 1.28 = 200.
                    aData = OneWireDataBlock[61];
                    aData <<= 8;
                    aData += OneWireDataBlock[60];
                }

                return aData / (64.0 * this.SenseResistor);
            }
        }

        /// <summary>
        /// Gets the Cumulated Discharging Current since the first use.
        /// </summary>
        public double Dca
        {
            get
            {
                ushort aData;

                lock (this.OneWireDataBlock)
                {
                    // Same layout as Cca, at bytes 63 and 62.
                    aData = OneWireDataBlock[63];
                    aData <<= 8;
                    aData += OneWireDataBlock[62];
                }

                return aData / (64.0 * this.SenseResistor);
            }
        }

        /// <summary>
        /// Gets the Unit self-discharge for the duration of the operation
        /// </summary>
        public double Aclf
        {
            get
            {
                // Raw byte 0..255. Zero makes OneWirePercentage return 0.
                return OneWireDataBlock[59];
            }
        }

        /// <summary>
        /// Gets the design capacity
        /// </summary>
        public double NominalCapacity
        {
            get
            {
                ushort aData;

                lock (this.OneWireDataBlock)
                {
                    // Unsigned, high byte 54 and low byte 53, in thousandths: 0x17,0x70 gives 6000
                    // / 1000 = 6.0.
                    aData = OneWireDataBlock[54];
                    aData <<= 8;
                    aData += OneWireDataBlock[53];
                }

                return aData / 1000.0;
            }
        }

        /// <summary>
        /// Method to get RcvPoint informations from One Wire Block of this Power Source
        /// </summary>
        /// <param name="aRcvPointId">Id of rcvPoint</param>
        /// <returns>RcvPoint informations as uint32 (pendant to datablock value)</returns>
        public uint GetRcvPoint(RcvPointId aRcvPointId)
        {
            uint aRcvPointValue;

            // Points A to F are consecutive bytes 34 to 39, so the result is always 0..255. An
            // unknown id gives 0.
            switch (aRcvPointId)
            {
                case RcvPointId.PointA:
                    aRcvPointValue = OneWireDataBlock[34];
                    break;
                case RcvPointId.PointB:
                    aRcvPointValue = OneWireDataBlock[35];
                    break;
                case RcvPointId.PointC:
                    aRcvPointValue = OneWireDataBlock[36];
                    break;
                case RcvPointId.PointD:
                    aRcvPointValue = OneWireDataBlock[37];
                    break;
                case RcvPointId.PointE:
                    aRcvPointValue = OneWireDataBlock[38];
                    break;
                case RcvPointId.PointF:
                    aRcvPointValue = OneWireDataBlock[39];
                    break;
                default:
                    aRcvPointValue = 0;
                    break;
            }

            return aRcvPointValue;
        }

        /// <summary>
        /// One Wire Block
        /// </summary>
        public OneWireBlock OneWireDataBlock
        {
            get
            {
                return this.mOneWireDataBlock;
            }
            set
            {
                // Locks the outgoing block, the same object readers lock, so a reader in the
                // middle of a two-byte read finishes before the swap. mOneWireDataBlock must never
                // be null here, or the lock throws.
                lock (this.mOneWireDataBlock)
                {
                    this.mOneWireDataBlock = value;
                }
            }
        }

        /// <summary>
        /// Gets Voltage Percentage of this power source.
        /// </summary>
        public int VoltagePercentage
        {
            get
            {
                int aVoltagePercentage;

                // Without a one-wire device the voltage curves are skipped and the result is
                // always 100.
                if (this.IsOneWireDevice)
                {
                    // Two piecewise-linear curves chosen by temperature. At or above 0 degC,
                    // 12.8..13.8 V maps to 0..20 and 13.8..15.6 V maps to 20..100. Below 0 degC
                    // the ranges are 12.2..12.6 V and 12.6..15.2 V. The int cast truncates: 14.7 V
                    // warm gives about 0.9 * 80 / 1.8 = 40, plus 20 = 60, and floating-point error
                    // can give 59.
                    if (this.Temperature >= 0.0)
                    {
                        if (this.ExternalVoltage >= 15.6)
                        {
                            aVoltagePercentage = 100;
                        }
                        else if (this.ExternalVoltage >= 13.8)
                        {
                            aVoltagePercentage = (int)(((this.ExternalVoltage - 13.8) * 80) / (15.6 - 13.8));
                            aVoltagePercentage += 20;
                        }
                        else if (this.ExternalVoltage >= 12.8)
                        {
                            aVoltagePercentage = (int)(((this.ExternalVoltage - 12.8) * 20) / 1);
                        }
                        else
                        {
                            aVoltagePercentage = 0;
                        }
                    }
                    else
                    {
                        if (this.ExternalVoltage >= 15.2)
                        {
                            aVoltagePercentage = 100;
                        }
                        else if (this.ExternalVoltage >= 12.6)
                        {
                            aVoltagePercentage = (int)(((this.ExternalVoltage - 12.6) * 80) / (15.2 - 12.6));
                            aVoltagePercentage += 20;
                        }
                        else if (this.ExternalVoltage >= 12.2)
                        {
                            aVoltagePercentage = (int)(((this.ExternalVoltage - 12.2) * 20) / (12.6 - 12.2));
                        }
                        else
                        {
                            aVoltagePercentage = 0;
                        }


                    }
                }
                else
                {
                    aVoltagePercentage = 100;
                }

                return aVoltagePercentage;
            }
        }

        /// <summary>
        /// Gets OneWire Percentage of this power source.
        /// </summary>
        public int OneWirePercentage
        {
            get
            {
                int aOneWirePercentage;
                double aMin20;
                double aMin55;
                uint aAPointValue;
                uint aBPointValue;
                double aMin20Value;
                double aMin55Value;
                double aGradient;
                double aTempCap;
                double aCompensationValue;
                double aTotalCapacity;
                double aLimitValue;

                // A discharge current above one fifth of the nominal capacity selects the curve in
                // points A to C, otherwise D to F. Each curve has one segment from -20 to 25 degC
                // and one from 25 to 55 degC, and the two segments share the middle point.
                aLimitValue = this.NominalCapacity * 0.2;
                if (aLimitValue < this.InternalDischargeCurrent)
                {
                    // Use internal OneWire Formular
                    if (this.Temperature <= 25.0)
                    {
                        aMin55 = 25.0;
                        aMin20 = -20.0;
                        aBPointValue = this.GetRcvPoint(RcvPointId.PointB);
                        aAPointValue = this.GetRcvPoint(RcvPointId.PointA);
                    }
                    else
                    {
                        aMin55 = 55.0;
                        aMin20 = 25.0;
                        aBPointValue = this.GetRcvPoint(RcvPointId.PointC);
                        aAPointValue = this.GetRcvPoint(RcvPointId.PointB);
                    }
                }
                else
                {
                    if (this.Temperature <= 25.0)
                    {
                        aMin55 = 25.0;
                        aMin20 = -20.0;
                        aBPointValue = this.GetRcvPoint(RcvPointId.PointE);
                        aAPointValue = this.GetRcvPoint(RcvPointId.PointD);
                    }
                    else
                    {
                        aMin55 = 55.0;
                        aMin20 = 25.0;
                        aBPointValue = this.GetRcvPoint(RcvPointId.PointF);
                        aAPointValue = this.GetRcvPoint(RcvPointId.PointE);
                    }
                }

                // A zero SenseResistor or Aclf would make Ica, Cca, Dca or the compensation
                // infinite or NaN, so those cases return 0.
                if ((this.SenseResistor > 0) && (this.Aclf > 0) && (aMin55 > aMin20))
                {
                    // Scale values
                    aMin20Value = (this.NominalCapacity * aBPointValue) / 224.0;
                    // Point bytes are in 1/224 of nominal capacity, so 224 equals full capacity:
                    // 200 with a nominal 6.0 gives about 5.36.
                    aMin55Value = (this.NominalCapacity * aAPointValue) / 224.0;
                    // Gradient
                    aGradient = (aMin20Value - aMin55Value) / (aMin55 - aMin20);
                    // The line passes through the upper point's value at aMin55 and the lower
                    // point's value at aMin20. Temperatures outside -20..55 degC extrapolate
                    // without clamping.
                    aTempCap = aGradient * (this.Temperature - aMin55) + aMin20Value;
                    aCompensationValue = ((this.Cca + this.Dca) * 0.025) / (this.Aclf);
                    aTotalCapacity = aTempCap - aCompensationValue;
                    aOneWirePercentage = aTotalCapacity > 0 ? (int)((this.Ica * 100) / (aTotalCapacity)) : 0;   // an aged battery's compensation may take all of its capacity

                    // Ica can exceed the computed capacity, hence the cap. The result cannot go
                    // negative, since Ica is non-negative and aTotalCapacity is positive here.
                    if (aOneWirePercentage > 100)
                    {
                        aOneWirePercentage = 100;
                    }
                }
                else
                {
                    aOneWirePercentage = 0;
                }

                return aOneWirePercentage;
            }
        }

        /// <summary>
        /// Gets Remaining Capacity of this power source in % based on measurement and voltage mesurement.
        /// </summary>
        public int RemainingCapacity
        {
            get
            {
                int aRemainingCapacity = 0;
                int aVoltageWeighting = 0;
                int aOneWireWeighting = 0;

                // At or below 13.8 V, voltage outweighs one-wire 3:1. Above it, one-wire outweighs
                // voltage 2:1 at or above 0 degC and 3:1 below. Without one-wire only the voltage
                // curve counts, and it then returns 100.
                if (this.IsOneWireDevice)
                {
                    if (13.8 >= this.ExternalVoltage)
                    {
                        aVoltageWeighting = 3;
                        aOneWireWeighting = 1;
                    }
                    else
                    {
                        if(this.Temperature >= 0.0)
                        {
                            aVoltageWeighting = 1;
                            aOneWireWeighting = 2;
                        }
                        else
                        {
                            aVoltageWeighting = 1;
                            aOneWireWeighting = 3;
                        }
                    }
                }
                else
                {
                    aVoltageWeighting = 1;
                }

                // Integer division truncates: one-wire 80 and voltage 50 weighted 2:1 give (160 +
                // 50) / 3 = 70. OneWirePercentage is still evaluated when its weight is 0.
                if ((aOneWireWeighting + aVoltageWeighting) > 0)
                {
                    // Calculate Weighted Average
                    aRemainingCapacity = (aOneWireWeighting * this.OneWirePercentage + aVoltageWeighting * this.VoltagePercentage)
                        / (aOneWireWeighting + aVoltageWeighting);

                    if (aRemainingCapacity > 100)
                    {
                        aRemainingCapacity = 100;
                    }
                }

                return aRemainingCapacity;
            }
        }

        // Registers
        /// <summary>
        /// Bit mask f1 select power source for onewire communication
        /// </summary>
        public ushort RegOneWireMapping
        {
            get;
            private set;
        }

        /// <summary>
        /// Register to get External Measured Voltage
        /// </summary>
        public ushort RegOffsetExternalMeasuredVoltage
        {
            get;
            private set;
        }

        /// <summary>
        /// Map to read whether power source is active
        /// </summary>
        public ushort RegMaskPowerSourceActive
        {
            get;
            private set;
        }

        /// <summary>
        /// Map to read whether power source is detected or not
        /// </summary>
        public ushort RegMaskPowerSourceDetected
        {
            get;
            private set;
        }
        /// <summary>
        /// Map to read whether power source has an one wire device or not
        /// </summary>
        public ushort RegMaskPowerSourceHasOneWire
        {
            get;
            private set;
        }

        /// <summary>
        /// Map to read whether power source voltage is low
        /// </summary>
        public ushort RegMaskPowerSourceVoltageLow
        {
            get;
            private set;
        }

        /// <summary>
        /// Mask to lock onewire registers and start a new refresh
        /// </summary>
        public ushort RegMaskOneWireRefreshLock
        {
            get;
            private set;
        }

        /// <summary>
        /// Mask to tell whether new onewire aData is avaiable
        /// </summary>
        public ushort RegMaskOneWireDataReady
        {
            get;
            private set;
        }

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="PowerSource"/> class.
        /// </summary>
        /// <param name="aPowerSourceId">Id of power source.</param>
        public PowerSource(PowerSourceId aPowerSourceId)
        {
            this.PowerSourceId = aPowerSourceId;
            this.Type = PowerSourceType.Invalid;
            this.Detected = false;
            // Created here so the setter's lock on the current block never sees null.
            this.mOneWireDataBlock = new OneWireBlock();

            // Each source uses its own bit in every mask. Active and Detected use bit 0, 1 or 2.
            // VoltageLow starts at 0x0010, RefreshLock at 0x0100, and HasOneWire and DataReady at
            // 0x1000, each shifted by one per source. Voltage offsets run 44, 45, 46. Any id other
            // than Battery2 and ExternalFirst gets the first set.
            switch (aPowerSourceId)
            {
                case PowerSourceId.Battery2:
                    this.RegOneWireMapping = 0x0002;
                    this.RegOffsetExternalMeasuredVoltage = 45;
                    this.RegMaskPowerSourceActive = 0x02;
                    this.RegMaskPowerSourceDetected = 0x02;
                    this.RegMaskPowerSourceHasOneWire = 0x2000;
                    this.RegMaskPowerSourceVoltageLow = 0x0020;
                    this.RegMaskOneWireRefreshLock = 0x0200;
                    this.RegMaskOneWireDataReady = 0x2000;
                    break;
                case PowerSourceId.ExternalFirst:
                    this.RegOneWireMapping = 0x0003;
                    this.RegOffsetExternalMeasuredVoltage = 46;
                    this.RegMaskPowerSourceActive = 0x04;
                    this.RegMaskPowerSourceDetected = 0x04;
                    this.RegMaskPowerSourceHasOneWire = 0x4000;
                    this.RegMaskPowerSourceVoltageLow = 0x0040;
                    this.RegMaskOneWireRefreshLock = 0x0400;
                    this.RegMaskOneWireDataReady = 0x4000;
                    break;
                default:
                    this.RegOneWireMapping = 0x0001;
                    this.RegOffsetExternalMeasuredVoltage = 44;
                    this.RegMaskPowerSourceActive = 0x01;
                    this.RegMaskPowerSourceDetected = 0x01;
                    this.RegMaskPowerSourceHasOneWire = 0x1000;
                    this.RegMaskPowerSourceVoltageLow = 0x0010;
                    this.RegMaskOneWireRefreshLock = 0x0100;
                    this.RegMaskOneWireDataReady = 0x1000;
                    break;
            }
        }
        #endregion
    }
}
