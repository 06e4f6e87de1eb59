// Stand-in for the mod loader (BepInEx) and its wrapper for the game: only what the plug-in uses.
// The host loads a plug-in with `new Plugin()` and `Load()`, then invokes ResoniteHooks.OnEngineReady.
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource { }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public readonly object[] Tags;

        /// <summary>
        /// The description text is dropped here, while BepInEx keeps it on the ConfigDescription.
        /// </summary>
        public ConfigDescription(string description, params object[] configAttributes) => Tags = configAttributes;
    }

    public abstract class ConfigEntryBase(string section, string key, ConfigDescription description)
    {
        public string Section => section;
        public string Key => key;
        public ConfigDescription Description => description;
        public abstract object? BoxedValue { get; set; }
    }

    public class ConfigEntry<T>(string section, string key, T value, ConfigDescription description)
        : ConfigEntryBase(section, key, description)
    {
        /// <summary>
        /// Setting Value here raises no SettingChanged event and saves nothing, unlike BepInEx.
        /// </summary>
        public T Value { get; set; } = value;
        public override object? BoxedValue { get => Value; set => Value = (T)value!; }
    }

    // Keeps the settings in the order they were bound, so a settings page can list them.
    public class ConfigFile
    {
        public readonly List<ConfigEntryBase> Entries = [];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, while BepInEx returns
        /// the entry already bound and reads the value from its config file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> entry = new(section, key, defaultValue, description);
            Entries.Add(entry);
            return entry;
        }
    }
}

namespace BepInEx.NET.Common
{
    public abstract class BasePlugin
    {
        public ManualLogSource Log { get; } = new();
        public ConfigFile Config { get; } = new();
        public Harmony HarmonyInstance { get; }

        protected BasePlugin() => HarmonyInstance = new Harmony(GetType().GetCustomAttribute<BepisResoniteWrapper.ResonitePlugin>()!.GUID);

        public abstract void Load();
    }
}

namespace BepisResoniteWrapper
{
    public static class PluginMetadata { public const string GUID = "BepisResoniteWrapper"; }

    [AttributeUsage(AttributeTargets.Class)]
    public class ResonitePlugin : Attribute
    {
        public readonly string GUID;

        public ResonitePlugin(string GUID, string Name, string Version, string Author, string Link) => this.GUID = GUID;
    }

    public static class ResoniteHooks
    {
        // The host invokes this once the engine is up.
        public static Action? OnEngineReady;
    }
}

namespace BepInExResoniteShim
{
    public static class PluginMetadata { public const string GUID = "BepInExResoniteShim"; }
}
