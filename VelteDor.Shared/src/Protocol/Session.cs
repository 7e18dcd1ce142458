/*
 * User roles and the ushort message IDs that tag each network message, followed by GM user action
 * codes and reliable event codes. Every NetMsgId member has an explicit number, so declaration
 * order does not affect the values. The list is grouped by feature rather than sorted. No two
 * NetMsgId members share a number, and the ranges leave gaps between features. Changing an
 * existing number changes which message that ID identifies, and a new message needs a number not
 * yet taken.
 */
using MessagePack;

namespace VelteDor.Shared.Protocol
{
    /// <summary>
    /// Player roles take 0 to 4 and staff roles take 10 to 13, leaving 5 to 9 unnamed, and
    /// default(UserRole) is Player.
    /// </summary>
    public enum UserRole : int
    {
        Player    = 0,
        User2     = 1,
        User3     = 2,
        User4     = 3,
        User5     = 4,
        /// <summary>
        /// Staff roles rise in steps of one from Moderator to Developer, so values at or above
        /// Moderator cover all four of them.
        /// </summary>
        Moderator = 10,
        GameMaster = 11,
        Admin      = 12,
        Developer  = 13,
    }

    /// <summary>
    /// Backed by ushort, so IDs can go up to 65535, and default(NetMsgId) is 0, which names no
    /// message.
    /// </summary>
    public enum NetMsgId : ushort
    {
        ConnectHello = 1, ConnectAccept = 2,
        InputCmd = 3, WorldSnapshot = 4,
        /// <summary>
        /// 900 sits far above its neighbours in the declaration, between 4 and 5.
        /// </summary>
        UpdateShipVisuals = 900,
        ReliableEvent = 5,
        ConsoleCommand = 50, ConsoleResponse = 51,
        Ping = 6, Pong = 7,
        SectorJumpRequest = 8, SectorJumpAck = 9,
        AsteroidField = 10, DisconnectNotify = 11,
        RequestAction = 20, ActionGranted = 21,

        ActivityStateRequest = 22,
        ActivityStateApproval = 23,

        CheckUsernameRequest  = 30, CheckUsernameResponse = 31,
        RegisterRequest       = 32, LoginRequest         = 33,
        AuthSuccess = 34, AuthFailure = 35, RegisterConfirmRequest = 36,
        /// <summary>
        /// 26 and 27 are declared after 36 in the account block, although their numbers are lower.
        /// </summary>
        RefreshRequest = 26, RefreshSuccess = 27,
        ServiceProviderRequest = 40, ServiceProviderInfo = 41,

        SectorServiceAreasRequest = 42,
        SectorServiceAreasResponse = 43,
        /// <summary>
        /// Inventory and storage messages use 200 to 208, and the store catalog and GM store
        /// messages continue up to 224.
        /// </summary>
        Inventory          = 200, RequestStorageId    = 201, StorageIdAssigned    = 202,
        InventoryMove      = 203, PurchaseStorage     = 204, RequestInventory     = 205,
        StorageRenameRequest = 206,
        ConsumeItem          = 207,
        UninstallModule      = 208,
        StoreCatalogRequest       = 209,
        StoreCatalogResponse      = 210,
        PurchaseStoreItem         = 211,
        PurchaseStoreItemResult   = 212,
        GmStoreCatalogGetRequest    = 213,
        GmStoreCatalogGetResponse   = 214,
        /// <summary>
        /// The add and remove requests, 215 and 216, both pair with the single mutate response at
        /// 217.
        /// </summary>
        GmStoreCatalogAddRequest    = 215,
        GmStoreCatalogRemoveRequest = 216,
        GmStoreCatalogMutateResponse = 217,
        GmStructureSpawnRequest     = 218,
        GmStructureSpawnResponse    = 219,
        GmStructureDespawnRequest   = 220,
        GmStructureDespawnResponse  = 221,
        /// <summary>
        /// The get and set requests at 222 and 223 share one response, 224.
        /// </summary>
        GmCheatsGetRequest          = 222,
        GmCheatsSetRequest          = 223,
        GmCheatsResponse            = 224,
        /// <summary>
        /// From 300 the IDs run without gaps up to 449, apart from 439. This range covers items,
        /// ship actions, feedback, blueprints, trade, loot, crafting, designs, cities and world
        /// cells.
        /// </summary>
        RequestItemDefinitions = 300, ItemDefinitionsList = 301,
        ShipStatsUpdate = 302, ShipActionRequest = 303, ShipActionResult = 304,
        PlayerDestructionEvent = 305, PlayerReconstructRequest = 306, PlayerReconstructAck = 307,
        UnderAttackNotify = 308,
        WeaponShotBroadcast = 309,
        BarrelExitSyncRequest = 310,
        BarrelExitSyncBroadcast = 311,
        /// <summary>
        /// Feedback messages alternate request then response, each request even and its response
        /// the next odd number.
        /// </summary>
        FeedbackSubmitRequest = 312, FeedbackSubmitResponse = 313,
        FeedbackListRequest = 314, FeedbackListResponse = 315,
        FeedbackDetailRequest = 316, FeedbackDetailResponse = 317,
        FeedbackMarkReadRequest = 318, FeedbackMarkReadResponse = 319,
        FeedbackUnreadCountRequest = 320, FeedbackUnreadCountResponse = 321,
        GmUserSearchRequest = 322, GmUserSearchResponse = 323,
        GmUserActionRequest = 324, GmUserActionResponse = 325,
        SaveBlueprintRequest = 326, SaveBlueprintResponse = 327,
        BuildShipFromBlueprintRequest = 328, BuildShipFromBlueprintResponse = 329,
        BlueprintDnaRequest = 330, BlueprintDnaResponse = 331,

        /// <summary>
        /// The trade block pairs only the nearby-players lookup, and the invite, session, offer,
        /// lock, confirm and cancel IDs 334 to 342 stand alone.
        /// </summary>
        TradeNearbyPlayersRequest  = 332,
        TradeNearbyPlayersResponse = 333,

        TradeInviteRequest        = 334,
        TradeInviteNotify         = 335,
        TradeInviteReply          = 336,
        TradeInviteDeniedNotify   = 337,
        TradeSessionState         = 338,
        TradeOfferUpdate          = 339,
        TradeLockToggle           = 340,
        TradeConfirm              = 341,
        TradeCancel               = 342,

        LootBoxInteractRequest  = 343,
        LootBoxInteractResponse = 344,
        DropTablesReloadRequest  = 345,
        DropTablesReloadResponse = 346,
        GmDropTablesGetRequest      = 347,
        GmDropTablesGetResponse     = 348,
        GmDropTableSaveRequest      = 349,
        GmDropTableSaveResponse     = 350,
        GmDropTableDeleteRequest    = 351,
        GmDropTableDeleteResponse   = 352,
        GmEntityTemplatesGetRequest   = 353,
        GmEntityTemplatesGetResponse  = 354,
        GmEntityTemplateSaveRequest   = 355,
        GmEntityTemplateSaveResponse  = 356,
        GmEntityTemplateDeleteRequest = 357,
        GmEntityTemplateDeleteResponse = 358,
        LootBoxContentsGetRequest     = 359,
        LootBoxContentsGetResponse    = 360,
        GmEntitySpawnRequest          = 361,
        GmEntitySpawnResponse         = 362,
        SpawnTriggerFiredRequest       = 363,
        SpawnTriggerFiredResponse      = 364,
        SpawnTriggerCatalogGetRequest  = 365,
        SpawnTriggerCatalogGetResponse = 366,

        /// <summary>
        /// Single and batch sell each have a request and a result, using 367 to 370.
        /// </summary>
        SellStoreItem             = 367,
        SellStoreItemResult       = 368,
        SellStoreItemsBatch       = 369,
        SellStoreItemsBatchResult = 370,

        CraftingStateRequest = 371,
        CraftingStatePacket  = 372,
        ResearchStartRequest = 373,
        ResearchStartResponse = 374,
        CraftModuleRequest   = 375,
        CraftModuleResponse  = 376,

        /// <summary>
        /// Account ship messages 377 to 384 come in request and response pairs, with each request
        /// on an odd number.
        /// </summary>
        AccountShipListRequest   = 377,
        AccountShipListResponse  = 378,
        CreateAccountShipRequest = 379,
        CreateAccountShipResponse = 380,
        SwitchActiveShipRequest  = 381,
        SwitchActiveShipResponse = 382,
        RecycleAccountShipRequest = 383,
        RecycleAccountShipResponse = 384,

        SaveManufactureSessionRequest  = 385,
        SaveManufactureSessionResponse = 386,
        GetManufactureSessionRequest   = 387,
        GetManufactureSessionResponse  = 388,

        ApplyShipModuleEditRequest  = 389,
        ApplyShipModuleEditResponse = 390,

        SubmitDesignRequest         = 391,
        SubmitDesignResponse        = 392,
        GetDesignFeedRequest        = 393,
        GetDesignFeedResponse       = 394,
        GetPlayerDesignsRequest     = 395,
        GetPlayerDesignsResponse    = 396,
        SavePlayerDesignRequest     = 397,
        SavePlayerDesignResponse    = 398,
        DeletePlayerDesignRequest   = 399,
        DeletePlayerDesignResponse  = 400,
        VoteDesignRequest           = 401,
        VoteDesignResponse          = 402,
        SaveFeedDesignRequest       = 403,
        SaveFeedDesignResponse      = 404,
        GetSavedDesignsRequest      = 405,
        GetSavedDesignsResponse     = 406,

        RepairRequest               = 407,
        RepairResponse              = 408,

        GmCreativeGiveItemRequest   = 409,
        GmCreativeGiveItemResponse  = 410,

        /// <summary>
        /// Launch and detonate, 411 and 412, have no matching response member here.
        /// </summary>
        RocketLaunch = 411,
        RocketDetonate = 412,

        RequestRocketMagazines = 413,
        RocketMagazinesState = 414,

        LoadModuleAmmoRequest = 415,

        /// <summary>
        /// City messages 416 to 421 include several requests with no matching response name, and
        /// GetCityStateRequest pairs with CityStateResponse at 418.
        /// </summary>
        DeployCityAnchorRequest = 416,
        GetCityStateRequest = 417,
        CityStateResponse = 418,
        NearbyCityState = 419,
        RenameCityRequest = 420,

        SaveCityDnaRequest = 421,

        DynamicAsteroidSpawned = 422,
        DynamicAsteroidRemoved = 423,
        GmUpdateStatusRequest = 424,
        GmUpdateStatusResponse = 425,

        GmServerSettingsRequest = 426,
        GmServerSettingsResponse = 427,

        AsteroidSpinStarted = 428,

        GmServerModsRequest = 429,
        GmServerModsResponse = 430,

        SetCityGravityRequest = 431,

        RockFrozen = 432,

        RestartCityAnchorRequest = 433,

        SetCityRepairPriceRequest = 434,
        TurretMountsRequest = 435,
        TurretMountsResponse = 436,
        SetCityDefenceRequest = 437,
        TurretStatusBroadcast = 438,

        /// <summary>
        /// World cell and GM world reset messages use 440 to 448, and 449 adds the inventory move
        /// result.
        /// </summary>
        WorldCellSubscribe = 440,
        WorldCellUnsubscribe = 441,
        WorldCellState = 442,
        WorldChangeEvent = 443,
        WorldCellResyncRequest = 444,
        GmResetWorldRequest = 445,
        GmResetWorldResult = 446,
        GmSetSeedRequest = 447,
        GmSetSeedResult = 448,
        InventoryMoveResult = 449,

        /// <summary>
        /// After 449 the IDs jump to 460, then advance in small feature blocks with gaps at 462 to
        /// 469, at 472 and at 477 to 479.
        /// </summary>
        ClanRequest = 460,
        ClanResponse = 461,

        RepairDeviceRequest = 470,
        RepairDeviceResponse = 471,

        DeliveryRequest = 473,
        DeliveryResponse = 474,

        RobotToolRequest = 475,
        RobotToolResponse = 476,

        AutomationScriptsRequest = 480,
        AutomationScriptsResponse = 481,

        RefineryRequest = 482,
        RefineryResponse = 483,

        MachineRequest = 484,
        MachineResponse = 485,

        /// <summary>
        /// Droid trip, crates, tumble and shield state, at 486, 487, 488 and 495, are single IDs
        /// without a request partner.
        /// </summary>
        DroidTripEvent = 486,

        PlatformCratesEvent = 487,

        ShipTumble = 488,

        DeployDriveRequest = 489,
        DeployDriveResponse = 490,

        ActivateDriveRequest = 491,
        ActivateDriveResponse = 492,

        SquadRequest = 493,
        SquadResponse = 494,

        SupportShieldState = 495,

        ShipPartWearRequest = 496,
        ShipPartWearResponse = 497,

        AccountShipDnaRequest = 498,
        AccountShipDnaResponse = 499,

        /// <summary>
        /// GM log listing and chunk fetch form two request and response pairs, 500 to 503.
        /// </summary>
        GmLogListRequest = 500,
        GmLogListResponse = 501,
        GmLogChunkRequest = 502,
        GmLogChunkResponse = 503,

        PlatformShipRequest = 504,
        PlatformShipResponse = 505,

        ResearchBenchRequest = 506,
        ResearchBenchResponse = 507,

        WreckAnnounce = 508,

        GmSetServerSpawnRequest = 509,
        GmSetServerSpawnResponse = 510,

        ScavengeRequest = 511,
        /// <summary>
        /// 512 is the highest ID apart from 900.
        /// </summary>
        ScavengeState = 512,
    }
}

namespace VelteDor.Shared.Protocol.Messages
{
    /// <summary>
    /// Kick is 0, so a default GmUserActionType is Kick rather than an unset value.
    /// </summary>
    public enum GmUserActionType : byte
    {
        Kick = 0,
        Ban = 1,
        DeleteAccount = 2,
        SetAccountLevel = 3,
    }

    /// <summary>
    /// Values start at 1, so a zeroed ReliableEventType names no event.
    /// </summary>
    public enum ReliableEventType : byte
    {
        Death = 1,
        Respawn = 2,
        PortalJump = 3,
        InventoryDelta = 4,
    }
}
