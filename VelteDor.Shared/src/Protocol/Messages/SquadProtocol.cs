/*
 * Squad action strings and limits: up to six members, name bounds of 2 and 40, and 60-second
 * invite and disconnect windows.
 */
namespace VelteDor.Shared.Protocol.Messages
{
    public static class SquadActions
    {
        public const string Create = "create";
        public const string Invite = "invite";
        public const string Accept = "accept";
        public const string Decline = "decline";
        public const string Leave = "leave";
        public const string Kick = "kick";
        public const string State = "state";
    }

    public static class SquadLimits
    {
        public const int MaxMembers = 6;
        public const int NameMin = 2;
        public const int NameMax = 40;
        /// <summary>
        /// The invite and disconnect windows are separate constants that happen to share the value
        /// 60.
        /// </summary>
        public const int InviteSeconds = 60;
        public const int DisconnectGraceSeconds = 60;
    }
}
