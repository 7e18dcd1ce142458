/*
 * Byte enums for formation kind (0 to 6) and formation motion (0 or 1).
 */
using VelteDor.Shared.Flight;

namespace VelteDor.Shared.World
{
    public enum FormationKind : byte
    {
        Field = 0, Belt = 1, Ring = 2, Cluster = 3, Debris = 4, Hidden = 5,

        StationField = 6,
    }

    public enum FormationMotion : byte
    {
        Static     = 0,
        RigidBands = 1,
    }
}
