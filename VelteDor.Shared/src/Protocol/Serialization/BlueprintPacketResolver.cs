/*
 * Routes the blueprint and manufacture-session packet types to their MessagePack formatter
 * singletons. The single resolver instance checks the requested type against each known packet
 * type in order and returns the matching shared formatter.
 */
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization;

public sealed class BlueprintPacketResolver : IFormatterResolver
{
    /// <summary>
    /// Only instance. The private constructor prevents others from being created.
    /// </summary>
    public static readonly BlueprintPacketResolver Instance = new BlueprintPacketResolver();

    private BlueprintPacketResolver()
    {
    }

    /// <summary>
    /// Any type outside this set gets null, so a composite resolver moves on to its next resolver.
    /// Casting through object lets a concrete formatter be returned as
    /// IMessagePackFormatter&lt;T&gt;.
    /// </summary>
    public IMessagePackFormatter<T> GetFormatter<T>()
    {
        if (typeof(T) == typeof(SaveBlueprintRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)SaveBlueprintRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(SaveBlueprintResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)SaveBlueprintResponseFormatter.Instance;
        }
        if (typeof(T) == typeof(BuildShipFromBlueprintRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)BuildShipFromBlueprintRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(BuildShipFromBlueprintResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)BuildShipFromBlueprintResponseFormatter.Instance;
        }
        if (typeof(T) == typeof(BlueprintDnaRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)BlueprintDnaRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(BlueprintDnaResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)BlueprintDnaResponseFormatter.Instance;
        }
        if (typeof(T) == typeof(GetManufactureSessionRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)GetManufactureSessionRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(GetManufactureSessionResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)GetManufactureSessionResponseFormatter.Instance;
        }

        return null;
    }
}
