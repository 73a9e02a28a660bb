// Stand-in for the game's Localization: words keyed by token, the game's own words read from a
// CSV text asset (first row "key,<language>,<language>..."), "$key" tokens replaced in texts.
// An unknown token is left as it is ("$key"), so callers can tell it was not translated.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Localization
{
    public static Localization instance { get; internal set; }

    /// <summary>The game's own words (a few), as the CSV asset it ships.</summary>
    internal static readonly TextAsset GameWords = new TextAsset(
        "key,English,German\n" +
        "menu_start,Start,Starten\n" +
        "menu_newcharacter,New character,Neuer Charakter\n" +
        "button_done,Done,Fertig\n" +
        "button_cancel,Cancel,Abbrechen\n" +
        "button_apply,Apply,Anwenden\n" +
        "hair,Hair,Haare\n" +
        "beard,Beard,Bart\n" +
        "item_amber,Amber,Bernstein\n") { name = "Localization" };

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>The game's language change: saves the choice and sets the language up.</summary>
    public void SetLanguage(string language)
    {
        SetupLanguage(language);
    }

    public string GetSelectedLanguage() => m_language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = language;
        m_translations.Clear();
        return LoadCSV(GameWords, language);
    }

    /// <summary>Adds the words of one language column; a language the file lacks gets English.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadCSV(TextAsset file, string language)
    {
        string[] lines = file.text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return false;
        List<string> header = new List<string>(lines[0].Split(','));
        int column = header.IndexOf(language);
        if (column < 1) column = header.IndexOf("English");
        if (column < 1) return false;
        for (int i = 1; i < lines.Length; i++)
        {
            string[] cells = lines[i].Split(',');
            if (cells.Length > column && cells[column].Length > 0) AddWord(cells[0], cells[column]);
        }
        return true;
    }

    public void AddWord(string key, string word) => m_translations[key] = word;

    /// <summary>Replaces every "$key" token whose word is known.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$([\w\.]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}
