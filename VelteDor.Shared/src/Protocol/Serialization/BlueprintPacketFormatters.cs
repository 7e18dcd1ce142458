/*
 * Hand-written MessagePack formatters for the blueprint save, ship build, blueprint DNA and
 * manufacture-session request/response packets. Each one encodes its packet as a flat positional
 * array, and element order is the only contract between Serialize and Deserialize. Every formatter
 * is a stateless singleton exposed through Instance, so a resolver can return the same object for
 * every call. Null strings are written as nil, and every string read back is replaced with an
 * empty string or a fixed fallback when nil, so decoded strings are never null. Several
 * Deserialize methods check the header count and read trailing elements only when the sender wrote
 * them, so shorter payloads still decode.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization;

// Formatters for the blueprint request/response pairs, using the same explicit
// positional-array convention as ConsumeItemPacketCustomFormatter.

internal sealed class SaveBlueprintRequestFormatter : IMessagePackFormatter<SaveBlueprintRequestPacket>
{
    /// <summary>
    /// Holds no fields, so this single shared instance can serve every Serialize and Deserialize
    /// call.
    /// </summary>
    public static readonly SaveBlueprintRequestFormatter Instance = new SaveBlueprintRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, SaveBlueprintRequestPacket value, MessagePackSerializerOptions options)
    {
        // Three elements in this order: stack instance id, request id, DNA string. Deserialize
        // reads them back purely by position.
        writer.WriteArrayHeader(3);
        writer.Write(value.StackInstanceId);
        writer.Write(value.RequestId);
        writer.Write(value.DnaString);
    }
    public SaveBlueprintRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The header count is read and discarded, so this reader expects exactly the three-element
        // layout above. If two string fields were swapped on only one side, the payload would
        // still decode without error, but into the wrong properties.
        reader.ReadArrayHeader();
        return new SaveBlueprintRequestPacket
        {
            StackInstanceId = reader.ReadString() ?? string.Empty,
            RequestId = reader.ReadString() ?? string.Empty,
            DnaString = reader.ReadString() ?? string.Empty
        };
    }
}

internal sealed class SaveBlueprintResponseFormatter : IMessagePackFormatter<SaveBlueprintResponsePacket>
{
    public static readonly SaveBlueprintResponseFormatter Instance = new SaveBlueprintResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, SaveBlueprintResponsePacket value, MessagePackSerializerOptions options)
    {
        // NewStackInstanceId is the fifth element. The Deserialize side below still
        // accepts an older 4-element payload without it.
        writer.WriteArrayHeader(5);
        // The Success flag comes first, and Deserialize reads it with ReadBoolean, so any other
        // type at position zero makes decoding throw.
        writer.Write(value.Success);
        writer.Write(value.Error);
        writer.Write(value.BlueprintRegistryId);
        writer.Write(value.RequestId);
        writer.Write(value.NewStackInstanceId);
    }
    public SaveBlueprintResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The count is kept so the trailing NewStackInstanceId can be read conditionally below.
        int count = reader.ReadArrayHeader();
        var packet = new SaveBlueprintResponsePacket
        {
            Success = reader.ReadBoolean(),
            Error = reader.ReadString() ?? string.Empty,
            BlueprintRegistryId = reader.ReadInt32(),
            RequestId = reader.ReadString() ?? string.Empty
        };
        // Example: header 5 gives 5 > 4, so the fifth string is read. Header 4 stops after
        // RequestId and leaves NewStackInstanceId at whatever the packet itself initializes it to.
        if (count > 4)
            packet.NewStackInstanceId = reader.ReadString() ?? string.Empty;
        return packet;
    }
}

internal sealed class BuildShipFromBlueprintRequestFormatter : IMessagePackFormatter<BuildShipFromBlueprintRequestPacket>
{
    public static readonly BuildShipFromBlueprintRequestFormatter Instance = new BuildShipFromBlueprintRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, BuildShipFromBlueprintRequestPacket value, MessagePackSerializerOptions options)
    {
        // ShipName is written last, and Deserialize reads it only when the header reports a fourth
        // element.
        writer.WriteArrayHeader(4);
        writer.Write(value.StackInstanceId);
        writer.Write(value.RequestId);
        writer.Write(value.ServiceProviderId);
        writer.Write(value.ShipName);
    }
    public BuildShipFromBlueprintRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The three leading strings are always read; only the fourth depends on this count.
        int count = reader.ReadArrayHeader();
        var packet = new BuildShipFromBlueprintRequestPacket
        {
            StackInstanceId = reader.ReadString() ?? string.Empty,
            RequestId = reader.ReadString() ?? string.Empty,
            ServiceProviderId = reader.ReadString() ?? string.Empty
        };
        // Example: header 3 ends after ServiceProviderId, so ShipName keeps the packet's default;
        // header 4 reads it.
        if (count > 3)
            packet.ShipName = reader.ReadString() ?? string.Empty;
        return packet;
    }
}

internal sealed class BuildShipFromBlueprintResponseFormatter : IMessagePackFormatter<BuildShipFromBlueprintResponsePacket>
{
    public static readonly BuildShipFromBlueprintResponseFormatter Instance = new BuildShipFromBlueprintResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, BuildShipFromBlueprintResponsePacket value, MessagePackSerializerOptions options)
    {
        // Five elements. ReadyAtUtcTicks is a 64-bit value at the fourth position and must be read
        // back with ReadInt64 at that same position.
        writer.WriteArrayHeader(5);
        writer.Write(value.Success);
        writer.Write(value.Error);
        writer.Write(value.RequestId);
        writer.Write(value.ReadyAtUtcTicks);
        writer.Write(value.ShipName);
    }
    public BuildShipFromBlueprintResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        int count = reader.ReadArrayHeader();
        var packet = new BuildShipFromBlueprintResponsePacket
        {
            Success = reader.ReadBoolean(),
            Error = reader.ReadString() ?? string.Empty,
            RequestId = reader.ReadString() ?? string.Empty,
            ReadyAtUtcTicks = reader.ReadInt64()
        };
        // The test >= 5 is the same as the > 4 used elsewhere. A 4-element payload ends at
        // ReadyAtUtcTicks, and ShipName is not read.
        if (count >= 5)
            packet.ShipName = reader.ReadString() ?? string.Empty;
        return packet;
    }
}

internal sealed class BlueprintDnaRequestFormatter : IMessagePackFormatter<BlueprintDnaRequestPacket>
{
    public static readonly BlueprintDnaRequestFormatter Instance = new BlueprintDnaRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, BlueprintDnaRequestPacket value, MessagePackSerializerOptions options)
    {
        // Even a single field is wrapped in a one-element array, and Deserialize consumes that
        // header before reading the integer.
        writer.WriteArrayHeader(1);
        writer.Write(value.BlueprintRegistryId);
    }
    public BlueprintDnaRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new BlueprintDnaRequestPacket { BlueprintRegistryId = reader.ReadInt32() };
    }
}

internal sealed class BlueprintDnaResponseFormatter : IMessagePackFormatter<BlueprintDnaResponsePacket>
{
    public static readonly BlueprintDnaResponseFormatter Instance = new BlueprintDnaResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, BlueprintDnaResponsePacket value, MessagePackSerializerOptions options)
    {
        // Success, error, registry id, DNA string. Deserialize ignores the count, so all four must
        // always be present.
        writer.WriteArrayHeader(4);
        writer.Write(value.Success);
        writer.Write(value.Error);
        writer.Write(value.BlueprintRegistryId);
        writer.Write(value.DnaString);
    }
    public BlueprintDnaResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new BlueprintDnaResponsePacket
        {
            Success = reader.ReadBoolean(),
            Error = reader.ReadString() ?? string.Empty,
            BlueprintRegistryId = reader.ReadInt32(),
            DnaString = reader.ReadString() ?? string.Empty
        };
    }
}

internal sealed class GetManufactureSessionRequestFormatter : IMessagePackFormatter<GetManufactureSessionRequestPacket>
{
    public static readonly GetManufactureSessionRequestFormatter Instance = new GetManufactureSessionRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, GetManufactureSessionRequestPacket value, MessagePackSerializerOptions options)
    {
        // One-element array carrying only the request id.
        writer.WriteArrayHeader(1);
        writer.Write(value.RequestId);
    }
    public GetManufactureSessionRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new GetManufactureSessionRequestPacket { RequestId = reader.ReadString() ?? string.Empty };
    }
}

internal sealed class GetManufactureSessionResponseFormatter : IMessagePackFormatter<GetManufactureSessionResponsePacket>
{
    public static readonly GetManufactureSessionResponseFormatter Instance = new GetManufactureSessionResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, GetManufactureSessionResponsePacket value, MessagePackSerializerOptions options)
    {
        // Seven elements. The first six are always read back; the seventh, FailureMessage, is read
        // only when the header includes it.
        writer.WriteArrayHeader(7);
        writer.Write(value.Success);
        writer.Write(value.Error);
        writer.Write(value.RequestId);
        writer.Write(value.ShipName);
        writer.Write(value.ReadyAtUtcTicks);
        writer.Write(value.Phase);
        writer.Write(value.FailureMessage);
    }
    public GetManufactureSessionResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // Phase is read unconditionally, and a nil Phase decodes as "None" rather than an empty
        // string.
        int count = reader.ReadArrayHeader();
        var packet = new GetManufactureSessionResponsePacket
        {
            Success = reader.ReadBoolean(),
            Error = reader.ReadString() ?? string.Empty,
            RequestId = reader.ReadString() ?? string.Empty,
            ShipName = reader.ReadString() ?? string.Empty,
            ReadyAtUtcTicks = reader.ReadInt64(),
            Phase = reader.ReadString() ?? "None"
        };
        // Example: header 6 ends at Phase, so FailureMessage is left unset; header 7 reads it.
        if (count > 6)
            packet.FailureMessage = reader.ReadString() ?? string.Empty;
        return packet;
    }
}
