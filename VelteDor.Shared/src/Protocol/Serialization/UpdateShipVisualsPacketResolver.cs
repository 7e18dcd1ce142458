/*
 * Encodes UpdateShipVisualsPacket as a MessagePack map with the integer keys 0 to 3, and decodes
 * it from either that map or a positional array. The resolver returns the single custom formatter
 * only for that exact type and null for any other. On reading, nil gives a new default packet
 * instead of null. Unknown map keys and array positions past the fourth are skipped.
 */
using MessagePack;
using MessagePack.Formatters;
using System;
using System.Buffers;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// Custom MessagePack formatter for UpdateShipVisualsPacket that matches client serialization
    /// </summary>
    public class UpdateShipVisualsPacketResolver : IFormatterResolver
    {
        public static readonly UpdateShipVisualsPacketResolver Instance = new UpdateShipVisualsPacketResolver();

        private UpdateShipVisualsPacketResolver()
        {
        }

        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(UpdateShipVisualsPacket))
            {
                // Casting through object lets the concrete formatter be returned as
                // IMessagePackFormatter<T>. The type check above makes the cast safe to perform.
                return (IMessagePackFormatter<T>)(object)UpdateShipVisualsPacketCustomFormatter.Instance;
            }
            return null;
        }
    }

    /// <summary>
    /// Custom formatter for UpdateShipVisualsPacket that matches client serialization
    /// </summary>
    public class UpdateShipVisualsPacketCustomFormatter : IMessagePackFormatter<UpdateShipVisualsPacket>
    {
        public static readonly UpdateShipVisualsPacketCustomFormatter Instance = new UpdateShipVisualsPacketCustomFormatter();

        public void Serialize(ref MessagePackWriter writer, UpdateShipVisualsPacket value, MessagePackSerializerOptions options)
        {
            // A null packet is written as nil, and Deserialize reads nil back as a new default
            // packet, not as null.
            if (value == null)
            {
                writer.WriteNil();
                return;
            }
            // Four pairs are written, each an integer key followed by its value. The key numbers
            // must match the cases in DeserializeMap and the positions in DeserializeArray.
            writer.WriteMapHeader(4);
            writer.Write(0); writer.Write(value.EntityId);
            writer.Write(1); writer.Write(value.DnaString ?? string.Empty);
            writer.Write(2); writer.Write(value.Timestamp);
            writer.Write(3); writer.Write(value.PlayerDisplayName ?? string.Empty);
        }

        public UpdateShipVisualsPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
            {
                return new UpdateShipVisualsPacket();
            }
            // NextMessagePackType only peeks, so the chosen method still sees the header. Any
            // value that is not a map goes to DeserializeArray, where ReadArrayHeader throws if it
            // is not an array.
            if (reader.NextMessagePackType == MessagePackType.Map)
            {
                return DeserializeMap(ref reader);
            }
            return DeserializeArray(ref reader);
        }

        private static UpdateShipVisualsPacket DeserializeMap(ref MessagePackReader reader)
        {
            // Pairs may come in any order, and missing keys leave fields at their initial values.
            // For the map {2: 100, 0: 7}, Timestamp becomes 100, EntityId becomes 7, and the two
            // strings are untouched.
            var count = reader.ReadMapHeader();
            var value = new UpdateShipVisualsPacket();
            for (int i = 0; i < count; i++)
            {
                // Keys are read as Int32, so a map with string keys throws here instead of being
                // skipped.
                var key = reader.ReadInt32();
                switch (key)
                {
                    case 0:
                        value.EntityId = reader.ReadInt32();
                        break;
                    case 1:
                        value.DnaString = reader.ReadString() ?? string.Empty;
                        break;
                    case 2:
                        value.Timestamp = reader.ReadInt64();
                        break;
                    case 3:
                        value.PlayerDisplayName = reader.ReadString() ?? string.Empty;
                        break;
                    default:
                        // The key has already been read, so Skip drops only its value. This keeps
                        // the reader aligned on the next key.
                        reader.Skip();
                        break;
                }
            }
            return value;
        }

        /// <summary>
        /// Fallback for packets encoded as a MessagePack array.
        /// </summary>
        private static UpdateShipVisualsPacket DeserializeArray(ref MessagePackReader reader)
        {
            // The array position selects the field. A two-element array sets only EntityId and
            // DnaString and leaves Timestamp and PlayerDisplayName at their initial values.
            var count = reader.ReadArrayHeader();
            var value = new UpdateShipVisualsPacket();
            for (int i = 0; i < count; i++)
            {
                switch (i)
                {
                    case 0:
                        value.EntityId = reader.ReadInt32();
                        break;
                    case 1:
                        value.DnaString = reader.ReadString() ?? string.Empty;
                        break;
                    case 2:
                        value.Timestamp = reader.ReadInt64();
                        break;
                    case 3:
                        value.PlayerDisplayName = reader.ReadString() ?? string.Empty;
                        break;
                    default:
                        // Elements past the fourth are skipped so the reader ends after the array.
                        reader.Skip();
                        break;
                }
            }
            return value;
        }
    }
}
