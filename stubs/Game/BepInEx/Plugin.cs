// Stand-in for BepInEx plugins: the plugin attributes, PluginInfo, and BaseUnityPlugin with its Config and Logger.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInIncompatibility : Attribute
    {
        public string IncompatibilityGUID { get; }
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        /// <summary>As the plugin host does: metadata from the BepInPlugin attribute, config file named after the GUID, a log source named after the plugin.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
            Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo known) ? known : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Info.Instance = this;
            Chainloader.PluginInfos[meta.GUID] = Info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            // When Paths.ConfigPath is null, this stub falls back to BepInEx/config under the
            // working directory. BepInEx sets that path before any plugin is created.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? Path.Combine(Environment.CurrentDirectory, "BepInEx", "config"), meta.GUID + ".cfg"), true, meta);
        }
    }
}
