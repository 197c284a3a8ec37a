/*
 * Defines three serializable channel values: Release, Beta and RnD.
 */
using System;

namespace SolvoZo.SMS.Data
{
    [Serializable]
    public enum Channel
    {
        Release,
        Beta,
        RnD
    }
}
