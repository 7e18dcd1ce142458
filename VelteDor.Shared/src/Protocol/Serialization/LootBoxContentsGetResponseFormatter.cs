/*
 * Writes a response as a five-element MessagePack array: request id, success flag, error text, box
 * id, then the contents through LootItemStackArrayCodec. It reads the fields back by position in
 * the same order.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization;

internal sealed class LootBoxContentsGetResponseFormatter : IMessagePackFormatter<LootBoxContentsGetResponse>
{
    public static readonly LootBoxContentsGetResponseFormatter Instance = new();

    public void Serialize(ref MessagePackWriter w, LootBoxContentsGetResponse v, MessagePackSerializerOptions o)
    {
        w.WriteArrayHeader(5);
        w.Write(v.RequestId);
        w.Write(v.Success);
        // A null Error is written as empty text, and a nil string read back also becomes empty, so
        // Error is non-null after a round trip.
        w.Write(v.Error ?? string.Empty);
        w.Write(v.LootBoxEntityId);
        LootItemStackArrayCodec.Write(ref w, v.Contents, o);
    }

    public LootBoxContentsGetResponse Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
    {
        r.ReadArrayHeader();
        return new LootBoxContentsGetResponse
        {
            RequestId = r.ReadUInt32(),
            Success = r.ReadBoolean(),
            Error = r.ReadString() ?? string.Empty,
            LootBoxEntityId = r.ReadInt32(),
            Contents = LootItemStackArrayCodec.Read(ref r, o)
        };
    }
}
