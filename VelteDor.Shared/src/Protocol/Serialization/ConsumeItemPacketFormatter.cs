/*
 * Maps ConsumeItemPacket and sixteen fleet feed packet types to their hand-written formatters, and
 * also encodes ConsumeItemPacket itself. Both resolvers answer by exact type comparison and return
 * null for any other type; in a composite resolver chain, that lets the next resolver supply the
 * formatter. ConsumeItemPacketCustomFormatter writes a positional array and reads it back index by
 * index. It takes the Vec3f and string formatters from the options' resolver, so that resolver
 * must be able to produce them.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization;

// Compact encoding for ConsumeItemPacket, written as a positional array rather than
// with field-name keys.
//
// Wire format: array(6) = [DefinitionId, Quantity, RequestId, TargetPosition, TargetRotation,
//                           SourceStorageId (null | string)]
//
// A nil SourceStorageId entry reads back as an empty string. The element order in Serialize and
// Deserialize must line up, and the resolver below must register the formatter.
public class ConsumeItemPacketResolver : IFormatterResolver
{
    public static readonly ConsumeItemPacketResolver Instance = new ConsumeItemPacketResolver();

    /// <summary>
    /// A private constructor leaves Instance as the only object of this type.
    /// </summary>
    private ConsumeItemPacketResolver() { }

    public IMessagePackFormatter<T>? GetFormatter<T>()
    {
        if (typeof(T) == typeof(ConsumeItemPacket))
        {
            // The cast goes through object because the concrete formatter type cannot be converted
            // to IMessagePackFormatter<T> for an arbitrary T at compile time. At run time T is
            // ConsumeItemPacket on this path, so the cast succeeds.
            return (IMessagePackFormatter<T>)(object)ConsumeItemPacketCustomFormatter.Instance;
            
        }

        // Null signals that this resolver has no formatter for T.
        return null;
    }
}

// Custom resolver for fleet-wide feed packets.
public sealed class FleetFeedPacketResolver : IFormatterResolver
{
    public static readonly FleetFeedPacketResolver Instance = new FleetFeedPacketResolver();

    /// <summary>
    /// A private constructor keeps Instance as the single shared resolver.
    /// </summary>
    private FleetFeedPacketResolver() { }

    public IMessagePackFormatter<T>? GetFormatter<T>()
    {
        // Each branch pairs one packet type with its formatter singleton. A packet type without a
        // branch here falls through to null.
        if (typeof(T) == typeof(SubmitDesignRequestPacket))
            return (IMessagePackFormatter<T>)(object)SubmitDesignRequestFormatter.Instance;
        if (typeof(T) == typeof(SubmitDesignResponsePacket))
            return (IMessagePackFormatter<T>)(object)SubmitDesignResponseFormatter.Instance;
        if (typeof(T) == typeof(GetDesignFeedRequestPacket))
            return (IMessagePackFormatter<T>)(object)GetDesignFeedRequestFormatter.Instance;
        if (typeof(T) == typeof(GetDesignFeedResponsePacket))
            return (IMessagePackFormatter<T>)(object)GetDesignFeedResponseFormatter.Instance;
        if (typeof(T) == typeof(GetPlayerDesignsRequestPacket))
            return (IMessagePackFormatter<T>)(object)GetPlayerDesignsRequestFormatter.Instance;
        if (typeof(T) == typeof(GetPlayerDesignsResponsePacket))
            return (IMessagePackFormatter<T>)(object)GetPlayerDesignsResponseFormatter.Instance;
        if (typeof(T) == typeof(SavePlayerDesignRequestPacket))
            return (IMessagePackFormatter<T>)(object)SavePlayerDesignRequestFormatter.Instance;
        if (typeof(T) == typeof(SavePlayerDesignResponsePacket))
            return (IMessagePackFormatter<T>)(object)SavePlayerDesignResponseFormatter.Instance;
        if (typeof(T) == typeof(DeletePlayerDesignRequestPacket))
            return (IMessagePackFormatter<T>)(object)DeletePlayerDesignRequestFormatter.Instance;
        if (typeof(T) == typeof(DeletePlayerDesignResponsePacket))
            return (IMessagePackFormatter<T>)(object)DeletePlayerDesignResponseFormatter.Instance;
        if (typeof(T) == typeof(VoteDesignRequestPacket))
            return (IMessagePackFormatter<T>)(object)VoteDesignRequestFormatter.Instance;
        if (typeof(T) == typeof(VoteDesignResponsePacket))
            return (IMessagePackFormatter<T>)(object)VoteDesignResponseFormatter.Instance;
        if (typeof(T) == typeof(SaveFeedDesignRequestPacket))
            return (IMessagePackFormatter<T>)(object)SaveFeedDesignRequestFormatter.Instance;
        if (typeof(T) == typeof(SaveFeedDesignResponsePacket))
            return (IMessagePackFormatter<T>)(object)SaveFeedDesignResponseFormatter.Instance;
        if (typeof(T) == typeof(GetSavedDesignsRequestPacket))
            return (IMessagePackFormatter<T>)(object)GetSavedDesignsRequestFormatter.Instance;
        if (typeof(T) == typeof(GetSavedDesignsResponsePacket))
            return (IMessagePackFormatter<T>)(object)GetSavedDesignsResponseFormatter.Instance;
        return null;
    }
}

public class ConsumeItemPacketCustomFormatter : IMessagePackFormatter<ConsumeItemPacket>
{
    public static readonly ConsumeItemPacketCustomFormatter Instance = new ConsumeItemPacketCustomFormatter();

    public void Serialize(ref MessagePackWriter writer, ConsumeItemPacket value, MessagePackSerializerOptions options)
    {
        // A null packet is written as nil; Deserialize maps nil back to a new packet rather than
        // to null.
        if (value == null) { writer.WriteNil(); return; }
        // Six elements are written, but Deserialize also tolerates fewer or more.
        writer.WriteArrayHeader(6); // must match Deserialize's index range
        writer.WriteInt32(value.DefinitionId);
        writer.WriteInt32(value.Quantity);
        writer.Write(value.RequestId);
        // Vec3f has no formatter in this file, so it is fetched from options.Resolver;
        // GetFormatterWithVerify throws if that resolver cannot supply one.
        options.Resolver.GetFormatterWithVerify<Vec3f>().Serialize(ref writer, value.TargetPosition, options);
        options.Resolver.GetFormatterWithVerify<Vec3f>().Serialize(ref writer, value.TargetRotation, options);
        // Going through the resolver's string formatter lets a null SourceStorageId be written as
        // nil.
        options.Resolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.SourceStorageId, options);
    }

    public ConsumeItemPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // Nil yields a default-constructed packet, so this method does not return null.
        if (reader.TryReadNil()) return new ConsumeItemPacket();

        int count = reader.ReadArrayHeader();
        int definitionId = 0;
        // Quantity falls back to 1, not 0, when the payload has fewer than two elements. The other
        // fields fall back to zero, empty or default.
        int quantity = 1;
        string requestId = string.Empty;
        Vec3f targetPosition = default!;
        Vec3f targetRotation = default!;
        string sourceStorageId = string.Empty;

        // Reading by index lets both shorter and longer arrays decode. Example: header 4 fills
        // DefinitionId through TargetPosition and leaves TargetRotation default and
        // SourceStorageId empty. Header 8 reads all six fields and skips the last two.
        for (int i = 0; i < count; i++)
        {
            switch (i)
            {
                case 0: definitionId = reader.ReadInt32(); break;
                case 1: quantity = reader.ReadInt32(); break;
                case 2: requestId = reader.ReadString() ?? string.Empty; break;
                case 3: targetPosition = options.Resolver.GetFormatterWithVerify<Vec3f>().Deserialize(ref reader, options); break;
                case 4: targetRotation = options.Resolver.GetFormatterWithVerify<Vec3f>().Deserialize(ref reader, options); break;
                case 5: sourceStorageId = reader.ReadString() ?? string.Empty; break;
                // Skip consumes one whole element, including any nested array or map, so the
                // reader stays aligned for the elements after it.
                default: reader.Skip(); break;
            }
        }

        return new ConsumeItemPacket
        {
            DefinitionId = definitionId,
            Quantity = quantity,
            RequestId = requestId,
            TargetPosition = targetPosition,
            TargetRotation = targetRotation,
            SourceStorageId = sourceStorageId
        };
    }
}
