/*
 * Encodes game-master management messages for MessagePack as positional arrays: drop tables,
 * entity templates, their get/save/delete requests and responses, and entity spawn requests and
 * responses. GetFormatter hands out one singleton nested formatter per supported type. Message
 * formatters call the DTO formatters and three list codecs to write nested values. Fields carry no
 * names, so each Deserialize must read values in exactly the order its Serialize writes them. Null
 * strings are written as an empty or default text, and the reader applies the same fallback, so a
 * null string comes back as that text rather than null.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Serialization;

public sealed class GmDropDestructionPacketResolver : IFormatterResolver
{
    /// <summary>
    /// Shared singleton; the private constructor below means this is the only instance, and it
    /// keeps no state.
    /// </summary>
    public static readonly GmDropDestructionPacketResolver Instance = new();
    private GmDropDestructionPacketResolver() { }

    /// <summary>
    /// Walks the type checks in order and returns the matching singleton formatter. The cast
    /// through object is needed because the compiler cannot turn a concrete formatter straight into
    /// IMessagePackFormatter&lt;T&gt;. Any other type gets null, which lets a composite resolver
    /// fall through to the next resolver.
    /// </summary>
    public IMessagePackFormatter<T>? GetFormatter<T>() =>
        typeof(T) == typeof(DropTableEntryDto) ? (IMessagePackFormatter<T>)(object)DropTableEntryDtoFormatter.Instance :
        typeof(T) == typeof(DropTableDto) ? (IMessagePackFormatter<T>)(object)DropTableDtoFormatter.Instance :
        typeof(T) == typeof(EntityTemplateDto) ? (IMessagePackFormatter<T>)(object)EntityTemplateDtoFormatter.Instance :
        typeof(T) == typeof(GmDropTablesGetRequest) ? (IMessagePackFormatter<T>)(object)GmDropTablesGetRequestFormatter.Instance :
        typeof(T) == typeof(GmDropTablesGetResponse) ? (IMessagePackFormatter<T>)(object)GmDropTablesGetResponseFormatter.Instance :
        typeof(T) == typeof(GmDropTableSaveRequest) ? (IMessagePackFormatter<T>)(object)GmDropTableSaveRequestFormatter.Instance :
        typeof(T) == typeof(GmDropTableSaveResponse) ? (IMessagePackFormatter<T>)(object)GmDropTableSaveResponseFormatter.Instance :
        typeof(T) == typeof(GmDropTableDeleteRequest) ? (IMessagePackFormatter<T>)(object)GmDropTableDeleteRequestFormatter.Instance :
        typeof(T) == typeof(GmDropTableDeleteResponse) ? (IMessagePackFormatter<T>)(object)GmDropTableDeleteResponseFormatter.Instance :
        typeof(T) == typeof(GmEntityTemplatesGetRequest) ? (IMessagePackFormatter<T>)(object)GmEntityTemplatesGetRequestFormatter.Instance :
        typeof(T) == typeof(GmEntityTemplatesGetResponse) ? (IMessagePackFormatter<T>)(object)GmEntityTemplatesGetResponseFormatter.Instance :
        typeof(T) == typeof(GmEntityTemplateSaveRequest) ? (IMessagePackFormatter<T>)(object)GmEntityTemplateSaveRequestFormatter.Instance :
        typeof(T) == typeof(GmEntityTemplateSaveResponse) ? (IMessagePackFormatter<T>)(object)GmEntityTemplateSaveResponseFormatter.Instance :
        typeof(T) == typeof(GmEntityTemplateDeleteRequest) ? (IMessagePackFormatter<T>)(object)GmEntityTemplateDeleteRequestFormatter.Instance :
        typeof(T) == typeof(GmEntityTemplateDeleteResponse) ? (IMessagePackFormatter<T>)(object)GmEntityTemplateDeleteResponseFormatter.Instance :
        typeof(T) == typeof(GmEntitySpawnRequest) ? (IMessagePackFormatter<T>)(object)GmEntitySpawnRequestFormatter.Instance :
        typeof(T) == typeof(GmEntitySpawnResponse) ? (IMessagePackFormatter<T>)(object)GmEntitySpawnResponseFormatter.Instance :
        null;

    /// <summary>
    /// Writes a list of drop entries as nil when the list is null, else as an array header followed
    /// by each entry. Read turns nil back into an empty list, so a null list round-trips as empty
    /// rather than null.
    /// </summary>
    private static class GmDropTableEntryCodec
    {
        public static void Write(ref MessagePackWriter w, List<DropTableEntryDto>? list, MessagePackSerializerOptions o)
        {
            if (list is null) { w.WriteNil(); return; }
            w.WriteArrayHeader(list.Count);
            foreach (var item in list) DropTableEntryDtoFormatter.Instance.Serialize(ref w, item, o);
        }

        public static List<DropTableEntryDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // TryReadNil consumes the token only when it is nil; otherwise the reader stays on the
            // array header read next.
            if (r.TryReadNil()) return new List<DropTableEntryDto>();
            int count = r.ReadArrayHeader();
            // The header count sizes the list up front, and exactly that many entries are read so
            // the reader ends just past the array.
            var list = new List<DropTableEntryDto>(count);
            for (int i = 0; i < count; i++) list.Add(DropTableEntryDtoFormatter.Instance.Deserialize(ref r, o));
            return list;
        }
    }

    /// <summary>
    /// Same nil-or-array scheme as the entry codec, applied to whole drop tables; each element is a
    /// nested four-element table array.
    /// </summary>
    private static class GmDropTableCodec
    {
        public static void Write(ref MessagePackWriter w, List<DropTableDto>? list, MessagePackSerializerOptions o)
        {
            if (list is null) { w.WriteNil(); return; }
            w.WriteArrayHeader(list.Count);
            foreach (var item in list) DropTableDtoFormatter.Instance.Serialize(ref w, item, o);
        }

        public static List<DropTableDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil()) return new List<DropTableDto>();
            int count = r.ReadArrayHeader();
            var list = new List<DropTableDto>(count);
            for (int i = 0; i < count; i++) list.Add(DropTableDtoFormatter.Instance.Deserialize(ref r, o));
            return list;
        }
    }

    /// <summary>
    /// Same nil-or-array scheme for entity templates, each written by the template formatter as its
    /// own nested array.
    /// </summary>
    private static class GmEntityTemplateCodec
    {
        public static void Write(ref MessagePackWriter w, List<EntityTemplateDto>? list, MessagePackSerializerOptions o)
        {
            if (list is null) { w.WriteNil(); return; }
            w.WriteArrayHeader(list.Count);
            foreach (var item in list) EntityTemplateDtoFormatter.Instance.Serialize(ref w, item, o);
        }

        public static List<EntityTemplateDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            if (r.TryReadNil()) return new List<EntityTemplateDto>();
            int count = r.ReadArrayHeader();
            var list = new List<EntityTemplateDto>(count);
            for (int i = 0; i < count; i++) list.Add(EntityTemplateDtoFormatter.Instance.Deserialize(ref r, o));
            return list;
        }
    }

    /// <summary>
    /// Encodes one drop entry as a six-element array: id, mode, item, chance, min quantity, max
    /// quantity.
    /// </summary>
    private sealed class DropTableEntryDtoFormatter : IMessagePackFormatter<DropTableEntryDto>
    {
        public static readonly DropTableEntryDtoFormatter Instance = new();

        public void Serialize(ref MessagePackWriter w, DropTableEntryDto v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(6);
            w.Write(v.EntryId);
            // A null mode goes out as "Loot", matching the fallback the reader applies to a nil
            // string.
            w.Write(v.ExecutionMode ?? "Loot");
            w.Write(v.ItemId);
            w.Write(v.DropChance);
            w.Write(v.MinQuantity);
            w.Write(v.MaxQuantity);
        }

        public DropTableEntryDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The header count is read only to move past it; exactly six values are then read in
            // write order.
            r.ReadArrayHeader();
            // Object initializer assignments run in the order written, so this order is the wire
            // order. The Read calls also fix each slot's expected wire type: Int64, string, Int32,
            // Single, Int32, Int32.
            return new DropTableEntryDto
            {
                EntryId       = r.ReadInt64(),
                ExecutionMode = r.ReadString() ?? "Loot",
                ItemId        = r.ReadInt32(),
                DropChance    = r.ReadSingle(),
                MinQuantity   = r.ReadInt32(),
                MaxQuantity   = r.ReadInt32()
            };
        }
    }

    /// <summary>
    /// Encodes a drop table as four elements, with the entry list nested last through the entry
    /// codec.
    /// </summary>
    private sealed class DropTableDtoFormatter : IMessagePackFormatter<DropTableDto>
    {
        public static readonly DropTableDtoFormatter Instance = new();

        public void Serialize(ref MessagePackWriter w, DropTableDto v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.DropTableId ?? string.Empty);
            w.Write(v.Description ?? string.Empty);
            w.Write(v.RollCount);
            // Entries may be null here; the codec writes nil and the reader rebuilds an empty
            // list.
            GmDropTableEntryCodec.Write(ref w, v.Entries, o);
        }

        public DropTableDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The count is again ignored; a table is assumed to have exactly four elements.
            r.ReadArrayHeader();
            return new DropTableDto
            {
                DropTableId = r.ReadString() ?? string.Empty,
                Description = r.ReadString() ?? string.Empty,
                RollCount   = r.ReadByte(),
                Entries     = GmDropTableEntryCodec.Read(ref r, o)
            };
        }
    }

    /// <summary>
    /// Encodes an entity template as eight elements: six strings, a behavior string and an integer
    /// list. It is the only formatter here that uses the array length it reads.
    /// </summary>
    private sealed class EntityTemplateDtoFormatter : IMessagePackFormatter<EntityTemplateDto>
    {
        public static readonly EntityTemplateDtoFormatter Instance = new();

        public void Serialize(ref MessagePackWriter w, EntityTemplateDto v, MessagePackSerializerOptions o)
        {
            // Behavior falls back to "Defensive" when null. A null ammo list is written as an
            // empty array, not as nil.
            w.WriteArrayHeader(8);
            w.Write(v.EntityId ?? string.Empty);
            w.Write(v.Name ?? string.Empty);
            w.Write(v.Description ?? string.Empty);
            w.Write(v.DropTableId ?? string.Empty);
            w.Write(v.DnaTemplateJson ?? string.Empty);
            w.Write(v.OverriddenStatsJson ?? string.Empty);
            w.Write(v.Behavior ?? "Defensive");
            WriteIntList(ref w, v.AmmoInventory);
        }

        public EntityTemplateDto Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // n, the element count, decides how many trailing fields exist. With n = 6, six
            // strings are read, Behavior becomes "Defensive" and ammo is empty. With n = 7,
            // Behavior is read and ammo is still empty. With n = 8, every field is read.
            int n = r.ReadArrayHeader();
            var dto = new EntityTemplateDto
            {
                EntityId = r.ReadString() ?? string.Empty,
                Name = r.ReadString() ?? string.Empty,
                Description = r.ReadString() ?? string.Empty,
                DropTableId = r.ReadString() ?? string.Empty,
                DnaTemplateJson = r.ReadString() ?? string.Empty,
                OverriddenStatsJson = r.ReadString() ?? string.Empty,
                Behavior = n <= 6 ? "Defensive" : (r.ReadString() ?? "Defensive")
            };
            // Ammo is assigned after the initializer so its read comes after Behavior's, keeping
            // wire order; n > 7 means an eighth element is present.
            dto.AmmoInventory = n > 7 ? ReadIntList(ref r) : new List<int>();
            return dto;
        }

        /// <summary>
        /// Writes plain ints without options or a nested formatter; a null list becomes a
        /// zero-length array.
        /// </summary>
        private static void WriteIntList(ref MessagePackWriter w, List<int>? list)
        {
            if (list is null) { w.WriteArrayHeader(0); return; }
            w.WriteArrayHeader(list.Count);
            for (int i = 0; i < list.Count; i++) w.Write(list[i]);
        }

        /// <summary>
        /// Reads exactly the header's count of Int32 values, matching WriteIntList.
        /// </summary>
        private static List<int> ReadIntList(ref MessagePackReader r)
        {
            int n = r.ReadArrayHeader();
            var list = new List<int>(n);
            for (int i = 0; i < n; i++) list.Add(r.ReadInt32());
            return list;
        }
    }

    /// <summary>
    /// The request has no fields and goes out as an empty array. The reader still consumes that
    /// header so the following data stays aligned.
    /// </summary>
    private sealed class GmDropTablesGetRequestFormatter : IMessagePackFormatter<GmDropTablesGetRequest>
    {
        public static readonly GmDropTablesGetRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTablesGetRequest v, MessagePackSerializerOptions o) => w.WriteArrayHeader(0);
        public GmDropTablesGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmDropTablesGetRequest(); }
    }

    /// <summary>
    /// Get response order: table list first, then error text, then denied flag. Save and delete
    /// responses put the list last instead, so each type's order must be kept separately.
    /// </summary>
    private sealed class GmDropTablesGetResponseFormatter : IMessagePackFormatter<GmDropTablesGetResponse>
    {
        public static readonly GmDropTablesGetResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTablesGetResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(3);
            GmDropTableCodec.Write(ref w, v.Tables, o);
            // A null error is written as an empty string and read back as one, so callers cannot
            // tell an empty error from a null one.
            w.Write(v.Error  ?? string.Empty);
            w.Write(v.Denied);
        }
        public GmDropTablesGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Reads the three values in the same order Serialize writes them.
            r.ReadArrayHeader();
            return new GmDropTablesGetResponse
            {
                Tables = GmDropTableCodec.Read(ref r, o),
                Error  = r.ReadString() ?? string.Empty,
                Denied = r.ReadBoolean()
            };
        }
    }

    /// <summary>
    /// Wraps one drop table in a one-element array, so the table's own four-element array sits
    /// nested inside.
    /// </summary>
    private sealed class GmDropTableSaveRequestFormatter : IMessagePackFormatter<GmDropTableSaveRequest>
    {
        public static readonly GmDropTableSaveRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTableSaveRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(1);
            DropTableDtoFormatter.Instance.Serialize(ref w, v.Table, o);
        }
        public GmDropTableSaveRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // After the outer header, the table formatter reads its own nested header and four
            // fields.
            r.ReadArrayHeader();
            return new GmDropTableSaveRequest { Table = DropTableDtoFormatter.Instance.Deserialize(ref r, o) };
        }
    }

    /// <summary>
    /// Save response order: success flag, error text, denied flag, then the table list.
    /// </summary>
    private sealed class GmDropTableSaveResponseFormatter : IMessagePackFormatter<GmDropTableSaveResponse>
    {
        public static readonly GmDropTableSaveResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTableSaveResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
            GmDropTableCodec.Write(ref w, v.Tables, o);
        }
        public GmDropTableSaveResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Reads the four values in write order; a nil table list comes back as an empty list.
            r.ReadArrayHeader();
            return new GmDropTableSaveResponse
            {
                Success = r.ReadBoolean(),
                Error   = r.ReadString() ?? string.Empty,
                Denied  = r.ReadBoolean(),
                Tables  = GmDropTableCodec.Read(ref r, o)
            };
        }
    }

    /// <summary>
    /// A delete request carries only the table id, with null sent as an empty string.
    /// </summary>
    private sealed class GmDropTableDeleteRequestFormatter : IMessagePackFormatter<GmDropTableDeleteRequest>
    {
        public static readonly GmDropTableDeleteRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTableDeleteRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(1);
            w.Write(v.DropTableId ?? string.Empty);
        }
        public GmDropTableDeleteRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // A nil id becomes an empty string, the same as a null one on the sending side.
            r.ReadArrayHeader();
            return new GmDropTableDeleteRequest { DropTableId = r.ReadString() ?? string.Empty };
        }
    }

    /// <summary>
    /// Same four-value layout as the save response: success, error, denied, then tables.
    /// </summary>
    private sealed class GmDropTableDeleteResponseFormatter : IMessagePackFormatter<GmDropTableDeleteResponse>
    {
        public static readonly GmDropTableDeleteResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmDropTableDeleteResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
            GmDropTableCodec.Write(ref w, v.Tables, o);
        }
        public GmDropTableDeleteResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Reads success, error, denied and the nil-or-array table list, in that order.
            r.ReadArrayHeader();
            return new GmDropTableDeleteResponse
            {
                Success = r.ReadBoolean(),
                Error   = r.ReadString() ?? string.Empty,
                Denied  = r.ReadBoolean(),
                Tables  = GmDropTableCodec.Read(ref r, o)
            };
        }
    }

    /// <summary>
    /// No fields, so it is an empty array, as with the drop table get request.
    /// </summary>
    private sealed class GmEntityTemplatesGetRequestFormatter : IMessagePackFormatter<GmEntityTemplatesGetRequest>
    {
        public static readonly GmEntityTemplatesGetRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplatesGetRequest v, MessagePackSerializerOptions o) => w.WriteArrayHeader(0);
        public GmEntityTemplatesGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o) { r.ReadArrayHeader(); return new GmEntityTemplatesGetRequest(); }
    }

    /// <summary>
    /// Templates first, then error and denied, matching the drop table get response layout.
    /// </summary>
    private sealed class GmEntityTemplatesGetResponseFormatter : IMessagePackFormatter<GmEntityTemplatesGetResponse>
    {
        public static readonly GmEntityTemplatesGetResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplatesGetResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(3);
            GmEntityTemplateCodec.Write(ref w, v.Templates, o);
            w.Write(v.Error  ?? string.Empty);
            w.Write(v.Denied);
        }
        public GmEntityTemplatesGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // A nil template list is read back as an empty list by the codec.
            r.ReadArrayHeader();
            return new GmEntityTemplatesGetResponse
            {
                Templates = GmEntityTemplateCodec.Read(ref r, o),
                Error     = r.ReadString() ?? string.Empty,
                Denied    = r.ReadBoolean()
            };
        }
    }

    /// <summary>
    /// Wraps one template in a one-element array; the template keeps its own eight-element array
    /// inside.
    /// </summary>
    private sealed class GmEntityTemplateSaveRequestFormatter : IMessagePackFormatter<GmEntityTemplateSaveRequest>
    {
        public static readonly GmEntityTemplateSaveRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplateSaveRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(1);
            EntityTemplateDtoFormatter.Instance.Serialize(ref w, v.Template, o);
        }
        public GmEntityTemplateSaveRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The template formatter reads its own header, so older six- or seven-element
            // templates also decode here.
            r.ReadArrayHeader();
            return new GmEntityTemplateSaveRequest { Template = EntityTemplateDtoFormatter.Instance.Deserialize(ref r, o) };
        }
    }

    /// <summary>
    /// Success, error, denied, then the template list, the same layout as the drop table save
    /// response.
    /// </summary>
    private sealed class GmEntityTemplateSaveResponseFormatter : IMessagePackFormatter<GmEntityTemplateSaveResponse>
    {
        public static readonly GmEntityTemplateSaveResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplateSaveResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
            GmEntityTemplateCodec.Write(ref w, v.Templates, o);
        }
        public GmEntityTemplateSaveResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Reads the four values in write order through the template list codec.
            r.ReadArrayHeader();
            return new GmEntityTemplateSaveResponse
            {
                Success   = r.ReadBoolean(),
                Error     = r.ReadString() ?? string.Empty,
                Denied    = r.ReadBoolean(),
                Templates = GmEntityTemplateCodec.Read(ref r, o)
            };
        }
    }

    /// <summary>
    /// A delete request carries only the entity id, with null sent as an empty string.
    /// </summary>
    private sealed class GmEntityTemplateDeleteRequestFormatter : IMessagePackFormatter<GmEntityTemplateDeleteRequest>
    {
        public static readonly GmEntityTemplateDeleteRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplateDeleteRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(1);
            w.Write(v.EntityId ?? string.Empty);
        }
        public GmEntityTemplateDeleteRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            r.ReadArrayHeader();
            return new GmEntityTemplateDeleteRequest { EntityId = r.ReadString() ?? string.Empty };
        }
    }

    /// <summary>
    /// Same four-value response layout, with the template list last.
    /// </summary>
    private sealed class GmEntityTemplateDeleteResponseFormatter : IMessagePackFormatter<GmEntityTemplateDeleteResponse>
    {
        public static readonly GmEntityTemplateDeleteResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntityTemplateDeleteResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
            GmEntityTemplateCodec.Write(ref w, v.Templates, o);
        }
        public GmEntityTemplateDeleteResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Reads success, error and denied, then the template list.
            r.ReadArrayHeader();
            return new GmEntityTemplateDeleteResponse
            {
                Success   = r.ReadBoolean(),
                Error     = r.ReadString() ?? string.Empty,
                Denied    = r.ReadBoolean(),
                Templates = GmEntityTemplateCodec.Read(ref r, o)
            };
        }
    }

    /// <summary>
    /// Spawn request: template id, position, lifetime minutes and respawn delay minutes, as four
    /// elements.
    /// </summary>
    private sealed class GmEntitySpawnRequestFormatter : IMessagePackFormatter<GmEntitySpawnRequest>
    {
        public static readonly GmEntitySpawnRequestFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntitySpawnRequest v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.TemplateId ?? string.Empty);
            // Position goes through the general serializer with the same options. The options'
            // resolver must supply a WorldPos formatter, because this resolver returns null for
            // that type.
            MessagePackSerializer.Serialize(ref w, v.Position, o);
            w.Write(v.LifeCycleMinutes);
            w.Write(v.RespawnDelayMinutes);
        }
        public GmEntitySpawnRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // After the header, the position is read as one nested value between the id and the
            // two Single minute values.
            r.ReadArrayHeader();
            return new GmEntitySpawnRequest
            {
                TemplateId = r.ReadString() ?? string.Empty,
                Position = MessagePackSerializer.Deserialize<WorldPos>(ref r, o),
                LifeCycleMinutes = r.ReadSingle(),
                RespawnDelayMinutes = r.ReadSingle()
            };
        }
    }

    /// <summary>
    /// Spawn response order: success, spawned entity id, error text, denied flag.
    /// </summary>
    private sealed class GmEntitySpawnResponseFormatter : IMessagePackFormatter<GmEntitySpawnResponse>
    {
        public static readonly GmEntitySpawnResponseFormatter Instance = new();
        public void Serialize(ref MessagePackWriter w, GmEntitySpawnResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(4);
            w.Write(v.Success);
            w.Write(v.EntityId);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.Denied);
        }
        public GmEntitySpawnResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // EntityId is read as Int32, so the value written must fit a 32-bit signed integer.
            r.ReadArrayHeader();
            return new GmEntitySpawnResponse
            {
                Success = r.ReadBoolean(),
                EntityId = r.ReadInt32(),
                Error = r.ReadString() ?? string.Empty,
                Denied = r.ReadBoolean()
            };
        }
    }
}
