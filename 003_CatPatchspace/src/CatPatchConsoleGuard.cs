/*
 * Decides whether game UI that takes input is showing, either the console or the crafting panel.
 * The console check first tries a static IsConsoleOpen method on a loaded type named Con, found by
 * a one-time reflection scan and then cached. If there is no such method or the call fails, it
 * reads the game's ConsoleScript instance. Every check swallows exceptions and answers false, so a
 * missing or half-loaded UI counts as closed.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace CatPatchspace
{
    internal static class CatPatchConsoleGuard
    {
        /// <summary>
        /// Set before the scan runs, so the assembly scan happens at most once per process even
        /// when nothing is found.
        /// </summary>
        private static bool _searchedForConMethod;
        private static MethodInfo _conIsConsoleOpenMethod;

        public static bool IsGameInputUiActive()
        {
            return IsConsoleActive() || IsCraftingMenuActive();
        }

        private static bool IsConsoleActive()
        {
            bool consoleOpen;
            if (TryGetConIsConsoleOpen(out consoleOpen))
                return consoleOpen;

            try
            {
                ConsoleScript console = ConsoleScript.instance;
                return console != null && console.active && console.gameObject.activeInHierarchy;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsCraftingMenuActive()
        {
            try
            {
                PlayerCamera cam = PlayerCamera.main;
                if (cam == null || cam.craftingPanel == null)
                    return false;
                return cam.craftingPanel.activeInHierarchy;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryGetConIsConsoleOpen(out bool consoleOpen)
        {
            consoleOpen = false;

            try
            {
                if (_searchedForConMethod)
                {
                    // The scan already ran and found nothing, so the caller falls back to
                    // ConsoleScript.
                    if (_conIsConsoleOpenMethod == null)
                        return false;

                    consoleOpen = (bool)_conIsConsoleOpenMethod.Invoke(null, null);
                    return true;
                }

                _searchedForConMethod = true;
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    Type[] types;
                    try
                    {
                        types = assemblies[i].GetTypes();
                    }
                    catch (ReflectionTypeLoadException reflectionTypeLoadException)
                    {
                        // Keeps the types that did load; entries that failed to load are null and
                        // are skipped below.
                        types = reflectionTypeLoadException.Types;
                    }

                    if (types == null)
                        continue;

                    for (int j = 0; j < types.Length; j++)
                    {
                        Type type = types[j];
                        // Matches on the simple name alone, in any namespace or assembly; the
                        // first Con with a static bool IsConsoleOpen is cached.
                        if (type == null || type.Name != "Con")
                            continue;

                        MethodInfo method = type.GetMethod(
                            "IsConsoleOpen",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                        if (method == null || method.ReturnType != typeof(bool))
                            continue;

                        _conIsConsoleOpenMethod = method;
                        // Invoked with no arguments. If this throws, the method stays cached and
                        // the catch returns false, so this call falls back to ConsoleScript while
                        // later calls try the cached method again.
                        consoleOpen = (bool)_conIsConsoleOpenMethod.Invoke(null, null);
                        return true;
                    }
                }
            }
            catch
            {
                // Fall back to local console state if the Con helper is unavailable.
            }

            return false;
        }
    }
}
