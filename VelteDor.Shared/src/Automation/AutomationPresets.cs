/*
 * Defines the fixed catalogue of automation presets, each an id, title, icon, required function
 * value and an ordered list of questions, and checks the answers given to those questions. Find
 * and FindQuestion look entries up by ordinal, case-sensitive match. CheckAnswer dispatches on the
 * question's kind: turret and station answers are resolved as device keys through CityTurrets and
 * CityDevices, while material names and enemy words are checked in place. It returns null for an
 * acceptable answer and a player-facing message otherwise, which the script parser prefixes with a
 * line number.
 */
using System;
using VelteDor.Shared.World;

namespace VelteDor.Shared.Automation
{
    /// <summary>The questions an automation asks, and the answers it will
    /// take. The <b>client</b> builds its block from these, and the
    /// <b>server</b> checks every block against these, so the two cannot
    /// drift apart.</summary>
    public static class AutomationPresets
    {
        /// <summary>"turret:" may answer all.</summary>
        public const string AnswerAll = "all";
        /// <summary>"material:" may answer that anything will do.</summary>
        public const string AnswerAny = "any";

        /// <summary>The kinds of thing a turret can be told to shoot.</summary>
        public static readonly string[] Enemies =
        {
            EnemyAggressive,
            EnemyTrespasser,
            EnemyBoth,
        };
        /// <summary>
        /// These are the exact words an enemy answer must match; CheckAnswer compares them
        /// case-sensitively, so "Both" or "aggressive enemy" is rejected.
        /// </summary>
        public const string EnemyAggressive = "aggressive_enemy";
        public const string EnemyTrespasser = "unauthorized_trespasser";
        public const string EnemyBoth = "both";

        /// <summary>The function an automation requires.</summary>
        public const int FunctionRepair = 8;
        /// <summary>
        /// Two of the four presets require FunctionDelivery and one requires FunctionRepair; the
        /// turret attack preset requires 0.
        /// </summary>
        public const int FunctionDelivery = 16;

        /// <summary>All the automations, in the order they are shown.</summary>
        public static readonly AutomationPreset[] All =
        {
            Make(
                "turret_attacks_enemy",
                "Turret attacks enemy",
                "UI/Icons/icon_lock",
                0,
                Ask("turret", AutomationAnswerKind.Turret, true, false),
                Ask("enemy", AutomationAnswerKind.Enemy)),
            Make(
                "droid_supply_ammo",
                "Droid supply ammo to turret",
                "UI/Icons/icon_inventory",
                FunctionDelivery,
                Ask("turret", AutomationAnswerKind.Turret, true, false)),
            Make(
                "droid_repair_turret",
                "Droid repair turret",
                "UI/Icons/icon_repair",
                FunctionRepair,
                Ask("turret", AutomationAnswerKind.Turret, true, false)),
            Make(
                "drone_deliver_material",
                "Drone deliver material to station",
                "UI/Icons/icon_switch_ship",
                FunctionDelivery,
                Ask("station", AutomationAnswerKind.Station),
                Ask("material", AutomationAnswerKind.Material)),
        };

        /// <summary>
        /// Stores the params array as Questions directly, so a preset's question order is the order
        /// written in All, which is the order CheckBlock checks answers and BuildBlock writes
        /// lines.
        /// </summary>
        static AutomationPreset Make(string id, string title, string icon,
            int requiredFunction, params AutomationQuestion[] questions)
        {
            return new AutomationPreset
            {
                Id = id,
                Title = title,
                Icon = icon,
                RequiredFunction = requiredFunction,
                Questions = questions,
            };
        }

        /// <summary>
        /// Only the turret questions pass allowAll true, and no question in All sets allowAny, so a
        /// material answer of "any" is refused by every shown preset.
        /// </summary>
        static AutomationQuestion Ask(string key, AutomationAnswerKind kind,
            bool allowAll = false, bool allowAny = false)
        {
            return new AutomationQuestion
            {
                Key = key,
                Kind = kind,
                AllowAll = allowAll,
                AllowAny = allowAny,
            };
        }

        /// <summary>
        /// A linear, ordinal, case-sensitive search: "Turret_Attacks_Enemy" finds nothing, and a
        /// null id also yields null because string.Equals accepts null.
        /// </summary>
        public static AutomationPreset Find(string id)
        {
            foreach (AutomationPreset preset in All)
            {
                if (string.Equals(preset.Id, id, StringComparison.Ordinal)) return preset;
            }
            return null;
        }

        /// <summary>
        /// A null preset yields null rather than throwing; keys are matched ordinally, so callers
        /// pass the lowercase keys the script parser produces.
        /// </summary>
        public static AutomationQuestion FindQuestion(AutomationPreset preset, string key)
        {
            if (preset != null)
            {
                foreach (AutomationQuestion question in preset.Questions)
                {
                    if (string.Equals(question.Key, key, StringComparison.Ordinal)) return question;
                }
            }
            return null;
        }

        /// <summary>
        /// A device counts as a turret only with at least one weapon slot and some ammo capacity; a
        /// weapon with no ammo store fails.
        /// </summary>
        public static bool IsTurret(CityDeviceDef device)
        {
            return device != null && device.WeaponSlots > 0 && device.AmmoCapacityM3 > 0;
        }

        /// <summary>
        /// Any device with storage capacity counts as a station, so a turret that also has storage
        /// capacity passes too.
        /// </summary>
        public static bool IsStation(CityDeviceDef device)
        {
            return device != null && device.StorageCapacityM3 > 0;
        }

        /// <summary>Is this a sensible answer? Null if it is, otherwise
        /// what is wrong with it.</summary>
        public static string CheckAnswer(AutomationQuestion question, string value)
        {
            // A null answer is treated as empty, which every branch then rejects as too short, not
            // a device or not a kind of enemy.
            string text = value ?? string.Empty;
            switch (question.Kind)
            {
                case AutomationAnswerKind.Turret:
                    // "all" is tested before any device lookup, so it never needs to exist as a
                    // device key.
                    if (question.AllowAll && text == AnswerAll) return null;
                    return CheckDeviceKey(text, IsTurret, "a turret");

                case AutomationAnswerKind.Station:
                    return CheckDeviceKey(text, IsStation, "a station");

                case AutomationAnswerKind.Material:
                    // The "any" check comes before the length and character rules, so it gets its
                    // own message.
                    if (text == AnswerAny)
                    {
                        return question.AllowAny
                            ? null : "pick one material (any is not one)";
                    }
                    if (text.Length < 1 || text.Length > AutomationLimits.MaxNameChars)
                    {
                        return "a material name must be 1 to "
                            + AutomationLimits.MaxNameChars.ToString(System.Globalization.CultureInfo.InvariantCulture)
                            + " characters";
                    }
                    foreach (char c in text)
                    {
                        // Double quotes and '#' are the two characters StripComment treats
                        // specially inside a value.
                        if (char.IsControl(c) || c == '"' || c == '#')
                        {
                            string what = char.IsControl(c) ? "control characters"
                                : "'" + c + "'";
                            return "a material name cannot contain " + what;
                        }
                    }
                    return null;

                case AutomationAnswerKind.Enemy:
                    // The message lists the allowed words joined with commas, for example "'x' is
                    // not a kind of enemy (use aggressive_enemy, unauthorized_trespasser, both)".
                    if (Array.IndexOf(Enemies, text) < 0)
                    {
                        return "'"
                            + text + "' is not a kind of enemy (use "
                            + string.Join(", ", Enemies)
                            + ")";
                    }
                    return null;

                default:
                    return "unknown question";
            }
        }

        /// <summary>
        /// Judges a device key in two stages: the key must be 1 to 80 characters and resolve to
        /// both a device name and a position through CityTurrets, otherwise the message echoes the
        /// raw key; then that name must be found in CityDevices and pass kindOk, otherwise the
        /// message uses the resolved name. The position values are read only to require that one
        /// exists.
        /// </summary>
        static string CheckDeviceKey(string value, Func<CityDeviceDef, bool> kindOk, string what)
        {
            string name;
            CityDeviceDef def;
            float ignoredX;
            float ignoredY;
            float ignoredZ;
            // Not in the turret register at all is a *different* mistake
            // from being in it but the wrong kind, and the player is told a
            // different thing.
            if (value.Length < 1 || value.Length > 80
                || !CityTurrets.TryGetDeviceName(value, out name)
                || !CityTurrets.TryGetPosition(value, out ignoredX, out ignoredY, out ignoredZ))
            {
                return "'"
                    + value + "' is not " + what + " (pick one from the list)";
            }
            if (!CityDevices.TryGet(name, out def) || !kindOk(def))
            {
                return "'"
                    + name + "' is not " + what;
            }
            return null;
        }

        /// <summary>An answer written the way the game writes it.</summary>
        public static string PlainAnswer(string value)
        {
            // Example: "unauthorized_trespasser" becomes "unauthorized trespasser"; null becomes
            // an empty string.
            return (value ?? string.Empty).Replace('_', ' ');
        }
    }
}
