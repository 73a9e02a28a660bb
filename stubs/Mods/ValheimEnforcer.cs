// Stand-in for the ValheimEnforcer plug-in (MidnightsFX.ValheimEnforcer): the server's authority over
// character data. It keeps the server's copy of the local player's appearance keys (Brivovel*) as
// they were when the player joined, and puts that copy back into the player's custom data whenever
// the client changes them.
using System.Collections.Generic;
using System.Linq;
using BepInEx;

namespace ValheimEnforcer
{
    [BepInPlugin("MidnightsFX.ValheimEnforcer", "ValheimEnforcer", "0.33.0")]
    public class ValheimEnforcerPlugin : BaseUnityPlugin
    {
        private Player _player;
        private Dictionary<string, string> _server;

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Dictionary<string, string> data = player.m_customData.Where(kv => kv.Key.StartsWith("Brivovel")).ToDictionary(kv => kv.Key, kv => kv.Value);
            if (player != _player) { _player = player; _server = data; return; }
            if (data.Count == _server.Count && !data.Except(_server).Any()) return;
            foreach (string key in data.Keys) player.m_customData.Remove(key);
            foreach (KeyValuePair<string, string> kv in _server) player.m_customData[kv.Key] = kv.Value;
            UnityEngine.Debug.Log("ValheimEnforcer: restored the server's character data for " + player.name);
        }
    }
}
