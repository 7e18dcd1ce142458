namespace VelteDor.Shared.World;

/// <summary>
/// The wire/storage name of the fixed 4096 m cubic world grid — the canonical-address key
/// space this must get before the server grows a spatial grid (spec/networking.md
/// §4). SHARED with the client, because the server subscribes a connection to cells in N x N x N
/// frames/radii while the client resolves the same cells from a position every simulated tick; the
/// two must not disagree about what a cell is called, or the client's cache and the server's
/// subscription set silently diverge.
/// </summary>
public static class WorldCellKey
{
    /// <summary>Canonical key for the cube cell containing <paramref name="position"/>. Cells are finite and
    /// Y is part of identity, so a zenith point is ordinary cell <c>(0,N,0)</c> — there is no cap magic and no
    /// polar-only key. The axes order is the <see cref="WorldPos"/> field order (x, y, z).</summary>
    public static string For(in WorldPos position)
        => For(position.Cx, position.Cy, position.Cz);

    /// <summary>
    /// The axes appear in x, y, z order with canonical invariant integers. For example, cell
    /// (0,-1,2) gives "wc/0/-1/2". The client and the server must build the same string for the
    /// same cell.
    /// </summary>
    public static string For(long cx, long cy, long cz)
        => "wc/" + AddressKey.L(cx) + "/" + AddressKey.L(cy) + "/" + AddressKey.L(cz);
}
