// Stand-in for the game's saved characters (PlayerProfile). Each profile is one text file
// "<SaveFolder>/<filename>.profile" of "key=value" lines; custom data lines are "custom.KEY=VALUE".
// Backslashes and line breaks in values are escaped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class PlayerProfile
{
    /// <summary>Where profiles are saved (the host points it at its --saves folder).</summary>
    public static string SaveFolder = "./saves";
    private const string Extension = ".profile";

    public string m_filename;
    public string m_playerName = string.Empty;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public string m_hairItem = string.Empty;
    public string m_beardItem = string.Empty;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public PlayerProfile(string filename = null)
    {
        m_filename = filename ?? string.Empty;
    }

    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name ?? string.Empty;
    public string GetFilename() => m_filename;
    private string FilePath => Path.Combine(SaveFolder, m_filename + Extension);

    /// <summary>The saved characters, sorted by name.</summary>
    public static List<PlayerProfile> GetAllPlayerProfiles()
    {
        var list = new List<PlayerProfile>();
        if (!Directory.Exists(SaveFolder)) return list;
        foreach (string file in Directory.GetFiles(SaveFolder, "*" + Extension))
        {
            var profile = new PlayerProfile(Path.GetFileNameWithoutExtension(file));
            if (profile.Load()) list.Add(profile);
        }
        return list.OrderBy(p => p.m_playerName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Takes the player's look and custom data into the profile.</summary>
    public void SavePlayerData(Player player)
    {
        // Takes only the look and custom data; the game's SavePlayerData serializes the whole
        // player, inventory and skills included.
        m_modelIndex = player.GetPlayerModel();
        m_skinColor = player.m_visEquipment.m_skinColor;
        m_hairColor = player.GetHairColor();
        m_hairItem = player.GetHair();
        m_beardItem = player.GetBeard();
        m_customData = new Dictionary<string, string>(player.m_customData);
    }

    /// <summary>Gives the player the profile's look and custom data.</summary>
    public void LoadPlayerData(Player player)
    {
        // Restores only the look and custom data; the game's LoadPlayerData also loads the rest of
        // the saved player, such as inventory and skills.
        player.SetPlayerModel(m_modelIndex);
        player.SetSkinColor(m_skinColor);
        player.SetHairColor(m_hairColor);
        player.SetHair(m_hairItem);
        player.SetBeard(m_beardItem);
        player.m_customData.Clear();
        foreach (KeyValuePair<string, string> kv in m_customData) player.m_customData[kv.Key] = kv.Value;
    }

    /// <summary>
    /// Writes a text file of key=value lines, where the game's PlayerProfile writes its characters
    /// as binary .fch files.
    /// </summary>
    public bool Save()
    {
        if (string.IsNullOrEmpty(m_filename)) m_filename = m_playerName.ToLowerInvariant();
        var text = new StringBuilder();
        void Line(string key, string value) => text.Append(key).Append('=').Append(Escape(value)).Append('\n');
        Line("name", m_playerName);
        Line("model", m_modelIndex.ToString(CultureInfo.InvariantCulture));
        Line("skin", Vec(m_skinColor));
        Line("hairColor", Vec(m_hairColor));
        Line("hair", m_hairItem);
        Line("beard", m_beardItem);
        foreach (KeyValuePair<string, string> kv in m_customData) Line("custom." + kv.Key, kv.Value);
        Directory.CreateDirectory(SaveFolder);
        File.WriteAllText(FilePath, text.ToString());
        return true;
    }

    public bool Load()
    {
        if (!File.Exists(FilePath)) return false;
        m_customData.Clear();
        foreach (string line in File.ReadAllLines(FilePath))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq), value = Unescape(line.Substring(eq + 1));
            switch (key)
            {
                case "name": m_playerName = value; break;
                case "model": int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out m_modelIndex); break;
                case "skin": m_skinColor = ParseVec(value); break;
                case "hairColor": m_hairColor = ParseVec(value); break;
                case "hair": m_hairItem = value; break;
                case "beard": m_beardItem = value; break;
                default: if (key.StartsWith("custom.", StringComparison.Ordinal)) m_customData[key.Substring(7)] = value; break;
            }
        }
        return true;
    }

    private static string Vec(Vector3 v) => string.Join(" ", new[] { v.x, v.y, v.z }.Select(f => f.ToString("R", CultureInfo.InvariantCulture)));
    private static Vector3 ParseVec(string s)
    {
        float[] f = s.Split(' ').Select(p => float.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : 1f).ToArray();
        return f.Length == 3 ? new Vector3(f[0], f[1], f[2]) : Vector3.one;
    }
    private static string Escape(string s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
    private static string Unescape(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length) { char c = s[++i]; sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c); }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
