/*
 * Byte codes for ship action requests, and the byte error codes a ship action can report.
 */
using MessagePack;
using VelteDor.Shared.Items;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol
{
    /// <summary>
    /// Keep numbers fixed because both ends share them.
    /// </summary>
    public enum ShipActionType : byte
    {
        /// <summary>
        /// Action codes start at 1, so a zeroed ShipActionType has no name, and codes 1 to 11 are
        /// all in use.
        /// </summary>
        PrimaryFire   = 1,
        SecondaryFire = 2,
        UseSkill      = 3,
        ScanPulse     = 4,

        WeaponFire    = 5,

        Harvest       = 6,

        /// <summary>Tutorial: place the pilot's practice asteroid.</summary>
        SpawnTutorialAsteroid = 7,

        Dock          = 8,
        Undock        = 9,

        /// <summary>Tutorial: place the pilot's practice target.</summary>
        SpawnTutorialPracticeTarget = 10,

        SupportActivate = 11,
    }

    public enum ShipActionError : byte
    {
        /// <summary>
        /// None is 0, so a default error value reads as no error.
        /// </summary>
        None              = 0,
        NotReady          = 1,
        InsufficientEnergy = 2,
        Cooldown          = 3,
        InvalidAction     = 4,
        UnknownModule     = 5,
        NoTarget          = 6,
        OutOfRange        = 7,
        NotAligned        = 8,
        TargetInvalid     = 9,
        InSafeZone        = 10,
        NoAmmo            = 11,
        Overheated        = 12,
        CargoFull         = 13,
        Reloading         = 14,
        AlreadyShielded   = 15,

        /// <summary>
        /// Codes run from 0 to 16 with no gaps, and a new error takes the next free number so
        /// existing codes keep their meaning.
        /// </summary>
        SupportCooldown   = 16,
    }
}
