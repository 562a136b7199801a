/*
 * Defines the mod's four user-interface settings and reads them back with built-in defaults and
 * clamping, so callers get a usable value even when a setting lookup returns null.
 * AddMissingSettings is reached both at plugin startup and after the game builds its default
 * settings list. It appends each absent setting, and for threshold and offset entries that already
 * exist it rewrites their range and formatter and migrates old default values. A PlayerPrefs flag
 * records that the offset check has run, which limits the offset migration to the first pass. A
 * fixed table supplies English text for a set of locale keys.
 */
using System.Collections.Generic;
using UnityEngine;

namespace InventoryVisibilityFix
{
    internal static class ModSettings
    {
        public const string EnabledSettingName = "inventoryedgefix";
        public const string ThresholdSettingName = "inventoryedgefixthreshold";
        public const string OffsetSettingName = "inventoryedgefixoffset";
        public const string MoveSaveButtonsSettingName = "inventoryedgefixmovebuttons";

        /// <summary>
        /// Threshold is a fraction of map height, so 0.02 means the bottom 2%. A stored value
        /// approximately equal to 0.25 is replaced with 0.02 rather than clamped, because clamping
        /// it would give 0.05.
        /// </summary>
        private const float DefaultThreshold = 0.02f;
        private const float LegacyDefaultThreshold = 0.25f;
        private const float MinThreshold = 0.01f;
        private const float MaxThreshold = 0.05f;
        private const float DefaultOffset = 150f;
        private const float LegacyDefaultOffset = 200f;
        /// <summary>
        /// Set once the offset has been registered or normalized, after which a stored 200 is the
        /// player's own choice and not the old default.
        /// </summary>
        private const string OffsetLegacyCheckedKey = "inventoryedgefixoffsetlegacychecked";
        private const float MinOffset = 50f;
        private const float MaxOffset = 500f;

        /// <summary>
        /// Consulted only by the locale postfix, which uses an entry when the game's lookup returns
        /// the key unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> LocaleFallbacks = new Dictionary<string, string>
        {
            { "gamesetinventoryedgefix", "Inventory Edge Fix" },
            { "gamesetinventoryedgefixdsc", "Move the inventory upward near the bottom edge of the map." },
            { "gamesetinventoryedgefixthreshold", "Inventory Edge Fix Threshold" },
            { "gamesetinventoryedgefixthresholddsc", "Bottom map area, as a percentage of map height, where the fix starts." },
            { "gamesetinventoryedgefixoffset", "Inventory Edge Fix Offset" },
            { "gamesetinventoryedgefixoffsetdsc", "Maximum upward inventory offset in UI pixels." },
            { "gamesetinventoryedgefixmovebuttons", "Move Save/Continue Buttons" },
            { "gamesetinventoryedgefixmovebuttonsdsc", "Move the bottom-depth save and continue buttons left and right while the inventory edge fix is active." }
        };

        /// <summary>
        /// A null lookup reads as true, so the fix stays on unless a SettingBool with this name
        /// exists and is switched off.
        /// </summary>
        public static bool Enabled
        {
            get
            {
                SettingBool setting = Settings.Get<SettingBool>(EnabledSettingName);
                return setting == null || setting.value;
            }
        }

        /// <summary>
        /// Clamps on every read, so even a stored value outside the slider range yields 0.01–0.05.
        /// A null lookup gives 0.02.
        /// </summary>
        public static float BottomThreshold
        {
            get
            {
                SettingFloat setting = Settings.Get<SettingFloat>(ThresholdSettingName);
                return Mathf.Clamp(setting == null ? DefaultThreshold : setting.value, MinThreshold, MaxThreshold);
            }
        }

        /// <summary>
        /// A null lookup gives 150 pixels, and any stored value is clamped to 50–500 on every read.
        /// </summary>
        public static float MaxUpwardOffset
        {
            get
            {
                SettingFloat setting = Settings.Get<SettingFloat>(OffsetSettingName);
                return Mathf.Clamp(setting == null ? DefaultOffset : setting.value, MinOffset, MaxOffset);
            }
        }

        /// <summary>
        /// Unlike Enabled, a null lookup reads as false, so the buttons stay in place unless this
        /// option exists and is turned on.
        /// </summary>
        public static bool MoveSaveButtons
        {
            get
            {
                SettingBool setting = Settings.Get<SettingBool>(MoveSaveButtonsSettingName);
                return setting != null && setting.value;
            }
        }

        /// <summary>
        /// Handles a settings list that already exists when the plugin starts. If the list is still
        /// null, AddMissingSettings returns and the entries are added when the patched
        /// DefaultSettings builds a list.
        /// </summary>
        public static void RegisterIfSettingsLoaded()
        {
            AddMissingSettings(Settings.settings);
        }

        /// <summary>
        /// Can run more than once without creating duplicates, because each setting is added only
        /// when no entry with its name is present.
        /// </summary>
        public static void AddMissingSettings(List<Setting> settings)
        {
            if (settings == null)
            {
                return;
            }

            if (!Contains(settings, EnabledSettingName))
            {
                settings.Add(CreateEnabledSetting());
            }

            if (!Contains(settings, ThresholdSettingName))
            {
                settings.Add(CreateThresholdSetting());
            }
            else
            {
                NormalizeThresholdSetting(settings);
            }

            if (!Contains(settings, OffsetSettingName))
            {
                settings.Add(CreateOffsetSetting());
            }
            else
            {
                NormalizeOffsetSetting(settings);
            }

            // Must come after NormalizeOffsetSetting, because setting the flag first would skip
            // the one migration of a stored 200.
            PlayerPrefs.SetInt(OffsetLegacyCheckedKey, 1);
            PlayerPrefs.Save();

            if (!Contains(settings, MoveSaveButtonsSettingName))
            {
                settings.Add(CreateMoveSaveButtonsSetting());
            }
        }

        public static bool TryGetLocaleFallback(string key, out string value)
        {
            return LocaleFallbacks.TryGetValue(key, out value);
        }

        private static bool Contains(List<Setting> settings, string name)
        {
            // Matches by name only, so an entry of another type still counts as present and is not
            // replaced.
            return settings.Exists(setting => setting != null && setting.name == name);
        }

        private static SettingBool CreateEnabledSetting()
        {
            return new SettingBool
            {
                name = EnabledSettingName,
                category = Setting.SettingCategory.UserInterface,
                value = true
            };
        }

        private static SettingFloat CreateThresholdSetting()
        {
            return new SettingFloat
            {
                name = ThresholdSettingName,
                category = Setting.SettingCategory.UserInterface,
                value = DefaultThreshold,
                min = MinThreshold,
                max = MaxThreshold,
                formatValue = FormatThresholdValue
            };
        }

        private static SettingFloat CreateOffsetSetting()
        {
            return new SettingFloat
            {
                name = OffsetSettingName,
                category = Setting.SettingCategory.UserInterface,
                value = DefaultOffset,
                min = MinOffset,
                max = MaxOffset,
                formatValue = FormatPixelValue
            };
        }

        private static SettingBool CreateMoveSaveButtonsSetting()
        {
            return new SettingBool
            {
                name = MoveSaveButtonsSettingName,
                category = Setting.SettingCategory.UserInterface,
                value = false
            };
        }

        private static void NormalizeThresholdSetting(List<Setting> settings)
        {
            // The as cast yields null when the named entry is not a SettingFloat, and then nothing
            // is normalized.
            SettingFloat setting = settings.Find(item => item != null && item.name == ThresholdSettingName) as SettingFloat;
            if (setting == null)
            {
                return;
            }

            setting.min = MinThreshold;
            setting.max = MaxThreshold;
            setting.formatValue = FormatThresholdValue;
            if (Mathf.Approximately(setting.value, LegacyDefaultThreshold))
            {
                setting.value = DefaultThreshold;
                return;
            }

            // For example, a stored 0.08 becomes 0.05 and a stored 0.005 becomes 0.01.
            setting.value = Mathf.Clamp(setting.value, MinThreshold, MaxThreshold);
        }

        private static void NormalizeOffsetSetting(List<Setting> settings)
        {
            SettingFloat setting = settings.Find(item => item != null && item.name == OffsetSettingName) as SettingFloat;
            if (setting == null)
            {
                return;
            }

            setting.min = MinOffset;
            setting.max = MaxOffset;
            setting.formatValue = FormatPixelValue;
            // A stored 200 is the old default only until the first check; 200 is within range, so
            // one chosen after that is kept.
            if (PlayerPrefs.GetInt(OffsetLegacyCheckedKey, 0) == 0 && Mathf.Approximately(setting.value, LegacyDefaultOffset))
            {
                setting.value = DefaultOffset;
                return;
            }

            // For example, a stored 600 becomes 500, while a stored 200 read after the flag is set
            // stays 200.
            setting.value = Mathf.Clamp(setting.value, MinOffset, MaxOffset);
        }

        private static string FormatThresholdValue(float value)
        {
            // Shows the fraction as a percent with at most one decimal: 0.02 gives "2%" and 0.015
            // gives "1.5%".
            return (value * 100f).ToString("0.#") + "%";
        }

        private static string FormatPixelValue(float value)
        {
            // Rounds to whole pixels, so 150.4 gives "150 px".
            return value.ToString("0") + " px";
        }
    }
}
