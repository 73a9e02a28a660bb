/*
 * Wraps a single ServerSync ConfigSync so that config entries can be registered for server
 * synchronization. Initialize must run before either Add method, or GetSync throws. After Reset,
 * Initialize is needed again.
 */
using BepInEx.Configuration;
using ServerSync;

namespace PlayerColors
{
    static class ServerSyncBridge
    {
        private static ConfigSync sync;

        internal static void Initialize(string pluginGuid, string displayName, string version)
        {
            // The minimum required version is set to the running version, so clients reporting an
            // older version fall below it.
            sync = new ConfigSync(pluginGuid)
            {
                DisplayName = displayName,
                CurrentVersion = version,
                MinimumRequiredVersion = version
            };
        }

        internal static void AddLockingConfigEntry(ConfigEntry<bool> entry)
        {
            GetSync().AddLockingConfigEntry(entry);
        }

        internal static void AddConfigEntry<T>(ConfigEntry<T> entry)
        {
            // The sync entry returned by AddConfigEntry is marked as synchronized straight away.
            GetSync().AddConfigEntry(entry).SynchronizedConfig = true;
        }

        internal static void Reset()
        {
            sync = null;
        }

        private static ConfigSync GetSync()
        {
            if (sync == null)
                throw new System.InvalidOperationException("ServerSyncBridge was used before successful initialization.");

            return sync;
        }
    }
}
