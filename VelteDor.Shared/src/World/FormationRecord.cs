/*
 * Mutable data for one generated formation: address, kind, placement, size, density, rock scale
 * range, seed, ore profile and anchor body index, filled in by FormationGenerator.
 */
using VelteDor.Shared.Protocol;

namespace VelteDor.Shared.World;

public sealed class FormationRecord
{
    public FormationAddress Address;
    public FormationKind Kind;
    public WorldPos Center;
    public Quatf Orientation;
    public float OuterRadiusM;
    public float InnerRadiusM;
    public float ThicknessM;
    public float Density;
    public float RockScaleMin;
    public float RockScaleMax;
    public FormationMotion Motion;
    public float AngularSpeedRadPerSec;
    public int OreProfileId;
    public ulong Seed;
    public int AnchorBodyIndex;
}
