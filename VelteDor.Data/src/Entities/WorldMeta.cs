using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelteDor.Data.Entities;

/// <summary>
/// Generation metadata for the world. A single row (id = 1) records the seed
/// the cell-galaxy generator was first run with. Future generator versions
/// can read this back on startup to detect a seed change.
/// </summary>
[Table("world_meta")]
public class WorldMeta
{
    /// <summary>
    /// Fixed singleton key. There is only ever one WorldMeta row in the
    /// database; this is currently always 1.
    /// </summary>
    [Key]
    public int Id { get; set; } = 1;

    /// <summary>
    /// Raw bits of the 64-bit universe seed used by the cell-galaxy
    /// generator, stored as a PostgreSQL <c>bigint</c> (signed). Access
    /// through <see cref="UniverseSeedUnsigned"/> for type-safe
    /// <see cref="ulong"/> reads/writes — never mutate this directly to
    /// avoid sign bugs.
    /// </summary>
    public long UniverseSeed { get; set; }

    /// <summary>
    /// <see cref="UniverseSeed"/> viewed as <see cref="ulong"/>. Bit-for-bit
    /// round-trips through <c>(long)</c>/<c>(ulong)</c> casts so nothing is
    /// lost in storage.
    /// </summary>
    [NotMapped]
    public ulong UniverseSeedUnsigned
    {
        // unchecked makes the reinterpretation explicit and keeps it from throwing in a checked
        // build: seeds at or above 2^63 read back from a negative bigint, so 0x8000000000000000 is
        // stored as -9223372036854775808.
        get => unchecked((ulong)UniverseSeed);
        // The reverse cast keeps all 64 bits, so any ulong seed, including ulong.MaxValue stored
        // as -1, survives a write and read unchanged.
        set => UniverseSeed = unchecked((long)value);
    }

    /// <summary>
    /// Version of the generator code that produced this seed. Allows future
    /// migrations to decide whether the persisted seed is reproducible by
    /// the running code.
    /// </summary>
    public int GeneratorVersion { get; set; }

    /// <summary>
    /// UTC timestamp captured when the row was first inserted.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
