/*
 * Holds the server gameplay settings (spray cooldown, dogpile, challenge-mode traps and starter
 * kit) as static properties. Each property is backed by a BepInEx ConfigEntry and a cached field.
 * Before Bind runs, the entries are null, so properties read and write only the cached defaults.
 * After Bind, getters refresh the cache from the entry on each read, and setters write through to
 * the entry. Numeric settings are clamped both when set and when read. Per-trap spawn multipliers
 * follow the same pattern through two dictionaries keyed by trap id.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CatPatchspace
{
    internal static class CatPatchServerSettings
    {
        /// <summary>
        /// Older starter kit lists. Bind replaces a stored value that exactly equals this or the
        /// next constant with DefaultChallengeStarterKitItems; the default differs from the short
        /// list only by carrying more medicalsuture entries.
        /// </summary>
        public const string OldChallengeStarterKitItems = "bandage,tourniquet,splint,waterbottle,flashlight,flimsyknife";
        public const string ShortChallengeStarterKitItems = "medkit,combatpen,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,tourniquet,chestdrain,belt,pistol,headlamp";
        public const string DefaultChallengeStarterKitItems = "medkit,combatpen,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,medicalsuture,tourniquet,chestdrain,belt,pistol,headlamp";
        /// <summary>
        /// These entries stay null until Bind runs, and every property checks for null so it can
        /// work from the cached fields below before binding.
        /// </summary>
        private static ConfigEntry<float> _sprayCooldownSeconds;
        private static ConfigEntry<bool> _dogpileEnabled;
        private static ConfigEntry<float> _dogpileRadius;
        private static ConfigEntry<bool> _challengeModeEnabled;
        private static ConfigEntry<float> _challengeTrapDensity;
        private static ConfigEntry<string> _challengeStarterKitItems;
        private static ConfigEntry<bool> _challengeRandomLandmineHeight;
        private static ConfigEntry<bool> _challengeRandomSpikeOrientation;
        private static ConfigEntry<int> _challengeElderThornbackCount;
        /// <summary>
        /// Cached values are seeded with the same defaults that Bind passes to the config. Once
        /// bound, a getter overwrites its cache from the entry, so the cache holds the raw,
        /// unclamped config value.
        /// </summary>
        private static float _sprayCooldownSecondsValue = 20f;
        private static bool _dogpileEnabledValue = true;
        private static float _dogpileRadiusValue = 1f;
        private static bool _challengeModeEnabledValue = false;
        private static float _challengeTrapDensityValue = 1f;
        private static string _challengeStarterKitItemsValue = DefaultChallengeStarterKitItems;
        private static bool _challengeRandomLandmineHeightValue = false;
        private static bool _challengeRandomSpikeOrientationValue = false;
        private static int _challengeElderThornbackCountValue = 0;
        /// <summary>
        /// Per-trap entries and cached multipliers use the dictionary's default case-sensitive
        /// comparer, so "Landmine" does not find the "landmine" entry.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<float>> _challengeTrapMultipliers = new Dictionary<string, ConfigEntry<float>>();
        private static readonly Dictionary<string, float> _challengeTrapMultiplierValues = new Dictionary<string, float>();
        /// <summary>
        /// Bind creates one multiplier entry for each id here, with a key such as
        /// ChallengeTrapMultiplier_landmine.
        /// </summary>
        public static readonly string[] ChallengeTrapIds = new[]
        {
            "spikestabber",
            "barbedwirefence",
            "beartrap",
            "caveticks",
            "jumppad",
            "landmine",
            "soundcannon",
            "coil",
            "wallbiter",
            "shadecrawler",
            "thornbackyoung",
            "overgrowntick",
            "grabberplant",
            "skullcrusher",
            "geyser",
            "turret"
        };

        public static float SprayCooldownSeconds
        {
            get
            {
                if (_sprayCooldownSeconds != null) _sprayCooldownSecondsValue = _sprayCooldownSeconds.Value;
                // The value is clamped on read too, because the config file can hold any float: a
                // stored 500 returns 300 and a negative value returns 0.
                return Mathf.Clamp(_sprayCooldownSecondsValue, 0f, 300f);
            }
            set
            {
                // The value is clamped before storing, so the cache and the config entry both keep
                // the range-limited number.
                _sprayCooldownSecondsValue = Mathf.Clamp(value, 0f, 300f);
                if (_sprayCooldownSeconds != null) _sprayCooldownSeconds.Value = _sprayCooldownSecondsValue;
            }
        }

        public static bool DogpileEnabled
        {
            get
            {
                if (_dogpileEnabled != null) _dogpileEnabledValue = _dogpileEnabled.Value;
                return _dogpileEnabledValue;
            }
            set
            {
                _dogpileEnabledValue = value;
                if (_dogpileEnabled != null) _dogpileEnabled.Value = value;
            }
        }

        public static float DogpileRadius
        {
            get
            {
                // This reads only the cache, which Bind and the setter both force to 1, so the
                // radius stays 1 whatever the config file holds.
                return _dogpileRadiusValue;
            }
            set
            {
                _dogpileRadiusValue = 1f;
                if (_dogpileRadius != null) _dogpileRadius.Value = _dogpileRadiusValue;
            }
        }

        public static bool ChallengeModeEnabled
        {
            get
            {
                if (_challengeModeEnabled != null) _challengeModeEnabledValue = _challengeModeEnabled.Value;
                return _challengeModeEnabledValue;
            }
            set
            {
                _challengeModeEnabledValue = value;
                if (_challengeModeEnabled != null) _challengeModeEnabled.Value = value;
            }
        }

        public static float ChallengeTrapDensity
        {
            get
            {
                if (_challengeTrapDensity != null) _challengeTrapDensityValue = _challengeTrapDensity.Value;
                // Density is limited to 0.1..5, so a config value of 0 reads back as 0.1 and
                // density never reaches zero through this property.
                return Mathf.Clamp(_challengeTrapDensityValue, 0.1f, 5f);
            }
            set
            {
                _challengeTrapDensityValue = Mathf.Clamp(value, 0.1f, 5f);
                if (_challengeTrapDensity != null) _challengeTrapDensity.Value = _challengeTrapDensityValue;
            }
        }

        public static bool ChallengeRandomLandmineHeight
        {
            get
            {
                if (_challengeRandomLandmineHeight != null) _challengeRandomLandmineHeightValue = _challengeRandomLandmineHeight.Value;
                return _challengeRandomLandmineHeightValue;
            }
            set
            {
                _challengeRandomLandmineHeightValue = value;
                if (_challengeRandomLandmineHeight != null) _challengeRandomLandmineHeight.Value = value;
            }
        }

        public static string ChallengeStarterKitItems
        {
            get
            {
                // A null entry value or a null assignment becomes an empty string, so callers
                // never receive null.
                if (_challengeStarterKitItems != null) _challengeStarterKitItemsValue = _challengeStarterKitItems.Value ?? "";
                return _challengeStarterKitItemsValue ?? "";
            }
            set
            {
                _challengeStarterKitItemsValue = value ?? "";
                if (_challengeStarterKitItems != null) _challengeStarterKitItems.Value = _challengeStarterKitItemsValue;
            }
        }

        public static bool ChallengeRandomSpikeOrientation
        {
            get
            {
                if (_challengeRandomSpikeOrientation != null) _challengeRandomSpikeOrientationValue = _challengeRandomSpikeOrientation.Value;
                return _challengeRandomSpikeOrientationValue;
            }
            set
            {
                _challengeRandomSpikeOrientationValue = value;
                if (_challengeRandomSpikeOrientation != null) _challengeRandomSpikeOrientation.Value = value;
            }
        }

        public static int ChallengeElderThornbackCount
        {
            get
            {
                if (_challengeElderThornbackCount != null) _challengeElderThornbackCountValue = _challengeElderThornbackCount.Value;
                // A config value of 25 reads as 20, and -3 reads as 0.
                return Mathf.Clamp(_challengeElderThornbackCountValue, 0, 20);
            }
            set
            {
                _challengeElderThornbackCountValue = Mathf.Clamp(value, 0, 20);
                if (_challengeElderThornbackCount != null) _challengeElderThornbackCount.Value = _challengeElderThornbackCountValue;
            }
        }

        /// <summary>
        /// Returns the bound entry's value clamped to 0..10. For an id without a bound entry, it
        /// falls back to a value cached by SetChallengeTrapMultiplier, or to 1 when nothing is
        /// cached.
        /// </summary>
        public static float GetChallengeTrapMultiplier(string trapId)
        {
            ConfigEntry<float> entry;
            if (!string.IsNullOrWhiteSpace(trapId) && _challengeTrapMultipliers.TryGetValue(trapId, out entry) && entry != null)
            {
                // The cache keeps the raw value and only the returned number is clamped: 12 is
                // cached as 12 and returned as 10.
                _challengeTrapMultiplierValues[trapId] = entry.Value;
                return Mathf.Clamp(entry.Value, 0f, 10f);
            }

            float lastValue;
            return _challengeTrapMultiplierValues.TryGetValue(trapId, out lastValue) ? Mathf.Clamp(lastValue, 0f, 10f) : 1f;
        }

        /// <summary>
        /// For a bound id, the clamped value goes to both the cache and the entry. For any other id
        /// it only fills the cache, which GetChallengeTrapMultiplier then reads back until the next
        /// Bind clears it.
        /// </summary>
        public static void SetChallengeTrapMultiplier(string trapId, float value)
        {
            ConfigEntry<float> entry;
            if (!string.IsNullOrWhiteSpace(trapId) && _challengeTrapMultipliers.TryGetValue(trapId, out entry) && entry != null)
            {
                _challengeTrapMultiplierValues[trapId] = Mathf.Clamp(value, 0f, 10f);
                entry.Value = _challengeTrapMultiplierValues[trapId];
                return;
            }

            _challengeTrapMultiplierValues[trapId] = Mathf.Clamp(value, 0f, 10f);
        }

        /// <summary>
        /// Creates or loads each entry in the "Server Settings" section and copies its value into
        /// the cache right after binding, so later getters and setters are in step with the file.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            _sprayCooldownSeconds = config.Bind(
                "Server Settings",
                "SprayCooldownSeconds",
                20f,
                "Cooldown in seconds before a player can place another spray.");
            _sprayCooldownSecondsValue = _sprayCooldownSeconds.Value;
            _dogpileEnabled = config.Bind(
                "Server Settings",
                "DogpileEnabled",
                true,
                "Allow nearby sleeping players to form a dogpile and improve sleep quality for later sleepers.");
            _dogpileEnabledValue = _dogpileEnabled.Value;
            _dogpileRadius = config.Bind(
                "Server Settings",
                "DogpileRadius",
                1f,
                "Distance in world units used to group nearby sleeping players into a dogpile. CatPatch currently hardcodes this to 1.00.");
            // Overwrites whatever the file held with 1, so the stored radius matches the value
            // DogpileRadius always reports.
            _dogpileRadius.Value = 1f;
            _dogpileRadiusValue = 1f;
            _challengeModeEnabled = config.Bind(
                "Server Settings",
                "ChallengeModeEnabled",
                false,
                "Enable CatPatch challenge mode. Host/server spawns extra traps every layer and gives starter kits.");
            _challengeModeEnabledValue = _challengeModeEnabled.Value;
            _challengeTrapDensity = config.Bind(
                "Server Settings",
                "ChallengeTrapDensity",
                1f,
                "Multiplier for CatPatch challenge mode extra trap density.");
            _challengeTrapDensityValue = _challengeTrapDensity.Value;
            _challengeStarterKitItems = config.Bind(
                "Server Settings",
                "ChallengeStarterKitItems",
                DefaultChallengeStarterKitItems,
                "Comma-separated item IDs granted once to each player in challenge mode.");
            // The comparison is exact and ordinal, so an old list with extra spaces or a different
            // order is kept as written.
            if (_challengeStarterKitItems.Value == OldChallengeStarterKitItems || _challengeStarterKitItems.Value == ShortChallengeStarterKitItems)
            {
                _challengeStarterKitItems.Value = DefaultChallengeStarterKitItems;
            }
            _challengeStarterKitItemsValue = _challengeStarterKitItems.Value ?? "";
            _challengeRandomLandmineHeight = config.Bind(
                "Server Settings",
                "ChallengeRandomLandmineHeight",
                false,
                "Randomize extra challenge mode landmine height from 0 to 10 world units above the ground.");
            _challengeRandomLandmineHeightValue = _challengeRandomLandmineHeight.Value;
            _challengeRandomSpikeOrientation = config.Bind(
                "Server Settings",
                "ChallengeRandomSpikeOrientation",
                false,
                "Randomize extra challenge mode spike trap rotation.");
            _challengeRandomSpikeOrientationValue = _challengeRandomSpikeOrientation.Value;
            _challengeElderThornbackCount = config.Bind(
                "Server Settings",
                "ChallengeElderThornbackCount",
                0,
                "Number of elder thornbacks to spawn randomly in each challenge mode layer.");
            _challengeElderThornbackCountValue = _challengeElderThornbackCount.Value;
            // Clearing first lets a repeated Bind rebuild both dictionaries from the new
            // ConfigFile. It also drops multipliers cached for ids outside ChallengeTrapIds.
            _challengeTrapMultipliers.Clear();
            _challengeTrapMultiplierValues.Clear();
            for (int i = 0; i < ChallengeTrapIds.Length; i++)
            {
                string trapId = ChallengeTrapIds[i];
                _challengeTrapMultipliers[trapId] = config.Bind(
                    "Server Settings",
                    "ChallengeTrapMultiplier_" + trapId,
                    1f,
                    "Per-trap multiplier for CatPatch challenge mode spawns. 0 disables this trap.");
                _challengeTrapMultiplierValues[trapId] = _challengeTrapMultipliers[trapId].Value;
            }
        }
    }
}
