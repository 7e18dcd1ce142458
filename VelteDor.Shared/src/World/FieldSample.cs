/*
 * One sample of the local gravity field, holding vectors, distances, density and body flags, and a
 * zeroed sample sets both body indices to 0.
 */
using VelteDor.Shared.Flight;

namespace VelteDor.Shared.World
{
    public struct FieldSample
    {
        public FVec3  Gravity;
        public int    BodyIndex;
        public float  DistanceM;
        public float  AltitudeM;
        public FVec3  TowardBody;
        public float  Density;
        public bool   InWell;
        public bool   InAtmosphere;
        public bool    MassLocked;
        public int     MassLockBodyIndex;
    }
}
