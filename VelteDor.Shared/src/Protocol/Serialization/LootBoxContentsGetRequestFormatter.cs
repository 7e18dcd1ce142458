/*
 * Writes a request as a two-element MessagePack array, request id then box id, and reads the
 * fields back in that order.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization;

internal sealed class LootBoxContentsGetRequestFormatter : IMessagePackFormatter<LootBoxContentsGetRequest>
{
    public static readonly LootBoxContentsGetRequestFormatter Instance = new();

    public void Serialize(ref MessagePackWriter w, LootBoxContentsGetRequest v, MessagePackSerializerOptions o)
    {
        w.WriteArrayHeader(2);
        w.Write(v.RequestId);
        w.Write(v.LootBoxEntityId);
    }

    public LootBoxContentsGetRequest Deserialize(ref MessagePackReader r, MessagePackSerializerOptions o)
    {
        // The array length is consumed and not used. Fields are read by position, so their order
        // must match Serialize.
        r.ReadArrayHeader();
        return new LootBoxContentsGetRequest
        {
            RequestId = r.ReadUInt32(),
            LootBoxEntityId = r.ReadInt32()
        };
    }
}
