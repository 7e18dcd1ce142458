/*
 * Encodes the design feed, player design library, voting and saved-design packets as MessagePack
 * positional arrays, one formatter per packet type, each exposed as a stateless Instance that
 * FleetFeedPacketResolver returns. Flat packets are read back strictly in the order written, and
 * the outer header count is read but never used. The three list-bearing responses nest one array
 * per record inside the outer array. They write a null or empty list as an empty array, so a
 * decoded list is never null. Nil strings decode as empty, except Privacy, which falls back to
 * "Public".
 */
using System.Collections.Generic;
using MessagePack;
using MessagePack.Formatters;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization;

// Hand-rolled formatters for the fleet-wide feed packets. The entry list is nested
// objects, so they write the positional array tree by hand rather than relying on
// the reflection formatter's whole-object-with-field-name-keys shape.

public sealed class SubmitDesignRequestFormatter : IMessagePackFormatter<SubmitDesignRequestPacket>
{
    public static readonly SubmitDesignRequestFormatter Instance = new SubmitDesignRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, SubmitDesignRequestPacket value, MessagePackSerializerOptions options)
    {
        // Five elements: DNA string, description, privacy label, for-sale flag and sale price as
        // an integer.
        writer.WriteArrayHeader(5);
        writer.Write(value.DnaString);
        writer.Write(value.Description);
        writer.Write(value.Privacy);
        writer.Write(value.ForSale);
        writer.Write(value.SalePrice);
    }
    public SubmitDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The outer count is discarded. The object initializer below evaluates its assignments top
        // to bottom, which is what keeps each read aligned with the write order in Serialize. A
        // nil privacy entry decodes as "Public" instead of empty.
        reader.ReadArrayHeader();
        return new SubmitDesignRequestPacket
        {
            DnaString = reader.ReadString() ?? string.Empty,
            Description = reader.ReadString() ?? string.Empty,
            Privacy = reader.ReadString() ?? "Public",
            ForSale = reader.ReadBoolean(),
            SalePrice = reader.ReadInt32()
        };
    }
}

public sealed class SubmitDesignResponseFormatter : IMessagePackFormatter<SubmitDesignResponsePacket>
{
    public static readonly SubmitDesignResponseFormatter Instance = new SubmitDesignResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, SubmitDesignResponsePacket value, MessagePackSerializerOptions options)
    {
        // Success flag, error text, then the new design id as an integer.
        writer.WriteArrayHeader(3);
        writer.Write(value.Success);
        writer.Write(value.Error);
        writer.Write(value.DesignId);
    }
    public SubmitDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // Reads exactly three elements in the order Serialize wrote them.
        reader.ReadArrayHeader();
        return new SubmitDesignResponsePacket
        {
            Success = reader.ReadBoolean(),
            Error = reader.ReadString() ?? string.Empty,
            DesignId = reader.ReadInt32()
        };
    }
}

public sealed class GetDesignFeedRequestFormatter : IMessagePackFormatter<GetDesignFeedRequestPacket>
{
    public static readonly GetDesignFeedRequestFormatter Instance = new GetDesignFeedRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, GetDesignFeedRequestPacket value, MessagePackSerializerOptions options)
    {
        // Offset, Limit and SortMode travel as three integers in that order. Their meaning is left
        // to the code that fills and reads the packet.
        writer.WriteArrayHeader(3);
        writer.Write(value.Offset);
        writer.Write(value.Limit);
        writer.Write(value.SortMode);
    }
    public GetDesignFeedRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // All three values are read with ReadInt32, so each position must hold an integer.
        reader.ReadArrayHeader();
        return new GetDesignFeedRequestPacket
        {
            Offset = reader.ReadInt32(),
            Limit = reader.ReadInt32(),
            SortMode = reader.ReadInt32()
        };
    }
}

public sealed class GetDesignFeedResponseFormatter : IMessagePackFormatter<GetDesignFeedResponsePacket>
{
    public static readonly GetDesignFeedResponseFormatter Instance = new GetDesignFeedResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, GetDesignFeedResponsePacket value, MessagePackSerializerOptions options)
    {
        // Outer array of three elements: the entry list, the error string and the voted post ids.
        // Example: two entries and one voted id give [[e1, e2], "", [id]], where each e is a
        // six-element array.
        writer.WriteArrayHeader(3);

        var entries = value.Entries;
        // Null and empty lists both go out as a zero-length array, so Deserialize always builds a
        // list and never meets nil here.
        if (entries is null || entries.Count == 0)
        {
            writer.WriteArrayHeader(0);
        }
        else
        {
            writer.WriteArrayHeader(entries.Count);
            foreach (var entry in entries)
            {
                // Each entry is its own six-element array. Deserialize reads the fields back in
                // this exact order and expects all six.
                writer.WriteArrayHeader(6);
                writer.Write(entry.Id);
                writer.Write(entry.AuthorName);
                writer.Write(entry.DesignName);
                writer.Write(entry.DnaString);
                writer.Write(entry.ModuleCount);
                writer.Write(entry.WeeklyAwards);
            }
        }

        // A null error is written as an empty string rather than nil.
        writer.Write(value.Error ?? string.Empty);

        // post ids the requesting player has voted for
        var votedIds = value.VotedPostIds;
        // Same null-or-empty handling as the entries. The return here ends Serialize because the
        // voted ids are the last of the three outer elements.
        if (votedIds is null || votedIds.Count == 0)
        {
            writer.WriteArrayHeader(0);
            return;
        }
        writer.WriteArrayHeader(votedIds.Count);
        foreach (var postId in votedIds)
            writer.Write(postId);
    }
    public GetDesignFeedResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // The outer header is consumed without checking its count. The entry count from the next
        // header presizes the list, and zero yields an empty list.
        reader.ReadArrayHeader();
        int entryCount = reader.ReadArrayHeader();
        var entries = new List<DesignFeedEntry>(entryCount);
        for (int i = 0; i < entryCount; i++)
        {
            // The per-entry header is read and dropped; the six fields follow in Serialize's
            // order.
            reader.ReadArrayHeader();
            entries.Add(new DesignFeedEntry
            {
                Id = reader.ReadInt32(),
                AuthorName = reader.ReadString() ?? string.Empty,
                DesignName = reader.ReadString() ?? string.Empty,
                DnaString = reader.ReadString() ?? string.Empty,
                ModuleCount = reader.ReadInt32(),
                WeeklyAwards = reader.ReadInt32()
            });
        }
        // Error sits between the two lists, so it must be read here, after every entry and before
        // the voted-id header.
        string? error = reader.ReadString();
        // Voted ids form a flat array of integers, one per post id; zero yields an empty list.
        int votedCount = reader.ReadArrayHeader();
        var votedPostIds = new List<int>(votedCount);
        for (int i = 0; i < votedCount; i++)
            votedPostIds.Add(reader.ReadInt32());
        return new GetDesignFeedResponsePacket
        {
            Entries = entries,
            Error = error ?? string.Empty,
            VotedPostIds = votedPostIds
        };
    }
}

public sealed class GetPlayerDesignsRequestFormatter : IMessagePackFormatter<GetPlayerDesignsRequestPacket>
{
    public static readonly GetPlayerDesignsRequestFormatter Instance = new GetPlayerDesignsRequestFormatter();
    /// <summary>
    /// The request has no fields but still writes an empty array, which gives Deserialize a header
    /// to consume.
    /// </summary>
    public void Serialize(ref MessagePackWriter writer, GetPlayerDesignsRequestPacket value, MessagePackSerializerOptions options)
        => writer.WriteArrayHeader(0);
    public GetPlayerDesignsRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // Consumes the empty header written above; the packet carries nothing else.
        reader.ReadArrayHeader();
        return new GetPlayerDesignsRequestPacket();
    }
}

public sealed class GetPlayerDesignsResponseFormatter : IMessagePackFormatter<GetPlayerDesignsResponsePacket>
{
    public static readonly GetPlayerDesignsResponseFormatter Instance = new GetPlayerDesignsResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, GetPlayerDesignsResponsePacket value, MessagePackSerializerOptions options)
    {
        // Two elements: the design list, then the error string.
        writer.WriteArrayHeader(2);

        var designs = value.Designs;
        // A null or empty list is written as a zero-length array.
        if (designs is null || designs.Count == 0)
            writer.WriteArrayHeader(0);
        else
        {
            writer.WriteArrayHeader(designs.Count);
            foreach (var design in designs)
            {
                // Each design record is a five-element array: id, name, DNA string, comment,
                // public flag.
                writer.WriteArrayHeader(5);
                writer.Write(design.Id);
                writer.Write(design.Name);
                writer.Write(design.DnaString);
                writer.Write(design.Comment);
                writer.Write(design.IsPublic);
            }
        }

        // A null error goes out as an empty string.
        writer.Write(value.Error ?? string.Empty);
    }
    public GetPlayerDesignsResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        // The design count from the nested header presizes the list.
        int count = reader.ReadArrayHeader();
        var designs = new List<PlayerDesignRecord>(count);
        for (int i = 0; i < count; i++)
        {
            reader.ReadArrayHeader();
            designs.Add(new PlayerDesignRecord
            {
                Id = reader.ReadInt32(),
                Name = reader.ReadString() ?? string.Empty,
                DnaString = reader.ReadString() ?? string.Empty,
                Comment = reader.ReadString() ?? string.Empty,
                IsPublic = reader.ReadBoolean()
            });
        }

        // Error is read in the initializer only after the loop has consumed every design, which
        // matches its position after the list in Serialize.
        return new GetPlayerDesignsResponsePacket
        {
            Designs = designs,
            Error = reader.ReadString() ?? string.Empty
        };
    }
}

public sealed class SavePlayerDesignRequestFormatter : IMessagePackFormatter<SavePlayerDesignRequestPacket>
{
    public static readonly SavePlayerDesignRequestFormatter Instance = new SavePlayerDesignRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, SavePlayerDesignRequestPacket value, MessagePackSerializerOptions options)
    {
        // Name, DNA string, comment, public flag. Deserialize reads these in the same order,
        // ending with ReadBoolean for the flag.
        writer.WriteArrayHeader(4);
        writer.Write(value.Name);
        writer.Write(value.DnaString);
        writer.Write(value.Comment);
        writer.Write(value.IsPublic);
    }
    public SavePlayerDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new SavePlayerDesignRequestPacket
        {
            Name = reader.ReadString() ?? string.Empty,
            DnaString = reader.ReadString() ?? string.Empty,
            Comment = reader.ReadString() ?? string.Empty,
            IsPublic = reader.ReadBoolean()
        };
    }
}

public sealed class SavePlayerDesignResponseFormatter : IMessagePackFormatter<SavePlayerDesignResponsePacket>
{
    public static readonly SavePlayerDesignResponseFormatter Instance = new SavePlayerDesignResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, SavePlayerDesignResponsePacket value, MessagePackSerializerOptions options)
    {
        // Same three-element shape as the submit response: success, error, design id.
        writer.WriteArrayHeader(3);
        writer.Write(value.Success);
        writer.Write(value.Error);
        writer.Write(value.DesignId);
    }
    public SavePlayerDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new SavePlayerDesignResponsePacket
        {
            Success = reader.ReadBoolean(),
            Error = reader.ReadString() ?? string.Empty,
            DesignId = reader.ReadInt32()
        };
    }
}

public sealed class DeletePlayerDesignRequestFormatter : IMessagePackFormatter<DeletePlayerDesignRequestPacket>
{
    public static readonly DeletePlayerDesignRequestFormatter Instance = new DeletePlayerDesignRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, DeletePlayerDesignRequestPacket value, MessagePackSerializerOptions options)
    {
        // One-element array holding the id of the design to delete.
        writer.WriteArrayHeader(1);
        writer.Write(value.DesignId);
    }
    public DeletePlayerDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new DeletePlayerDesignRequestPacket { DesignId = reader.ReadInt32() };
    }
}

public sealed class DeletePlayerDesignResponseFormatter : IMessagePackFormatter<DeletePlayerDesignResponsePacket>
{
    public static readonly DeletePlayerDesignResponseFormatter Instance = new DeletePlayerDesignResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, DeletePlayerDesignResponsePacket value, MessagePackSerializerOptions options)
    {
        // Only success and error are sent; no id is echoed back.
        writer.WriteArrayHeader(2);
        writer.Write(value.Success);
        writer.Write(value.Error);
    }
    public DeletePlayerDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new DeletePlayerDesignResponsePacket
        {
            Success = reader.ReadBoolean(),
            Error = reader.ReadString() ?? string.Empty
        };
    }
}

public sealed class VoteDesignRequestFormatter : IMessagePackFormatter<VoteDesignRequestPacket>
{
    public static readonly VoteDesignRequestFormatter Instance = new VoteDesignRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, VoteDesignRequestPacket value, MessagePackSerializerOptions options)
    {
        // One-element array carrying the post id being voted for.
        writer.WriteArrayHeader(1);
        writer.Write(value.PostId);
    }
    public VoteDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new VoteDesignRequestPacket { PostId = reader.ReadInt32() };
    }
}

public sealed class VoteDesignResponseFormatter : IMessagePackFormatter<VoteDesignResponsePacket>
{
    public static readonly VoteDesignResponseFormatter Instance = new VoteDesignResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, VoteDesignResponsePacket value, MessagePackSerializerOptions options)
    {
        // Success, error, whether an award was granted, and the post's weekly award count
        // afterwards.
        writer.WriteArrayHeader(4);
        writer.Write(value.Success);
        writer.Write(value.Error);
        writer.Write(value.Awarded);
        writer.Write(value.NewWeeklyAwards);
    }
    public VoteDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        // Two booleans sit at positions zero and two, so ReadBoolean must run in exactly those
        // slots.
        reader.ReadArrayHeader();
        return new VoteDesignResponsePacket
        {
            Success = reader.ReadBoolean(),
            Error = reader.ReadString() ?? string.Empty,
            Awarded = reader.ReadBoolean(),
            NewWeeklyAwards = reader.ReadInt32()
        };
    }
}

public sealed class SaveFeedDesignRequestFormatter : IMessagePackFormatter<SaveFeedDesignRequestPacket>
{
    public static readonly SaveFeedDesignRequestFormatter Instance = new SaveFeedDesignRequestFormatter();
    public void Serialize(ref MessagePackWriter writer, SaveFeedDesignRequestPacket value, MessagePackSerializerOptions options)
    {
        // Same one-element layout as the vote request but a separate packet type;
        // FleetFeedPacketResolver routes it to this formatter by type, not by shape.
        writer.WriteArrayHeader(1);
        writer.Write(value.PostId);
    }
    public SaveFeedDesignRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new SaveFeedDesignRequestPacket { PostId = reader.ReadInt32() };
    }
}

public sealed class SaveFeedDesignResponseFormatter : IMessagePackFormatter<SaveFeedDesignResponsePacket>
{
    public static readonly SaveFeedDesignResponseFormatter Instance = new SaveFeedDesignResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, SaveFeedDesignResponsePacket value, MessagePackSerializerOptions options)
    {
        // Five elements; the saved design's name and DNA string come back alongside its new id.
        writer.WriteArrayHeader(5);
        writer.Write(value.Success);
        writer.Write(value.Error);
        writer.Write(value.DesignId);
        writer.Write(value.Name);
        writer.Write(value.DnaString);
    }
    public SaveFeedDesignResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new SaveFeedDesignResponsePacket
        {
            Success = reader.ReadBoolean(),
            Error = reader.ReadString() ?? string.Empty,
            DesignId = reader.ReadInt32(),
            Name = reader.ReadString() ?? string.Empty,
            DnaString = reader.ReadString() ?? string.Empty
        };
    }
}

public sealed class GetSavedDesignsRequestFormatter : IMessagePackFormatter<GetSavedDesignsRequestPacket>
{
    public static readonly GetSavedDesignsRequestFormatter Instance = new GetSavedDesignsRequestFormatter();
    /// <summary>
    /// Empty array, same as the player-designs request.
    /// </summary>
    public void Serialize(ref MessagePackWriter writer, GetSavedDesignsRequestPacket value, MessagePackSerializerOptions options)
        => writer.WriteArrayHeader(0);
    public GetSavedDesignsRequestPacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        return new GetSavedDesignsRequestPacket();
    }
}

public sealed class GetSavedDesignsResponseFormatter : IMessagePackFormatter<GetSavedDesignsResponsePacket>
{
    public static readonly GetSavedDesignsResponseFormatter Instance = new GetSavedDesignsResponseFormatter();
    public void Serialize(ref MessagePackWriter writer, GetSavedDesignsResponsePacket value, MessagePackSerializerOptions options)
    {
        // Two elements: the post list, then the error.
        writer.WriteArrayHeader(2);
        var posts = value.Posts;
        // A null or empty post list is written as a zero-length array, so Deserialize always
        // produces a list.
        if (posts is null || posts.Count == 0)
            writer.WriteArrayHeader(0);
        else
        {
            writer.WriteArrayHeader(posts.Count);
            foreach (var post in posts)
            {
                writer.WriteArrayHeader(5); // { PostId, AuthorToken, Name, DnaString, AwardCount }
                writer.Write(post.PostId);
                writer.Write(post.AuthorToken);
                writer.Write(post.Name);
                writer.Write(post.DnaString);
                writer.Write(post.AwardCount);
            }
        }
        // Error is written as is; a null here goes out as nil, and Deserialize turns it into an
        // empty string.
        writer.Write(value.Error);
    }
    public GetSavedDesignsResponsePacket Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
    {
        reader.ReadArrayHeader();
        // The post count from the nested header presizes the list.
        int count = reader.ReadArrayHeader();
        var posts = new List<SavedDesignRecord>(count);
        for (int i = 0; i < count; i++)
        {
            reader.ReadArrayHeader();
            posts.Add(new SavedDesignRecord
            {
                PostId = reader.ReadInt32(),
                AuthorToken = reader.ReadString() ?? string.Empty,
                Name = reader.ReadString() ?? string.Empty,
                DnaString = reader.ReadString() ?? string.Empty,
                AwardCount = reader.ReadInt32()
            });
        }
        // Error is read after every post, matching its position after the list in Serialize.
        return new GetSavedDesignsResponsePacket { Posts = posts, Error = reader.ReadString() ?? string.Empty };
    }
}
