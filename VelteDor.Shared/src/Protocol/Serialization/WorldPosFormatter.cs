/*
 * Serializes WorldPos values, their nullable form and arrays of them as fixed-order MessagePack
 * arrays. The value is three long cell coordinates followed by three float offsets. GetFormatter
 * selects one of the three singleton formatters. The nullable and array formatters both delegate
 * each value to WorldPosFormatter, so the six-element layout is defined in one place.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// MessagePack formatter for <see cref="WorldPos"/>. Encodes as a 6-element
    /// array of primitives in a fixed field order.
    /// </summary>
    public sealed class WorldPosResolver : IFormatterResolver
    {
        public static readonly WorldPosResolver Instance = new WorldPosResolver();
        private WorldPosResolver() { }

        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            // Each of the three shapes needs its own mapping. A WorldPos? or WorldPos[] member is
            // not resolved through the plain WorldPos entry.
            if (typeof(T) == typeof(WorldPos)) return (IMessagePackFormatter<T>)(object)WorldPosFormatter.Instance;
            if (typeof(T) == typeof(WorldPos?)) return (IMessagePackFormatter<T>)(object)NullableWorldPosFormatter.Instance;
            if (typeof(T) == typeof(WorldPos[])) return (IMessagePackFormatter<T>)(object)WorldPosArrayFormatter.Instance;
            return null;
        }

        public sealed class WorldPosFormatter : IMessagePackFormatter<WorldPos>
        {
            public static readonly WorldPosFormatter Instance = new WorldPosFormatter();
            public const int FieldCount = 6;

            public void Serialize(ref MessagePackWriter writer, WorldPos value, MessagePackSerializerOptions options)
            {
                // The order is Cx, Cy, Cz, then Ox, Oy, Oz. Deserialize reads by the same
                // positions, so reordering one side breaks the other.
                writer.WriteArrayHeader(FieldCount);
                writer.Write(value.Cx);
                writer.Write(value.Cy);
                writer.Write(value.Cz);
                writer.Write(value.Ox);
                writer.Write(value.Oy);
                writer.Write(value.Oz);
            }

            public WorldPos Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                // A nil value reads as the origin built by FromMeters(0, 0, 0) rather than
                // failing, because a struct has no null to return.
                if (reader.TryReadNil()) return WorldPos.FromMeters(0, 0, 0);
                // DepthStep raises the reader's nesting depth and enforces the depth limit set in
                // the options. The decrement before returning restores the depth, so every path
                // past this point must reach it.
                options.Security.DepthStep(ref reader);
                int count = reader.ReadArrayHeader();
                long cx = 0, cy = 0, cz = 0;
                float ox = 0f, oy = 0f, oz = 0f;
                // Fields that are missing keep their zero initial values. For example, the array
                // [1, 2, 3, 0.5] yields cell (1, 2, 3) with offsets (0.5, 0, 0).
                for (int i = 0; i < count; i++)
                {
                    switch (i)
                    {
                        case 0: cx = reader.ReadInt64(); break;
                        case 1: cy = reader.ReadInt64(); break;
                        case 2: cz = reader.ReadInt64(); break;
                        case 3: ox = reader.ReadSingle(); break;
                        case 4: oy = reader.ReadSingle(); break;
                        case 5: oz = reader.ReadSingle(); break;
                        default: reader.Skip(); break;
                    }
                }
                reader.Depth--;
                // The raw cell and offset parts go straight to FromCell, so values are not
                // recomputed from meters.
                return WorldPos.FromCell(cx, cy, cz, ox, oy, oz);
            }
        }

        public sealed class NullableWorldPosFormatter : IMessagePackFormatter<WorldPos?>
        {
            public static readonly NullableWorldPosFormatter Instance = new NullableWorldPosFormatter();
            public void Serialize(ref MessagePackWriter writer, WorldPos? value, MessagePackSerializerOptions options)
            {
                // Only the nullable form writes nil for an absent value, and it reads nil back as
                // null, so null round-trips here.
                if (!value.HasValue) { writer.WriteNil(); return; }
                WorldPosFormatter.Instance.Serialize(ref writer, value.Value, options);
            }
            public WorldPos? Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil()) return null;
                return WorldPosFormatter.Instance.Deserialize(ref reader, options);
            }
        }

        public sealed class WorldPosArrayFormatter : IMessagePackFormatter<WorldPos[]>
        {
            public static readonly WorldPosArrayFormatter Instance = new WorldPosArrayFormatter();
            public void Serialize(ref MessagePackWriter writer, WorldPos[]? value, MessagePackSerializerOptions options)
            {
                // Null is written as nil, but it reads back as an empty array, not null.
                if (value == null) { writer.WriteNil(); return; }
                writer.WriteArrayHeader(value.Length);
                for (int i = 0; i < value.Length; i++)
                    WorldPosFormatter.Instance.Serialize(ref writer, value[i], options);
            }
            public WorldPos[] Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
            {
                if (reader.TryReadNil()) return System.Array.Empty<WorldPos>();
                // The outer array takes one depth level of its own, and each element adds one more
                // inside WorldPosFormatter.
                options.Security.DepthStep(ref reader);
                int n = reader.ReadArrayHeader();
                var arr = new WorldPos[n];
                for (int i = 0; i < n; i++) arr[i] = WorldPosFormatter.Instance.Deserialize(ref reader, options);
                reader.Depth--;
                return arr;
            }
        }

    }
}
