using System.Text;

namespace VelteDor.Shared.Gameplay
{
    public static class ShipNameRules
    {
        public const int MaxLength = 30;
        /// <summary>Suffix used when auto-naming a new ship after its first player,
        /// e.g. "Player's New ship". Both clients must agree on this so the bound titles can line up.</summary>
        public const string DefaultNewShipSuffix = "'s New ship";

        /// <summary>
        /// Auto-name for a newly recognized spawn ship: the player name followed by <see cref="DefaultNewShipSuffix"/>.
        /// Sanitizes the player name to the allowed-char set first (so it never trips the normalization tail),
        /// truncates the prefix if needed to stay inside <see cref="MaxLength"/>, then runs it through
        /// <see cref="TryNormalize(string,out string)"/>. Empty/null name falls back to "Player".
        /// </summary>
        public static string BuildDefaultNewShipName(string playerDisplayName)
        {
            // Disallowed characters are dropped first, so the only way normalising can fail is
            // length.
            string owner = SanitizeOwnerFragment(playerDisplayName);
            if (string.IsNullOrEmpty(owner))
            {
                owner = "Player";
            }

            string candidate = owner + DefaultNewShipSuffix;
            if (TryNormalize(candidate, out string normalized, out _))
            {
                return normalized;
            }

            // Prefix room is 30 - 11 = 19 characters, so a 25-character name is cut to 19 before
            // the suffix.
            int reservedForSuffix = MaxLength - DefaultNewShipSuffix.Length;
            if (reservedForSuffix < 1)
            {
                return "New ship";
            }

            if (owner.Length > reservedForSuffix)
            {
                // The truncated prefix may end in a space; TryNormalize trims only the outer ends,
                // so a trailing space stays inside before the suffix.
                owner = owner.Substring(0, reservedForSuffix);
            }

            if (!TryNormalize(owner + DefaultNewShipSuffix, out normalized, out _))
            {
                return "New ship";
            }

            return normalized;
        }

        private static string SanitizeOwnerFragment(string playerDisplayName)
        {
            if (string.IsNullOrWhiteSpace(playerDisplayName))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            string trimmed = playerDisplayName.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (IsAllowedChar(c))
                {
                    builder.Append(c);
                }
            }

            // Trimmed again because removing characters can leave spaces at the ends.
            return builder.ToString().Trim();
        }

        public static bool TryNormalize(string input, out string normalized)
        {
            return TryNormalize(input, out normalized, out _);
        }

        /// <summary>
        /// Whitespace-only or null input succeeds with an empty name. Length is checked before
        /// spaces are collapsed, so "a   b" counts as 5 characters and not 3.
        /// </summary>
        public static bool TryNormalize(string input, out string normalized, out string error)
        {
            normalized = string.Empty;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(input))
            {
                return true;
            }

            string trimmed = input.Trim();
            if (trimmed.Length > MaxLength)
            {
                error = $"Ship name must be {MaxLength} characters or fewer.";
                return false;
            }

            StringBuilder builder = new StringBuilder(trimmed.Length);
            bool lastWasSpace = false;
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (!IsAllowedChar(c))
                {
                    error = "Ship name may only use letters, numbers, spaces, and .-+/*|_'";
                    return false;
                }

                if (c == ' ')
                {
                    if (!lastWasSpace)
                    {
                        builder.Append(c);
                    }
                    lastWasSpace = true;
                    continue;
                }

                builder.Append(c);
                lastWasSpace = false;
            }

            normalized = builder.ToString();
            return true;
        }

        public static bool IsAllowedChar(char c)
        {
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
            return char.IsLetterOrDigit(c)
                || c == ' '
                || c == '.'
                || c == '-'
                || c == '+'
                || c == '/'
                || c == '*'
                || c == '|'
                || c == '_'
                || c == '\'';
        }
    }
}
