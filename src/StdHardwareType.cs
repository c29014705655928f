using System;

namespace SolreVik
{
    /// <summary>
    /// Neither member is 1 or 2: those are the legacy codes that LoadHardwareXml maps onto them.
    /// </summary>
    [Flags]
    public enum StdHardwareType
    {
        UvvPci = 4,
        SerialExtP07Backup = 8,
        AllHardware = UvvPci | SerialExtP07Backup,
    }
}
