namespace VelteDor.Shared.Common
{
    /// <summary>
    /// Build identity constants shared by client and server.
    ///
    /// PacketHeaderVersion is the wire-format version stamped into every
    /// packet envelope. It changes only when the envelope framing itself
    /// changes - never for a schema or gameplay change.
    ///
    /// ProtocolVersion is the client/server compatibility number. It is
    /// bumped by hand for gameplay/netcode changes that old clients cannot
    /// follow.
    /// </summary>
    public static class BuildInfo
    {
        /// <summary>
        /// Shared by client and server as the game's name.
        /// </summary>
        public const string GameName = "0G Nova Adventure";
        /// <summary>
        /// Changing this makes every packet envelope differ from older builds.
        /// </summary>
        public const int PacketHeaderVersion = 1;
        /// <summary>
        /// Client and server must hold the same value to be treated as compatible.
        /// </summary>
        public const int ProtocolVersion = 3;
    }
}
