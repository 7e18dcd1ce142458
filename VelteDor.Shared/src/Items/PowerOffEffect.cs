/*
 * Flag bits for the effects of powering off, which combine, so NoThrust | NoShield is 6.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelteDor.Shared.Items
{
    [Flags]
    public enum PowerOffEffect : int
    {
        None = 0,
        BlockActivation = 1 << 0,
        NoThrust = 1 << 1,
        NoShield = 1 << 2,
        NoStats  = 1 << 3,
    }
}
