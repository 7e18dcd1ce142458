/*
 * Encodes loot-box interaction requests and responses, wreck announcements and loot item stacks as
 * MessagePack arrays whose fields are matched by position only. The writer and reader sides of
 * each formatter must therefore keep the same field order. LootBoxPacketResolver returns one
 * shared formatter per message type. Messages that carry stack lists pass them through
 * LootItemStackArrayCodec, which runs each element through LootItemStackFormatter. The two
 * interaction readers also accept an array one field short and leave that last field unassigned.
 */
using System;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.DropDestruction;
using VelteDor.Shared.Protocol.Messages;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Protocol.Serialization
{
    /// <summary>
    /// Supplies fixed array-layout formatters for the loot-box interaction messages,
    /// wreck announcements and loot item stacks.
    /// </summary>
    public sealed class LootBoxPacketResolver : IFormatterResolver
    {
        public static readonly LootBoxPacketResolver Instance = new LootBoxPacketResolver();
        private LootBoxPacketResolver() { }

        /// <summary>
        /// Matches T by exact type. The cast goes through object because a concrete formatter
        /// cannot be converted straight to IMessagePackFormatter&lt;T&gt;. Null means this resolver
        /// has no formatter for T.
        /// </summary>
        public IMessagePackFormatter<T> GetFormatter<T>()
        {
            if (typeof(T) == typeof(LootBoxInteractRequest))
                return (IMessagePackFormatter<T>)(object)LootBoxInteractRequestFormatter.Instance;
            if (typeof(T) == typeof(LootBoxInteractResponse))
                return (IMessagePackFormatter<T>)(object)LootBoxInteractResponseFormatter.Instance;
            if (typeof(T) == typeof(LootBoxContentsGetRequest))
                return (IMessagePackFormatter<T>)(object)LootBoxContentsGetRequestFormatter.Instance;
            if (typeof(T) == typeof(LootBoxContentsGetResponse))
                return (IMessagePackFormatter<T>)(object)LootBoxContentsGetResponseFormatter.Instance;
            if (typeof(T) == typeof(WreckAnnounce))
                return (IMessagePackFormatter<T>)(object)WreckAnnounceFormatter.Instance;
            if (typeof(T) == typeof(LootItemStack))
                return (IMessagePackFormatter<T>)(object)LootItemStackFormatter.Instance;
            return null;
        }
    }

    /// <summary>Null-safe LootItemStack[] helpers; null arrays are written as nil and read back empty.</summary>
    internal static class LootItemStackArrayCodec
    {
        /// <summary>
        /// A null array is written as a single nil token rather than an array header, so the field
        /// still takes exactly one value slot.
        /// </summary>
        public static void Write(ref MessagePackWriter w, LootItemStack[] stacks, MessagePackSerializerOptions o)
        {
            if (stacks == null) { w.WriteNil(); return; }
            w.WriteArrayHeader(stacks.Length);
            foreach (LootItemStack st in stacks)
                LootItemStackFormatter.Instance.Serialize(ref w, st, o);
        }

        public static LootItemStack[] Read(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // Nil is read back as an empty array, not null, so callers need no null check. After a
            // round trip, a null array and an empty array look the same.
            if (r.TryReadNil()) return Array.Empty<LootItemStack>();
            int n = r.ReadArrayHeader();
            var arr = new LootItemStack[n];
            for (int i = 0; i < n; i++)
                arr[i] = LootItemStackFormatter.Instance.Deserialize(ref r, o);
            return arr;
        }
    }

    internal sealed class LootItemStackFormatter : IMessagePackFormatter<LootItemStack>
    {
        public static readonly LootItemStackFormatter Instance = new LootItemStackFormatter();

        /// <summary>
        /// Writes DefinitionId, Units and MetaTag, in that order, as a three-element array. A null
        /// MetaTag is sent as an empty string, so it reads back as empty rather than null.
        /// </summary>
        public void Serialize(ref MessagePackWriter w, LootItemStack v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(3);
            w.Write(v.DefinitionId);
            w.Write(v.Units);
            w.Write(v.MetaTag ?? string.Empty);
        }

        public LootItemStack Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The element count is read but not checked; exactly three fields are consumed, in
            // writer order.
            r.ReadArrayHeader();
            return new LootItemStack
            {
                DefinitionId = r.ReadInt32(),
                Units = r.ReadInt32(),
                MetaTag = r.ReadString() ?? string.Empty
            };
        }
    }

    internal sealed class LootBoxInteractRequestFormatter : IMessagePackFormatter<LootBoxInteractRequest>
    {
        public static readonly LootBoxInteractRequestFormatter Instance = new LootBoxInteractRequestFormatter();

        public void Serialize(ref MessagePackWriter w, LootBoxInteractRequest v, MessagePackSerializerOptions o)
        {
            // Five fields, with StackIndex last so the reader can also accept a four-element
            // array.
            w.WriteArrayHeader(5);
            w.Write(v.RequestId);
            w.Write(v.LootBoxEntityId);
            w.Write(v.LootAll);
            w.Write(v.DefinitionId);
            w.Write(v.StackIndex);
        }

        public LootBoxInteractRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            int n = r.ReadArrayHeader();
            var v = new LootBoxInteractRequest
            {
                RequestId = r.ReadUInt32(),
                LootBoxEntityId = r.ReadInt32(),
                LootAll = r.ReadBoolean(),
                DefinitionId = r.ReadInt32()
            };
            // With a header of 4, reading stops after DefinitionId, and StackIndex keeps whatever
            // value the new object starts with.
            if (n > 4) v.StackIndex = r.ReadInt32();
            return v;
        }
    }

    internal sealed class LootBoxInteractResponseFormatter : IMessagePackFormatter<LootBoxInteractResponse>
    {
        public static readonly LootBoxInteractResponseFormatter Instance = new LootBoxInteractResponseFormatter();

        public void Serialize(ref MessagePackWriter w, LootBoxInteractResponse v, MessagePackSerializerOptions o)
        {
            w.WriteArrayHeader(6);
            w.Write(v.RequestId);
            w.Write(v.Success);
            w.Write(v.Error ?? string.Empty);
            w.Write(v.LootBoxEntityId);
            // Both stack lists go through the shared codec, so null lists are written as nil and
            // arrive as empty arrays.
            LootItemStackArrayCodec.Write(ref w, v.LootedStacks, o);
            LootItemStackArrayCodec.Write(ref w, v.RemainingStacks, o);
        }

        public LootBoxInteractResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            int n = r.ReadArrayHeader();
            var v = new LootBoxInteractResponse
            {
                RequestId = r.ReadUInt32(),
                Success = r.ReadBoolean(),
                Error = r.ReadString() ?? string.Empty,
                LootBoxEntityId = r.ReadInt32(),
                LootedStacks = LootItemStackArrayCodec.Read(ref r, o)
            };
            // With a five-element array, RemainingStacks is never read and keeps its initial
            // value. A nil entry, by contrast, becomes an empty array.
            if (n > 5) v.RemainingStacks = LootItemStackArrayCodec.Read(ref r, o);
            return v;
        }
    }

    internal sealed class WreckAnnounceFormatter : IMessagePackFormatter<WreckAnnounce>
    {
        public static readonly WreckAnnounceFormatter Instance = new WreckAnnounceFormatter();

        public void Serialize(ref MessagePackWriter w, WreckAnnounce v, MessagePackSerializerOptions o)
        {
            // Eight slots; Position counts as one of them, so the WorldPos formatter must emit
            // exactly one value.
            w.WriteArrayHeader(8);
            w.Write(v.EntityId);
            w.Write(v.SectorId);
            // The WorldPos formatter comes from the resolver in the options, not from this
            // resolver. GetFormatterWithVerify throws if none is registered for WorldPos.
            o.Resolver.GetFormatterWithVerify<WorldPos>().Serialize(ref w, v.Position, o);
            w.Write(v.ShipRadiusM);
            w.Write(v.ExpiresInMs);
            w.Write(v.LockedForMs);
            LootItemStackArrayCodec.Write(ref w, v.Contents, o);
            w.Write(v.SalvageStage);
        }

        public WreckAnnounce Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
        {
            // The count is ignored; all eight fields are read in writer order.
            r.ReadArrayHeader();
            return new WreckAnnounce
            {
                EntityId = r.ReadInt32(),
                SectorId = r.ReadInt32(),
                Position = o.Resolver.GetFormatterWithVerify<WorldPos>().Deserialize(ref r, o),
                ShipRadiusM = r.ReadSingle(),
                ExpiresInMs = r.ReadInt64(),
                LockedForMs = r.ReadInt64(),
                Contents = LootItemStackArrayCodec.Read(ref r, o),
                SalvageStage = r.ReadBoolean()
            };
        }
    }
}
