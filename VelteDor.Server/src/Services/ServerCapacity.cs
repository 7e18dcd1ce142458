using System;
using VelteDor.Auth.Configuration;
using VelteDor.Auth.Security;

namespace VelteDor.Server.Services
{
    /// <summary>
    /// How many pilots this server is allowed to hold, and whether the host may
    /// choose that number.
    ///
    /// <para>Ten is the free listing. An Access Pass lifts it and lets the host
    /// choose the number, with 0 meaning no limit.</para>
    ///
    /// <para>The host token is read from an environment variable once, at
    /// start-up.</para>
    /// </summary>
    public sealed class ServerCapacity
    {
        /// <summary>The free listing.</summary>
        public const int FreeLimit = 10;

        /// <summary>Seats kept past the published limit for staff.</summary>
        public const int StaffAllowance = 3;

        /// <summary>
        /// The environment variable that carries the host token.
        /// </summary>
        public const string TokenVariable = "BRADAZO_HOST_TOKEN";

        private readonly ServerIdentitySettings _settings;

        private ServerCapacity(ServerIdentitySettings settings, bool hasAccessPass, string holder)
        {
            _settings = settings;
            HasAccessPass = hasAccessPass;
            PassHolder = holder;
        }

        /// <summary>Whether a live Access Pass token has been accepted.</summary>
        public bool HasAccessPass { get; private set; }

        /// <summary>Whose access pass is carrying this, for the operator's log.</summary>
        public string PassHolder { get; private set; }

        /// <summary>
        /// The player limit in force, or <see cref="int.MaxValue"/> for no limit.
        ///
        /// <para>Read from the running settings each time, not copied at start-up,
        /// so a changed limit is enforced on the very next login rather than after
        /// the next restart.</para>
        /// </summary>
        public int MaxPlayers
        {
            get
            {
                if (!HasAccessPass)
                {
                    return FreeLimit;
                }

                // Without settings, or with 0 or less, an Access Pass server has no limit.
                int chosen = _settings?.MaxPlayers ?? 0;
                return chosen <= 0 ? int.MaxValue : chosen;
            }
        }

        /// <summary>Whether this server imposes no limit at all.</summary>
        public bool IsUnlimited => MaxPlayers == int.MaxValue;

        /// <summary>
        /// The number staff may be seated to: a few seats past the limit.
        /// </summary>
        public int AbsoluteMax => IsUnlimited ? int.MaxValue : MaxPlayers + StaffAllowance;

        /// <summary>Whether a player is turned away. Asked with the count <i>before</i>
        /// this player, so a server never goes above its limit.</summary>
        public bool IsFull(int currentPlayers)
        {
            // With a limit of 10, a tenth player already present makes the eleventh be refused.
            return !IsUnlimited && currentPlayers >= MaxPlayers;
        }

        /// <summary>Whether a staff member is turned away — the level above
        /// <see cref="IsFull"/>.</summary>
        public bool IsFullForStaff(int currentPlayers)
        {
            // Staff are admitted until the count reaches the limit plus 3, so 13 on a 10-seat
            // server.
            return !IsUnlimited && currentPlayers >= AbsoluteMax;
        }

        /// <summary>
        /// Whether this server lets its host choose the number.
        /// </summary>
        public bool CanChooseLimit => HasAccessPass;

        /// <summary>What the browser and the launch list show. Zero for unlimited.</summary>
        public int AdvertisedMax => IsUnlimited ? 0 : MaxPlayers;

        public static ServerCapacity FromEnvironment(TokenService tokens, ServerIdentitySettings settings)
        {
            string token = Environment.GetEnvironmentVariable(TokenVariable);
            // An absent or blank token leaves the free limit in force with no holder recorded.
            if (string.IsNullOrWhiteSpace(token))
            {
                return new ServerCapacity(settings, hasAccessPass: false, holder: null);
            }

            if (tokens == null)
            {
                // A token with nothing to verify it against must not grant anything.
                Console.WriteLine(
                    "[Capacity] A host token was supplied but this server has no key to " +
                    $"verify it with. Holding at {FreeLimit} players.");
                return new ServerCapacity(settings, hasAccessPass: false, holder: null);
            }

            var status = tokens.ValidateAccessPass(token.Trim());
            if (status == null)
            {
                Console.WriteLine(
                    "[Capacity] The host token did not validate (expired, or signed by " +
                    $"another account service). Holding at {FreeLimit} players.");
                return new ServerCapacity(settings, hasAccessPass: false, holder: null);
            }

            // A valid token with nothing behind it is still not an Access Pass: the
            // signature says who issued it, not whether they are entitled to anything.
            if (!status.Value.HasAccessPass)
            {
                Console.WriteLine(
                    $"[Capacity] {status.Value.Username} has no Access Pass. " +
                    $"This server holds {FreeLimit} players.");
                // The holder is kept for the log even though no Access Pass is granted.
                return new ServerCapacity(settings, hasAccessPass: false, holder: status.Value.Username);
            }

            Console.WriteLine($"[Capacity] Access Pass accepted for {status.Value.Username}.");
            return new ServerCapacity(settings, hasAccessPass: true, holder: status.Value.Username);
        }

        /// <summary>
        /// Grants the Access Pass on the running policy, so it takes effect on the
        /// next login rather than the next restart.
        /// </summary>
        public void GrantAccessPass(string holder)
        {
            // Only the in-memory state changes; a grant here is not written anywhere.
            HasAccessPass = true;
            PassHolder = holder;
        }

        /// <summary>
        /// Sets the player limit, refusing anything the tier does not pay for.
        /// Returns false with a reason rather than clamping silently, so the modal
        /// can say why a number was not accepted.
        /// </summary>
        public bool TrySetMaxPlayers(int requested, out string error)
        {
            error = string.Empty;
            if (_settings == null)
            {
                error = "This server has nowhere to store the setting.";
                return false;
            }

            if (!HasAccessPass)
            {
                error = $"An Access Pass is needed to change the player limit. This server holds {FreeLimit}.";
                return false;
            }

            // 0 is accepted and means no limit; 10000 is the upper bound of what may be chosen.
            if (requested < 0 || requested > 10000)
            {
                error = "Choose a number between 0 (no limit) and " + 10000 + ".";
                return false;
            }

            _settings.MaxPlayers = requested;
            // Saved as well as applied now — so this setting survives a restart.
            _settings.Save();
            return true;
        }

        /// <summary>The line the launch screen shows under the server's name.</summary>
        public string Describe()
        {
            if (!IsUnlimited)
            {
                // The pass holder is shown only when an Access Pass is in force.
                return HasAccessPass ? $"Up to {MaxPlayers} players (Access Pass: {PassHolder})" : $"Up to {MaxPlayers} players";
            }

            return HasAccessPass ? "No limit (Access Pass: " + PassHolder + ")" : "No limit";
        }

        private static class Listing
        {
            /// <summary>Above this, client memory and the sector's authoritative
            /// load matter more than the number the owner might type, and a typo
            /// would otherwise advertise a room that isn't there.</summary>
            public const int MaxReasonablePlayers = 10000;
        }
    }
}
