/*
 * Builds the attribute columns of a profile card from the attribute rows it reads from FM's UI
 * tree. DrawAttributes serves the profile page, and DrawAttributeColumns serves other views. Both
 * read rows into category groups, settle which rows carry a role mark, append a feet group, and
 * rebuild only when a text key of the rows changes. When no rows can be read, AttributesEmpty logs
 * a diagnostic and drops cached parts. Columns then spreads the groups over three columns and adds
 * a legend, with PrefColour giving the colour for preferable attributes.
 */
using BepInEx.Logging;
using FM.UI;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Profilkarte: die Attributreihen in drei Spalten, mit Rollenmarkierung, Fussangaben und Legende.
/// </summary>
internal static partial class ProfileLayout
{
    // Attribute gruppenweise in die Spalten, danach die Fussangaben.
    private static void DrawAttributes(VisualElement panel, VisualElement pros, VisualElement attributes)
    {
        if (attributes == null) return;

        // Reihen am Baum ablesen (Text, Note, Kategorie, Fussstärke)
        var groups = new List<(string Category, List<AttrRow> Rows)>();
        ReadAttributes(attributes, groups);
        // Empty categories are dropped, so an empty group list means no row at all could be read.
        groups.RemoveAll(g => g.Rows.Count == 0);
        if (groups.Count == 0) { AttributesEmpty(panel, attributes); return; }
        // Resets the empty timer, so a later empty spell waits its full second again before
        // logging.
        _emptySince = -1f;

        // Markierung: die Schlüsselattribute der Rolle.
        Dictionary<string, int> roleMarks = groups.SelectMany(g => g.Rows)
        .Where(r => r.Mark > 0)
        .GroupBy(r => r.Name)
        .ToDictionary(g => g.Key, g => g.Max(r => r.Mark));
        // roleMarks is built before RoleFallback runs, so marks set by the fallback are neither
        // stored in ProfileMarks nor learned below.
        if (roleMarks.Count == 0) RoleFallback(groups);
        if (roleMarks.Count > 0)
            foreach (string key in PageMemory.KeysOf(null))
                if (!string.IsNullOrWhiteSpace(key)) ProfileMarks[key] = roleMarks;
        if (roleMarks.Count > 0)
            try
            {
                // A failure here is only logged, so the card is still drawn.
                LearnRole(groups);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogWarning("Role marks: " + e.Message);
            }

        // DrawPros gets only attribute rows, because the feet group is added after this call.
        DrawPros(pros, groups.SelectMany(g => g.Rows).ToList());

        List<AttrRow> feet = Feet(attributes);
        if (feet.Count > 0) groups.Add((Plugin.German ? "Füße" : "Feet", feet));

        // The key holds every name, value, mark and dots of every row, so any change in them
        // forces a rebuild.
        string key2 = string.Join("|", groups.Select(g => g.Category + ":" +
        string.Join(",", g.Rows.Select(r => r.Name + "=" + r.Value + "/" + r.Mark + "/" + r.Dots))))
        + "|v2";
        // A matching key with an empty panel still rebuilds, since the panel may have been cleared
        // elsewhere.
        if (key2 == _attrKey && panel.childCount > 0) return;
        _attrKey = key2;
        Columns(panel, groups, ClubColours.ProfileAccent(panel.panel?.visualTree ?? panel));
    }

    // Keine Reihen lesbar: Reste räumen, die gefundenen Teile vergessen und nach 1 s einmal melden.
    private static void AttributesEmpty(VisualElement panel, VisualElement attributes)
    {
        if (panel.childCount > 0) panel.Clear();
        // Clearing the key makes the next readable set of rows rebuild even if it matches the last
        // one.
        _attrKey = "";
        foreach (string gone in new[] { "attributes", "info", "block", "pos", "pos-frame", "pos-tabs" })
            Found.Remove(gone);
        float now = Time.unscaledTime;
        // The first empty call only starts the timer. The warning comes after 1 s of empty reads
        // and only once per _readWho.
        if (_emptySince < 0f) { _emptySince = now; return; }
        if (now - _emptySince < 1f || _emptyLogged == _readWho) return;
        _emptyLogged = _readWho;
        // nur die attribute-Zeilen zählen
        int rows = 0, hiddenRows = 0;
        string hiddenBy = "";
        // The predicate only counts matches and always answers false.
        Tree.Find(attributes, x =>
        {
            if (x.name != "clickable-attributes_row" && x.name != "non-clickable-attributes_row"
            && x.name != "attributes_row") return false;
            rows++;
            // Walks from the row up to just below the attributes element's parent, and the first
            // ancestor with display None counts the row as hidden.
            for (VisualElement p = x; p != null && p != attributes?.hierarchy.parent; p = p.hierarchy.parent)
                if (p.resolvedStyle.display == DisplayStyle.None)
                {
                    hiddenRows++;
                    if (hiddenBy.Length == 0)
                        hiddenBy = Tree.TypeName(p) + " #" + p.name + " ."
                        + string.Join(".", Tree.Classes(p).Take(3));
                    break;
                }
            return false;
        });
        string chain = "";
        // Lists the ancestors with their size and hidden state, stopping at PlayerAttributesBlock
        // or once the text passes 400 characters.
        for (VisualElement x = attributes; x != null && chain.Length < 400; x = x.hierarchy.parent)
        {
            chain += " < #" + x.name + " " + x.layout.width.ToString("0") + "x"
            + x.layout.height.ToString("0")
            + (x.resolvedStyle.display == DisplayStyle.None ? " NONE" : "");
            if (x.name == "PlayerAttributesBlock") break;
        }
        Plugin.Logger.LogWarning($"Profile: no attribute rows readable for '{_readWho}' "
        + $"for 1 s – part {(attributes == null ? "missing" : attributes.panel == null ? "detached" : "attached")}, "
        + $"rows in it {rows} (hidden {hiddenRows}{(hiddenBy.Length > 0 ? " by " + hiddenBy : "")}); chain{chain}. "
        + "FM's parts are searched anew.");
    }

    // Attributspalten für eine andere Sicht; gibt zurück, woher die Rollenmarkierung stammt.
    internal static string DrawAttributeColumns(VisualElement panel, VisualElement block, Color? accent,
    List<(string Side, string Value, int Dots)> feet, IEnumerable<string> keys = null,
    IEnumerable<string> roles = null)
    {
        // Returns an empty source with no drawing when either element is missing.
        if (panel == null || block == null) return "";
        // Reihen am Baum ablesen (Text, Note, Kategorie, Fussstärke)
        var groups = new List<(string Category, List<AttrRow> Rows)>();
        ReadAttributes(block, groups);
        groups.RemoveAll(g => g.Rows.Count == 0);

        string source = "FM";
        // Marks read from FM win. Only when no row is marked are remembered or table marks
        // applied.
        if (!groups.SelectMany(g => g.Rows).Any(r => r.Mark > 0))
        {
            // zuerst die gemerkte Markierung der Profilseite, dann die Rolle, zuletzt die Skin-Tabellen
            Dictionary<string, int> marks = null;
            // Takes the first key with stored profile marks; marks stays null if none matches.
            foreach (string profileKey in keys ?? Enumerable.Empty<string>())
                if (!string.IsNullOrWhiteSpace(profileKey) && ProfileMarks.TryGetValue(profileKey, out marks)) break;

            if (marks != null)
                source = "profile";
            else
            {
                ReadRoleMarks();
                foreach (string r in roles ?? Enumerable.Empty<string>())
                {
                    string k = (r ?? "").Trim();
                    if (k.Length > 0 && RoleMarks.TryGetValue(k, out marks)) { source = "role " + k; break; }
                }
                // For each role, TableFm is tried before TableApprox, so an earlier role found
                // only in TableApprox wins over a later role found in TableFm.
                if (marks == null)
                    foreach (string r in roles ?? Enumerable.Empty<string>())
                    {
                        string raw = (r ?? "").Trim();
                        if (raw.Length == 0) continue;
                        if (TableFm.TryGetValue(raw, out marks)) { source = "role " + raw + " (skin table, FM's)"; break; }
                        if (TableApprox.TryGetValue(raw, out marks)) { source = "role " + raw + " (skin table, key attributes from a role list)"; break; }
                    }
            }

            if (marks != null)
                foreach (var g in groups)
                    foreach (var r in g.Rows)
                        r.Mark = marks.TryGetValue(r.Name, out int m) ? m : 0;
            else
                source = "none";
        }

        // Füße als eigene Gruppe
        List<AttrRow> feetRows = (feet ?? new()).Where(f => f.Dots > 0).Select(f => new AttrRow
        {
            Name = f.Side == "left" ? Loc.T("Linker Fuß", "Left foot") : Loc.T("Rechter Fuß", "Right foot"),
            Value = f.Value,
            Dots = f.Dots,
            Of = 20,
            Side = f.Side,
        }).ToList();
        // Only sides with Dots above 0 become rows, and no feet group is added when none has any.
        if (feetRows.Count > 0) groups.Add((Loc.T("Füße", "Feet"), feetRows));

        // Schlüssel aus Reihen und Akzentfarbe: unverändert, dann nichts neu bauen.
        string key = string.Join("|", groups.Select(g => g.Category + ":" +
        string.Join(",", g.Rows.Select(r => r.Name + "=" + r.Value + "/" + r.Mark + "/" + r.Dots))))
        + accent;
        // The cache is held per panel pointer, and the key includes the accent, so a new club
        // colour also rebuilds.
        if (ColumnKeys.TryGetValue(panel.Pointer, out string have) && have == key
        && panel.childCount > 0) return source;
        // The whole cache is dropped once it holds more than 50 panels, which keeps it from
        // growing without limit.
        if (ColumnKeys.Count > 50) ColumnKeys.Clear();
        ColumnKeys[panel.Pointer] = key;
        Columns(panel, groups, accent);
        return source;
    }

    // die Spalten bauen
    private static void Columns(VisualElement panel, List<(string Category, List<AttrRow> Rows)> groups,
    Color? accent)
    {
        panel.Clear();
        if (groups.Count == 0) return;

        // Drei Spalten: die ersten drei Gruppen je eine, jede weitere in die leichteste Spalte.
        var cols = new List<(VisualElement Parent, int Weight)>();
        for (int i = 0; i < 3; i++)
        {
            var col = new VisualElement { pickingMode = PickingMode.Ignore };
            col.AddToClassList("jm-attrs__col");
            panel.Add(col);
            cols.Add((col, 0));
        }
        for (int i = 0; i < groups.Count; i++)
        {
            // bei gleichem Gewicht: Füße nach rechts, sonst nach links
            bool feetGroup = groups[i].Rows.Count > 0 && groups[i].Rows[0].Dots >= 0;
            // On a tie, a feet group takes the rightmost lightest column and others the leftmost.
            // With weights 16, 12 and 12, feet go to column 2 and an attribute group to column 1.
            int col = i < 3 ? i : cols.Select((c, n) => (c.Weight, Index: n))
            .OrderBy(x => x.Weight)
            .ThenByDescending(x => feetGroup ? x.Index : -x.Index)
            .First().Index;
            var (category, rows) = groups[i];
            var parent = cols[col].Parent;
            parent.Add(Text(category.ToUpperInvariant(), "jm-attrs__title"));
            if (rows.Count > 0 && rows[0].Dots >= 0)
            {
                // Fussangaben
                parent.Add(FeetRow(rows));
                // A feet block counts as weight 4, whatever its number of rows.
                cols[col] = (parent, cols[col].Weight + 4);
            }
            else
            {
                // An attribute group weighs its rows plus 2 for title and gap, so 14 rows add 16.
                foreach (var attr in rows) parent.Add(AttributeRow(attr));
                // Titel + Spaltenabstand je Kategorie mitzählen, nicht nur die Zeilen
                cols[col] = (parent, cols[col].Weight + rows.Count + 2);
            }
        }

        // These are the distinct marks in use, and they decide which legend entries appear.
        var marks = groups.SelectMany(g => g.Rows).Select(r => r.Mark).Where(m => m > 0)
        .Distinct().ToList();
        if (marks.Count > 0)
        {
            // The legend goes to the lightest column, the leftmost on a tie.
            int col = cols.Select((c, n) => (c.Weight, Index: n)).OrderBy(x => x.Weight).First().Index;
            cols[col].Parent.Add(Legend(marks, accent));
            cols[col] = (cols[col].Parent, cols[col].Weight + 1);
        }
    }

    // Farbe der hilfreichen Attribute: sonst blau; ist die Vereinsfarbe selbst blau, rückt sie ins Weisse.
    internal static Color PrefColour(Color accent, float alpha)
    {
        Color.RGBToHSV(accent, out float h, out float s, out float v);
        // Blue here means a hue between 180° and 270° that is neither greyish nor dark, so the
        // usual blue would not stand out against it.
        bool blue = s > 0.25f && v > 0.25f && h > 0.5f && h < 0.75f;
        Color c = blue ? new Color(235f / 255, 229f / 255, 218f / 255)
        : new Color(0.43137255f, 0.627451f, 0.8627451f);
        // The off-white is drawn at three quarters of the given alpha, so alpha 0.4 gives 0.3.
        c.a = blue ? alpha * 0.75f : alpha;
        return c;
    }

    /// <summary>
    /// Lists key before preferable, each only when its mark occurs among the rows.
    /// </summary>
    private static VisualElement Legend(List<int> marks, Color? accent)
    {
        var legend = new VisualElement { name = "jm-attrs-legend", pickingMode = PickingMode.Ignore };
        legend.AddToClassList("jm-attrs__legend");
        foreach (var (dots, de, en) in new[] { (2, "Schlüssel", "Key"), (1, "Hilfreich", "Preferable") })
        {
            if (!marks.Contains(dots)) continue;
            var swatch = new VisualElement { pickingMode = PickingMode.Ignore };
            swatch.AddToClassList("jm-attrs__legend-swatch");
            swatch.AddToClassList(dots == 2 ? "jm-attrs__row--key" : "jm-attrs__row--pref");
            // Without an accent, the key swatch keeps only its class styling.
            if (dots == 2 && accent != null) { Color c = accent.Value; c.a = 0.3f; swatch.style.backgroundColor = c; }
            legend.Add(swatch);
            legend.Add(Text(Loc.T(de, en), "jm-attrs__legend-text"));
        }
        legend.tooltip = Loc.T(
        "Markierung für die Rolle, die links unter der Karte gewählt ist: Vereinsfarbe = Schlüsselattribut, blau = hilfreich.",
        "Highlights for the role selected on the left under the card: club colour = key attribute, blue = preferable.");
        return legend;
    }
}
