// Stand-in for BepInEx (the mod loader): the plug-in attributes, the loaded-plug-in table, the
// config folder and the plug-in base class. The host program plays the chainloader: it sets
// Paths.ConfigPath, puts every other installed plug-in into Chainloader.PluginInfos, and adds
// the plug-in's component to a new GameObject (the constructor registers it, as below).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>Null when the text is not a readable version.</summary>
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        /// <summary>The loaded component; null for a plug-in that is only listed.</summary>
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() => Metadata == null ? "?" : Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        /// <summary>The folder of every plug-in's .cfg file; the host points it where it wants.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        /// <summary>
        /// Reads the subclass's BepInPlugin attribute (there must be one), takes the plug-in's row
        /// in Chainloader.PluginInfos or adds one, makes this its Instance, and opens
        /// ConfigPath/GUID.cfg.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException(GetType().FullName + " derives from BaseUnityPlugin without a BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) || info == null)
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata };
            info.Instance = this;
            Info = info;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Every loaded plug-in by GUID. The host adds the other installed plug-ins.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
