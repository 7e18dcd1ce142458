/*
 * Maps four spawn trigger messages to MessagePack arrays and back: the fired request and response,
 * and the catalog get request and response. GetFormatter picks one of four nested singleton
 * formatters by exact type and returns null for any other type. Fields are written in fixed
 * positions, with null strings written as empty strings. The player position is handed to whatever
 * formatter the options resolve for WorldPos. The catalog is written as an array of three-string
 * arrays, or as nil when it is null, and nil is read back as an empty list.
 */
using System.Collections.Generic;
using MessagePack;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// MessagePack serialization for spawn trigger packets.
    /// </summary>
    public sealed class SpawnTriggerPacketResolver : IFormatterResolver
    {
        public static readonly SpawnTriggerPacketResolver Instance = new SpawnTriggerPacketResolver();

        private SpawnTriggerPacketResolver()
        {
        }

        /// <summary>
        /// The type is taken once and compared against each message type in turn. Returning null
        /// lets a composite resolver fall through to its next resolver.
        /// </summary>
        public MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            var type = typeof(T);
            if (type == typeof(SpawnTriggerFiredRequest))
            {
                return (MessagePack.Formatters.IMessagePackFormatter<T>)(object)SpawnTriggerFiredRequestFormatter.Instance;
            }
            if (type == typeof(SpawnTriggerFiredResponse))
            {
                return (MessagePack.Formatters.IMessagePackFormatter<T>)(object)SpawnTriggerFiredResponseFormatter.Instance;
            }
            if (type == typeof(SpawnTriggerCatalogGetRequest))
            {
                return (MessagePack.Formatters.IMessagePackFormatter<T>)(object)SpawnTriggerCatalogGetRequestFormatter.Instance;
            }
            if (type == typeof(SpawnTriggerCatalogGetResponse))
            {
                return (MessagePack.Formatters.IMessagePackFormatter<T>)(object)SpawnTriggerCatalogGetResponseFormatter.Instance;
            }

            return null;
        }

        private sealed class SpawnTriggerFiredRequestFormatter : MessagePack.Formatters.IMessagePackFormatter<SpawnTriggerFiredRequest>
        {
            public static readonly SpawnTriggerFiredRequestFormatter Instance = new SpawnTriggerFiredRequestFormatter();

            public void Serialize(ref MessagePackWriter w, SpawnTriggerFiredRequest v, MessagePackSerializerOptions o)
            {
                w.WriteArrayHeader(2);
                w.Write(v.TriggerId ?? string.Empty);
                // The same options are passed on, so the resolver chain in o must be able to
                // format WorldPos. The bytes this produces are that formatter's own encoding,
                // nested as the second array element.
                MessagePackSerializer.Serialize(ref w, v.PlayerPosition, o);
            }

            public SpawnTriggerFiredRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                // The header count is read but not used. Exactly two values are read after it, so
                // the writer's order is the only contract.
                r.ReadArrayHeader();
                // Initializer assignments run in the order written, so TriggerId is read before
                // the position, matching Serialize.
                return new SpawnTriggerFiredRequest
                {
                    TriggerId = r.ReadString() ?? string.Empty,
                    PlayerPosition = MessagePackSerializer.Deserialize<WorldPos>(ref r, o)
                };
            }
        }

        private sealed class SpawnTriggerFiredResponseFormatter : MessagePack.Formatters.IMessagePackFormatter<SpawnTriggerFiredResponse>
        {
            public static readonly SpawnTriggerFiredResponseFormatter Instance = new SpawnTriggerFiredResponseFormatter();

            public void Serialize(ref MessagePackWriter w, SpawnTriggerFiredResponse v, MessagePackSerializerOptions o)
            {
                // The reader takes these five values back in this order with fixed read types: a
                // bool, two strings, an Int64 and an Int32.
                w.WriteArrayHeader(5);
                w.Write(v.Success);
                w.Write(v.TriggerId ?? string.Empty);
                w.Write(v.Error ?? string.Empty);
                w.Write(v.ActiveUntilUtcMs);
                w.Write(v.SpawnedEntityId);
            }

            public SpawnTriggerFiredResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                r.ReadArrayHeader();
                return new SpawnTriggerFiredResponse
                {
                    Success = r.ReadBoolean(),
                    TriggerId = r.ReadString() ?? string.Empty,
                    Error = r.ReadString() ?? string.Empty,
                    ActiveUntilUtcMs = r.ReadInt64(),
                    SpawnedEntityId = r.ReadInt32()
                };
            }
        }

        private sealed class SpawnTriggerCatalogGetRequestFormatter : MessagePack.Formatters.IMessagePackFormatter<SpawnTriggerCatalogGetRequest>
        {
            public static readonly SpawnTriggerCatalogGetRequestFormatter Instance = new SpawnTriggerCatalogGetRequestFormatter();

            public void Serialize(ref MessagePackWriter w, SpawnTriggerCatalogGetRequest v, MessagePackSerializerOptions o)
            {
                // Even with no fields, the empty array header is written and Deserialize reads it.
                // This keeps the reader and writer in step with the other messages.
                w.WriteArrayHeader(0);
            }

            public SpawnTriggerCatalogGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                r.ReadArrayHeader();
                return new SpawnTriggerCatalogGetRequest();
            }
        }

        private sealed class SpawnTriggerCatalogGetResponseFormatter : MessagePack.Formatters.IMessagePackFormatter<SpawnTriggerCatalogGetResponse>
        {
            public static readonly SpawnTriggerCatalogGetResponseFormatter Instance = new SpawnTriggerCatalogGetResponseFormatter();

            public void Serialize(ref MessagePackWriter w, SpawnTriggerCatalogGetResponse v, MessagePackSerializerOptions o)
            {
                // Triggers is written first and has variable length, so Error and Denied can only
                // be read after the whole catalog has been consumed.
                w.WriteArrayHeader(3);
                WriteCatalog(ref w, v.Triggers, o);
                w.Write(v.Error ?? string.Empty);
                w.Write(v.Denied);
            }

            public SpawnTriggerCatalogGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                r.ReadArrayHeader();
                return new SpawnTriggerCatalogGetResponse
                {
                    Triggers = ReadCatalog(ref r, o),
                    Error = r.ReadString() ?? string.Empty,
                    Denied = r.ReadBoolean()
                };
            }

            /// <summary>
            /// The options parameter is passed along but the entries are written by hand. Each
            /// entry is a fixed-order array rather than a resolved formatter's output.
            /// </summary>
            private static void WriteCatalog(
                ref MessagePackWriter w,
                List<SpawnTriggerCatalogEntryDto> list,
                MessagePackSerializerOptions o)
            {
                // A null list is written as nil, not as an empty array. Read turns nil into an
                // empty list, so a null Triggers comes back as an empty list.
                if (list == null)
                {
                    w.WriteNil();
                    return;
                }

                w.WriteArrayHeader(list.Count);
                foreach (var item in list)
                {
                    // Each entry is its own three-element array of TriggerId, DisplayName and
                    // Description. Null strings are written as empty.
                    w.WriteArrayHeader(3);
                    w.Write(item.TriggerId ?? string.Empty);
                    w.Write(item.DisplayName ?? string.Empty);
                    w.Write(item.Description ?? string.Empty);
                }
            }

            /// <summary>
            /// This is the inverse of WriteCatalog. It accepts either nil or an array of
            /// three-string arrays.
            /// </summary>
            private static List<SpawnTriggerCatalogEntryDto> Read(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                // TryReadNil consumes the nil only when one is present. Otherwise the reader stays
                // on the outer array header, which is read next.
                if (r.TryReadNil())
                {
                    return new List<SpawnTriggerCatalogEntryDto>();
                }

                var count = r.ReadArrayHeader();
                var list = new List<SpawnTriggerCatalogEntryDto>(count);
                for (var i = 0; i < count; i++)
                {
                    // The entry header count is not checked, and exactly three strings are read
                    // for each entry, in the order WriteCatalog wrote them.
                    r.ReadArrayHeader();
                    list.Add(new SpawnTriggerCatalogEntryDto
                    {
                        TriggerId = r.ReadString() ?? string.Empty,
                        DisplayName = r.ReadString() ?? string.Empty,
                        Description = r.ReadString() ?? string.Empty
                    });
                }

                return list;
            }

            /// <summary>
            /// This only forwards to Read, and it is the name Deserialize calls.
            /// </summary>
            private static List<SpawnTriggerCatalogEntryDto> ReadCatalog(ref MessagePackReader r, MessagePackSerializerOptions o)
            {
                return Read(ref r, o);
            }
        }
    }
}
