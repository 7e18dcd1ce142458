/*
 * Maps each account-ship packet type to a hand-written MessagePack formatter and implements those
 * formatters. Every packet is written as a MessagePack array whose elements sit in a fixed order,
 * and null strings are written as empty strings. Each Deserialize reads the elements back by
 * position in that same order, so a type's Serialize and Deserialize must change together. Ship
 * summaries go through one shared static codec, so the list response and the create response
 * encode them the same way. Some readers take trailing fields only when the array is long enough,
 * and some skip elements they don't know, so arrays of other lengths still parse.
 */
using System;
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization;

/// <summary>
/// Resolver for the account-ship packets, meant to be composed into MessagePackSerializerOptions so
/// the serializer finds these formatters instead of attribute-based ones.
/// </summary>
public sealed class AccountShipPacketResolver : IFormatterResolver
{
    /// <summary>
    /// Single shared instance. The private constructor below makes it the only way to get the
    /// resolver.
    /// </summary>
    public static readonly AccountShipPacketResolver Instance = new AccountShipPacketResolver();

    private AccountShipPacketResolver()
    {
    }

    /// <summary>
    /// Compares T against each known packet type in turn and returns that type's formatter
    /// singleton. The cast through object is what lets a concrete formatter be returned as
    /// IMessagePackFormatter&lt;T&gt; when T is generic. Any other type gets null, which lets a
    /// composite resolver fall through to its next resolver.
    /// </summary>
    public IMessagePackFormatter<T> GetFormatter<T>()
    {
        if (typeof(T) == typeof(AccountShipSummary))
        {
            return (IMessagePackFormatter<T>)(object)AccountShipSummaryFormatter.Instance;
        }
        if (typeof(T) == typeof(AccountShipListRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)AccountShipListRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(AccountShipListResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)AccountShipListResponseFormatter.Instance;
        }
        if (typeof(T) == typeof(CreateAccountShipRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)CreateAccountShipRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(CreateAccountShipResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)CreateAccountShipResponseFormatter.Instance;
        }
        if (typeof(T) == typeof(SwitchActiveShipRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)SwitchActiveShipRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(SwitchActiveShipResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)SwitchActiveShipResponseFormatter.Instance;
        }

        if (typeof(T) == typeof(AccountShipDnaRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)AccountShipDnaRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(AccountShipDnaResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)AccountShipDnaResponseFormatter.Instance;
        }

        if (typeof(T) == typeof(RecycleAccountShipRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)RecycleAccountShipRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(RecycleAccountShipResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)RecycleAccountShipResponseFormatter.Instance;
        }
        if (typeof(T) == typeof(ApplyShipModuleEditRequestPacket))
        {
            return (IMessagePackFormatter<T>)(object)ApplyShipModuleEditRequestFormatter.Instance;
        }
        if (typeof(T) == typeof(ApplyShipModuleEditResponsePacket))
        {
            return (IMessagePackFormatter<T>)(object)ApplyShipModuleEditResponseFormatter.Instance;
        }

        return null;
    }
}

/// <summary>
/// Shared encoding for AccountShipSummary, used on its own and nested inside the list and create
/// responses so all three stay byte-compatible.
/// </summary>
internal static class AccountShipSummaryCodec
{
    public static void Write(ref MessagePackWriter writer, AccountShipSummary value)
    {
        // A null summary is written as nil rather than as an array, and Read turns that nil into
        // an empty instance.
        if (value == null)
        {
            writer.WriteNil();
            return;
        }
        // Four elements in the order ShipSlotId, DisplayName, IsActive, ModuleEditReadyAtUtcTicks.
        // Read depends on this order and on the count.
        writer.WriteArrayHeader(4);
        writer.Write(value.ShipSlotId);
        writer.Write(value.DisplayName ?? string.Empty);
        writer.Write(value.IsActive);
        writer.Write(value.ModuleEditReadyAtUtcTicks);
    }
    public static AccountShipSummary Read(ref MessagePackReader reader)
    {
        // A nil summary comes back as a new empty AccountShipSummary, never null, so callers don't
        // need a null check after reading.
        if (reader.TryReadNil()) return new AccountShipSummary();
        var n = reader.ReadArrayHeader();
        var r = new AccountShipSummary { ShipSlotId = reader.ReadInt32(), DisplayName = reader.ReadString() ?? string.Empty, IsActive = reader.ReadBoolean() };
        // The ready-at ticks are read only when the array has a fourth element. For example, a
        // three-element array yields slot, name and active flag, and ModuleEditReadyAtUtcTicks
        // keeps its initial value.
        if (n >= 4)
        {
            r.ModuleEditReadyAtUtcTicks = reader.ReadInt64();
        }
        return r;
    }
    /// <summary>
    /// Writes the list as a MessagePack array of summaries, each encoded by Write.
    /// </summary>
    public static void WriteList(ref MessagePackWriter writer, List<AccountShipSummary> ships)
    {
        // A null list is written as an empty array, so the reader gets back an empty list, not
        // null.
        if (ships == null) { writer.WriteArrayHeader(0); return; }
        writer.WriteArrayHeader(ships.Count);
        for (int i = 0; i < ships.Count; i++) Write(ref writer, ships[i]);
    }
    /// <summary>
    /// Reads exactly the element count from the header, leaving the reader positioned on whatever
    /// field follows the list.
    /// </summary>
    public static List<AccountShipSummary> ReadList(ref MessagePackReader reader)
    {
        var n = reader.ReadArrayHeader();
        // The capacity is preset from the header count, so the list doesn't regrow while filling.
        var list = new List<AccountShipSummary>(n);
        for (int i = 0; i < n; i++) list.Add(Read(ref reader));
        return list;
    }
}

internal sealed class AccountShipSummaryFormatter : IMessagePackFormatter<AccountShipSummary>
{
    public static readonly AccountShipSummaryFormatter Instance = new AccountShipSummaryFormatter();

    /// <summary>
    /// Delegates to the codec so a standalone summary is encoded the same way as one nested in a
    /// response.
    /// </summary>
    public void Serialize(ref MessagePackWriter writer, AccountShipSummary value, MessagePackSerializerOptions options)
    {
        AccountShipSummaryCodec.Write(ref writer, value);
    }

    public AccountShipSummary Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        return AccountShipSummaryCodec.Read(ref reader);
    }
}

internal sealed class AccountShipListRequestFormatter : IMessagePackFormatter<AccountShipListRequestPacket>
{
    public static readonly AccountShipListRequestFormatter Instance = new AccountShipListRequestFormatter();

    /// <summary>
    /// One-element array holding only the request id.
    /// </summary>
    public void Serialize(ref MessagePackWriter writer, AccountShipListRequestPacket value, MessagePackSerializerOptions options)
    {
        writer.WriteArrayHeader(1);
        writer.Write(value.RequestId ?? string.Empty);
    }

    public AccountShipListRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The header count is consumed but not checked. The single field is read by position.
        reader.ReadArrayHeader();
        return new AccountShipListRequestPacket { RequestId = reader.ReadString() ?? string.Empty };
    }
}

internal sealed class AccountShipListResponseFormatter : IMessagePackFormatter<AccountShipListResponsePacket>
{
    public static readonly AccountShipListResponseFormatter Instance = new AccountShipListResponseFormatter();

    public void Serialize(ref MessagePackWriter writer, AccountShipListResponsePacket value, MessagePackSerializerOptions options)
    {
        // Five elements: id, success flag, error text, the nested ship list, then the active slot
        // id.
        writer.WriteArrayHeader(5);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.Success);
        writer.Write(value.ErrorMessage ?? string.Empty);
        // The ship list is a nested array. ReadList consumes exactly its own elements, so
        // ActiveShipSlotId lines up after it.
        AccountShipSummaryCodec.WriteList(ref writer, value.Ships);
        writer.Write(value.ActiveShipSlotId);
    }

    public AccountShipListResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The header count is not used. Fields are read strictly in the order Serialize writes
        // them.
        reader.ReadArrayHeader();
        return new AccountShipListResponsePacket
        {
            RequestId = reader.ReadString() ?? string.Empty,
            Success = reader.ReadBoolean(),
            ErrorMessage = reader.ReadString() ?? string.Empty,
            Ships = AccountShipSummaryCodec.ReadList(ref reader),
            ActiveShipSlotId = reader.ReadInt32()
        };
    }
}

internal sealed class CreateAccountShipRequestFormatter : IMessagePackFormatter<CreateAccountShipRequestPacket>
{
    public static readonly CreateAccountShipRequestFormatter Instance = new CreateAccountShipRequestFormatter();

    public void Serialize(ref MessagePackWriter writer, CreateAccountShipRequestPacket value, MessagePackSerializerOptions options)
    {
        // Two elements: request id, then ship name.
        writer.WriteArrayHeader(2);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.ShipName ?? string.Empty);
    }

    public CreateAccountShipRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new CreateAccountShipRequestPacket { RequestId = reader.ReadString() ?? string.Empty, ShipName = reader.ReadString() ?? string.Empty };
    }
}

internal sealed class CreateAccountShipResponseFormatter : IMessagePackFormatter<CreateAccountShipResponsePacket>
{
    public static readonly CreateAccountShipResponseFormatter Instance = new CreateAccountShipResponseFormatter();

    public void Serialize(ref MessagePackWriter writer, CreateAccountShipResponsePacket value, MessagePackSerializerOptions options)
    {
        // Four elements, with the created ship encoded by the shared summary codec as the last
        // one.
        writer.WriteArrayHeader(4);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.Success);
        writer.Write(value.ErrorMessage ?? string.Empty);
        // A null CreatedShip is written as nil and is read back as an empty summary instance, not
        // null.
        AccountShipSummaryCodec.Write(ref writer, value.CreatedShip);
    }

    public CreateAccountShipResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The header count is not used, so the four fields must be present in Serialize's order.
        reader.ReadArrayHeader();
        return new CreateAccountShipResponsePacket
        {
            RequestId = reader.ReadString() ?? string.Empty,
            Success = reader.ReadBoolean(),
            ErrorMessage = reader.ReadString() ?? string.Empty,
            CreatedShip = AccountShipSummaryCodec.Read(ref reader)
        };
    }
}

internal sealed class SwitchActiveShipRequestFormatter : IMessagePackFormatter<SwitchActiveShipRequestPacket>
{
    public static readonly SwitchActiveShipRequestFormatter Instance = new SwitchActiveShipRequestFormatter();

    public void Serialize(ref MessagePackWriter writer, SwitchActiveShipRequestPacket value, MessagePackSerializerOptions options)
    {
        // Four elements: id, slot, departing ship DNA, then the edit flag.
        writer.WriteArrayHeader(4);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.ShipSlotId);
        writer.Write(value.DepartingShipVisualDna ?? string.Empty);
        writer.Write(value.ForEdit);
    }

    public SwitchActiveShipRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // Reads id and slot unconditionally, then optional fields by length. With n = 2 only id
        // and slot are set, n = 3 adds the DNA, n = 4 adds ForEdit, and n = 6 reads all four and
        // skips the last two.
        int n = reader.ReadArrayHeader();
        var value = new SwitchActiveShipRequestPacket { RequestId = reader.ReadString() ?? string.Empty, ShipSlotId = reader.ReadInt32() };
        if (n >= 3) value.DepartingShipVisualDna = reader.ReadString() ?? string.Empty;
        if (n >= 4) value.ForEdit = reader.ReadBoolean();
        // Extra elements past the fourth are skipped so the reader ends at the end of this array.
        for (int i = 4; i < n; i++) reader.Skip();
        return value;
    }
}

internal sealed class AccountShipDnaRequestFormatter : IMessagePackFormatter<AccountShipDnaRequestPacket>
{
    public static readonly AccountShipDnaRequestFormatter Instance = new AccountShipDnaRequestFormatter();

    public void Serialize(ref MessagePackWriter writer, AccountShipDnaRequestPacket value, MessagePackSerializerOptions options)
    {
        // Two elements: request id and slot.
        writer.WriteArrayHeader(2);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.ShipSlotId);
    }

    public AccountShipDnaRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // Both fields are read, then any extra elements are skipped. For example, n = 3 skips one
        // element.
        int n = reader.ReadArrayHeader();
        var value = new AccountShipDnaRequestPacket { RequestId = reader.ReadString() ?? string.Empty, ShipSlotId = reader.ReadInt32() };
        for (int i = 2; i < n; i++) reader.Skip();
        return value;
    }
}

internal sealed class AccountShipDnaResponseFormatter : IMessagePackFormatter<AccountShipDnaResponsePacket>
{
    public static readonly AccountShipDnaResponseFormatter Instance = new AccountShipDnaResponseFormatter();

    public void Serialize(ref MessagePackWriter writer, AccountShipDnaResponsePacket value, MessagePackSerializerOptions options)
    {
        // Five elements: id, success, error text, slot, visual DNA.
        writer.WriteArrayHeader(5);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.Success);
        writer.Write(value.ErrorMessage ?? string.Empty);
        writer.Write(value.ShipSlotId);
        writer.Write(value.ShipVisualDna ?? string.Empty);
    }

    public AccountShipDnaResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        int n = reader.ReadArrayHeader();
        var value = new AccountShipDnaResponsePacket
        {
            RequestId = reader.ReadString() ?? string.Empty,
            Success = reader.ReadBoolean(),
            ErrorMessage = reader.ReadString() ?? string.Empty,
            ShipSlotId = reader.ReadInt32(),
            ShipVisualDna = reader.ReadString() ?? string.Empty
        };
        // Skips anything past the fifth element so a longer array from another sender still leaves
        // the reader at the end.
        for (int i = 5; i < n; i++) reader.Skip();
        return value;
    }
}

internal sealed class SwitchActiveShipResponseFormatter : IMessagePackFormatter<SwitchActiveShipResponsePacket>
{
    public static readonly SwitchActiveShipResponseFormatter Instance = new SwitchActiveShipResponseFormatter();

    public void Serialize(ref MessagePackWriter writer, SwitchActiveShipResponsePacket value, MessagePackSerializerOptions options)
    {
        // Nine elements. The first five are the id, status and DNA fields, and the last four hold
        // the parking state and the placement.
        writer.WriteArrayHeader(9);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.Success);
        writer.Write(value.ErrorMessage ?? string.Empty);
        writer.Write(value.ActiveShipSlotId);
        writer.Write(value.ShipVisualDna ?? string.Empty);
        writer.Write(value.ParkedPlacement);
        // Placement and rotation go through MessagePackSerializer with the caller's options, so
        // the resolver in those options must be able to format their types.
        MessagePackSerializer.Serialize(ref writer, value.Placement, options);
        MessagePackSerializer.Serialize(ref writer, value.PlacementRotation, options);
        writer.Write(value.ParkedDock);
    }

    public SwitchActiveShipResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The first five fields are always read, and the parking block is read only when all nine
        // are present.
        int n = reader.ReadArrayHeader();
        var value = new SwitchActiveShipResponsePacket
        {
            RequestId = reader.ReadString() ?? string.Empty,
            Success = reader.ReadBoolean(),
            ErrorMessage = reader.ReadString() ?? string.Empty,
            ActiveShipSlotId = reader.ReadInt32(),
            ShipVisualDna = reader.ReadString() ?? string.Empty
        };
        // All four parking fields are read together only when n >= 9. Shorter arrays leave them
        // unset.
        if (n >= 9)
        {
            value.ParkedPlacement = reader.ReadBoolean();
            // Read back as WorldPos and Quatf through the options' resolver, matching the two
            // values written by Serialize.
            value.Placement = MessagePackSerializer.Deserialize<VelteDor.Shared.World.WorldPos>(ref reader, options);
            value.PlacementRotation = MessagePackSerializer.Deserialize<Quatf>(ref reader, options);
            value.ParkedDock = reader.ReadBoolean();
        }
        else
        {
            // For shorter arrays, any elements between the fifth and the end are skipped. For
            // example, n = 5 skips nothing and n = 7 skips two.
            for (int i = 5; i < n; i++) reader.Skip();
        }
        return value;
    }
}

internal sealed class RecycleAccountShipRequestFormatter : IMessagePackFormatter<RecycleAccountShipRequestPacket>
{
    public static readonly RecycleAccountShipRequestFormatter Instance = new RecycleAccountShipRequestFormatter();

    public void Serialize(ref MessagePackWriter writer, RecycleAccountShipRequestPacket value, MessagePackSerializerOptions options)
    {
        // Three elements: id, slot, service provider id.
        writer.WriteArrayHeader(3);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.ShipSlotId);
        writer.Write(value.ServiceProviderId ?? string.Empty);
    }

    public RecycleAccountShipRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The header count is not used. The three fields are read in Serialize's order.
        reader.ReadArrayHeader();
        return new RecycleAccountShipRequestPacket
        {
            RequestId = reader.ReadString() ?? string.Empty,
            ShipSlotId = reader.ReadInt32(),
            ServiceProviderId = reader.ReadString() ?? string.Empty
        };
    }
}

internal sealed class RecycleAccountShipResponseFormatter : IMessagePackFormatter<RecycleAccountShipResponsePacket>
{
    public static readonly RecycleAccountShipResponseFormatter Instance = new RecycleAccountShipResponseFormatter();

    public void Serialize(ref MessagePackWriter writer, RecycleAccountShipResponsePacket value, MessagePackSerializerOptions options)
    {
        // Four elements ending with the slot that is active after the operation.
        writer.WriteArrayHeader(4);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.Success);
        writer.Write(value.ErrorMessage ?? string.Empty);
        writer.Write(value.ActiveShipSlotId);
    }

    public RecycleAccountShipResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The count is not checked, so all four fields must be present in order.
        reader.ReadArrayHeader();
        return new RecycleAccountShipResponsePacket
        {
            RequestId = reader.ReadString() ?? string.Empty,
            Success = reader.ReadBoolean(),
            ErrorMessage = reader.ReadString() ?? string.Empty,
            ActiveShipSlotId = reader.ReadInt32()
        };
    }
}

internal sealed class ApplyShipModuleEditRequestFormatter : IMessagePackFormatter<ApplyShipModuleEditRequestPacket>
{
    public static readonly ApplyShipModuleEditRequestFormatter Instance = new ApplyShipModuleEditRequestFormatter();

    public void Serialize(ref MessagePackWriter writer, ApplyShipModuleEditRequestPacket value, MessagePackSerializerOptions options)
    {
        // Eleven elements. ServiceProviderId sits at index 9, between CraftDefinitionIds and
        // CraftSteps, and Deserialize reads it at that same position.
        writer.WriteArrayHeader(11);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.ShipSlotId);
        writer.Write(value.FinalShipDna ?? string.Empty);
        WriteIntList(ref writer, value.StockDefinitionIds);
        WriteIntList(ref writer, value.StockQuantities);
        WriteStringList(ref writer, value.StockStorageIds);
        WriteIntList(ref writer, value.StoreDefinitionIds);
        WriteIntList(ref writer, value.StoreQuantities);
        WriteIntList(ref writer, value.CraftDefinitionIds);
        writer.Write(value.ServiceProviderId ?? string.Empty);
        WriteIntList(ref writer, value.CraftSteps);
    }

    public ApplyShipModuleEditRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The header count is not used. Each list is a nested array that consumes exactly its own
        // elements, which keeps the following fields aligned.
        reader.ReadArrayHeader();
        return new ApplyShipModuleEditRequestPacket
        {
            RequestId = reader.ReadString() ?? string.Empty,
            ShipSlotId = reader.ReadInt32(),
            FinalShipDna = reader.ReadString() ?? string.Empty,
            StockDefinitionIds = ReadIntList(ref reader),
            StockQuantities = ReadIntList(ref reader),
            StockStorageIds = ReadStringList(ref reader),
            StoreDefinitionIds = ReadIntList(ref reader),
            StoreQuantities = ReadIntList(ref reader),
            CraftDefinitionIds = ReadIntList(ref reader),
            ServiceProviderId = reader.ReadString() ?? string.Empty,
            CraftSteps = ReadIntList(ref reader)
        };
    }

    /// <summary>
    /// A null list is written as an empty array, so it reads back as an empty list rather than
    /// null.
    /// </summary>
    private static void WriteIntList(ref MessagePackWriter writer, List<int> list)
    {
        if (list == null)
        {
            writer.WriteArrayHeader(0);
            return;
        }
        writer.WriteArrayHeader(list.Count);
        foreach (int v in list) { writer.Write(v); }
    }

    private static void WriteStringList(ref MessagePackWriter writer, List<string> list)
    {
        if (list == null)
        {
            writer.WriteArrayHeader(0);
            return;
        }
        writer.WriteArrayHeader(list.Count);
        // Null entries inside the list are written as empty strings, so the reader never sees nil
        // elements.
        foreach (string s in list) { writer.Write(s ?? string.Empty); }
    }

    /// <summary>
    /// Reads the header count and then that many int32 values. The capacity is preset from the
    /// count.
    /// </summary>
    private static List<int> ReadIntList(ref MessagePackReader reader)
    {
        int n = reader.ReadArrayHeader();
        var list = new List<int>(n);
        for (int i = 0; i < n; i++) { list.Add(reader.ReadInt32()); }
        return list;
    }

    /// <summary>
    /// Same as ReadIntList, with any nil string turned into an empty string.
    /// </summary>
    private static List<string> ReadStringList(ref MessagePackReader reader)
    {
        int n = reader.ReadArrayHeader();
        var list = new List<string>(n);
        for (int i = 0; i < n; i++) { list.Add(reader.ReadString() ?? string.Empty); }
        return list;
    }
}

internal sealed class ApplyShipModuleEditResponseFormatter : IMessagePackFormatter<ApplyShipModuleEditResponsePacket>
{
    public static readonly ApplyShipModuleEditResponseFormatter Instance = new ApplyShipModuleEditResponseFormatter();

    public void Serialize(ref MessagePackWriter writer, ApplyShipModuleEditResponsePacket value, MessagePackSerializerOptions options)
    {
        // Six elements. The ready time is written as a 64-bit tick count and read back with
        // ReadInt64.
        writer.WriteArrayHeader(6);
        writer.Write(value.RequestId ?? string.Empty);
        writer.Write(value.Success);
        writer.Write(value.ErrorMessage ?? string.Empty);
        writer.Write(value.ReadyAtUtcTicks);
        writer.Write(value.TotalCreditCost);
        writer.Write(value.MovedToShipSlotId);
    }

    public ApplyShipModuleEditResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The count is not checked. The six fields are read in exactly Serialize's order.
        reader.ReadArrayHeader();
        return new ApplyShipModuleEditResponsePacket
        {
            RequestId = reader.ReadString() ?? string.Empty,
            Success = reader.ReadBoolean(),
            ErrorMessage = reader.ReadString() ?? string.Empty,
            ReadyAtUtcTicks = reader.ReadInt64(),
            TotalCreditCost = reader.ReadInt32(),
            MovedToShipSlotId = reader.ReadInt32()
        };
    }
}
