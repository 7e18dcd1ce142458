/*
 * Encodes platform ship requests and responses as positional MessagePack arrays, and
 * PlatformShipPacketResolver returns one shared formatter for each of the two packet types. Null
 * strings are written as empty strings and null lists as empty arrays, so every string and list
 * decodes as non-null. Both readers consume their known fields in writer order and then skip any
 * extra trailing elements, so a longer array still decodes.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    public sealed class PlatformShipPacketResolver : IFormatterResolver
    {
        public static readonly PlatformShipPacketResolver Instance = new PlatformShipPacketResolver();
        private PlatformShipPacketResolver() { }

        /// <summary>
        /// Matches T by exact type, with a cast through object. Any other T yields null, meaning
        /// this resolver has no formatter for it.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(PlatformShipRequestPacket))
                return (IMessagePackFormatter<T>)(object)PlatformShipRequestFormatter.Instance;
            if (typeof(T) == typeof(PlatformShipResponsePacket))
                return (IMessagePackFormatter<T>)(object)PlatformShipResponseFormatter.Instance;
            return null;
        }
    }

    internal sealed class PlatformShipRequestFormatter : IMessagePackFormatter<PlatformShipRequestPacket>
    {
        public static readonly PlatformShipRequestFormatter Instance = new PlatformShipRequestFormatter();

        public void Serialize(ref MessagePackWriter writer, PlatformShipRequestPacket value, MessagePackSerializerOptions options)
        {
            // Seven fields, in an order Deserialize mirrors exactly; any fields appended after
            // these are skipped by the reader's trailing loop.
            writer.WriteArrayHeader(7);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.Action);
            writer.Write(value.ExpositorKey ?? string.Empty);
            writer.Write(value.DefinitionId);
            writer.Write(value.StackId ?? string.Empty);
            writer.Write(value.ShipName ?? string.Empty);
            writer.Write(value.ShipSlotId);
        }

        public PlatformShipRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            int n = reader.ReadArrayHeader();
            PlatformShipRequestPacket v = new PlatformShipRequestPacket
            {
                RequestId = reader.ReadString() ?? string.Empty,
                Action = reader.ReadInt32(),
                ExpositorKey = reader.ReadString() ?? string.Empty,
                DefinitionId = reader.ReadInt32(),
                StackId = reader.ReadString() ?? string.Empty,
                ShipName = reader.ReadString() ?? string.Empty,
                ShipSlotId = reader.ReadInt32(),
            };
            // Skips each element beyond the seventh whole, including nested arrays or maps. For
            // example, a header of 9 skips two values and leaves the reader positioned just after
            // this packet.
            for (int i = 7; i < n; i++)
                reader.Skip();
            return v;
        }
    }

    internal sealed class PlatformShipResponseFormatter : IMessagePackFormatter<PlatformShipResponsePacket>
    {
        public static readonly PlatformShipResponseFormatter Instance = new PlatformShipResponseFormatter();

        public void Serialize(ref MessagePackWriter writer, PlatformShipResponsePacket value, MessagePackSerializerOptions options)
        {
            // Sixteen slots: nine scalars followed by seven lists, each list written as its own
            // nested array.
            writer.WriteArrayHeader(16);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.Success);
            writer.Write(value.Error ?? string.Empty);
            writer.Write(value.Action);
            writer.Write(value.ExpositorKey ?? string.Empty);
            writer.Write(value.ShipSlotId);
            writer.Write(value.ShipName ?? string.Empty);
            writer.Write(value.HologramCount);
            writer.Write(value.Drivable);
            WriteInts(ref writer, value.CockpitDefinitionIds);
            WriteInts(ref writer, value.InstallDefinitionIds);
            WriteStrings(ref writer, value.BlueprintStackIds);
            WriteStrings(ref writer, value.BlueprintNames);
            WriteInts(ref writer, value.StoredShipSlotIds);
            WriteStrings(ref writer, value.StoredShipNames);
            WriteInts(ref writer, value.StoredShipHolograms);
        }

        public PlatformShipResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            int n = reader.ReadArrayHeader();
            PlatformShipResponsePacket v = new PlatformShipResponsePacket
            {
                RequestId = reader.ReadString() ?? string.Empty,
                Success = reader.ReadBoolean(),
                Error = reader.ReadString() ?? string.Empty,
                Action = reader.ReadInt32(),
                ExpositorKey = reader.ReadString() ?? string.Empty,
                ShipSlotId = reader.ReadInt32(),
                ShipName = reader.ReadString() ?? string.Empty,
                HologramCount = reader.ReadInt32(),
                Drivable = reader.ReadBoolean(),
            };
            // Lists are read in the order they were written; each helper consumes one nested array
            // header and its elements.
            v.CockpitDefinitionIds = ReadInts(ref reader);
            v.InstallDefinitionIds = ReadInts(ref reader);
            v.BlueprintStackIds = ReadStrings(ref reader);
            v.BlueprintNames = ReadStrings(ref reader);
            v.StoredShipSlotIds = ReadInts(ref reader);
            v.StoredShipNames = ReadStrings(ref reader);
            v.StoredShipHolograms = ReadInts(ref reader);
            // Elements after the sixteenth are skipped so the reader leaves the stream just past
            // this packet.
            for (int i = 16; i < n; i++)
                reader.Skip();
            return v;
        }

        private static void WriteInts(ref MessagePackWriter writer, List<int> list)
        {
            // A null list is written as an empty array header. For example, a null
            // CockpitDefinitionIds becomes a zero-length array and decodes as an empty list,
            // whereas the loot stack codec writes nil instead.
            writer.WriteArrayHeader(list?.Count ?? 0);
            if (list != null) foreach (int x in list) writer.Write(x);
        }

        private static void WriteStrings(ref MessagePackWriter writer, List<string> list)
        {
            writer.WriteArrayHeader(list?.Count ?? 0);
            // Null entries are written as empty strings, so the element count always equals the
            // list's Count.
            if (list != null) foreach (string s in list) writer.Write(s ?? string.Empty);
        }

        private static List<int> ReadInts(ref MessagePackReader reader)
        {
            int n = reader.ReadArrayHeader();
            // Capacity comes from the header count so the list does not regrow while it fills.
            var list = new List<int>(n);
            for (int i = 0; i < n; i++) list.Add(reader.ReadInt32());
            return list;
        }

        private static List<string> ReadStrings(ref MessagePackReader reader)
        {
            int n = reader.ReadArrayHeader();
            var list = new List<string>(n);
            // Nil entries come back as empty strings, matching how WriteStrings sends nulls.
            for (int i = 0; i < n; i++) list.Add(reader.ReadString() ?? string.Empty);
            return list;
        }
    }
}
