/*
 * Bit flags for forward kinds, so one value can combine several.
 */
using System;

namespace SolreVik
{
    [Flags]
    public enum ForwardConnectionTypes
    {
        FileForward = 1,
        MailForward = 2,
        ActiveSync = 4,
    }
}
