// Stand-in for the mod loader's plug-in base, attributes, paths and plug-in table (BepInEx, BepInEx.Bootstrap), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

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
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    // A loaded plug-in as the loader lists it. The host fills these in (stand-in: all settable).
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public string Location { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    // Folders of the loader, rooted at the game folder.
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string ManagedPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        static Paths() => SetRoot(Directory.GetCurrentDirectory());
        /// <summary>Host hook: roots every path at a game folder (BepInEx/, BepInEx/config, BepInEx/plugins...);
        /// managedPath defaults to gameRoot/Game_Data/Managed.</summary>
        public static void SetRoot(string gameRoot, string managedPath = null)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            ManagedPath = Path.GetFullPath(managedPath ?? Path.Combine(GameRootPath, "Game_Data", "Managed"));
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }

    // Base of plug-ins: a MonoBehaviour that gets its Info, Config (BepInEx/config/GUID.cfg) and Logger when created.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("A plug-in needs the BepInPlugin attribute: " + GetType());
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
                Bootstrap.Chainloader.PluginInfos[meta.GUID] = info = new PluginInfo
                {
                    Metadata = meta, Location = GetType().Assembly.Location,
                };
            info.Instance ??= this;
            Info = info;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID. The host fills it; a plug-in created without an entry adds its own.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
    }
}
