using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace IxveVia;

/// <summary>
/// Die Sprache der Mod: "de"/"deutsch"/"german" oder "en"/"english" in der Einstellung legen sie fest;
/// bei "auto" (oder sonst einem Wert) folgt sie der Sprache, die das FM selbst eingestellt hat.
/// </summary>
internal static class Loc
{
    private static string? _fm;

    internal static bool German
    {
        get
        {
            string lang = (Plugin.Language?.Value ?? "auto").Trim().ToLowerInvariant();
            if (lang == "de" || lang == "deutsch" || lang == "german") return true;
            if (lang == "en" || lang == "english") return false;
            // Prefix test, so any FM language word starting with "german" selects German.
            return FmLanguage().StartsWith("german", System.StringComparison.Ordinal);     // auto
        }
    }

    internal static string T(string de, string en) => German ? de : en;

    /// <summary>
    /// Das Sprachwort des FM aus der zuletzt geschriebenen <c>current_language.xml</c> in einem
    /// <c>version *</c>-Ordner unter den FM-Einstellungsordnern (<c>id="value" value="…"</c>),
    /// "english" als Vorgabe; einmal gelesen, danach behalten.
    /// </summary>
    internal static string FmLanguage()
    {
        // The default is cached before the search, so a missing file, no match or an error stays
        // "english" and is never read again.
        if (_fm != null) return _fm;
        _fm = "english";
        try
        {
            string? file = Platform.FmPreferenceRoots()
                .Where(Directory.Exists)
                .SelectMany(root => Directory.GetDirectories(root, "version *"))
                .Select(d => Path.Combine(d, "current_language.xml"))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (file == null) return _fm;
            Match m = Regex.Match(File.ReadAllText(file), "id=\"value\"\\s+value=\"([^\"]+)\"");
            // Lowercased so the prefix test above matches whatever case the file uses.
            if (m.Success) _fm = m.Groups[1].Value.Trim().ToLowerInvariant();
        }
        catch (System.Exception ex) { Plugin.Logger?.LogWarning($"Language: FM's setting not readable ({ex.Message}), English."); }
        return _fm;
    }
}
