/*
 * Clan protocol constants: lowercase action strings, permission bits, join policy codes and size
 * limits. Actions are text, so matching depends on the exact string. Each permission is a single
 * bit within an int, and All is the OR of the ten bits.
 */
namespace VelteDor.Shared.Protocol.Messages
{
    public static class ClanActions
    {
        public const string View = "view";

        public const string Search = "search";
        public const string Create = "create";
        public const string Join = "join";

        public const string Leave = "leave";
        public const string EditProfile = "edit_profile";
        public const string EditColours = "edit_colours";
        public const string SetEmblem = "set_emblem";
        public const string GetEmblem = "get_emblem";
        public const string Kick = "kick";
        public const string SetMemberRank = "set_member_rank";
        public const string TransferLeader = "transfer_leader";
        public const string RankAdd = "rank_add";
        public const string RankEdit = "rank_edit";
        public const string RankDelete = "rank_delete";
        public const string RankMove = "rank_move";
    }

    public static class ClanPermissions
    {
        /// <summary>
        /// Bits 0 to 9 are used, so Invite | Kick is 5.
        /// </summary>
        public const int Invite = 1 << 0;
        public const int Approve = 1 << 1;
        public const int Kick = 1 << 2;
        public const int Post = 1 << 3;
        public const int ModeratePosts = 1 << 4;
        public const int CreateEvents = 1 << 5;
        public const int AssignOutposts = 1 << 6;
        public const int ManageRanks = 1 << 7;
        public const int EditProfile = 1 << 8;
        public const int DeclareWar = 1 << 9;

        /// <summary>
        /// All lists each bit by name, giving 1023, and a new permission stays outside All until it
        /// is added here.
        /// </summary>
        public const int All = Invite | Approve | Kick | Post | ModeratePosts | CreateEvents |
            AssignOutposts | ManageRanks | EditProfile | DeclareWar;
    }

    public static class ClanJoinPolicy
    {
        /// <summary>
        /// Open is 0, the value of an unset int.
        /// </summary>
        public const int Open = 0;
        public const int Application = 1;
        public const int InviteOnly = 2;
    }

    public static class ClanLimits
    {
        public const int NameMin = 3;
        public const int NameMax = 24;
        public const int TagMin = 2;
        public const int TagMax = 5;
        public const int RankNameMax = 20;
        public const int MotdMax = 280;
        public const int MaxRanks = 12;

        /// <summary>
        /// 32 * 1024 is 32768 bytes.
        /// </summary>
        public const int MaxEmblemBytes = 32 * 1024;
        public const int EmblemSize = 128;
    }
}
