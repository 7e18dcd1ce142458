/*
 * Turns protocol messages into byte frames and back. Encode serializes a message with MessagePack
 * using the shared Options, then puts a three-byte header in front of it: a version byte and a
 * little-endian 16-bit message id. TryDecode checks that header, reads the id, and picks the
 * concrete type to deserialize from a switch over NetMsgId. Options is built once in the static
 * constructor from a chain of resolvers, and both methods read it on every call, so sender and
 * receiver must use matching options. Decode failures become a false result, and only
 * deserialization exceptions are logged to the console and passed to the optional OnDecodeError
 * hook.
 */
using System;
using MessagePack;
using MessagePack.Resolvers;
using VelteDor.Shared.Protocol.Messages;

namespace VelteDor.Shared.Protocol.Serialization;

/// <summary>
/// Low-level framing for protocol messages.
/// Frame: 1 byte protocol-version + 2 bytes NetMsgId (LE) + N bytes MessagePack payload.
/// </summary>
public static class PacketCodec
{
    /// <summary>
    /// Number of bytes before the payload: one version byte plus two id bytes. Encode uses it to
    /// size the frame and as the offset where the payload is copied. TryDecode uses it as the
    /// minimum accepted length and as the start of the payload slice. Changing the header layout
    /// means changing this value and the byte writes and reads in both methods together.
    /// </summary>
    private const int HeaderSize = 3;

    /// <summary>
    /// Optional hook that TryDecode calls when deserialization throws, passing the same text as the
    /// console line plus the stack trace. It is a plain public field, not an event, so assigning it
    /// replaces any earlier handler and any code can clear it; when it is null the call is skipped.
    /// It is not called for short frames, wrong versions or unknown ids, which fail quietly. It
    /// runs synchronously on the thread that called TryDecode.
    /// </summary>
    public static Action<string>? OnDecodeError;

    /// <summary>
    /// Serializer options shared by Encode and TryDecode and read on every call, not captured once.
    /// The static constructor sets them before any member of the class is first used. The public
    /// setter lets other code swap them at runtime, which affects every later frame in both
    /// directions. Both peers therefore need resolvers that produce and accept the same payload
    /// layout, or payloads will fail to deserialize and land in the catch path of TryDecode.
    /// </summary>
    public static MessagePack.MessagePackSerializerOptions Options { get; set; }

    /// <summary>
    /// Runs once, before the first access to any static member, so Encode and TryDecode always see
    /// the resolver chain built here unless other code later assigns Options.
    /// </summary>
    static PacketCodec()
    {
        // CompositeResolver asks each resolver in the listed order for a formatter and uses the
        // first one that supplies one, so the custom resolvers at the top take precedence for the
        // types they handle. ContractlessStandardResolver comes last as the fallback: any type not
        // claimed earlier falls through to it, including types without MessagePack attributes. A
        // message type that needs custom formatting must be handled by a resolver placed before
        // it, because anything after the fallback would only be asked for types the fallback does
        // not supply.
        var resolver = CompositeResolver.Create(
            WorldPosResolver.Instance,
            WorldPacketResolver.Instance,
            ConsumeItemPacketResolver.Instance,
            UpdateShipVisualsPacketResolver.Instance,
            GmDropDestructionPacketResolver.Instance,
            SpawnTriggerPacketResolver.Instance,
            BlueprintPacketResolver.Instance,
            PlatformShipPacketResolver.Instance,
            ResearchBenchPacketResolver.Instance,
            AccountShipPacketResolver.Instance,
            LootBoxPacketResolver.Instance,
            FleetFeedPacketResolver.Instance,
            ContractlessStandardResolver.Instance
        );
        // Starts from MessagePackSerializerOptions.Standard and replaces only the resolver, so
        // other settings such as compression stay at the Standard defaults. The result is assigned
        // to the public property, which later assignments can overwrite.
        Options = MessagePackSerializerOptions.Standard.WithResolver(resolver);
    }

    /// <summary>
    /// Builds a complete frame for one message: it serializes the message with Options, then writes
    /// version 1, the id's low byte, the id's high byte and the payload. The id is written as
    /// given, and nothing here checks it against T. TryDecode picks the type to read from the id
    /// alone, so the id passed here must be the one whose decode case names T, or a type with the
    /// same serialized form. Exceptions thrown by the serializer are not caught here and reach the
    /// caller.
    /// </summary>
    public static byte[] Encode<T>(NetMsgId msgId, T message)
    {
        // Serializing first gives the exact payload length, so the frame can be allocated once at
        // its final size instead of being grown or copied twice.
        var payload = MessagePackSerializer.Serialize(message, Options);
        // The frame length is header plus payload. For example, a 10-byte payload gives a 13-byte
        // array, with indexes 0 to 2 for the header and the payload at indexes 3 to 12.
        var frame = new byte[HeaderSize + payload.Length];
        // Version byte. TryDecode rejects any frame whose first byte is not 1, so this constant
        // and that check have to change together.
        frame[0] = 1;
        // The low byte of the id goes first, making the header little-endian. In the default
        // unchecked context the cast to ushort keeps only the low 16 bits of the enum value, so
        // ids must lie in 0 to 65535 to survive the round trip. For id 0x0123 (291), this writes
        // 0x23.
        frame[1] = (byte)((ushort)msgId & 0xFF);
        // High byte: shifting 0x0123 right by 8 gives 0x01, and the mask keeps only those eight
        // bits before the narrowing cast to byte.
        frame[2] = (byte)(((ushort)msgId >> 8) & 0xFF);
        // Copies the serialized payload in at offset HeaderSize. The returned frame holds its own
        // copy of the bytes and shares no storage with the serializer's output array.
        Array.Copy(payload, 0, frame, HeaderSize, payload.Length);
        // A new array is returned on every call, so the caller can keep, queue or change it
        // without affecting other frames.
        return frame;
    }

    /// <summary>
    /// Parses one complete frame held in the span. All bytes after the header are handed to the
    /// deserializer as one payload, so the caller must split a stream into frames before calling.
    /// Returns true only when the length and version are valid, the id has a case in the switch,
    /// and that case's deserializer returns a non-null object. The caller then casts message to the
    /// type that case names. msgId is filled in as soon as the header is read, so a false result
    /// from deserialization still carries the received id.
    /// </summary>
    public static bool TryDecode(
        ReadOnlySpan<byte> packet,
        out NetMsgId msgId,
        out object? message)
    {
        // Both outputs are reset before any check, so each early return leaves a default id and a
        // null message. A false result from this method therefore never carries a message object.
        msgId = default;
        message = null;

        // A frame shorter than the header has no complete id to read, so it is rejected without
        // logging or calling the hook. A frame of exactly three bytes passes this check and
        // continues with an empty payload, which goes to the deserializer like any other.
        if (packet.Length < HeaderSize)
        {
            return false;
        }

        // Only the first byte is examined here; the id bytes are not read unless the version
        // matches.
        var version = packet[0];
        // Any version other than 1 is dropped silently. msgId is still default on this path
        // because the id has not been read yet, so callers cannot tell which message a
        // wrong-version frame held.
        if (version != 1)
        {
            return false;
        }

        // Rebuilds the little-endian id the way Encode wrote it: the low byte comes from index 1
        // and the high byte from index 2, shifted left by 8. For the bytes 0x23 and 0x01 this
        // gives 0x23 | 0x0100 = 0x0123. Both bytes are promoted to int before the shift and OR, so
        // no bits are lost before the final ushort cast.
        var id = (ushort)(packet[1] | (packet[2] << 8));
        // Every 16-bit value converts to NetMsgId, including values with no named member. Such ids
        // match no case below, so the switch yields null and the method returns false.
        msgId = (NetMsgId)id;

        // Everything after the header is taken as the MessagePack payload. The slice is a view
        // over the caller's buffer, not a copy; each case below copies it with ToArray before
        // deserializing.
        var payload = packet.Slice(HeaderSize);

        // The try covers only the deserialization step. Header problems above return false before
        // reaching it, so they never produce console output or reach OnDecodeError.
        try
        {
            // Maps each id to the concrete type it carries. Some ids share one type:
            // BarrelExitSyncRequest and BarrelExitSyncBroadcast both read BarrelExitSync, and
            // CityStateResponse and NearbyCityState both read CityStateResponse. Some type names
            // also differ from their id, such as ShipStatsUpdate reading ShipStatsSnapshot.
            // Callers must therefore branch on msgId, not on the object's runtime type. A NetMsgId
            // member with no case here falls to the null arm, so its frames fail silently; new
            // messages need a case added here.
            message = msgId switch
            {
                NetMsgId.ConnectHello => MessagePackSerializer.Deserialize<ConnectHello>(payload.ToArray(), Options),
                NetMsgId.ConnectAccept => MessagePackSerializer.Deserialize<ConnectAccept>(payload.ToArray(), Options),
                NetMsgId.InputCmd => MessagePackSerializer.Deserialize<InputCmd>(payload.ToArray(), Options),
                NetMsgId.WorldSnapshot => MessagePackSerializer.Deserialize<WorldSnapshot>(payload.ToArray(), Options),
                NetMsgId.ReliableEvent => MessagePackSerializer.Deserialize<ReliableEvent>(payload.ToArray(), Options),
                NetMsgId.Ping => MessagePackSerializer.Deserialize<Ping>(payload.ToArray(), Options),
                NetMsgId.Pong => MessagePackSerializer.Deserialize<Pong>(payload.ToArray(), Options),
                NetMsgId.SectorJumpRequest => MessagePackSerializer.Deserialize<SectorJumpRequest>(payload.ToArray(), Options),
                NetMsgId.SectorJumpAck => MessagePackSerializer.Deserialize<SectorJumpAck>(payload.ToArray(), Options),
                NetMsgId.AsteroidField => MessagePackSerializer.Deserialize<AsteroidField>(payload.ToArray(), Options),
                NetMsgId.DisconnectNotify => MessagePackSerializer.Deserialize<DisconnectNotify>(payload.ToArray(), Options),
                NetMsgId.RequestAction => MessagePackSerializer.Deserialize<RequestAction>(payload.ToArray(), Options),
                NetMsgId.ActionGranted => MessagePackSerializer.Deserialize<ActionGranted>(payload.ToArray(), Options),
                NetMsgId.ActivityStateRequest => MessagePackSerializer.Deserialize<ActivityStateRequest>(payload.ToArray(), Options),
                NetMsgId.ActivityStateApproval => MessagePackSerializer.Deserialize<ActivityStateApproval>(payload.ToArray(), Options),
                NetMsgId.CheckUsernameRequest => MessagePackSerializer.Deserialize<CheckUsernameRequest>(payload.ToArray(), Options),
                NetMsgId.CheckUsernameResponse => MessagePackSerializer.Deserialize<CheckUsernameResponse>(payload.ToArray(), Options),
                NetMsgId.RegisterRequest => MessagePackSerializer.Deserialize<RegisterRequest>(payload.ToArray(), Options),
                NetMsgId.RegisterConfirmRequest => MessagePackSerializer.Deserialize<RegisterConfirmRequest>(payload.ToArray(), Options),
                NetMsgId.LoginRequest => MessagePackSerializer.Deserialize<LoginRequest>(payload.ToArray(), Options),
                NetMsgId.AuthSuccess => MessagePackSerializer.Deserialize<AuthSuccess>(payload.ToArray(), Options),
                NetMsgId.AuthFailure => MessagePackSerializer.Deserialize<AuthFailure>(payload.ToArray(), Options),
                NetMsgId.RefreshRequest => MessagePackSerializer.Deserialize<RefreshRequest>(payload.ToArray(), Options),
                NetMsgId.RefreshSuccess => MessagePackSerializer.Deserialize<RefreshSuccess>(payload.ToArray(), Options),
                NetMsgId.ServiceProviderRequest => MessagePackSerializer.Deserialize<ServiceProviderRequest>(payload.ToArray(), Options),
                NetMsgId.ServiceProviderInfo => MessagePackSerializer.Deserialize<ServiceProviderInfo>(payload.ToArray(), Options),
                NetMsgId.SectorServiceAreasRequest => MessagePackSerializer.Deserialize<SectorServiceAreasRequest>(payload.ToArray(), Options),
                NetMsgId.SectorServiceAreasResponse => MessagePackSerializer.Deserialize<SectorServiceAreasPacket>(payload.ToArray(), Options),
                NetMsgId.Inventory => MessagePackSerializer.Deserialize<InventoryPacket>(payload.ToArray(), Options),
                NetMsgId.RequestStorageId => MessagePackSerializer.Deserialize<RequestStorageId>(payload.ToArray(), Options),
                NetMsgId.StorageIdAssigned => MessagePackSerializer.Deserialize<StorageIdAssigned>(payload.ToArray(), Options),
                NetMsgId.InventoryMove => MessagePackSerializer.Deserialize<InventoryMovePacket>(payload.ToArray(), Options),
                NetMsgId.PurchaseStorage => MessagePackSerializer.Deserialize<PurchaseStoragePacket>(payload.ToArray(), Options),
                NetMsgId.RequestInventory => MessagePackSerializer.Deserialize<RequestInventoryPacket>(payload.ToArray(), Options),
                NetMsgId.StorageRenameRequest => MessagePackSerializer.Deserialize<StorageRenameRequestPacket>(payload.ToArray(), Options),
                NetMsgId.ConsumeItem => MessagePackSerializer.Deserialize<ConsumeItemPacket>(payload.ToArray(), Options),
                NetMsgId.UninstallModule => MessagePackSerializer.Deserialize<UninstallModulePacket>(payload.ToArray(), Options),
                NetMsgId.StoreCatalogRequest => MessagePackSerializer.Deserialize<StoreCatalogRequest>(payload.ToArray(), Options),
                NetMsgId.StoreCatalogResponse => MessagePackSerializer.Deserialize<StoreCatalogResponse>(payload.ToArray(), Options),
                NetMsgId.PurchaseStoreItem => MessagePackSerializer.Deserialize<PurchaseStoreItemPacket>(payload.ToArray(), Options),
                NetMsgId.PurchaseStoreItemResult => MessagePackSerializer.Deserialize<PurchaseStoreItemResult>(payload.ToArray(), Options),
                NetMsgId.SellStoreItem => MessagePackSerializer.Deserialize<SellStoreItemPacket>(payload.ToArray(), Options),
                NetMsgId.SellStoreItemResult => MessagePackSerializer.Deserialize<SellStoreItemResult>(payload.ToArray(), Options),
                NetMsgId.SellStoreItemsBatch => MessagePackSerializer.Deserialize<SellStoreItemsBatchPacket>(payload.ToArray(), Options),
                NetMsgId.SellStoreItemsBatchResult => MessagePackSerializer.Deserialize<SellStoreItemsBatchResult>(payload.ToArray(), Options),
                NetMsgId.CraftingStateRequest => MessagePackSerializer.Deserialize<CraftingStateRequest>(payload.ToArray(), Options),
                NetMsgId.CraftingStatePacket => MessagePackSerializer.Deserialize<CraftingStatePacket>(payload.ToArray(), Options),
                NetMsgId.ResearchStartRequest => MessagePackSerializer.Deserialize<ResearchStartRequest>(payload.ToArray(), Options),
                NetMsgId.ResearchStartResponse => MessagePackSerializer.Deserialize<ResearchStartResponse>(payload.ToArray(), Options),
                NetMsgId.CraftModuleRequest => MessagePackSerializer.Deserialize<CraftModuleRequest>(payload.ToArray(), Options),
                NetMsgId.CraftModuleResponse => MessagePackSerializer.Deserialize<CraftModuleResponse>(payload.ToArray(), Options),
                NetMsgId.AccountShipListRequest => MessagePackSerializer.Deserialize<AccountShipListRequestPacket>(payload.ToArray(), Options),
                NetMsgId.AccountShipListResponse => MessagePackSerializer.Deserialize<AccountShipListResponsePacket>(payload.ToArray(), Options),
                NetMsgId.CreateAccountShipRequest => MessagePackSerializer.Deserialize<CreateAccountShipRequestPacket>(payload.ToArray(), Options),
                NetMsgId.CreateAccountShipResponse => MessagePackSerializer.Deserialize<CreateAccountShipResponsePacket>(payload.ToArray(), Options),
                NetMsgId.SwitchActiveShipRequest => MessagePackSerializer.Deserialize<SwitchActiveShipRequestPacket>(payload.ToArray(), Options),
                NetMsgId.SwitchActiveShipResponse => MessagePackSerializer.Deserialize<SwitchActiveShipResponsePacket>(payload.ToArray(), Options),
                NetMsgId.RecycleAccountShipRequest => MessagePackSerializer.Deserialize<RecycleAccountShipRequestPacket>(payload.ToArray(), Options),
                NetMsgId.RecycleAccountShipResponse => MessagePackSerializer.Deserialize<RecycleAccountShipResponsePacket>(payload.ToArray(), Options),
                NetMsgId.AccountShipDnaRequest => MessagePackSerializer.Deserialize<AccountShipDnaRequestPacket>(payload.ToArray(), Options),
                NetMsgId.AccountShipDnaResponse => MessagePackSerializer.Deserialize<AccountShipDnaResponsePacket>(payload.ToArray(), Options),
                NetMsgId.GmStoreCatalogGetRequest => MessagePackSerializer.Deserialize<GmStoreCatalogGetRequest>(payload.ToArray(), Options),
                NetMsgId.GmStoreCatalogGetResponse => MessagePackSerializer.Deserialize<GmStoreCatalogGetResponse>(payload.ToArray(), Options),
                NetMsgId.GmStoreCatalogAddRequest => MessagePackSerializer.Deserialize<GmStoreCatalogAddRequest>(payload.ToArray(), Options),
                NetMsgId.GmStoreCatalogRemoveRequest => MessagePackSerializer.Deserialize<GmStoreCatalogRemoveRequest>(payload.ToArray(), Options),
                NetMsgId.GmStoreCatalogMutateResponse => MessagePackSerializer.Deserialize<GmStoreCatalogMutateResponse>(payload.ToArray(), Options),
                NetMsgId.GmStructureSpawnRequest => MessagePackSerializer.Deserialize<GmStructureSpawnRequest>(payload.ToArray(), Options),
                NetMsgId.GmStructureSpawnResponse => MessagePackSerializer.Deserialize<GmStructureSpawnResponse>(payload.ToArray(), Options),
                NetMsgId.GmStructureDespawnRequest => MessagePackSerializer.Deserialize<GmStructureDespawnRequest>(payload.ToArray(), Options),
                NetMsgId.GmStructureDespawnResponse => MessagePackSerializer.Deserialize<GmStructureDespawnResponse>(payload.ToArray(), Options),
                NetMsgId.GmSetServerSpawnRequest => MessagePackSerializer.Deserialize<GmSetServerSpawnRequest>(payload.ToArray(), Options),
                NetMsgId.GmSetServerSpawnResponse => MessagePackSerializer.Deserialize<GmSetServerSpawnResponse>(payload.ToArray(), Options),
                NetMsgId.GmCheatsGetRequest => MessagePackSerializer.Deserialize<GmCheatsGetRequest>(payload.ToArray(), Options),
                NetMsgId.GmCheatsSetRequest => MessagePackSerializer.Deserialize<GmCheatsSetRequest>(payload.ToArray(), Options),
                NetMsgId.GmCheatsResponse => MessagePackSerializer.Deserialize<GmCheatsResponse>(payload.ToArray(), Options),
                NetMsgId.GmUpdateStatusRequest => MessagePackSerializer.Deserialize<GmUpdateStatusRequest>(payload.ToArray(), Options),
                NetMsgId.GmUpdateStatusResponse => MessagePackSerializer.Deserialize<GmUpdateStatusResponse>(payload.ToArray(), Options),
                NetMsgId.GmLogListRequest => MessagePackSerializer.Deserialize<GmLogListRequest>(payload.ToArray(), Options),
                NetMsgId.GmLogListResponse => MessagePackSerializer.Deserialize<GmLogListResponse>(payload.ToArray(), Options),
                NetMsgId.GmLogChunkRequest => MessagePackSerializer.Deserialize<GmLogChunkRequest>(payload.ToArray(), Options),
                NetMsgId.GmLogChunkResponse => MessagePackSerializer.Deserialize<GmLogChunkResponse>(payload.ToArray(), Options),
                NetMsgId.GmServerSettingsRequest => MessagePackSerializer.Deserialize<GmServerSettingsRequest>(payload.ToArray(), Options),
                NetMsgId.GmServerSettingsResponse => MessagePackSerializer.Deserialize<GmServerSettingsResponse>(payload.ToArray(), Options),
                NetMsgId.GmServerModsRequest => MessagePackSerializer.Deserialize<GmServerModsRequest>(payload.ToArray(), Options),
                NetMsgId.GmServerModsResponse => MessagePackSerializer.Deserialize<GmServerModsResponse>(payload.ToArray(), Options),
                NetMsgId.ClanRequest => MessagePackSerializer.Deserialize<ClanRequest>(payload.ToArray(), Options),
                NetMsgId.ClanResponse => MessagePackSerializer.Deserialize<ClanResponse>(payload.ToArray(), Options),
                NetMsgId.UpdateShipVisuals => MessagePackSerializer.Deserialize<UpdateShipVisualsPacket>(payload.ToArray(), Options),
                NetMsgId.ConsoleCommand => MessagePackSerializer.Deserialize<ConsoleCommandPacket>(payload.ToArray(), Options),
                NetMsgId.ConsoleResponse => MessagePackSerializer.Deserialize<ConsoleResponsePacket>(payload.ToArray(), Options),
                NetMsgId.RequestItemDefinitions => MessagePackSerializer.Deserialize<RequestItemDefinitions>(payload.ToArray(), Options),
                NetMsgId.ItemDefinitionsList => MessagePackSerializer.Deserialize<ItemDefinitionsList>(payload.ToArray(), Options),
                NetMsgId.ShipStatsUpdate => MessagePackSerializer.Deserialize<ShipStatsSnapshot>(payload.ToArray(), Options),
                NetMsgId.ShipActionRequest => MessagePackSerializer.Deserialize<ShipActionRequest>(payload.ToArray(), Options),
                NetMsgId.ShipActionResult => MessagePackSerializer.Deserialize<ShipActionResult>(payload.ToArray(), Options),
                NetMsgId.PlayerDestructionEvent => MessagePackSerializer.Deserialize<PlayerDestructionEvent>(payload.ToArray(), Options),
                NetMsgId.PlayerReconstructRequest => MessagePackSerializer.Deserialize<PlayerReconstructRequest>(payload.ToArray(), Options),
                NetMsgId.PlayerReconstructAck => MessagePackSerializer.Deserialize<PlayerReconstructAck>(payload.ToArray(), Options),
                NetMsgId.UnderAttackNotify => MessagePackSerializer.Deserialize<UnderAttackNotify>(payload.ToArray(), Options),
                NetMsgId.WeaponShotBroadcast => MessagePackSerializer.Deserialize<WeaponShotBroadcast>(payload.ToArray(), Options),
                NetMsgId.RocketLaunch => MessagePackSerializer.Deserialize<RocketLaunch>(payload.ToArray(), Options),
                NetMsgId.RocketDetonate => MessagePackSerializer.Deserialize<RocketDetonate>(payload.ToArray(), Options),
                NetMsgId.BarrelExitSyncRequest => MessagePackSerializer.Deserialize<BarrelExitSync>(payload.ToArray(), Options),
                NetMsgId.BarrelExitSyncBroadcast => MessagePackSerializer.Deserialize<BarrelExitSync>(payload.ToArray(), Options),
                NetMsgId.FeedbackSubmitRequest => MessagePackSerializer.Deserialize<FeedbackSubmitRequest>(payload.ToArray(), Options),
                NetMsgId.FeedbackSubmitResponse => MessagePackSerializer.Deserialize<FeedbackSubmitResponse>(payload.ToArray(), Options),
                NetMsgId.FeedbackListRequest => MessagePackSerializer.Deserialize<FeedbackListRequest>(payload.ToArray(), Options),
                NetMsgId.FeedbackListResponse => MessagePackSerializer.Deserialize<FeedbackListResponse>(payload.ToArray(), Options),
                NetMsgId.FeedbackDetailRequest => MessagePackSerializer.Deserialize<FeedbackDetailRequest>(payload.ToArray(), Options),
                NetMsgId.FeedbackDetailResponse => MessagePackSerializer.Deserialize<FeedbackDetailResponse>(payload.ToArray(), Options),
                NetMsgId.FeedbackMarkReadRequest => MessagePackSerializer.Deserialize<FeedbackMarkReadRequest>(payload.ToArray(), Options),
                NetMsgId.FeedbackMarkReadResponse => MessagePackSerializer.Deserialize<FeedbackMarkReadResponse>(payload.ToArray(), Options),
                NetMsgId.FeedbackUnreadCountRequest => MessagePackSerializer.Deserialize<FeedbackUnreadCountRequest>(payload.ToArray(), Options),
                NetMsgId.FeedbackUnreadCountResponse => MessagePackSerializer.Deserialize<FeedbackUnreadCountResponse>(payload.ToArray(), Options),
                NetMsgId.GmUserSearchRequest => MessagePackSerializer.Deserialize<GmUserSearchRequest>(payload.ToArray(), Options),
                NetMsgId.GmUserSearchResponse => MessagePackSerializer.Deserialize<GmUserSearchResponse>(payload.ToArray(), Options),
                NetMsgId.GmUserActionRequest => MessagePackSerializer.Deserialize<GmUserActionRequest>(payload.ToArray(), Options),
                NetMsgId.GmUserActionResponse => MessagePackSerializer.Deserialize<GmUserActionResponse>(payload.ToArray(), Options),
                NetMsgId.PlatformShipRequest => MessagePackSerializer.Deserialize<PlatformShipRequestPacket>(payload.ToArray(), Options),
                NetMsgId.PlatformShipResponse => MessagePackSerializer.Deserialize<PlatformShipResponsePacket>(payload.ToArray(), Options),
                NetMsgId.ResearchBenchRequest => MessagePackSerializer.Deserialize<ResearchBenchRequestPacket>(payload.ToArray(), Options),
                NetMsgId.ResearchBenchResponse => MessagePackSerializer.Deserialize<ResearchBenchResponsePacket>(payload.ToArray(), Options),
                NetMsgId.SaveBlueprintRequest => MessagePackSerializer.Deserialize<SaveBlueprintRequestPacket>(payload.ToArray(), Options),
                NetMsgId.SaveBlueprintResponse => MessagePackSerializer.Deserialize<SaveBlueprintResponsePacket>(payload.ToArray(), Options),
                NetMsgId.BuildShipFromBlueprintRequest => MessagePackSerializer.Deserialize<BuildShipFromBlueprintRequestPacket>(payload.ToArray(), Options),
                NetMsgId.BuildShipFromBlueprintResponse => MessagePackSerializer.Deserialize<BuildShipFromBlueprintResponsePacket>(payload.ToArray(), Options),
                NetMsgId.BlueprintDnaRequest => MessagePackSerializer.Deserialize<BlueprintDnaRequestPacket>(payload.ToArray(), Options),
                NetMsgId.BlueprintDnaResponse => MessagePackSerializer.Deserialize<BlueprintDnaResponsePacket>(payload.ToArray(), Options),
                NetMsgId.GetManufactureSessionRequest => MessagePackSerializer.Deserialize<GetManufactureSessionRequestPacket>(payload.ToArray(), Options),
                NetMsgId.GetManufactureSessionResponse => MessagePackSerializer.Deserialize<GetManufactureSessionResponsePacket>(payload.ToArray(), Options),
                NetMsgId.TradeNearbyPlayersRequest => MessagePackSerializer.Deserialize<TradeNearbyPlayersRequest>(payload.ToArray(), Options),
                NetMsgId.TradeNearbyPlayersResponse => MessagePackSerializer.Deserialize<TradeNearbyPlayersResponse>(payload.ToArray(), Options),
                NetMsgId.TradeInviteRequest => MessagePackSerializer.Deserialize<TradeInviteRequest>(payload.ToArray(), Options),
                NetMsgId.TradeInviteNotify => MessagePackSerializer.Deserialize<TradeInviteNotify>(payload.ToArray(), Options),
                NetMsgId.TradeInviteReply => MessagePackSerializer.Deserialize<TradeInviteReply>(payload.ToArray(), Options),
                NetMsgId.TradeInviteDeniedNotify => MessagePackSerializer.Deserialize<TradeInviteDeniedNotify>(payload.ToArray(), Options),
                NetMsgId.TradeSessionState => MessagePackSerializer.Deserialize<TradeSessionStatePacket>(payload.ToArray(), Options),
                NetMsgId.TradeOfferUpdate => MessagePackSerializer.Deserialize<TradeOfferUpdatePacket>(payload.ToArray(), Options),
                NetMsgId.TradeLockToggle => MessagePackSerializer.Deserialize<TradeLockTogglePacket>(payload.ToArray(), Options),
                NetMsgId.TradeConfirm => MessagePackSerializer.Deserialize<TradeConfirmPacket>(payload.ToArray(), Options),
                NetMsgId.TradeCancel => MessagePackSerializer.Deserialize<TradeCancelPacket>(payload.ToArray(), Options),
                NetMsgId.ScavengeRequest => MessagePackSerializer.Deserialize<ScavengeRequest>(payload.ToArray(), Options),
                NetMsgId.ScavengeState => MessagePackSerializer.Deserialize<ScavengeState>(payload.ToArray(), Options),
                NetMsgId.LootBoxInteractRequest => MessagePackSerializer.Deserialize<LootBoxInteractRequest>(payload.ToArray(), Options),
                NetMsgId.LootBoxInteractResponse => MessagePackSerializer.Deserialize<LootBoxInteractResponse>(payload.ToArray(), Options),
                NetMsgId.LootBoxContentsGetRequest => MessagePackSerializer.Deserialize<LootBoxContentsGetRequest>(payload.ToArray(), Options),
                NetMsgId.LootBoxContentsGetResponse => MessagePackSerializer.Deserialize<LootBoxContentsGetResponse>(payload.ToArray(), Options),
                NetMsgId.WreckAnnounce => MessagePackSerializer.Deserialize<WreckAnnounce>(payload.ToArray(), Options),
                NetMsgId.DropTablesReloadRequest => MessagePackSerializer.Deserialize<DropTablesReloadRequest>(payload.ToArray(), Options),
                NetMsgId.DropTablesReloadResponse => MessagePackSerializer.Deserialize<DropTablesReloadResponse>(payload.ToArray(), Options),
                NetMsgId.GmDropTablesGetRequest => MessagePackSerializer.Deserialize<GmDropTablesGetRequest>(payload.ToArray(), Options),
                NetMsgId.GmDropTablesGetResponse => MessagePackSerializer.Deserialize<GmDropTablesGetResponse>(payload.ToArray(), Options),
                NetMsgId.GmDropTableSaveRequest => MessagePackSerializer.Deserialize<GmDropTableSaveRequest>(payload.ToArray(), Options),
                NetMsgId.GmDropTableSaveResponse => MessagePackSerializer.Deserialize<GmDropTableSaveResponse>(payload.ToArray(), Options),
                NetMsgId.GmDropTableDeleteRequest => MessagePackSerializer.Deserialize<GmDropTableDeleteRequest>(payload.ToArray(), Options),
                NetMsgId.GmDropTableDeleteResponse => MessagePackSerializer.Deserialize<GmDropTableDeleteResponse>(payload.ToArray(), Options),
                NetMsgId.GmEntityTemplatesGetRequest => MessagePackSerializer.Deserialize<GmEntityTemplatesGetRequest>(payload.ToArray(), Options),
                NetMsgId.GmEntityTemplatesGetResponse => MessagePackSerializer.Deserialize<GmEntityTemplatesGetResponse>(payload.ToArray(), Options),
                NetMsgId.GmEntityTemplateSaveRequest => MessagePackSerializer.Deserialize<GmEntityTemplateSaveRequest>(payload.ToArray(), Options),
                NetMsgId.GmEntityTemplateSaveResponse => MessagePackSerializer.Deserialize<GmEntityTemplateSaveResponse>(payload.ToArray(), Options),
                NetMsgId.GmEntityTemplateDeleteRequest => MessagePackSerializer.Deserialize<GmEntityTemplateDeleteRequest>(payload.ToArray(), Options),
                NetMsgId.GmEntityTemplateDeleteResponse => MessagePackSerializer.Deserialize<GmEntityTemplateDeleteResponse>(payload.ToArray(), Options),
                NetMsgId.GmEntitySpawnRequest => MessagePackSerializer.Deserialize<GmEntitySpawnRequest>(payload.ToArray(), Options),
                NetMsgId.GmEntitySpawnResponse => MessagePackSerializer.Deserialize<GmEntitySpawnResponse>(payload.ToArray(), Options),
                NetMsgId.SpawnTriggerFiredRequest => MessagePackSerializer.Deserialize<SpawnTriggerFiredRequest>(payload.ToArray(), Options),
                NetMsgId.SpawnTriggerFiredResponse => MessagePackSerializer.Deserialize<SpawnTriggerFiredResponse>(payload.ToArray(), Options),
                NetMsgId.SpawnTriggerCatalogGetRequest => MessagePackSerializer.Deserialize<SpawnTriggerCatalogGetRequest>(payload.ToArray(), Options),
                NetMsgId.SpawnTriggerCatalogGetResponse => MessagePackSerializer.Deserialize<SpawnTriggerCatalogGetResponse>(payload.ToArray(), Options),
                NetMsgId.ApplyShipModuleEditRequest => MessagePackSerializer.Deserialize<ApplyShipModuleEditRequestPacket>(payload.ToArray(), Options),
                NetMsgId.ApplyShipModuleEditResponse => MessagePackSerializer.Deserialize<ApplyShipModuleEditResponsePacket>(payload.ToArray(), Options),
                NetMsgId.SubmitDesignRequest => MessagePackSerializer.Deserialize<SubmitDesignRequestPacket>(payload.ToArray(), Options),
                NetMsgId.SubmitDesignResponse => MessagePackSerializer.Deserialize<SubmitDesignResponsePacket>(payload.ToArray(), Options),
                NetMsgId.GetDesignFeedRequest => MessagePackSerializer.Deserialize<GetDesignFeedRequestPacket>(payload.ToArray(), Options),
                NetMsgId.GetDesignFeedResponse => MessagePackSerializer.Deserialize<GetDesignFeedResponsePacket>(payload.ToArray(), Options),
                NetMsgId.GetPlayerDesignsRequest => MessagePackSerializer.Deserialize<GetPlayerDesignsRequestPacket>(payload.ToArray(), Options),
                NetMsgId.GetPlayerDesignsResponse => MessagePackSerializer.Deserialize<GetPlayerDesignsResponsePacket>(payload.ToArray(), Options),
                NetMsgId.SavePlayerDesignRequest => MessagePackSerializer.Deserialize<SavePlayerDesignRequestPacket>(payload.ToArray(), Options),
                NetMsgId.SavePlayerDesignResponse => MessagePackSerializer.Deserialize<SavePlayerDesignResponsePacket>(payload.ToArray(), Options),
                NetMsgId.DeletePlayerDesignRequest => MessagePackSerializer.Deserialize<DeletePlayerDesignRequestPacket>(payload.ToArray(), Options),
                NetMsgId.DeletePlayerDesignResponse => MessagePackSerializer.Deserialize<DeletePlayerDesignResponsePacket>(payload.ToArray(), Options),
                NetMsgId.VoteDesignRequest => MessagePackSerializer.Deserialize<VoteDesignRequestPacket>(payload.ToArray(), Options),
                NetMsgId.VoteDesignResponse => MessagePackSerializer.Deserialize<VoteDesignResponsePacket>(payload.ToArray(), Options),
                NetMsgId.SaveFeedDesignRequest => MessagePackSerializer.Deserialize<SaveFeedDesignRequestPacket>(payload.ToArray(), Options),
                NetMsgId.SaveFeedDesignResponse => MessagePackSerializer.Deserialize<SaveFeedDesignResponsePacket>(payload.ToArray(), Options),
                NetMsgId.GetSavedDesignsRequest => MessagePackSerializer.Deserialize<GetSavedDesignsRequestPacket>(payload.ToArray(), Options),
                NetMsgId.GetSavedDesignsResponse => MessagePackSerializer.Deserialize<GetSavedDesignsResponsePacket>(payload.ToArray(), Options),
                NetMsgId.RepairRequest => MessagePackSerializer.Deserialize<RepairRequestPacket>(payload.ToArray(), Options),
                NetMsgId.RequestRocketMagazines => MessagePackSerializer.Deserialize<RequestRocketMagazines>(payload.ToArray(), Options),
                NetMsgId.RocketMagazinesState => MessagePackSerializer.Deserialize<RocketMagazinesState>(payload.ToArray(), Options),
                NetMsgId.LoadModuleAmmoRequest => MessagePackSerializer.Deserialize<LoadModuleAmmoRequest>(payload.ToArray(), Options),
                NetMsgId.RepairResponse => MessagePackSerializer.Deserialize<RepairResponsePacket>(payload.ToArray(), Options),
                NetMsgId.InventoryMoveResult => MessagePackSerializer.Deserialize<InventoryMoveResult>(payload.ToArray(), Options),
                NetMsgId.DeployCityAnchorRequest => MessagePackSerializer.Deserialize<DeployCityAnchorRequest>(payload.ToArray(), Options),
                NetMsgId.GetCityStateRequest => MessagePackSerializer.Deserialize<GetCityStateRequest>(payload.ToArray(), Options),
                NetMsgId.CityStateResponse => MessagePackSerializer.Deserialize<CityStateResponse>(payload.ToArray(), Options),
                NetMsgId.NearbyCityState => MessagePackSerializer.Deserialize<CityStateResponse>(payload.ToArray(), Options),
                NetMsgId.RenameCityRequest => MessagePackSerializer.Deserialize<RenameCityRequest>(payload.ToArray(), Options),
                NetMsgId.SaveCityDnaRequest => MessagePackSerializer.Deserialize<SaveCityDnaRequest>(payload.ToArray(), Options),
                NetMsgId.SetCityGravityRequest => MessagePackSerializer.Deserialize<SetCityGravityRequest>(payload.ToArray(), Options),
                NetMsgId.RockFrozen => MessagePackSerializer.Deserialize<RockFrozen>(payload.ToArray(), Options),
                NetMsgId.RestartCityAnchorRequest => MessagePackSerializer.Deserialize<RestartCityAnchorRequest>(payload.ToArray(), Options),
                NetMsgId.SetCityRepairPriceRequest => MessagePackSerializer.Deserialize<SetCityRepairPriceRequest>(payload.ToArray(), Options),
                NetMsgId.TurretMountsRequest => MessagePackSerializer.Deserialize<TurretMountsRequest>(payload.ToArray(), Options),
                NetMsgId.TurretMountsResponse => MessagePackSerializer.Deserialize<TurretMountsResponse>(payload.ToArray(), Options),
                NetMsgId.RepairDeviceRequest => MessagePackSerializer.Deserialize<RepairDeviceRequest>(payload.ToArray(), Options),
                NetMsgId.RepairDeviceResponse => MessagePackSerializer.Deserialize<RepairDeviceResponse>(payload.ToArray(), Options),
                NetMsgId.DeliveryRequest => MessagePackSerializer.Deserialize<DeliveryRequest>(payload.ToArray(), Options),
                NetMsgId.DeliveryResponse => MessagePackSerializer.Deserialize<DeliveryResponse>(payload.ToArray(), Options),
                NetMsgId.RobotToolRequest => MessagePackSerializer.Deserialize<RobotToolRequest>(payload.ToArray(), Options),
                NetMsgId.RobotToolResponse => MessagePackSerializer.Deserialize<RobotToolResponse>(payload.ToArray(), Options),
                NetMsgId.AutomationScriptsRequest => MessagePackSerializer.Deserialize<AutomationScriptsRequest>(payload.ToArray(), Options),
                NetMsgId.AutomationScriptsResponse => MessagePackSerializer.Deserialize<AutomationScriptsResponse>(payload.ToArray(), Options),
                NetMsgId.SetCityDefenceRequest => MessagePackSerializer.Deserialize<SetCityDefenceRequest>(payload.ToArray(), Options),
                NetMsgId.TurretStatusBroadcast => MessagePackSerializer.Deserialize<TurretStatusBroadcast>(payload.ToArray(), Options),
                NetMsgId.RefineryRequest => MessagePackSerializer.Deserialize<RefineryRequest>(payload.ToArray(), Options),
                NetMsgId.RefineryResponse => MessagePackSerializer.Deserialize<RefineryResponse>(payload.ToArray(), Options),
                NetMsgId.MachineRequest => MessagePackSerializer.Deserialize<MachineRequest>(payload.ToArray(), Options),
                NetMsgId.MachineResponse => MessagePackSerializer.Deserialize<MachineResponse>(payload.ToArray(), Options),
                NetMsgId.DroidTripEvent => MessagePackSerializer.Deserialize<DroidTripEvent>(payload.ToArray(), Options),
                NetMsgId.PlatformCratesEvent => MessagePackSerializer.Deserialize<PlatformCratesEvent>(payload.ToArray(), Options),
                NetMsgId.ShipTumble => MessagePackSerializer.Deserialize<ShipTumble>(payload.ToArray(), Options),
                // Deploy / Activate
                NetMsgId.DeployDriveRequest => MessagePackSerializer.Deserialize<DeployDriveRequest>(payload.ToArray(), Options),
                NetMsgId.DeployDriveResponse => MessagePackSerializer.Deserialize<DeployDriveResponse>(payload.ToArray(), Options),
                NetMsgId.ActivateDriveRequest => MessagePackSerializer.Deserialize<ActivateDriveRequest>(payload.ToArray(), Options),
                NetMsgId.ActivateDriveResponse => MessagePackSerializer.Deserialize<ActivateDriveResponse>(payload.ToArray(), Options),
                // Squad
                NetMsgId.SquadRequest => MessagePackSerializer.Deserialize<SquadRequest>(payload.ToArray(), Options),
                NetMsgId.SquadResponse => MessagePackSerializer.Deserialize<SquadResponse>(payload.ToArray(), Options),
                // Support shield
                NetMsgId.SupportShieldState => MessagePackSerializer.Deserialize<SupportShieldState>(payload.ToArray(), Options),
                // Ship part wear
                NetMsgId.ShipPartWearRequest => MessagePackSerializer.Deserialize<ShipPartWearRequest>(payload.ToArray(), Options),
                NetMsgId.ShipPartWearResponse => MessagePackSerializer.Deserialize<ShipPartWearResponse>(payload.ToArray(), Options),
                // Dynamic asteroids
                NetMsgId.DynamicAsteroidSpawned => MessagePackSerializer.Deserialize<DynamicAsteroidSpawned>(payload.ToArray(), Options),
                NetMsgId.DynamicAsteroidRemoved => MessagePackSerializer.Deserialize<DynamicAsteroidRemoved>(payload.ToArray(), Options),
                NetMsgId.AsteroidSpinStarted => MessagePackSerializer.Deserialize<AsteroidSpinStarted>(payload.ToArray(), Options),
                // Persistent world state
                NetMsgId.WorldCellSubscribe => MessagePackSerializer.Deserialize<WorldCellSubscribe>(payload.ToArray(), Options),
                NetMsgId.WorldCellUnsubscribe => MessagePackSerializer.Deserialize<WorldCellUnsubscribe>(payload.ToArray(), Options),
                NetMsgId.WorldCellState => MessagePackSerializer.Deserialize<WorldCellState>(payload.ToArray(), Options),
                NetMsgId.WorldChangeEvent => MessagePackSerializer.Deserialize<WorldChangeEvent>(payload.ToArray(), Options),
                NetMsgId.WorldCellResyncRequest => MessagePackSerializer.Deserialize<WorldCellResyncRequest>(payload.ToArray(), Options),
                // GM creative + world reset / seed
                NetMsgId.GmCreativeGiveItemRequest => MessagePackSerializer.Deserialize<GmCreativeGiveItemRequest>(payload.ToArray(), Options),
                NetMsgId.GmCreativeGiveItemResponse => MessagePackSerializer.Deserialize<GmCreativeGiveItemResponse>(payload.ToArray(), Options),
                NetMsgId.GmResetWorldRequest => MessagePackSerializer.Deserialize<GmResetWorldRequest>(payload.ToArray(), Options),
                NetMsgId.GmResetWorldResult => MessagePackSerializer.Deserialize<GmResetWorldResult>(payload.ToArray(), Options),
                NetMsgId.GmSetSeedRequest => MessagePackSerializer.Deserialize<GmSetSeedRequest>(payload.ToArray(), Options),
                NetMsgId.GmSetSeedResult => MessagePackSerializer.Deserialize<GmSetSeedResult>(payload.ToArray(), Options),
                _ => null
            };
            // True only for a non-null result. An unknown id, or a case whose deserializer returns
            // null, gives false without entering the catch block, so neither the console line nor
            // the hook reports it. A message type that is a struct boxes to a non-null object and
            // is never rejected by this check.
            return message != null;
        }
        catch (Exception ex)
        {
            // Any exception thrown by MessagePack or a formatter lands here, whatever its type.
            // This line is written to the console every time, whether or not a hook is set. It
            // names the id read from the header, which is meaningful because msgId was assigned
            // before the try.
            Console.WriteLine($"[PacketCodec] Decode Error for {msgId}: {ex.Message}");
            // The hook gets the same text plus the stack trace after a newline. This runs inside
            // the catch block, so an exception thrown by the handler is not caught here and
            // escapes from TryDecode instead of producing a false result.
            OnDecodeError?.Invoke($"[PacketCodec] Decode Error for {msgId}: {ex.Message}\n{ex.StackTrace}");
            // On this path message is still null, because the switch expression threw before its
            // result was assigned, while msgId keeps the received id. A caller that checks only
            // the return value sees the same false as for a short, wrong-version or unknown frame,
            // and has to look at msgId or the hook to tell them apart.
            return false;
        }
    }
}
