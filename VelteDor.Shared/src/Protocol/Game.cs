/*
 * Bit-flag enums for entity state, input buttons and GM cheats, byte entity type codes, and
 * integer server game mode codes.
 */
using System;
using MessagePack;

namespace VelteDor.Shared.Protocol
{
    [Flags]
    public enum EntityFlags : ushort
    {
        None = 0,
        /// <summary>
        /// Flags combine by OR, so a dead local player is IsLocalPlayer | IsDead, which is 5.
        /// </summary>
        IsLocalPlayer = 1 << 0,
        IsBoosting    = 1 << 1,
        IsDead        = 1 << 2,

        InDrive       = 1 << 3,
    }

    [Flags]
    public enum InputButtons : ushort
    {
        /// <summary>
        /// Seven bits of the ushort are used, so all buttons pressed together give 127.
        /// </summary>
        None          = 0,
        Boost         = 1 << 0,
        FirePrimary   = 1 << 1,
        FireSecondary = 1 << 2,
        Ability1      = 1 << 3,
        ScanPulse     = 1 << 4,
        Brake         = 1 << 5,

        DriveActive   = 1 << 6,
    }

    /// <summary>
    /// These are plain byte constants rather than an enum, so any byte value type-checks, and codes
    /// 0 to 6 are named.
    /// </summary>
    public static class EntityTypes
    {
        public const byte Player = 0;
        public const byte Npc    = 1;
        public const byte Poi    = 2;
        public const byte Portal = 3;
        public const byte GmStructure = 4;
        public const byte GmSpawnedEntity = 5;

        public const byte ParkedShip = 6;
    }

    [Flags]
    public enum GmCheatFlags : int
    {
        None                   = 0,
        UnlimitedAmmunition    = 1 << 0,
        CreditsExempt          = 1 << 1,
        Indestructible         = 1 << 2,

        Saitama                = 1 << 3,
        WorldRegenInvisible    = 1 << 4,
        /// <summary>Set on the admin's own session while a GM seed swap runs.</summary>
        SeedSwapping           = 1 << 5,
    }
}

namespace VelteDor.Shared.Protocol.Messages
{
    public static class ServerGameModes
    {
        /// <summary>
        /// -1 lies outside the mode codes 0 and 1.
        /// </summary>
        public const int Unchanged = -1;
        public const int Survival  = 0;
        public const int Creative  = 1;
    }
}
