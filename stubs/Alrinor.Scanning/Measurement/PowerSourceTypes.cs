// Stand-in for the framework's power-source types (Alrinor.Scanning.Measurement).
namespace Alrinor.Scanning.Measurement
{
    // Several spellings of one source share a value: the power management keys its table by Primary/Secondary/DCIn.
    public enum PowerSourceId
    {
        Primary = 0, Secondary = 1, DCIn = 2,
        Battery1 = 0, Battery2 = 1, AcPower = 2, ExternalFirst = 2,
        LaserUsb = 0, RedBox = 1, LaserInternal = 2
    }

    public enum PowerSourceSelectedId
    {
        None = 0, Primary = 1, Secondary = 2, External = 3, Both = 4,
        Battery1 = 1, Battery2 = 2, AcPower = 3, CablePacks = 4
    }

    public enum PowerSourceType { Invalid = 0, PowerSupplyUnit = 1, Battery = 2 }
}
