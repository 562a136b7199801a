// Stand-in for the BepInEx plugin loader's chainloader: loads each DLL in BepInEx/plugins, orders
// the plugins by their dependencies, skips one whose hard dependency is missing, and adds each
// plugin to a GameObject of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        public string Location { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        internal Type type;
    }

    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start()
        {
            var found = new Dictionary<string, PluginInfo>();
            foreach (string path in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly assembly = LoadAssembly(path);
                foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    // A GUID found twice keeps the last one in path order here, while BepInEx
                    // keeps the highest version and skips the rest.
                    found[meta.GUID] = new PluginInfo { Metadata = meta, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(), Location = path, type = type };
                }
            }

            var visiting = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid, found, visiting);
            Log.LogMessage($"Chainloader startup complete, {PluginInfos.Count} plugins loaded");
        }

        private static bool Load(string guid, Dictionary<string, PluginInfo> found, HashSet<string> visiting)
        {
            if (PluginInfos.TryGetValue(guid, out PluginInfo loaded)) return loaded.Instance != null;
            if (!found.TryGetValue(guid, out PluginInfo info) || !visiting.Add(guid)) return false;
            var missing = new List<string>();
            foreach (BepInDependency dep in info.Dependencies)
            {
                bool ok = Load(dep.DependencyGUID, found, visiting);
                if (!ok && (dep.Flags & BepInDependency.DependencyFlags.HardDependency) != 0) missing.Add(dep.DependencyGUID);
            }
            PluginInfos[guid] = info;
            if (missing.Count > 0)
            {
                Log.LogError($"Could not load [{info.Metadata.Name} {info.Metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                return false;
            }
            Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            try
            {
                // Each plugin gets a GameObject of its own here, named by its GUID, whereas
                // BepInEx adds every plugin to one shared manager object.
                info.Instance = (BaseUnityPlugin)new GameObject(info.Metadata.GUID).AddComponent(info.type);
            }
            catch (Exception e)
            {
                Log.LogError($"Error loading [{info.Metadata.Name}]: {e}");
            }
            return info.Instance != null;
        }

        /// <summary>An assembly the process already holds (one the host references) is not loaded twice.</summary>
        private static Assembly LoadAssembly(string path)
        {
            string name = AssemblyName.GetAssemblyName(path).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
        }
    }
}
