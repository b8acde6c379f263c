using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;

namespace IxveVia;

/// <summary>
/// A player's attributes, so that it can be read at a glance: the foot, how good they are, is coloured
/// in one colour, and the preference of the role sets the attribute off. FM itself marks preferences in
/// the attribute window (clickable-attributes_row); in the profile eighteen attributes are shown in black.
///
///  - attributes only, and only where they are shown as a number (25/100) – the player condition with its
///    bars is left alone
///  - only in the profile (panel-pages_card--personal) – in the rest of our status panels the rows belong
///    to our own layout and carry the attribute's name in the name= attribute already
///  - when the attribute window is shown the transplant is taken back (restore), the next refresh delivers
///    a fresh bind-time copy – the trimmed name in the deferred attribute label survives
/// </summary>
internal static partial class ProfileLayout
{
    private static void DrawPros(VisualElement panel, List<AttrRow> rows)
    {
        var de = Plugin.German;
        // mark 1 = preferred attribute, 2 = key attribute, 0 = not marked
        var all = rows.Where(r => r.Dots < 0 && ReportWords.ByName.ContainsKey(r.Name))
            .Select(r => (r, v: Value(r.Value))).Where(x => x.v > 0).ToList();
        // Only when at least four rows carry a mark are the unmarked rows left out. With three
        // marked rows or fewer, every readable row is judged.
        var marked = all.Count(x => x.r.Mark > 0) >= 4 ? all.Where(x => x.r.Mark > 0).ToList() : all; // a person with few entries reads all of them
        // The mean is taken over the chosen rows. For values 8, 12 and 16 it is 12, so 16 is a
        // strength and 8 and 12 are weaknesses. When every value is equal, nothing is above the
        // mean, so the strengths list stays empty.
        double avg = marked.Count > 0 ? marked.Average(x => x.v) : 0; // above this one should speak of a strength, below of a gap
        var said = marked.Where(x => x.v > avg).OrderByDescending(x => x.v).Take(3).ToList();   // speak of a strength – above the average
        var weak = marked.Where(x => x.v <= avg).OrderBy(x => x.v).Take(3).ToList();             // the rest, the weakest of it first
        // The language flag is part of the key, so switching language redraws the report even when
        // the values are the same.
        string key = string.Join(",", said.Select(x => x.r.Name + x.v)) + "|" + string.Join(",", weak.Select(x => x.r.Name + x.v)) + de;
        // The report is rebuilt only when the key changes or the panel has been emptied elsewhere.
        if (key == _prosKey && panel.childCount > 0) return;
        _prosKey = key;
        // The panel is cleared before the empty check, so a player with no readable rows keeps no
        // earlier report.
        panel.Clear(); // without statement the panel is gone – its old box would otherwise stand around empty
        var show = marked.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        // The display style is written only when it differs from the one already set.
        if (panel.style.display.value != show) panel.style.display = show;
        if (marked.Count == 0) return;
        panel.Add(Text(de ? "BERICHT" : "REPORT", "jm-report__head")); // our name – distinct from the game's words
        foreach (var (title, list, good) in new[]
        {
            (de ? "STÄRKEN" : "STRENGTHS", said, true),
            (de ? "SCHWÄCHEN" : "WEAKNESSES", weak, false),
        })
        {
            panel.Add(Text(title, "jm-report__title")); // one line in between – not a board, the task
            if (list.Count == 0)
            {
                panel.Add(Text(good ? (de ? "Nichts sticht heraus." : "Nothing stands out.") : (de ? "Keine echte Schwäche." : "No real weakness."), "jm-info__none"));
                continue;
            }
            foreach (var (r, v) in list)
            {
                // Report words come in pairs. Slots 0 and 1 describe a strength and slots 2 and 3
                // a weakness.
                var words = ReportWords.For(r.Name, v);
                // The item is a line with two parts – the statement and its ground. The game catches a
                // tooltip at the mouse over wrapping text (sometimes), but not at a wrapping line with
                // free space – and that is how the tooltip is ours in most places where we apply one.
                var line = new VisualElement();
                line.AddToClassList("jm-report__item");
                var mark = new VisualElement { pickingMode = PickingMode.Ignore }; // punctuation, not a target
                mark.AddToClassList("jm-report__mark");                             // the game's own colours
                mark.AddToClassList(good ? "jm-report__mark--pro" : "jm-report__mark--con");
                var arrow = new VisualElement { pickingMode = PickingMode.Ignore }; // one of the game's classes
                arrow.AddToClassList(good ? "game-concepts-sort-arrow-up_small" : "game-concepts-sort-arrow-down_small");
                arrow.AddToClassList("jm-report__arrow");
                arrow.style.width = 10; arrow.style.height = 10; // after the game's class
                mark.Add(arrow);
                line.Add(mark);
                var grp = new VisualElement { pickingMode = PickingMode.Ignore };
                grp.AddToClassList("jm-report__words");
                grp.Add(Text(good ? words[0] : words[2], "jm-report__text"));
                grp.Add(Text(good ? words[1] : words[3], "jm-report__why"));
                line.Add(grp);
                line.tooltip = r.Name + ": " + v;
                panel.Add(line);
            }
        }
    }

    private static int Value(string s)
    {
        var m = FirstNumber.Match(s ?? "");
        return m.Success ? int.Parse(m.Value) : 0;
    }

    /// <summary>
    /// One is drawn of them, and it says what the profile says – the other one in opposite colours, and the
    /// preferred colours off. The foot is filled in the FM colours of the attribute, so that the person's
    /// side is already met before any number is read – the number itself stands to the right (own
    /// formatting in Formatting + AttributesFormat).
    /// </summary>
    private static VisualElement FeetRow(List<AttrRow> feet)
    {
        // Ignoring the pointer leaves mouse events to the elements underneath.
        var box = new VisualElement { pickingMode = PickingMode.Ignore }; // pickingMode always there – they stand over other clickable elements
        box.AddToClassList("jm-feet");
        foreach (var f in feet)
        {
            // The classes are the game's own (CardsAndColours foot spritesheets) – the names are held
            // fast from the released copy, so a shortened suffix finds no sprite. The big size is the
            // same statement as the number (strength-strong).
            int of = f.Of > 0 ? f.Of : 6; // the game's own ceiling
            // Dots are clamped to the range 0 to the ceiling, then scaled to 20. For example, 4 of
            // 6 gives 13.3, which rounds to 13 and the yellow class.
            int v = (int)Math.Round(20f * Math.Clamp(f.Dots, 0, of) / of);
            var icon = new VisualElement();
            icon.AddToClassList("special-icons-" + f.Side + "-foot-size-xxl--128px--strength-strong");
            icon.AddToClassList("jm-foot");
            icon.AddToClassList(ValueClass(v)); // our markings – the colour, from zero up, fills the shape to the number's share of the game's own ceiling
            icon.style.width = 34; icon.style.height = 34;
            icon.tooltip = f.Name + ": " + f.Value;
            box.Add(icon);
        }
        return box;
    }

    /// <summary>
    /// Classes of the same five-tone scale as the status panels use (records.css .bg-tone-*) – the names
    /// name the issue of the report, colours see CSS/attribute-tones.css. The attribute window uses
    /// ClassListValues from AttributesFormat instead (our copy of FM's, which restyles a mouse hover).
    /// </summary>
    internal static string ValueClass(int v) => v <= 2 ? "jm-v--grey" : v <= 5 ? "jm-v--red" : v <= 9 ? "jm-v--orange" : v <= 14 ? "jm-v--yellow" : v <= 18 ? "jm-v--green" : "jm-v--top";

    /// <summary>
    /// The block of attributes – <see cref="AttributesOf"/> only lets its groups speak about it.
    /// </summary>
    internal static List<(string Name, List<(string Name, string Value, int Mark)> Rows)> AttributesOf(VisualElement block)
    {
        var groups = new List<(string Name, List<AttrRow> Rows)>();
        ReadAttributes(block, groups, 0);
        // Groups without rows are dropped, and only name, value and mark leave this method.
        return groups.Where(g => g.Rows.Count > 0).Select(g => (g.Name, g.Rows.Select(r => (r.Name, r.Value, r.Mark)).ToList())).ToList();
    }

    internal static int ValueOf(string s) => Value(s);

    private static VisualElement AttributeRow(AttrRow r)
    {
        var row = new VisualElement { name = "jm-ar:" + r.Name, pickingMode = PickingMode.Ignore }; // mark for hover work; pickingMode – the overlay above it takes all mouse events, the attribute's tooltip needs them again
        row.AddToClassList("jm-attrs__row");
        if (r.Mark == 2) row.AddToClassList("jm-attrs__row--key");  // key attribute – FM's blue in the attribute window
        else if (r.Mark == 1) row.AddToClassList("jm-attrs__row--pref"); // preferred attribute
        row.Add(Text(r.Name, "jm-attrs__name"));
        var valueLb = Text(r.Value, "jm-attrs__value");
        // A value with no number counts as 0 and gets the grey class.
        int value = FirstNumber.Match(r.Value).Success ? int.Parse(FirstNumber.Match(r.Value).Value) : 0; // a single number, colour-coded against the 20 range in records.css
        valueLb.AddToClassList(ValueClass(value));
        row.Add(valueLb);
        row.tooltip = AttributeInfo.Tip(r.Name, r.Value);
        // UnknownAttrs.Add runs only for names without an explanation, so each such name is logged
        // once.
        if (AttributeInfo.Of(r.Name).Length == 0 && UnknownAttrs.Add(r.Name))
            Plugin.Logger.LogInfo($"Attribute without explanation: '{r.Name}'");
        return row;
    }

    /// <summary>
    /// The block reads about the attributes: the game's ordering helpers (clickable-attributes_rowGroup--
    /// helper) are its head lines – the FIRST of them is the block's own, and what follows up to the next
    /// head is its case; the feet have their own row in the block. One's own rows are only those that
    /// STAND the attribute's name as an own text anywhere in the row – a rows list with differently shaped
    /// rows (other children, text in between za.) is read as one whole, e.g. 'inspiration'. The block is
    /// never searched for a case: where the game has no further block behind a player's own attributes,
    /// the first case would be read, which is not the attribute list.
    /// </summary>
    private static void ReadAttributes(VisualElement e, List<(string Name, List<AttrRow> Rows)> groups, int depth = 0)
    {
        // Hidden subtrees are not read, and the walk stops below depth 40.
        if (e == null || depth > 40 || e.resolvedStyle.display == DisplayStyle.None) return;
        // An attribute row ends the walk for its subtree, so no rows are nested inside it.
        if (e.name == "clickable-attributes_row" || e.name == "non-clickable-attributes_row" || e.name == "attributes_row") // the game's rows of an attribute
        {
            var nameEl = Tree.Find(e, x => (Bind.PathOf(x) ?? "").EndsWith("AttributeTypeInfo.Name", StringComparison.OrdinalIgnoreCase), 0);
            var badge = Tree.ByName(e, "badge-text");
            var row = new AttrRow { Name = Bind.Plain(Tree.Text(nameEl)) ?? "", Value = Bind.Plain(Tree.Text(badge)) ?? "" };
            row.Mark = MarkOf(e);                     // no cascade of marks through the block
            // The own-side check runs only for marked rows and stays false for unmarked ones.
            row.Oop = row.Mark > 0 && OopOf(e);       // the marks alone cannot know about the person's best foot
            if (row.Name.Length > 0)
            {
                // Rows met before any group head go into a group with an empty name, which is
                // created on demand.
                if (groups.Count == 0) groups.Add(("", new List<AttrRow>()));
                groups[^1].Rows.Add(row);
            }
            return;
        }
        if (e.name == "PlayerReportFootednessBlock") return; // the feet have their own display
        // A small secondary text of this kind opens a new group, and every row after it belongs
        // there until the next head.
        if (Tree.TypeName(e) == "SIText" && e.ClassListContains("secondary-text-colour") && e.ClassListContains("condensed-xs-regular"))
        {
            groups.Add(((Bind.Plain(Tree.Text(e)) ?? ""), new List<AttrRow>()));
            return;
        }
        // the block's own structure goes through the children
        for (int i = 0; i < e.hierarchy.childCount; i++) ReadAttributes(e.hierarchy[i], groups, depth + 1);
    }

    /// <summary>
    /// Out of the rows' own classes into the scouting's numbers: whether it is a position's attribute at
    /// all, and which mark is reported in the game's own colour. In the FM copy the rows carry their own
    /// classes immediately in the attribute wrapper – up to five parents are allowed, in case the wrapper
    /// comes from the FM copy again and there is another head between.
    /// The scouting module holds who knows this one – the game itself reports only in its own window
    /// (opening it elsewhere hands it the key to another person).
    /// </summary>
    private static int MarkOf(VisualElement row)
    {
        var p = row;
        // The search covers the row itself and its four nearest ancestors, and the first mark
        // found there wins.
        for (int i = 0; i < 5 && p != null; i++, p = p.hierarchy.parent)
        {
            var m = MarkFromClasses(p);
            if (m > 0) return m;
        }
        // Only when none of those carries a mark is an element inside the row consulted.
        var found = Tree.Find(row, _ => MarkFromClasses(_) > 0, 0); // in the other build the mark stands in the value wrapper
        return found != null ? MarkFromClasses(found) : 0;
    }

    /// <summary>
    /// Where FM marks no attributes in the profile: the marks of the selected role – the learnt ones first,
    /// then the skin table as FM shows it, then the one with key attributes from a role list. Tells whether
    /// any row got a mark.
    /// </summary>
    private static bool RoleFallback(List<(string Name, List<AttrRow> Rows)> groups)
    {
        var (position, oop) = PositionsPart.Selected;
        position = (position ?? "").Trim();
        // Without a selected position no fallback marks are given.
        if (position.Length == 0) return false;
        ReadRoleMarks();
        string how = "learnt";
        // A learnt role with an empty map counts as unknown. The order of precedence is learnt,
        // then the FM table, then the role-list table.
        bool known = RoleMarks.TryGetValue(position, out var map) && map.Count > 0;
        if (!known && TableFm.TryGetValue(position, out map)) { known = true; how = "skin table, FM's"; }
        if (!known && TableApprox.TryGetValue(position, out map)) { known = true; how = "skin table, key attributes from a role list"; }
        int hit = 0;
        if (known)
            foreach (var r in groups.SelectMany(g => g.Rows))
                if (map.TryGetValue(r.Name, out var m) && m > 0) { r.Mark = m; r.Oop = oop; hit++; }
        // Each position and known state is logged once. Because the entry is added before the
        // count is checked, at most 59 lines are written.
        if (FallbackLogged.Add(position + "|" + known) && FallbackLogged.Count < 60)
            Plugin.Logger.LogInfo(known
                ? $"Profile: FM marks no attributes – marks of the role {position} ({how}, {hit} rows)."
                : "Profile: FM marks no attributes and the role " + position + " is not learnt yet – no marks."); // every profile asks about the position ON the screen – who of them is ours is not known at this level
        // A known role whose attributes match none of the rows still returns false.
        return hit > 0;
    }

    /// <summary>
    /// In the person's own colour: the row or one of up to five parents carries it, or an element inside
    /// the row does.
    /// </summary>
    private static bool OopOf(VisualElement row)
    {
        var p = row;
        for (int i = 0; i < 5 && p != null; i++, p = p.hierarchy.parent) // an attribute's own root wrapper
            if (OopFromClasses(p)) return true;
        return Tree.Find(row, _ => OopFromClasses(_), 0) != null;
    }

    /// <summary>
    /// Marks that we have read ourselves because the game doesn't deliver any: the game only puts them into
    /// FM's own attribute window, and opening that elsewhere hands it the key to another person. A single
    /// screenshot would show correctly, but not the report, which had to be kept, not taken again – only
    /// the next visit supplies roles (AttributesFormat). The file is kept over visits.
    /// </summary>
    private static string RoleMarksFile => System.IO.Path.Combine(CardRules.Folder, "role-marks.json");

    /// <summary>
    /// FM's own marks, where we have not had the chance to read them ourselves yet. FM assigns them in a
    /// structure which nothing can read out from a running game – the skin carries it out into
    /// data/role-marks.json beside the plugin. The own file overrules the table on any clash (what has
    /// been seen at least once stands).
    /// </summary>
    private static void ReadRoleTable()
    {
        try
        {
            // The table is looked up in a data folder beside the plugin assembly. If the assembly
            // path gives no directory, the current directory is used.
            string file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "data", "role-marks.json");
            if (!System.IO.File.Exists(file)) { Plugin.Logger.LogWarning("Role marks: data/role-marks.json missing – only learnt roles."); return; }
            var t = System.Text.Json.JsonSerializer.Deserialize<RoleTable>(System.IO.File.ReadAllText(file));
            foreach (var kv in t?.Fm ?? new Dictionary<string, Dictionary<string, int>>())
                if (kv.Value != null && kv.Value.Count > 0) TableFm[kv.Key] = kv.Value;
            foreach (var kv in t?.Approx ?? new Dictionary<string, Dictionary<string, int>>())
                if (kv.Value != null && kv.Value.Count > 0) TableApprox[kv.Key] = kv.Value;
            Plugin.Logger.LogInfo("Role marks: skin table with " + TableFm.Count + " roles as FM shows them and " + TableApprox.Count + " roles with key attributes from a role list.");
        }
        catch (Exception e) { Plugin.Logger.LogWarning("Role marks: skin table not readable – " + e.Message); }
    }

    private static void ReadRoleMarks()
    {
        if (_roleMarksRead) return;
        // The flag is set before reading, so a file that fails to load is not read again in this
        // session.
        _roleMarksRead = true;
        ReadRoleTable(); // FM's own marks, where we have not had the chance to read them ourselves yet
        try
        {
            if (!System.IO.File.Exists(RoleMarksFile)) return;
            // The file maps role, then attribute name, to a mark.
            var loaded = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(System.IO.File.ReadAllText(RoleMarksFile));
            if (loaded != null)
                foreach (var kv in loaded)
                    if (kv.Value != null && kv.Value.Count > 0) RoleMarks[kv.Key] = kv.Value;
            Plugin.Logger.LogInfo($"Role marks read: {RoleMarks.Count} roles ({RoleMarksFile}).");
        }
        catch (Exception e) { Plugin.Logger.LogWarning("Role marks not readable: " + e.Message); }
    }

    /// <summary>
    /// Reads the key attributes of a role out of the role details dialog. Reading of the DOM is in its place
    /// here – the mark menu itself only involves reading out what the game is showing. The list in the
    /// dialog also numbers the positions – to that extent read: it only states which attributes weigh here.
    /// 
    ///  - the scan is limited to the dialog's list, not the card's legend "NORMAL KEY ATTRIBUTES",
    ///    which carries the same hues
    ///  - which list it is, is established from the role's own name above it; one attribute standing in
    ///    front of it as a group head ("Mental") is cut away
    ///  - a complete known entry stands, a full one only where there is more to tell (with a direction,
    ///    or otherwise wider – the dialog is the more complete source); nothing is taken away
    ///  - how the role's dialog results from its left/right variants is not established (Ctrl-click);
    ///  - read out of the dialog when the spot check is taken, in its place, not in the settling loop
    /// </summary>
    public static void LearnRoleDetails()
    {
        foreach (var list in Panels.FindAll("KeyAttributesList"))
        {
            // Lists that are detached from a panel or not visible are skipped.
            if (list?.panel == null || !IxveVia.Shown.Visible(list)) continue; // only when the page is on the screen
            VisualElement card = null;
            int up = 0;
            // Up to fourteen ancestors are searched for the role name of this list's card.
            for (var x = list.hierarchy.parent; up < 14 && x != null && card == null; up++, x = x.hierarchy.parent)
                card = Tree.ByName(x, "selected-tactic-name"); // this list's own card – in a list loaded at school too
            var role = (Bind.Plain(Tree.Text(card)) ?? "").Trim();
            if (role.Length == 0) continue;
            // only real headlines name attributes – the trimmed name label in the deferred attribute row
            // is not in this list, so it cannot pass for one; direct texts only (a parent would run over
            // the whole block and match an abbreviation like "Pas" within a word)
            var names = Tree.Texts(list).Select(t => (Bind.Plain(t) ?? "").Trim())
                .Where(t => t.Length > 1 && !t.Any(char.IsDigit)).Distinct().ToList();
            if (names.Count == 0) continue;
            // The role together with its attributes makes the sample unique – each one is read only once.
            var seen = role + "|" + string.Join(",", names);
            // The same role with the same names in the same order is handled only once per
            // session.
            if (!DetailsSeen.Add(seen)) continue;
            ReadRoleMarks();
            // A set with preferred marks stays as it is; a set of exactly the same attributes is not
            // written again. Nothing is taken away.
            if (RoleMarks.TryGetValue(role, out var old))
                if (old.Values.Any(v => v == 1)) continue; // a set with preferred marks is not taken away
                else if (old.Count == names.Count && names.All(old.ContainsKey)) continue;
            // Otherwise the role's entry is replaced by the dialog's names, each marked 2 as a key
            // attribute.
            RoleMarks[role] = names.ToDictionary(n => n, _ => 2);
            SaveRoleMarks();
            Plugin.Logger.LogInfo($"Role marks learned from FM's role window: {role} – {names.Count} key marks ({string.Join(", ", names)}); {RoleMarks.Count} roles known.");
        }
    }

    private static void SaveRoleMarks()
    {
        try
        {
            // Through a temporary file with a copy – the lists of the new roles come in at once, and a
            // copy that breaks off in the middle would sit beside the next record in the folder.
            System.IO.Directory.CreateDirectory(CardRules.Folder);
            // The JSON is written to a temporary file first and then copied over the real file,
            // which is overwritten.
            System.IO.File.WriteAllText(RoleMarksFile + ".tmp", System.Text.Json.JsonSerializer.Serialize(RoleMarks, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            System.IO.File.Copy(RoleMarksFile + ".tmp", RoleMarksFile, true);
            // The temporary file is removed only after the copy succeeds. A failure at any step is
            // logged, and the role marks in memory are kept.
            System.IO.File.Delete(RoleMarksFile + ".tmp");
        }
        catch (Exception e) { Plugin.Logger.LogWarning("Role marks not saved: " + e.Message); }
    }
}
