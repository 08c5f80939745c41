/*
 * Checks how a battery power source turns the raw bytes of its one-wire data block and its
 * measured voltage into percentages, a remaining capacity, readiness and a cold flag, and that an
 * external source reports full capacity. Battery writes a known set of bytes into the block, and
 * the tests then change single bytes to move the derived values.
 */
using Alrinor.Scanning.Measurement;
using Xunit;

namespace Alrinor.Scanning.P20.Tests
{
    public class PowerSourceTests
    {
        private static PowerSource Battery(double celsius, double volts)
        {
            var source = new PowerSource(PowerSourceId.Battery1) { IsOneWireDevice = true, Detected = true, ExternalVoltage = volts };
            var block = source.OneWireDataBlock;
            // The temperature is stored as a signed 16-bit count of 1/256 degC, low byte first: 20
            // degC gives 5120, written as bytes 0x00 and 0x14.
            short raw = (short)(celsius * 256);
            block[1] = (byte)raw; block[2] = (byte)(raw >> 8);
            block[29] = 20;                    // 20 mOhm sense resistor
            block[12] = 92;                    // available current
            block[53] = 0x80; block[54] = 0x11; // 4.48 Ah design capacity
            block[59] = 1;
            block[37] = 224; block[38] = 224;  // full capacity at -20..25 degC
            return source;
        }

        [Fact]
        public void RemainingCapacityWeighsOneWireAndVoltage()
        {
            var battery = Battery(20, 14.7);
            Assert.Equal(20.0, battery.Temperature);
            Assert.Equal(59, battery.VoltagePercentage);  // 20 + 0.9 V * 80 / 1.8 V, truncated
            Assert.Equal(50, battery.OneWirePercentage);
            // The remaining capacity is expected to lie between the two readings, nearer the
            // one-wire percentage.
            Assert.Equal(53, battery.RemainingCapacity);
            Assert.True(battery.ReadyToUse);

            battery.OneWireDataBlock[61] = 1;  // aged: what it was charged over its life compensates 5 Ah, more than its 4.48 Ah
            Assert.Equal(0, battery.OneWirePercentage);
            Assert.Equal(19, battery.RemainingCapacity);

            var plain = new PowerSource(PowerSourceId.ExternalFirst) { ExternalVoltage = 11 };
            Assert.Equal(100, plain.RemainingCapacity);
            Assert.Equal(46, plain.RegOffsetExternalMeasuredVoltage);
            Assert.False(plain.Cold);
        }

        [Fact]
        public void ColdHasHysteresis()
        {
            var battery = Battery(3, 14);
            Assert.True(battery.Cold);
            // Writing only the high byte sets the temperature in whole degrees. A battery that is
            // cold at 3 degC stays cold at 8 degC and only clears at 12 degC.
            battery.OneWireDataBlock[2] = 8;   // 8 degC
            Assert.True(battery.Cold);
            battery.OneWireDataBlock[2] = 12;
            Assert.False(battery.Cold);
        }
    }
}
