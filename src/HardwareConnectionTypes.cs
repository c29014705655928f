/*
 * Bit flags for hardware connection kinds, one power of two each.
 */
using System;

namespace SolreVik
{
    [Flags]
    public enum HardwareConnectionTypes
    {
        UvvSerial = 1,
        UvvIp = 2,
        StkIp = 4,
        OKProSerial = 8,
        OKProIp = 16,
        OKProModular = 32,
        UvvApi = 64,
    }
}
