// Stand-in for ServerSync (the library that gives a plug-in's settings the server's values on
// every client), in-process with no network. It plays the client side:
//   - Every ConfigSync is listed in ConfigSync.All (a newer one with the same Name replaces the
//     older one, as a plug-in that is loaded again registers again).
//   - The host program delivers what a server sends with ConfigSync.ReceiveServerValue(section,
//     key, text) (to every listed sync that has that entry) or sync.ApplyServerValue(...).
//     ClearServerValues() is leaving the server: every entry's local value comes back.
//   - The server's value of the locking entry is the server's lock. Until it arrives, the server
//     is taken to hold that entry's default (it runs the same plug-in). The locking entry itself
//     always shows the server's value.
//   - While the lock is on, the server's values of synchronized entries are set on the client's
//     ConfigEntry (SettingChanged fires); the file keeps the local values, and a local change
//     meanwhile only changes the kept local value. While it is off, the local values stand.
//   - AcceptPeer(name, version) accepts or refuses a peer by its version of the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace ServerSync
{
    public abstract class OwnConfigEntryBase
    {
        internal ConfigSync Owner;
        private bool _synchronized = true;

        public abstract ConfigEntryBase BaseConfig { get; }

        /// <summary>When false the entry stays local whatever the server sends. True by default.</summary>
        public bool SynchronizedConfig
        {
            get => _synchronized;
            set { _synchronized = value; Owner?.Refresh(); }
        }
    }

    public sealed class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public SyncedConfigEntry(ConfigEntry<T> sourceConfig) { SourceConfig = sourceConfig; }
        public ConfigEntry<T> SourceConfig { get; }
        public override ConfigEntryBase BaseConfig => SourceConfig;
    }

    public class ConfigSync
    {
        private static readonly List<ConfigSync> Syncs = new List<ConfigSync>();
        public static IReadOnlyList<ConfigSync> All => Syncs;

        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        private readonly Dictionary<ConfigEntryBase, object> _serverValues = new Dictionary<ConfigEntryBase, object>();
        private OwnConfigEntryBase _lockingEntry;

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;

        public ConfigSync(string name)
        {
            Name = name;
            Syncs.RemoveAll(s => s.Name == name);
            Syncs.Add(this);
        }

        /// <summary>True once a server value has arrived, until ClearServerValues.</summary>
        public bool IsConnected => _serverValues.Count > 0;

        /// <summary>The server's lock: on while connected and the server's locking value is true.</summary>
        public bool IsLocked
        {
            get
            {
                if (!IsConnected) return false;
                if (_lockingEntry == null) return true;
                ConfigEntryBase config = _lockingEntry.BaseConfig;
                object value = _serverValues.TryGetValue(config, out object v) ? v : config.DefaultValue;
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
        }

        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            if (_lockingEntry != null && _lockingEntry.BaseConfig != lockingConfig)
                throw new InvalidOperationException(Name + " already has a locking config entry.");
            SyncedConfigEntry<T> entry = AddConfigEntry(lockingConfig);
            _lockingEntry = entry;
            Refresh();
            return entry;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (configEntry == null) throw new ArgumentNullException(nameof(configEntry));
            foreach (OwnConfigEntryBase own in _entries)
                if (own.BaseConfig == configEntry) return (SyncedConfigEntry<T>)own;
            var entry = new SyncedConfigEntry<T>(configEntry) { Owner = this };
            _entries.Add(entry);
            Refresh();
            return entry;
        }

        /// <summary>
        /// Delivers the server's value (as the .cfg file writes it) of [section] key to every
        /// listed sync that has that entry; returns how many took it.
        /// </summary>
        public static int ReceiveServerValue(string section, string key, string value)
        {
            int taken = 0;
            foreach (ConfigSync sync in Syncs.ToArray())
                if (sync.ApplyServerValue(section, key, value)) taken++;
            return taken;
        }

        /// <summary>False when this sync has no such entry or the text is not a value of its type.</summary>
        public bool ApplyServerValue(string section, string key, string value)
        {
            OwnConfigEntryBase own = _entries.Find(e => e.BaseConfig.Definition.Section == section?.Trim() &&
                                                        e.BaseConfig.Definition.Key == key?.Trim());
            if (own == null) return false;
            ConfigEntryBase config = own.BaseConfig;
            object parsed;
            try { parsed = ConfigText.Read(value, config.SettingType); }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentException || ex is InvalidCastException)
            {
                UnityEngine.Debug.LogWarning("ServerSync: " + (DisplayName ?? Name) + " got \"" + value + "\" from the server for " +
                    config.Definition + ", which is not a " + config.SettingType.Name + "; ignored.");
                return false;
            }
            _serverValues[config] = parsed;
            Refresh();
            return true;
        }

        /// <summary>Leaving the server: its values and lock are forgotten, local values come back.</summary>
        public void ClearServerValues()
        {
            _serverValues.Clear();
            Refresh();
        }

        /// <summary>
        /// Whether a peer whose version of this plug-in is peerVersion (null: not installed) may
        /// connect: refused, with a warning, when below MinimumRequiredVersion.
        /// </summary>
        public bool AcceptPeer(string peerName, string peerVersion)
        {
            if (string.IsNullOrEmpty(MinimumRequiredVersion)) return true;
            bool ok = Version.TryParse(peerVersion, out Version peer) && Version.TryParse(MinimumRequiredVersion, out Version min)
                ? peer >= min
                : peerVersion == MinimumRequiredVersion;
            if (!ok)
                UnityEngine.Debug.LogWarning("ServerSync: refused " + peerName + ": its " + (DisplayName ?? Name) + " version is " +
                    (peerVersion ?? "none (not installed)") + ", the minimum required is " + MinimumRequiredVersion + ".");
            return ok;
        }

        internal void Refresh()
        {
            bool locked = IsLocked;
            foreach (OwnConfigEntryBase own in _entries)
            {
                ConfigEntryBase config = own.BaseConfig;
                bool applies = own == _lockingEntry || (locked && own.SynchronizedConfig);
                if (applies && _serverValues.TryGetValue(config, out object value)) config.SetServerValue(value);
                else config.ReleaseServerValue();
            }
        }
    }
}
