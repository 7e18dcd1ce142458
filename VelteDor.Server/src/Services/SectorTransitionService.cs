using System.Numerics;
using VelteDor.Data.Entities;
using VelteDor.Shared.Protocol;
using VelteDor.Shared.World;

namespace VelteDor.Server.Services;

/// <summary>Where ships dock at service providers, in the flat (X, Z) plane sessions move in.</summary>
public static class SectorTransitionService
{
    /// <summary>
    /// The dock point of a provider stored at a fixed place (its cell and offset), in the same
    /// simulation metres as <c>PlayerSession.Position2D</c>.
    /// </summary>
    public static Vector2? ProviderDockXZForStatic(ServiceProvider provider)
    {
        Vec3f position = WorldPosConvert.ToVec3f(
            WorldPos.FromCell(provider.CellX, provider.CellY, provider.CellZ, provider.PosX, provider.PosY, provider.PosZ));
        return new Vector2(position.X, position.Z);
    }
}
