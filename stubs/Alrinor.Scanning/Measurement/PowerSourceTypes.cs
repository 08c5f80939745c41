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

    /// <summary>What the power management reports of one source (the 6th argument is passed as 0 and not kept); equal when every value is.</summary>
    public class PowerSourceInfo
    {
        public PowerSourceInfo(PowerSourceType type, bool available, bool readyToUse, bool active, int remainingCapacity, int reserved, bool cold)
        {
            Type = type;
            Available = available;
            ReadyToUse = readyToUse;
            Active = active;
            RemainingCapacity = remainingCapacity;
            Cold = cold;
        }

        public PowerSourceType Type { get; private set; }
        public bool Available { get; private set; }
        public bool ReadyToUse { get; private set; }
        public bool Active { get; private set; }
        public int RemainingCapacity { get; private set; }
        public bool Cold { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as PowerSourceInfo;
            return other != null && Type == other.Type && Available == other.Available && ReadyToUse == other.ReadyToUse
                && Active == other.Active && RemainingCapacity == other.RemainingCapacity && Cold == other.Cold;
        }

        public override int GetHashCode()
        {
            return ((int)Type << 24) ^ (RemainingCapacity << 8) ^ (Available ? 1 : 0) ^ (ReadyToUse ? 2 : 0) ^ (Active ? 4 : 0) ^ (Cold ? 8 : 0);
        }
    }
}
