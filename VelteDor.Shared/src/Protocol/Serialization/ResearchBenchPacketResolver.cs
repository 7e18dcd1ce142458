/*
 * Turns research bench request and response packets into MessagePack arrays with a fixed element
 * order, and reads them back. The resolver gives out one shared formatter for each of the two
 * packet types and returns null for every other type. Each formatter writes fields by position,
 * and writes null strings as empty strings and null lists as empty arrays. After a round trip,
 * nulls therefore come back as empty values. On reading, each formatter skips any array elements
 * past the ones it knows. The list helpers at the end are private to the response formatter.
 */
using MessagePack;
using MessagePack.Formatters;
using System;
using System.Collections.Generic;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization
{
    public sealed class ResearchBenchPacketResolver : IFormatterResolver
    {
        public static readonly ResearchBenchPacketResolver Instance = new ResearchBenchPacketResolver();

        private ResearchBenchPacketResolver()
        {
        }

        /// <summary>
        /// T is matched by exact type equality, so a subclass of either packet type gets null here.
        /// In a composite MessagePack resolver, null means the next resolver in the chain is asked.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(ResearchBenchRequestPacket))
            {
                // Casting through object lets a concrete formatter be returned as
                // IMessagePackFormatter<T>. The type check just above guarantees that the cast
                // succeeds.
                return (IMessagePackFormatter<T>)(object)ResearchBenchRequestFormatter.Instance;
            }

            if (typeof(T) == typeof(ResearchBenchResponsePacket))
            {
                return (IMessagePackFormatter<T>)(object)ResearchBenchResponseFormatter.Instance;
            }

            return null;
        }
    }

    internal sealed class ResearchBenchRequestFormatter : IMessagePackFormatter<ResearchBenchRequestPacket>
    {
        public static readonly ResearchBenchRequestFormatter Instance = new ResearchBenchRequestFormatter();

        public void Serialize(
            ref MessagePackWriter writer,
            ResearchBenchRequestPacket value,
            MessagePackSerializerOptions options)
        {
            // Element order is the wire contract. Deserialize reads these four fields in exactly
            // this order, so any reordering or insertion here needs the same change there.
            writer.WriteArrayHeader(4);
            // A null RequestId, BenchKey or StackId is written as an empty string, so it reads
            // back as "" and never as null.
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.Action);
            writer.Write(value.BenchKey ?? string.Empty);
            writer.Write(value.StackId ?? string.Empty);
        }

        public ResearchBenchRequestPacket Deserialize(
            ref MessagePackReader reader,
            MessagePackSerializerOptions options)
        {
            // The header count only decides how many trailing elements get skipped. The four known
            // fields are read whatever it says.
            var count = reader.ReadArrayHeader();
            // Object initializer assignments run in the order written, which is what keeps these
            // reads aligned with the write order in Serialize.
            var packet = new ResearchBenchRequestPacket
            {
                RequestId = reader.ReadString() ?? string.Empty,
                Action = reader.ReadInt32(),
                BenchKey = reader.ReadString() ?? string.Empty,
                StackId = reader.ReadString() ?? string.Empty
            };

            // Reading starts at index 4 because four elements were already read. With a header of
            // 6, the loop skips the two extra values, leaving the reader after the whole array.
            for (var i = 4; i < count; i++)
            {
                reader.Skip();
            }

            return packet;
        }
    }

    internal sealed class ResearchBenchResponseFormatter : IMessagePackFormatter<ResearchBenchResponsePacket>
    {
        public static readonly ResearchBenchResponseFormatter Instance = new ResearchBenchResponseFormatter();

        public void Serialize(
            ref MessagePackWriter writer,
            ResearchBenchResponsePacket value,
            MessagePackSerializerOptions options)
        {
            // The count of 22 is 15 scalar fields, from RequestId through LearnedName, plus 7
            // lists, from SampleStackIds through DiskLabels. If a field is added or removed, this
            // number and the skip start in Deserialize must change together.
            writer.WriteArrayHeader(22);
            writer.Write(value.RequestId ?? string.Empty);
            writer.Write(value.Success);
            writer.Write(value.Error ?? string.Empty);
            writer.Write(value.Action);
            writer.Write(value.BenchKey ?? string.Empty);
            writer.Write(value.Active);
            writer.Write(value.Powered);
            writer.Write(value.ModuleName ?? string.Empty);
            writer.Write(value.UsedSamplesGiven);
            writer.Write(value.UsedSamplesNeeded);
            writer.Write(value.SecondsLeft);
            writer.Write(value.CountdownSeconds);
            writer.Write(value.SampleStep);
            writer.Write(value.SampleUsed);
            writer.Write(value.LearnedName ?? string.Empty);
            // Each list is written as a nested array inside the outer array. Because WriteStrings
            // and WriteInts write a null list as an empty array, a null list is read back as an
            // empty list.
            WriteStrings(ref writer, value.SampleStackIds);
            WriteInts(ref writer, value.SampleDefinitionIds);
            WriteInts(ref writer, value.SampleSteps);
            // There is no bool helper, so the flag list is written inline with the same
            // null-as-empty-array rule.
            writer.WriteArrayHeader(value.SampleIsUsed?.Count ?? 0);
            if (value.SampleIsUsed != null)
            {
                foreach (var used in value.SampleIsUsed)
                {
                    writer.Write(used);
                }
            }
            WriteInts(ref writer, value.SampleSeconds);
            WriteStrings(ref writer, value.DiskStackIds);
            WriteStrings(ref writer, value.DiskLabels);
        }

        public ResearchBenchResponsePacket Deserialize(
            ref MessagePackReader reader,
            MessagePackSerializerOptions options)
        {
            var count = reader.ReadArrayHeader();
            // The initializer reads in order up to SampleSteps. The remaining lists are read after
            // the packet exists, still in the exact order they were written.
            var packet = new ResearchBenchResponsePacket
            {
                RequestId = reader.ReadString() ?? string.Empty,
                Success = reader.ReadBoolean(),
                Error = reader.ReadString() ?? string.Empty,
                Action = reader.ReadInt32(),
                BenchKey = reader.ReadString() ?? string.Empty,
                Active = reader.ReadBoolean(),
                Powered = reader.ReadBoolean(),
                ModuleName = reader.ReadString() ?? string.Empty,
                UsedSamplesGiven = reader.ReadInt32(),
                UsedSamplesNeeded = reader.ReadInt32(),
                SecondsLeft = reader.ReadInt64(),
                CountdownSeconds = reader.ReadInt64(),
                SampleStep = reader.ReadInt32(),
                SampleUsed = reader.ReadBoolean(),
                LearnedName = reader.ReadString() ?? string.Empty,
                SampleStackIds = ReadStrings(ref reader),
                SampleDefinitionIds = ReadInts(ref reader),
                SampleSteps = ReadInts(ref reader)
            };

            // The flag list sits between SampleSteps and SampleSeconds on the wire. Reading it
            // anywhere else would shift every following list by one position.
            var flagCount = reader.ReadArrayHeader();
            packet.SampleIsUsed = new List<bool>(flagCount);
            for (var i = 0; i < flagCount; i++)
            {
                packet.SampleIsUsed.Add(reader.ReadBoolean());
            }

            packet.SampleSeconds = ReadInts(ref reader);
            packet.DiskStackIds = ReadStrings(ref reader);
            packet.DiskLabels = ReadStrings(ref reader);

            // As in the request formatter, any elements past the 22 known ones are skipped so that
            // the reader ends past this packet.
            for (var i = 22; i < count; i++)
            {
                reader.Skip();
            }

            return packet;
        }

        /// <summary>
        /// Writes an array header with the list's count, then each int, or a header of 0 when the
        /// list is null. ReadInts is the inverse.
        /// </summary>
        private static void WriteInts(ref MessagePackWriter writer, List<int> list)
        {
            writer.WriteArrayHeader(list?.Count ?? 0);
            if (list != null)
            {
                foreach (var item in list)
                {
                    writer.Write(item);
                }
            }
        }

        private static void WriteStrings(ref MessagePackWriter writer, List<string> list)
        {
            writer.WriteArrayHeader(list?.Count ?? 0);
            if (list != null)
            {
                foreach (var item in list)
                {
                    // A null item is written as an empty string, so a list like ["a", null] reads
                    // back as ["a", ""].
                    writer.Write(item ?? string.Empty);
                }
            }
        }

        private static List<int> ReadInts(ref MessagePackReader reader)
        {
            var count = reader.ReadArrayHeader();
            // Capacity is taken from the header count before any element is read.
            var list = new List<int>(count);
            for (var i = 0; i < count; i++)
            {
                list.Add(reader.ReadInt32());
            }

            return list;
        }

        private static List<string> ReadStrings(ref MessagePackReader reader)
        {
            var count = reader.ReadArrayHeader();
            var list = new List<string>(count);
            for (var i = 0; i < count; i++)
            {
                // A nil element, which WriteStrings itself never writes, still becomes "", so the
                // returned list never contains null.
                list.Add(reader.ReadString() ?? string.Empty);
            }

            return list;
        }
    }
}
