// Stand-in for BepInEx.Bootstrap.Chainloader: loads the plugin classes of an assembly onto the manager GameObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Creates each BaseUnityPlugin of the assembly as a component of the manager object, checking incompatibilities first.</summary>
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null) { ManagerObject = new GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
            var loaded = new List<BaseUnityPlugin>();
            // This stub does not check BepInDependency or BepInProcess, unlike BepInEx, which
            // skips plugins whose hard dependencies are missing.
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
                string clash = type.GetCustomAttributes<BepInIncompatibility>().Select(a => a.IncompatibilityGUID).FirstOrDefault(PluginInfos.ContainsKey);
                if (clash != null) { Logging.Logger.CreateLogSource("BepInEx").LogError("Could not load [" + meta.Name + "] because it is incompatible with " + clash); continue; }
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta, Location = assembly.Location };
                Logging.Logger.CreateLogSource("BepInEx").LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(type));
            }
            return loaded;
        }
    }
}
