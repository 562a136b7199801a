/*
 * Registers six named input actions with default keys and answers key queries for them, falling
 * back to a caller-given key. Each registration first goes through the Util call, then
 * reflectively finds static dictionaries on several types by full name among the loaded
 * assemblies. It adds the default only where the action is missing, so entries already present are
 * kept. Every registration step catches its own exceptions and logs a warning, so one failing or
 * absent target does not stop the others. The query methods read through KeyBinds and treat a
 * thrown exception or KeyCode.None as "use the fallback".
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace CatPatchspace
{
    internal static class CatPatchKeybinds
    {
        public const string HugAction = "cat_patch_hug";
        public const string HugRejectAction = "cat_patch_reject_hug";
        public const string KissAction = "cat_patch_kiss";
        public const string EmoteWheelAction = "cat_patch_emote_wheel";
        public const string SprayAction = "cat_patch_spray";
        public const string SprayInspectAction = "cat_patch_inspect";

        public const KeyCode FallbackHugRejectKey = KeyCode.J;
        public const KeyCode FallbackSprayKey = KeyCode.G;
        public const KeyCode FallbackSprayInspectKey = KeyCode.I;

        /// <summary>
        /// Kiss and the emote wheel default to KeyCode.None, so until a player binds them,
        /// GetKeyCode returns whatever fallback the caller passes. Calling this again leaves
        /// existing dictionary entries unchanged.
        /// </summary>
        public static void RegisterDefaultsOnce()
        {
            RegisterKeybind(HugAction, KeyCode.H);
            RegisterKeybind(HugRejectAction, FallbackHugRejectKey);
            RegisterKeybind(KissAction, KeyCode.None);
            RegisterKeybind(EmoteWheelAction, KeyCode.None);
            RegisterKeybind(SprayAction, FallbackSprayKey);
            RegisterKeybind(SprayInspectAction, FallbackSprayInspectKey);
        }

        public static bool GetKeyDown(string actionName, KeyCode fallback)
        {
            return Input.GetKeyDown(GetKeyCode(actionName, fallback));
        }

        public static bool GetKey(string actionName, KeyCode fallback)
        {
            return Input.GetKey(GetKeyCode(actionName, fallback));
        }

        /// <summary>
        /// Example: if "cat_patch_spray" resolves to KeyCode.None, or the lookup throws because the
        /// action is unknown, passing KeyCode.G returns G.
        /// </summary>
        public static KeyCode GetKeyCode(string actionName, KeyCode fallback)
        {
            try
            {
                KeyCode bind = KeyBinds.GetBind(actionName);
                return bind == KeyCode.None ? fallback : bind;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// An empty, whitespace-only or failed lookup yields the fallback's enum name, for instance
        /// "J" for FallbackHugRejectKey.
        /// </summary>
        public static string GetBindName(string actionName, KeyCode fallback)
        {
            string bindName = "";

            try
            {
                bindName = KeyBinds.GetBindName(actionName);
            }
            catch
            {
            }

            if (!string.IsNullOrWhiteSpace(bindName))
                return bindName;

            return fallback.ToString();
        }

        /// <summary>
        /// Unlike GetKeyCode there is no fallback here: a None bind and a failing lookup both count
        /// as unbound.
        /// </summary>
        public static bool IsBound(string actionName)
        {
            try
            {
                return KeyBinds.GetBind(actionName) != KeyCode.None;
            }
            catch
            {
                return false;
            }
        }

        private static void RegisterKeybind(string actionName, KeyCode defaultKey)
        {
            try
            {
                KrokoshaCasualtiesUtils.Util.RegisterKeybind(actionName, defaultKey);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("CatPatch keybind registration via Util failed for " + actionName + ": " + e.Message);
            }

            // Each of these is skipped quietly when its type is not loaded, so registration still
            // works when only some of these assemblies are present.
            RegisterDictionaryKeybind("KrokoshaCasualtiesMP.CoopKeybinds", "as_dict", actionName, defaultKey);
            RegisterDictionaryKeybind("KrokoshaCasualtiesUtils.Settings_DefaultSettings_Patch", "custom_binds", actionName, defaultKey);
            RegisterDictionaryKeybind("KrokoshaCasualtiesMP.Settings_DefaultSettings_Patch", "custom_binds", actionName, defaultKey);
            RegisterDictionaryKeybind("Settings_DefaultSettings_Patch", "custom_binds", actionName, defaultKey);
            // The runtime cache on KeyBinds is written last, after the settings tables.
            RegisterRuntimeKeybind(actionName, defaultKey);
        }

        private static void RegisterRuntimeKeybind(string actionName, KeyCode defaultKey)
        {
            RegisterDictionaryKeybind("KeyBinds", "cachedBinds", actionName, defaultKey);
        }

        private static void RegisterDictionaryKeybind(string typeName, string fieldName, string actionName, KeyCode defaultKey)
        {
            try
            {
                Type type = FindType(typeName);
                if (type == null)
                    return;

                FieldInfo field = type.GetField(
                    fieldName,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic
                );

                // GetValue(null) reads the static field; a field that is missing or not an
                // IDictionary ends the step without error.
                IDictionary dict = field != null ? field.GetValue(null) as IDictionary : null;
                if (dict == null)
                    return;

                // Inserting only when absent means an existing binding for this action is never
                // overwritten by the default.
                if (!dict.Contains(actionName))
                    dict[actionName] = defaultKey;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("CatPatch keybind registration failed for " + actionName + " in " + typeName + "." + fieldName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Needs the namespace-qualified name; a bare name like "Settings_DefaultSettings_Patch"
        /// matches only a type in the global namespace. The first assembly in AppDomain order that
        /// defines it wins, and null means no loaded assembly has it.
        /// </summary>
        private static Type FindType(string typeName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                Type type = assemblies[i].GetType(typeName);
                if (type != null)
                    return type;
            }

            return null;
        }
    }
}
