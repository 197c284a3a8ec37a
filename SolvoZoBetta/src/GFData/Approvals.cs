/*
 * Approval bit flags stored in a 16-bit field. Unknown sets every bit.
 */
using System;
using System.Security.Cryptography;

namespace SolvoZo.Betta.GFData
{
    [Flags]
    public enum Approvals : ushort
    {
        None = 0x0000,
        PTB = 0x0001,
        LNE = 0x0002,
        Applus = 0x0004,
        CMI = 0x0008,
        GUM = 0x0010,
        CPA = 0x0020,
        Unknown = 0xFFFF
    }
}
