// Stand-in for the game: translation of $tokens into English, with $KEY_<action> giving the
// glyph of the action's button, and the platform's stored preferences (kept in memory).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    static readonly Dictionary<string, string> s_words = new Dictionary<string, string>
    {
        ["msg_added"] = "Added", ["msg_dropped"] = "Dropped", ["inventory_full"] = "Inventory is full",
        ["msg_nomore"] = "You can't eat more of that", ["msg_full"] = "You are full",
        ["ui_hold"] = "Hold", ["piece_container_open"] = "Open",
        ["piece_itemstand_take"] = "Take", ["piece_itemstand_attach"] = "Attach",
        ["hud_equipping"] = "Equipping", ["hud_ready"] = "Ready", ["hud_powernotready"] = "Your power is not ready",
    };

    static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        return s_token.Replace(text, m => Translate(m.Groups[1].Value));
    }

    // Unknown tokens read as their last words: $item_axe_bronze is "Axe bronze".
    static string Translate(string key)
    {
        if (key.StartsWith("KEY_"))
            return ZInput.IsGamepadActive() && ZInput.instance != null ? ZInput.instance.GetBoundKeyString("Joy" + key.Substring(4)) : key.Substring(4);
        if (s_words.TryGetValue(key, out string word)) return word;
        int u = key.IndexOf('_');
        string rest = (u >= 0 && u < key.Length - 1 ? key.Substring(u + 1) : key).Replace('_', ' ');
        return char.ToUpperInvariant(rest[0]) + rest.Substring(1);
    }
}

public static class PlatformPrefs
{
    static readonly Dictionary<string, int> s_ints = new Dictionary<string, int>();

    public static int GetInt(string key, int defaultValue = 0) => s_ints.TryGetValue(key, out int v) ? v : defaultValue;
    public static void SetInt(string key, int value) => s_ints[key] = value;
    // Nothing to write: the values live for the run.
    public static void Save() { }
}
