/*
 * Supplies hand-written MessagePack formatters for the world-cell subscription messages and the
 * change records they carry. Each message is written as a positional array, with no keys.
 * GetFormatter maps each handled type to a singleton formatter. The container formatters for cell
 * state and change events reuse the change-record formatters, and the static helpers at the end
 * read and write the string and long arrays that subscribe and unsubscribe use. On read, a missing
 * trailing element keeps whatever a freshly constructed object holds, and an extra trailing
 * element is skipped, so peers can tolerate arrays of a different length.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// Compact MessagePack formatters for the per-cell world subscription
    /// packets. Encoded as arrays for terseness on the wire.
    /// </summary>
    public sealed class WorldPacketResolver : IFormatterResolver
    {
        public static readonly WorldPacketResolver Instance = new WorldPacketResolver();
        /// <summary>
        /// The constructor is private, so Instance is the only resolver object and it must be
        /// reached through that field.
        /// </summary>
        private WorldPacketResolver() { }

        /// <summary>
        /// Matching is by exact type, so a subclass of any listed message gets no formatter here.
        /// Returning null tells MessagePack's resolver chain that this resolver does not handle T,
        /// so a composite resolver can move on to the next one. The cast goes through object
        /// because a concrete formatter type cannot be converted straight to
        /// IMessagePackFormatter&lt;T&gt; for an open T.
        /// </summary>
        public IMessagePackFormatter<T>? GetFormatter<T>()
        {
            if (typeof(T) == typeof(WorldChangeDto)) return (IMessagePackFormatter<T>)(object)WorldChangeDtoFormatter.Instance;
            if (typeof(T) == typeof(WorldChangeDto[])) return (IMessagePackFormatter<T>)(object)WorldChangeDtoArrayFormatter.Instance;
            if (typeof(T) == typeof(WorldCellSubscribe)) return (IMessagePackFormatter<T>)(object)WorldCellSubscribeFormatter.Instance;
            if (typeof(T) == typeof(WorldCellUnsubscribe)) return (IMessagePackFormatter<T>)(object)WorldCellUnsubscribeFormatter.Instance;
            if (typeof(T) == typeof(WorldCellState)) return (IMessagePackFormatter<T>)(object)WorldCellStateFormatter.Instance;
            if (typeof(T) == typeof(WorldChangeEvent)) return (IMessagePackFormatter<T>)(object)WorldChangeEventFormatter.Instance;
            if (typeof(T) == typeof(WorldCellResyncRequest)) return (IMessagePackFormatter<T>)(object)WorldCellResyncRequestFormatter.Instance;
            return null;
        }

        public sealed class WorldChangeDtoFormatter : IMessagePackFormatter<WorldChangeDto>
        {
            public static readonly WorldChangeDtoFormatter Instance = new WorldChangeDtoFormatter();
            /// <summary>
            /// The element count written in the array header. Changing it without changing both the
            /// writes and the read switch would desync the stream.
            /// </summary>
            public const int FieldCount = 5;

            public void Serialize(ref MessagePackWriter w, WorldChangeDto? v, MessagePackSerializerOptions o)
            {
                // A null record is written as nil. Deserialize turns nil back into a new default
                // object, not null.
                if (v == null) { w.WriteNil(); return; }
                w.WriteArrayHeader(FieldCount);
                // Nulls are replaced as they are written, so readers never see nil here. For
                // example, a record with AddressKey null, Kind 3, Payload null, Revision 7 and
                // ExpiresUtcMs 0 goes out as ["", 3, "{}", 7, 0].
                w.Write(v.AddressKey ?? string.Empty);
                w.Write(v.Kind);
                w.Write(v.Payload ?? "{}");
                w.Write(v.Revision);
                w.Write(v.ExpiresUtcMs);
            }

            public WorldChangeDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil()) return new WorldChangeDto();
                var count = r.ReadArrayHeader();
                var result = new WorldChangeDto();
                // Fields are matched by position. If a peer sends only three elements, AddressKey,
                // Kind and Payload are filled and Revision and ExpiresUtcMs keep the defaults of a
                // new WorldChangeDto.
                for (int i = 0; i < count; i++)
                {
                    switch (i)
                    {
                        case 0: result.AddressKey = r.ReadString() ?? string.Empty; break;
                        case 1: result.Kind = r.ReadInt32(); break;
                        // A nil payload falls back to "{}", the same value Serialize writes for
                        // null.
                        case 2: result.Payload = r.ReadString() ?? "{}"; break;
                        case 3: result.Revision = r.ReadInt64(); break;
                        case 4: result.ExpiresUtcMs = r.ReadInt64(); break;
                        // Anything beyond the fifth element is skipped so the reader stays aligned
                        // on the next value in the stream.
                        default: r.Skip(); break;
                    }
                }
                return result;
            }
        }

        public sealed class WorldChangeDtoArrayFormatter : IMessagePackFormatter<WorldChangeDto[]>
        {
            public static readonly WorldChangeDtoArrayFormatter Instance = new WorldChangeDtoArrayFormatter();

            public void Serialize(ref MessagePackWriter w, WorldChangeDto[]? v, MessagePackSerializerOptions o)
            {
                // A null array is written as an empty array header rather than nil. A null Changes
                // list therefore reads back as an empty array, not null.
                if (v == null) { w.WriteArrayHeader(0); return; }
                w.WriteArrayHeader(v.Length);
                for (int i = 0; i < v.Length; i++)
                    WorldChangeDtoFormatter.Instance.Serialize(ref w, v[i], o);
            }

            public WorldChangeDto[] Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil()) return System.Array.Empty<WorldChangeDto>();
                var n = r.ReadArrayHeader();
                var arr = new WorldChangeDto[n];
                // Each element goes through the record formatter, so a nil element becomes a
                // default record and the result holds no null entries.
                for (int i = 0; i < n; i++) arr[i] = WorldChangeDtoFormatter.Instance.Deserialize(ref r, o);
                return arr;
            }
        }

        public sealed class WorldCellSubscribeFormatter : IMessagePackFormatter<WorldCellSubscribe>
        {
            public static readonly WorldCellSubscribeFormatter Instance = new WorldCellSubscribeFormatter();
            public const int FieldCount = 2;

            public void Serialize(ref MessagePackWriter w, WorldCellSubscribe? v, MessagePackSerializerOptions o)
            {
                // The header is written even when v is null. A null message then serializes as
                // [[], []] rather than nil.
                w.WriteArrayHeader(FieldCount);
                WriteStringArray(ref w, v?.CellKeys);
                // The two arrays are written independently. Nothing here checks that
                // KnownRevisions has one entry per CellKeys entry.
                WriteInt64Array(ref w, v?.KnownRevisions);
            }

            public WorldCellSubscribe Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil()) return new WorldCellSubscribe();
                var count = r.ReadArrayHeader();
                var result = new WorldCellSubscribe();
                for (int i = 0; i < count; i++)
                {
                    switch (i)
                    {
                        case 0: result.CellKeys = ReadStringArray(ref r); break;
                        case 1: result.KnownRevisions = ReadInt64Array(ref r); break;
                        default: r.Skip(); break;
                    }
                }
                return result;
            }
        }

        public sealed class WorldCellUnsubscribeFormatter : IMessagePackFormatter<WorldCellUnsubscribe>
        {
            public static readonly WorldCellUnsubscribeFormatter Instance = new WorldCellUnsubscribeFormatter();

            public void Serialize(ref MessagePackWriter w, WorldCellUnsubscribe? v, MessagePackSerializerOptions o)
            {
                // A single-element array whose only element is the key list, written even when v
                // is null.
                w.WriteArrayHeader(1);
                WriteStringArray(ref w, v?.CellKeys);
            }

            public WorldCellUnsubscribe Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil()) return new WorldCellUnsubscribe();
                var count = r.ReadArrayHeader();
                var result = new WorldCellUnsubscribe();
                for (int i = 0; i < count; i++)
                {
                    // Only the first element carries data, and any further elements are skipped.
                    if (i == 0) result.CellKeys = ReadStringArray(ref r);
                    else r.Skip();
                }
                return result;
            }
        }

        public sealed class WorldCellStateFormatter : IMessagePackFormatter<WorldCellState>
        {
            public static readonly WorldCellStateFormatter Instance = new WorldCellStateFormatter();
            public const int FieldCount = 3;

            public void Serialize(ref MessagePackWriter w, WorldCellState? v, MessagePackSerializerOptions o)
            {
                w.WriteArrayHeader(FieldCount);
                w.Write(v?.CellKey ?? string.Empty);
                // A null message is written as ["", 0, []], so the reader always gets a
                // three-element array.
                w.Write(v?.Revision ?? 0L);
                // The change list reuses the array formatter, so a null Changes list goes out as
                // an empty array.
                WorldChangeDtoArrayFormatter.Instance.Serialize(ref w, v?.Changes, o);
            }

            public WorldCellState Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil()) return new WorldCellState();
                var count = r.ReadArrayHeader();
                var result = new WorldCellState();
                for (int i = 0; i < count; i++)
                {
                    switch (i)
                    {
                        case 0: result.CellKey = r.ReadString() ?? string.Empty; break;
                        case 1: result.Revision = r.ReadInt64(); break;
                        case 2: result.Changes = WorldChangeDtoArrayFormatter.Instance.Deserialize(ref r, o); break;
                        default: r.Skip(); break;
                    }
                }
                return result;
            }
        }

        public sealed class WorldChangeEventFormatter : IMessagePackFormatter<WorldChangeEvent>
        {
            public static readonly WorldChangeEventFormatter Instance = new WorldChangeEventFormatter();
            public const int FieldCount = 2;

            public void Serialize(ref MessagePackWriter w, WorldChangeEvent? v, MessagePackSerializerOptions o)
            {
                w.WriteArrayHeader(FieldCount);
                w.Write(v?.CellKey ?? string.Empty);
                // A null Change is written as nil inside the event, and the reader turns it into a
                // default WorldChangeDto.
                WorldChangeDtoFormatter.Instance.Serialize(ref w, v?.Change, o);
            }

            public WorldChangeEvent Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil()) return new WorldChangeEvent();
                var count = r.ReadArrayHeader();
                var result = new WorldChangeEvent();
                for (int i = 0; i < count; i++)
                {
                    switch (i)
                    {
                        case 0: result.CellKey = r.ReadString() ?? string.Empty; break;
                        case 1: result.Change = WorldChangeDtoFormatter.Instance.Deserialize(ref r, o); break;
                        default: r.Skip(); break;
                    }
                }
                return result;
            }
        }

        public sealed class WorldCellResyncRequestFormatter : IMessagePackFormatter<WorldCellResyncRequest>
        {
            public static readonly WorldCellResyncRequestFormatter Instance = new WorldCellResyncRequestFormatter();
            public const int FieldCount = 2;

            public void Serialize(ref MessagePackWriter w, WorldCellResyncRequest? v, MessagePackSerializerOptions o)
            {
                w.WriteArrayHeader(FieldCount);
                w.Write(v?.CellKey ?? string.Empty);
                // A null request is written as ["", 0].
                w.Write(v?.HaveRevision ?? 0L);
            }

            public WorldCellResyncRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                if (r.TryReadNil()) return new WorldCellResyncRequest();
                var count = r.ReadArrayHeader();
                var result = new WorldCellResyncRequest();
                for (int i = 0; i < count; i++)
                {
                    switch (i)
                    {
                        case 0: result.CellKey = r.ReadString() ?? string.Empty; break;
                        case 1: result.HaveRevision = r.ReadInt64(); break;
                        default: r.Skip(); break;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Nil reads as an empty array, and nil elements read as empty strings, so callers never
        /// have to check for null.
        /// </summary>
        private static string[] ReadStringArray(ref MessagePackReader r)
        {
            if (r.TryReadNil()) return System.Array.Empty<string>();
            var n = r.ReadArrayHeader();
            var arr = new string[n];
            for (int i = 0; i < n; i++) arr[i] = r.ReadString() ?? string.Empty;
            return arr;
        }
        /// <summary>
        /// This mirrors ReadStringArray: a null array becomes a zero-length header, and null
        /// elements are written as empty strings.
        /// </summary>
        private static void WriteStringArray(ref MessagePackWriter w, string[]? values)
        {
            if (values == null) { w.WriteArrayHeader(0); return; }
            w.WriteArrayHeader(values.Length);
            for (int i = 0; i < values.Length; i++) w.Write(values[i] ?? string.Empty);
        }
        /// <summary>
        /// Nil reads as an empty array. Each element must be an integer that fits in a long, or
        /// ReadInt64 throws.
        /// </summary>
        private static long[] ReadInt64Array(ref MessagePackReader r)
        {
            if (r.TryReadNil()) return System.Array.Empty<long>();
            var n = r.ReadArrayHeader();
            var arr = new long[n];
            for (int i = 0; i < n; i++) arr[i] = r.ReadInt64();
            return arr;
        }
        /// <summary>
        /// A null array is written as a zero-length array, not nil, which matches how the reader
        /// treats an empty result.
        /// </summary>
        private static void WriteInt64Array(ref MessagePackWriter w, long[]? values)
        {
            if (values == null) { w.WriteArrayHeader(0); return; }
            w.WriteArrayHeader(values.Length);
            for (int i = 0; i < values.Length; i++) w.Write(values[i]);
        }
    }
}
