// Stand-in for ServerSync, which keeps a mod's settings in step with the game server's.
// There is no game server here: it holds the entries it is given and sends nothing.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        private readonly List<object> allConfigs = new();

        public ConfigSync(string name) => Name = name;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            var syncedEntry = new SyncedConfigEntry<T>(configEntry);
            allConfigs.Add(syncedEntry);
            return syncedEntry;
        }
    }

    public class SyncedConfigEntry<T>
    {
        public readonly ConfigEntry<T> SourceConfig;
        public bool SynchronizedConfig = true;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) => SourceConfig = sourceConfig;
    }
}
