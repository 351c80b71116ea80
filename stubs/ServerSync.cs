// Stand-in for the ServerSync library (not served here): a ConfigSync that keeps the entries it is
// given. The network push of synced values to clients is not rebuilt.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public sealed class ConfigSync
    {
        private readonly List<ConfigEntryBase> m_synced = new List<ConfigEntryBase>();

        public ConfigSync(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string DisplayName { get; set; }
        public string CurrentVersion { get; set; }
        public bool ModRequired { get; set; }

        public IReadOnlyList<ConfigEntryBase> SyncedEntries => m_synced;
        public ConfigEntryBase LockingEntry { get; private set; }

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            m_synced.Add(configEntry);
        }

        public void AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig)
        {
            LockingEntry = lockingConfig;
        }
    }
}
