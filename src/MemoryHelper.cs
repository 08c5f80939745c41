using System.Runtime;

namespace Alrinor.Scanning.P20
{
    /// <summary>Makes room in memory before large allocations (images).</summary>
    public static class MemoryHelper
    {
        /// <summary>Collects first if asked; throws InsufficientMemoryException when minFreeMb cannot be had.</summary>
        public static void CheckMemory(bool forceGc, int minFreeMb)
        {
            if (forceGc) DebugHelper.GcAll(0);
            // MemoryFailPoint throws InsufficientMemoryException when the amount can't be
            // reserved. Disposing it at once only checks and holds nothing. Zero or less skips the
            // check.
            if (minFreeMb > 0)
                using (new MemoryFailPoint(minFreeMb))
                {
                }
        }
    }
}
