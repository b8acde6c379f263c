/*
 * Builds four profile panels as UI Toolkit elements: the game's own report verdict as icons, open
 * promises, the tactic tile with its effectiveness bars, and the career table. Each public Draw
 * method first builds a string key from everything it is about to read, including the language.
 * When that key matches the one cached in its static field and the target still has children, it
 * returns without touching the element; otherwise it clears, rebuilds and counts the build. Reset
 * empties the cached keys to force fresh builds. Small helpers create the labels and rows, with
 * picking turned off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>Extra panels on a person's profile – FM's view, promises, tactic and career.</summary>
internal static class ProfileExtras
{
    /// <summary>
    /// Counts real rebuilds across all four panels; cached early returns leave it alone, and Reset
    /// does not zero it.
    /// </summary>
    public static int Builds { get; private set; }

    /// <summary>
    /// Empties all four cached keys, so the next call of each Draw method rebuilds even if the
    /// target still has children. It leaves _effLogged and NoCrest untouched.
    /// </summary>
    public static void Reset()
    {
        _careerKey = _tacticKey = _promiseKey = _fmKey = "";
    }
    /// <summary>
    /// Key of the last built report panel; a built key always contains "|", so the empty value can
    /// never match one.
    /// </summary>
    static string _fmKey = "";

    /// <summary>
    /// FM's verdict on him, in three words – only from a report it did itself.
    /// </summary>
    public static void DrawFmReport(VisualElement panel, List<string> keys)
    {
        // Read once so the cache key and the drawn text agree on the language.
        bool de = Plugin.German;
        var items = PageMemory.ProsConsOf(keys);
        // Keys joined, then icon plus text of each item (or "-" when there is no list), then the
        // bool, which prints as True or False. Example: keys a and b, no items, English gives
        // "a|b|-False".
        var key = string.Join("|", keys) + "|"
            + (items == null ? "-" : string.Join(";", items.Select(i => i.Icon + i.Text))) + de;
        // The childCount check makes a panel that was emptied from elsewhere rebuild even when
        // nothing changed.
        if (key == _fmKey && panel.childCount > 0)
        {
            return;
        }

        _fmKey = key;
        Builds++;
        panel.Clear();
        panel.Add(Text(de ? "FMS EINSCHÄTZUNG" : "FM'S VIEW", "jm-report__title"));
        // A missing or empty list shows only the title and a hint to open the report page first.
        if (items == null || items.Count == 0)
        {
            panel.Add(Text(de ? "Leistung › Bericht einmal öffnen." : "Open Performance › Report once.",
                "jm-extra__hint"));
            return;
        }

        // three words in two rings – the game's own
        var row = Row("jm-fm__icons");
        // Sorting on the bool puts pros (true) before cons; the sort is stable, so each group
        // keeps the game's order.
        foreach (var it in items.OrderByDescending(i => i.Pro))
        {
            // The ring keeps the default picking mode so its tooltip shows; the icon inside
            // ignores picking so hover falls through to the ring.
            var ring = new VisualElement { tooltip = it.Text };
            ring.AddToClassList("jm-fm__ring");
            ring.AddToClassList(it.Pro ? "jm-fm__ring--pro" : "jm-fm__ring--con");
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            // Only a non-empty icon class is added; the ring still draws without it.
            if (it.Icon.Length > 0)
            {
                icon.AddToClassList(it.Icon);
            }

            icon.AddToClassList("jm-fm__icon");
            icon.style.width = 18;
            icon.style.height = 18;
            ring.Add(icon);
            row.Add(ring);
        }

        panel.Add(row);
    }

    /// <summary>The promises themselves – what he asked, and where it stands.</summary>
    public static void DrawPromises(VisualElement panel, List<string> keys)
    {
        bool de = Plugin.German;
        var rows = PageMemory.PromisesOf(keys);
        var read = PageMemory.PromisesRead;
        // Probes two count bindings, keeps only the digits and parses them; no digits or a failed
        // parse gives -1, meaning unknown. Example: "3" gives 3, an empty probe gives -1.
        var count = ProfileLayout.ProbeFirst("person.ActivePromisesCount", "person.HumanActivePromisesCount")
            .Where(char.IsDigit).ToArray() is { Length: > 0 } da && int.TryParse(new string(da), out var pc) ? pc : -1;
        // The key carries the read flag, the count and each row's text, time and status, so any of
        // them changing forces a rebuild.
        var key = string.Join("|", keys) + "|" + read + "|" + count + "|"
            + (rows == null ? "-" : string.Join(";", rows.Select(p => p.Text + p.Time + p.Status))) + de;
        if (key == _promiseKey && panel.childCount > 0)
        {
            return;
        }

        _promiseKey = key;
        Builds++;
        panel.Clear();
        panel.Add(Text(de ? "VERSPRECHEN" : "PROMISES", "jm-info__title"));
        // "No open promises" when the count is 0, or when the count is unknown but the promises
        // page was read and gave no rows.
        if (count == 0 || (count < 0 && read && (rows == null || rows.Count == 0)))
        {
            panel.Add(Text(de ? "Keine offenen Versprechen." : "No open promises.", "jm-tile__note"));
            return;
        }

        // No rows but the count is positive, or unknown and the page is unread: show the count (a
        // dash when unknown) and where to look for details.
        if (rows == null || rows.Count == 0)
        {
            panel.Add(Text(count > 0
                    ? (de ? (count == 1 ? "1 offenes Versprechen" : $"{count} offene Versprechen")
                        : count == 1 ? "1 open promise" : $"{count} open promises")
                    : "–",
                "jm-promise__text"));
            var hint = Text(de ? "Was versprochen ist: Kader › Dynamik › Versprechen"
                    : "What was promised: Squad › Dynamics › Promises",
                "jm-tile__note");
            panel.Add(hint);
            return;
        }

        // At most three promises are drawn; the full text, time and status sit in each row's
        // tooltip.
        foreach (var p in rows.Take(3))
        {
            var row = Row("jm-promise");
            // Only the row takes pointer events, so its tooltip shows over the whole line while
            // the icon and texts ignore picking.
            row.pickingMode = PickingMode.Position;
            row.tooltip = $"{p.Text}\n{p.Time} · {p.Status}";
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            if (p.Icon.Length > 0)
            {
                icon.AddToClassList(p.Icon);
            }

            // The same tone class goes on the icon here and on the status label below, so both
            // take the same colour.
            if (p.Tone.Length > 0)
            {
                icon.AddToClassList(p.Tone);
            }

            icon.AddToClassList("jm-promise__icon");
            icon.style.width = 16;
            icon.style.height = 16;
            row.Add(icon);
            var words = new VisualElement { pickingMode = PickingMode.Ignore };
            words.AddToClassList("jm-report__words");
            words.Add(Text(p.Text, "jm-promise__text"));
            var state = Text(p.Status + " · " + p.Time, "jm-promise__state");
            if (p.Tone.Length > 0)
            {
                state.AddToClassList(p.Tone);
            }

            words.Add(state);
            row.Add(words);
            panel.Add(row);
        }
    }

    static string _promiseKey = "";
    static string _tacticKey = "";

    /// <summary>The tactic the person's in – stars, when he has a role, his real place when he isn't pencilled in.</summary>
    public static bool DrawTactic(VisualElement tile, List<string> keys)
    {
        bool de = Plugin.German;
        var table = PageMemory.TacticOf(keys);
        var read = PageMemory.TacticsRead;
        // Values read from the live bindings win; the stored understanding from PageMemory is the
        // fallback when that gives null.
        var u = EffectivenessFromProbes() ?? PageMemory.UnderstandingOf(keys);
        var uRead = PageMemory.UnderstandingRead;
        // FM's best roles for him, in and out of possession
        var bestPath = ProfileLayout.ProbeFirst("person.BestRole.Name", "person.BestRole",
            "person.ClubCoachReport.BestRoleForPosition", "person.BestRoleForPosition");
        var bestOop = ProfileLayout.ProbeFirst("person.BestOOPRole.Name", "person.BestOOPRole");
        // The table's own position when it has one, else the position from the profile band.
        var pos = table != null && table.Position.Length > 0 ? table.Position : ProfileLayout.BandPosition;
        // Every value that can change the drawn tile is in the key, best roles and position
        // included, so a binding that fills in later triggers a rebuild.
        var key = string.Join("|", keys) + "|" + read + "|"
                  + (table == null ? "-" : $"{table.Position}{table.Roles}{table.Stars}{table.Tactic}{table.Starter}")
                  + "|" + uRead + (u == null ? "-" : string.Join(",", u.Facets.Select(f => f.Title + f.Level)))
                  + de + bestPath + bestOop + pos;
        // The method returns true on both the cached and the rebuilt path.
        if (key == _tacticKey && tile.childCount > 0)
        {
            return true;
        }

        _tacticKey = key;
        Builds++;
        tile.Clear();
        var head = Row("jm-tile__head");
        head.Add(Text(de ? "TAKTIK" : "TACTIC", "jm-tile__title"));
        if (table != null)
        {
            // Starter gets the highlighted chip; the nested ternary reads Starter ? (German ? … :
            // …) : (German ? … : …).
            head.Add(Chip(table.Starter ? de ? "STARTELF" : "STARTING XI" : de ? "ERSATZ" : "BACKUP", table.Starter));
        }
        else if (read)
        {
            // Tactics were read but he is in no table, so he is not in the team; with tactics
            // unread no chip is shown at all.
            head.Add(Chip(de ? "NICHT IM TEAM" : "NOT IN TEAM", false));
        }

        tile.Add(head);

        // a bench warmer has no role, so no role ability – say so, and give him his real place
        if (table != null && table.Stars <= 0f && table.Roles.Trim().Length == 0)
        {
            var bench = table.Position.Trim();
            // a bench row reads S1…S9 – shown as its slot number
            if (bench.Length > 1 && (bench[0] == 'S' || bench[0] == 's')
                && bench.Skip(1).All(char.IsDigit))
            {
                bench = (de ? "Platz " : "Slot ") + bench[1..];
            }

            TacticRow(tile, de ? "Ersatzbank" : "Bench", bench);
            // under it, everywhere he can actually play
            var band = ProfileLayout.BandPosition;
            if (band.Length > 0)
            {
                TacticRow(tile, "Position", band);
            }

            // The literal "Scouting Required" is a placeholder value and is not shown as a role.
            if (bestPath.Length > 0 && bestPath != "Scouting Required")
            {
                TacticRow(tile, de ? "Beste mit Ball" : "Best in poss.", bestPath);
            }

            if (bestOop.Length > 0 && bestOop != "Scouting Required")
            {
                TacticRow(tile, de ? "Beste gegen Ball" : "Best out of poss.", bestOop);
            }

            // The tile tooltip names the tactic and explains why no role ability is shown.
            tile.tooltip = de ? "Auf der Ersatzbank deiner Taktik (" + table.Tactic
                               + ") – ohne Rolle, daher keine Rolleneignung."
                : "On the bench of your tactic (" + table.Tactic
                  + ") – no role, so no role ability.";
        }
        else if (table != null)
        {
            var stars = Row("jm-stars");
            stars.AddToClassList("jm-tactic__stars");
            // Star s is full when Stars − s ≥ 1, half when ≥ 0.5, else empty. Example: 3.5 gives
            // three full, one half (left = 0.5) and one empty (left = −0.5).
            for (var s = 0; s < 5; s++)
            {
                var left = table.Stars - s;
                var star = new VisualElement { pickingMode = PickingMode.Ignore };
                star.AddToClassList(left >= 1 ? "ability-max-potential-level-fullfilled-youth-false"
                    : left >= 0.5 ? "ability-half-potential-level-none-youth-false"
                    : "ability-minimum-potential-level-none-youth-false");
                star.AddToClassList("jm-star");
                star.style.width = 14;
                star.style.height = 14;
                stars.Add(star);
            }

            // "0.#" with the invariant culture prints 3.5 as "3.5" and 4 as "4", always with a
            // dot.
            stars.tooltip = (de ? "Rolleneignung: " : "Role ability: ") + table.Stars.ToString("0.#",
                CultureInfo.InvariantCulture) + " / 5";
            tile.Add(stars);
            // Roles read "in possession / out of possession"; "A / B" gives A then B, and blank
            // parts are dropped.
            var sides = table.Roles.Split('/').Select(r => r.Trim()).Where(r => r.Length > 0).ToList();
            if (pos.Length > 0)
            {
                TacticRow(tile, de ? "Position" : "Position", pos);
            }

            if (sides.Count > 0)
            {
                TacticRow(tile, de ? "Mit Ball" : "In possession", sides[0]);
            }

            if (sides.Count > 1)
            {
                TacticRow(tile, de ? "Gegen den Ball" : "Out of poss.", sides[1]);
            }

            tile.tooltip = $"{table.Tactic}\n{table.Position} · {table.Roles}\n"
                           + (de ? "Rolleneignung" : "Role ability") + ": "
                           + table.Stars.ToString("0.#", CultureInfo.InvariantCulture) + " / 5";
        }
        else
        {
            // Without a table only the position and best roles are known; the tooltip says what
            // unlocks the role.
            if (pos.Length > 0)
            {
                TacticRow(tile, de ? "Position" : "Position", pos);
            }

            if (bestPath.Length > 0 && bestPath != "Scouting Required")
            {
                TacticRow(tile, de ? "Beste mit Ball" : "Best in poss.", bestPath);
            }

            if (bestOop.Length > 0 && bestOop != "Scouting Required")
            {
                TacticRow(tile, de ? "Beste gegen Ball" : "Best out of poss.", bestOop);
            }

            tile.tooltip = de
                ? "Seine Rolle in deiner Taktik steht hier, sobald du die Taktik-Übersicht einmal geöffnet hast."
                : "His role in your tactic shows here once you have opened the tactics overview.";
        }

        // FM's effectiveness ratings for him, when there are any
        Effectiveness(tile, u, uRead, de);
        return true;
    }
    static string _effLogged = "";

    /// <summary>FM's own effectiveness, read straight off its bindings.</summary>
    static PageMemory.Understanding EffectivenessFromProbes()
    {
        // ProbeFirst is handed in as the lookup, so TrainingLive reads the same bindings the rest
        // of the tile reads; a null result sends the caller to the fallback.
        var u = TrainingLive.Tactics(p => ProfileLayout.ProbeFirst(p));
        var found = u == null ? "nothing" : string.Join(", ", u.Facets
            .Select(f => f.Title + "=" + f.Level));
        // what a wider net found – diagnostic only, logged once per change
        if (found != _effLogged)
        {
            _effLogged = found;
            Plugin.Logger.LogInfo("Effectiveness from FM's binding: " + found + " ("
                + string.Join(", ",
                    TrainingLive.AllTacticPaths().Select(p => new { p, v = ProfileLayout.ProbeFirst(p) })
                        .Where(x => x.v.Length > 0).Take(8).Select(x => x.p + "=" + x.v)) + ")");
        }

        return u;
    }

    /// <summary>
    /// Places a dot per role and lane; depth becomes the left offset and lane the top, so the pitch
    /// runs left to right. Example: "D (RL)" puts dots at left 23% with top 82% and 18%; "AM" alone
    /// gets lane C, top 50%.
    /// </summary>
    internal static VisualElement Pitch(string position = null)
    {
        var pitch = new VisualElement { pickingMode = PickingMode.Ignore };
        pitch.AddToClassList("jm-pitch");
        // the markings are CSS too – half line, circle, the two boxes
        foreach (var cls in new[] { "jm-pitch__half", "jm-pitch__circle", "jm-pitch__box jm-pitch__box--l",
                     "jm-pitch__box jm-pitch__box--r" })
        {
            var marking = new VisualElement { pickingMode = PickingMode.Ignore };
            // Splitting lets one entry carry two classes, as the box entries do.
            foreach (var c in cls.Split(' '))
            {
                marking.AddToClassList(c);
            }

            pitch.Add(marking);
        }

        // A null position becomes one empty token, which the pattern rejects, so the pitch comes
        // back without dots.
        foreach (var token in (position ?? "").Split(','))
        {
            // "AML/DML (RC)" – the role, then the lane(s) it narrows to
            var m = Regex.Match(token.Trim(), @"^([A-Z/]+)\s*(?:\(([RLC]+)\))?");
            if (!m.Success)
            {
                continue;
            }

            foreach (var code in m.Groups[1].Value.Split('/'))
            {
                var v = code switch
                {
                    "GK" => 7, "D" => 23, "WB" => 32, "DM" => 41,
                    "M" => 56, "AM" => 72, "ST" or "F" or "S" => 88, _ => -1
                };
                // Codes outside the switch map to -1 and draw nothing.
                if (v < 0)
                {
                    continue;
                }

                // No lane letters means the centre lane.
                var lanes = m.Groups[2].Success ? m.Groups[2].Value : "C";
                for (var i = 0; i < lanes.Length; i++)
                {
                    float x = lanes[i] switch { 'R' => 82, 'L' => 18, _ => 50 };
                    float y = v;
                    var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                    dot.AddToClassList("jm-pitch__dot");
                    dot.style.left = new Length(y, LengthUnit.Percent);
                    dot.style.top = new Length(x, LengthUnit.Percent);
                    pitch.Add(dot);
                }
            }
        }

        return pitch;
    }

    static Label Chip(string text, bool on)
    {
        // Only the "on" chip gets the modifier class that highlights it.
        var l = Text(text, "jm-tactic__chip");
        if (on)
        {
            l.AddToClassList("jm-tactic__chip--on");
        }

        return l;
    }

    /// <summary>
    /// A muted label and a value in one row; the tooltip repeats both for values the row cuts
    /// short.
    /// </summary>
    static void TacticRow(VisualElement tile, string label, string value)
    {
        var row = Row("jm-season__row");
        row.Add(Text(label, "jm-band__muted"));
        var v = Text(value, "jm-band__val");
        v.AddToClassList("jm-tactic__val");
        row.Add(v);
        row.tooltip = label + ": " + value;
        tile.Add(row);
    }

    /// <summary>FM's own name for a rating – Player Ability reads "Eignung" in the German game.</summary>
    static string FacetName(string title, bool de)
    {
        // Lookup ignores case; the dictionary is rebuilt on every call.
        var map = new Dictionary<string, (string de, string en)>(StringComparer.OrdinalIgnoreCase)
        {
            ["Overall Effectiveness"] = ("Gesamt", "Overall"),
            ["Tactical Areas"] = ("Taktische Bereiche", "Tactical areas"),
            ["Tactical Comprehension"] = ("Verständnis", "Comprehension"),
            ["Tactical Understanding"] = ("Verständnis", "Tactics"),
            ["Player Ability"] = ("Eignung", "Ability"),
            ["Player Buy-In"] = ("Rückhalt", "Buy-in"),
            ["Next Match Info"] = ("Nächster Gegner", "Next match")
        };
        // Unknown titles come back unchanged, so a new rating still shows under the game's own
        // title.
        return !map.TryGetValue(title, out var x) ? title : de ? x.de : x.en;
    }

    static void Effectiveness(VisualElement tile, PageMemory.Understanding u, bool read, bool de)
    {
        // The box and header go in before the data check, so the heading shows even when there is
        // nothing to list.
        var box = new VisualElement { pickingMode = PickingMode.Ignore };
        box.AddToClassList("jm-tactic__eff");
        var head = Row("jm-tactic__effhead");
        head.Add(Text(de ? "EFFEKTIVITÄT" : "EFFECTIVENESS", "jm-report__title"));
        box.Add(head);
        tile.Add(box);
        if (u == null || u.Facets.Count == 0)
        {
            // When read is set the person is simply not in the lineup; when it is not, the hint
            // asks to open the game's page.
            box.Add(Text(read ? de ? "Nicht in der Aufstellung." : "Not in the lineup."
                : de ? "Klick: FMs Seite öffnen – danach steht sie hier." : "Click: open FM's page – it shows here afterwards.",
                "jm-tile__note"));
            return;
        }

        // The first facet whose title starts with "Overall" becomes the big headline number.
        var overall = u.Facets.FirstOrDefault(f => f.Title.StartsWith("Overall", StringComparison.OrdinalIgnoreCase));
        if (overall != null)
        {
            // the headline number – FM's own Overall effectiveness, big on his tile
            var big = Row("jm-tactic__effbig");
            var n = Text(overall.Level.ToString(CultureInfo.InvariantCulture), "jm-tactic__effnum");
            n.AddToClassList(Tone(overall.Level));
            big.Add(n);
            big.Add(Text("/10", "jm-tactic__effof"));
            head.Add(big);
        }

        // The headline facet is left out of the bars by reference.
        foreach (var f in u.Facets.Where(f => f != overall))
        {
            var row = Row("jm-tactic__effrow");
            row.Add(Text(FacetName(f.Title, de), "jm-tactic__effname"));
            var track = Row("jm-tactic__efftrack");
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("jm-tactic__efffill");
            fill.AddToClassList(Tone(f.Level));
            // Width is the level clamped to 0–10 times 10%: 7 gives 70%, 12 gives 100%, −3 gives
            // 0%.
            fill.style.width = new Length(Math.Clamp(f.Level, 0, 10) * 10f, LengthUnit.Percent);
            track.Add(fill);
            row.Add(track);
            row.Add(Text(f.Level.ToString(CultureInfo.InvariantCulture), "jm-tactic__effval"));
            row.tooltip = $"{f.Title}: {f.Level} / 10";
            box.Add(row);
        }
    }

    /// <summary>FM colours a rating by how good it is – good, so-so, poor.</summary>
    static string Tone(int level)
    {
        // 7 and up is good, 5 or 6 middling, below 5 low.
        return level >= 7 ? "jm-eff--good" : level >= 5 ? "jm-eff--mid" : "jm-eff--low";
    }

    /// <summary>
    /// The career, in full – everywhere this person was a player. Returns true when rows were
    /// drawn, so the caller can settle for the occasional rebuild; false while FM has not filled
    /// it in yet.
    /// </summary>
    public static bool DrawCareer(VisualElement box, List<string> keys, float height)
    {
        bool de = Plugin.German;
        var career = PageMemory.CareerOf(keys);
        // Rows that fit the height: above 80, (height − 70) / 22 truncated, at least 2; otherwise
        // 6. Example: 200 gives 5, 100 gives 2, 50 gives 6.
        var limit = height > 80 ? Math.Max(2, (int)((height - 70) / 22)) : 6;
        // what FM wrote to the head itself – used only when its own binding is empty
        var bio = ProfileLayout.ProbeFirst("person.BiographyCareerStatsString");
        var clubsN = ProfileLayout.ProbeFirst("person.PlayerCareerClubCount");
        var appsN = ProfileLayout.ProbeFirst("person.TotalCareerLeagueAppearances");
        var goalsN = ProfileLayout.ProbeFirst("person.TotalCareerLeagueGoals");
        var cleanN = ProfileLayout.ProbeFirst("person.TotalCareerLeagueCleanSheets");
        var astN = ProfileLayout.ProbeFirst("person.TotalCareerLeagueAssists");
        // PageMemory.Version, the crest count and Career.UnderKey are in the key so new data, late
        // crests or a changed "under you" rule rebuild the table.
        var key = string.Join("|", keys) + "|" + PageMemory.Version + "|" + limit
                  + de + PageMemory.CrestCount
                  + "|" + Career.UnderKey
                  + "|" + bio + clubsN + appsN + goalsN + cleanN + astN;
        if (key == _careerKey && box.childCount > 0)
        {
            // A cached return reports rows the same way a rebuild would.
            return career is { Rows.Count: > 0 };
        }
        _careerKey = key;
        Builds++;
        box.Clear();
        var head = Row("jm-career__top");
        head.Add(Text(de ? "KARRIERE" : "CAREER", "jm-tile__title"));
        box.Add(head);
        if (career == null || career.Rows.Count == 0)
        {
            // while the per-club table is still empty, show what FM has already written,
            // so the tile is a card, not a cross
            var keeperBio = cleanN.Length > 0 && cleanN != "0"
                            && (goalsN.Length == 0 || goalsN == "0");
            var figures = Row("jm-career__figures");
            // Empty values are skipped, so the figures row can end up with no cells.
            void Figure(string value, string caption)
            {
                if (value.Length == 0)
                {
                    return;
                }

                var cell = new VisualElement { pickingMode = PickingMode.Ignore };
                cell.AddToClassList("jm-career__figure");
                cell.Add(Text(value, "jm-career__figval"));
                cell.Add(Text(caption, "jm-tile__note"));
                figures.Add(cell);
            }

            Figure(clubsN, de ? "Vereine" : "Clubs");
            Figure(appsN, de ? "Ligaspiele" : "League apps");
            if (keeperBio)
            {
                Figure(cleanN, de ? "zu null" : "Clean sheets");
            }
            else
            {
                Figure(goalsN, de ? "Ligatore" : "League goals");
            }

            if (!keeperBio)
            {
                Figure(astN, de ? "Vorlagen" : "Assists");
            }

            if (figures.childCount > 0)
            {
                box.Add(figures);
            }

            if (bio.Length > 0)
            {
                // FM's own prose
                box.Add(Text(bio, "jm-career__bio"));
            }

            // A dash only when neither figures nor prose exist.
            if (figures.childCount == 0 && bio.Length == 0)
            {
                box.Add(Text("–", "jm-tile__note"));
            }

            // False tells the caller the table is not filled in yet.
            return false;
        }

        // Clubs are the distinct non-empty names in column 1, compared case-sensitively.
        var clubCount = career.Rows
            .Select(r => r.Cells[1]).Where(c => c.Length > 0).Distinct().Count();
        // Column 5 is summed after stripping non-digits; a row with no digits or an overflowing
        // number adds 0.
        var apps = career.Rows.Sum(r => int.TryParse(
            new string((r.Cells[5] ?? "").Where(char.IsDigit).ToArray()), out var n) ? n : 0);
        // gold marks the spells under you; the summary names their count for an ex-player
        var club = ProfileLayout.BandClub;
        // Career.UnderYou marks each row; Career.ExPlayer turns the count and current club into
        // the summary's wording.
        var under = career.Rows.Count(Career.UnderYou);
        var exPlayer = Career.ExPlayer(under, club);
        var sum = Row("jm-career__sum");
        sum.Add(Text(de ? $"{clubCount} Vereine · {apps} Spiele · " : $"{clubCount} clubs · {apps} matches · ",
            "jm-tile__note"));
        var gold = Text(exPlayer
                ? (de ? $"Ex-Spieler · gold = {under} unter dir" : $"Ex-player · gold = {under} under you")
                : (de ? "gold = unter dir" : "gold = under you"), "jm-tile__note");
        gold.AddToClassList("jm-career__gold");
        sum.Add(gold);
        head.Add(sum);
        var cols = Row("jm-crow");
        cols.AddToClassList("jm-crow--head");
        cols.Add(Text(de ? "SAISON" : "SEASON", "jm-crow__season"));
        cols.Add(Text(de ? "VEREIN" : "CLUB", "jm-crow__club"));
        cols.Add(Text(de ? "SP" : "APP", "jm-crow__num"));
        // Column 6 holds clean sheets for a keeper and goals otherwise, so only the header
        // changes.
        cols.Add(Text(career.Keeper ? (de ? "WZN" : "CS") : (de ? "T" : "GLS"), "jm-crow__num"));
        cols.Add(Text("Ø", "jm-crow__num"));
        box.Add(cols);
        // a panel too short for everyone gets a last line that says there is more
        var rows = career.Rows.Count > limit ? career.Rows.Count - (limit - 1) : 0;
        foreach (var r in career.Rows.Take(rows > 0 ? limit - 1 : limit))
        {
            var row = Row("jm-crow");
            if (Career.UnderYou(r))
            {
                row.AddToClassList("jm-crow--mine");
            }

            row.Add(Text(r.Cells[0], "jm-crow__season"));
            var name = Row("jm-crow__club");
            // A row without its own club ID is looked up by club name.
            var clubId = r.ClubId > 0 ? r.ClubId : PageMemory.ClubIdOf(r.Cells[1]);
            // the lineup's crest first, then the stored picture, then the club ID
            Pic crestPic = PageMemory.CrestOf(r.Cells[1]) ?? r.CrestPic;
            if (crestPic == null || !crestPic.Alive)
            {
                if (clubId <= 0)
                {
                    // a club with neither a live crest nor a club ID – name a few in the log, once each
                    if (NoCrest.Add(r.Cells[1]) && NoCrest.Count <= 15)
                    {
                        Plugin.Logger.LogInfo($"Career: no crest for '{r.Cells[1]}' "
                            + "(no club ID, no picture from this session"
                            + (r.Crest != null ? ", only FM's old picture" : "") + ").");
                    }
                }
            }

            name.Add(Logo(crestPic, r.Crest, clubId));
            name.Add(Text(r.Cells[1], "jm-crow__name"));
            if (r.Cells[2].Length > 0)
            {
                name.Add(Text(r.Cells[2], "jm-crow__fee"));
            }

            row.Add(name);
            // Apps, goals or clean sheets, and average come from columns 5, 6 and 9; blanks print
            // as a dash.
            row.Add(Text(Dash(r.Cells[5]), "jm-crow__num"));
            row.Add(Text(Dash(r.Cells[6]), "jm-crow__num"));
            row.Add(Text(Dash(r.Cells[9]), "jm-crow__num"));
            // Tooltip shows season, club and column 4.
            row.tooltip = $"{r.Cells[0]} · {r.Cells[1]} · {r.Cells[4]}";
            box.Add(row);
        }

        if (rows > 0)
        {
            box.Add(Text(de ? $"+ {rows} ältere Stationen · Klick für alles"
                : $"+ {rows} older spells · click for all", "jm-crow__more"));
        }

        return true;
    }
    static string _careerKey = "";
    /// <summary>
    /// Lives as long as the class; Reset does not clear it, so each name is logged at most once per
    /// run.
    /// </summary>
    static readonly HashSet<string> NoCrest = new();

    /// <summary>Empty cells print as a dash.</summary>
    static string Dash(string s)
    {
        // Whitespace counts as empty; other values are trimmed.
        return string.IsNullOrWhiteSpace(s) ? "–" : s.Trim();
    }

    /// <summary>A club's badge – the game's image under the club ID when there is no live picture,
    /// else the picture in hand, else the stored texture.</summary>
    static VisualElement Logo(Pic pic, Texture t, int clubId = 0)
    {
        // Without a live picture the game's image for the club ID is tried first; a null result
        // falls through to a plain image.
        if ((pic == null || !pic.Alive) && FmImages.Club(clubId, "jm-crow__logo") is { } byId)
        {
            return byId;
        }

        var img = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
        img.AddToClassList("jm-crow__logo");
        // A live picture wins over the stored texture; with neither the image stays blank but
        // keeps its slot.
        if (pic != null && pic.Alive)
        {
            pic.ShowIn(img);
        }
        else if (t != null)
        {
            img.image = t;
        }

        return img;
    }

    static VisualElement Row(string cls)
    {
        // Picking is off so only elements that set it back, like the promise rows, catch hover for
        // tooltips.
        var r = new VisualElement { pickingMode = PickingMode.Ignore };
        r.AddToClassList(cls);
        return r;
    }

    static Label Text(string text, string cls)
    {
        // Null text becomes an empty label rather than failing.
        var l = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
        l.AddToClassList(cls);
        return l;
    }
}
