using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Brings FM's own screens forward: the same tab strips and menus the player
/// would click (mouse move, press, release). German FM labels are listed too.
///
/// Text links inside FM's own pages are invoked directly where FM allows it;
/// when invoking fails, FM's link is clicked on its first character instead.
///
/// While a page is being opened, FM's page is veiled (`ShowVeil`); a dialog
/// aborts it.
/// </summary>
internal static partial class FmNav
{
    public static readonly string[] Overview = { "Overview", "Übersicht" };
    public static readonly string[] Personal = { "Personal", "Persönliches", "Persönlich" };
    public static readonly string[] Contract = { "Contract", "Vertrag" };
    public static readonly string[] Transfer = { "Transfer" };
    public static readonly string[] Development = { "Development", "Entwicklung" };
    public static readonly string[] Performance = { "Performance", "Leistung" };
    public static readonly string[] CareerTab = { "Career", "Karriere" };
    public static readonly string[] Dynamics = { "Dynamics", "Dynamik" };

    private static readonly HashSet<string> MenusLogged = new();
    /// <summary>
    /// Step values: 0 start tab, 1 wait for menu, 2 wait for the tab to show active, 3 press
    /// main-menu section, 4 wait for section tab, 5 run After. Link jobs use 10, 11 and 12 for the
    /// click path and 20 for waiting on an invoke.
    /// </summary>
    private sealed class Job
    {
        public string What;
        public List<string[]> Tabs;    // alternatives per level: "Contract" then "Vertrag"
        public string[] Items;      // menu entry texts
        public VisualElement Button;   // press and done
        public int Step;
        public int TabIndex;
        /// <summary>
        /// Deadline in unscaled time, so a paused game time scale does not stall it.
        /// </summary>
        public float Until;
        public VisualElement Tab;
        public SIDropdown Drop;
        public bool Shown;

        public string Section;                               // a main-menu entry: "OverviewButton"
        public Func<bool> After;                              // run on the page; true leaves the job
        public float NextTry;                                 // next time the step is tried
        public VisualElement Link;                            // FM text with a link: invoke it instead of clicking it
        public Action Fallback;                               // clicks the link instead when invoking fails
        public string Before;                                 // the screen the link was located on
        public string[] ThenTab;                              // FM opens the linked page => choose its menu here
        public string[] ThenItems;
    }
    private static Job _job;

    /// <summary>FM's page was given a way of being opened (tab, menu item, click);
    /// <see cref="Busy"/> stays true until the page really is on screen.</summary>
    public static bool Busy => _job != null || _rowCheck != null || _tileWait != null || _press != null;

    /// <summary>Presses FM's own button on the next tick; logs when FM has none.</summary>
    public static void Press(string what, VisualElement fmButton)
    {
        if (fmButton == null) { Plugin.Logger.LogInfo($"Navigation {what}: FM button missing."); return; }
        // Each new job replaces any running job. With a null button, only a log line is written
        // and the current job stays.
        _job = new Job { What = what, Button = fmButton };
    }

    public static void Tab(string what, string[] tab)
    {
        _job = new Job { What = what, Tabs = new List<string[]> { tab } };
    }

    /// <summary>Opens a tab and picks an entry of its menu; each tab is tried
    /// in turn.</summary>
    public static void Item(string what, string[] items, params string[][] tabs)
    {
        _job = new Job { What = what, Tabs = tabs.ToList(), Items = items };
    }

    /// <summary>Presses a menu button of FM's main menu (OverviewButton,
    /// PersonalButton, …), then opens the page's tab by its menu.</summary>
    public static void ItemIn(string what, string section, string[] items, params string[][] tabs)
    {
        // Step 3 begins by pressing the main-menu section, then waits for its tab.
        _job = new Job { What = what, Tabs = tabs.ToList(), Items = items, Section = section, Step = 3 };
    }

    private static float _veilUntil;
    private static float _veilHideAt;
    private static VisualElement _veil;

    /// <summary>Runs a step on FM's page once FM shows it (tab switching has no
    /// event of its own); gives up after a few seconds.</summary>
    public static void ItemThen(string what, string[] items, Func<bool> after, params string[][] tabs)
    {
        _job = new Job { What = what, Tabs = tabs.ToList(), Items = items, After = after };
        ShowVeil();
    }

    /// <summary>The screen on which the link was invoked.</summary>
    private static string _invokedFrom;

    /// <summary>Opens a match through its link; without one, or when FM does not react, through
    /// its row (by opponent and score).</summary>
    public static void OpenLink(string what, VisualElement link, string opp, string score) =>
        OpenLink(what, link, () => OpenMatchRow(what, opp, score));

    /// <summary>Invokes FM's own page entry through its link.</summary>
    public static void OpenLink(string what, VisualElement link, Action fallback = null,
        string[] thenTab = null, string[] thenItems = null)
    {
        // A link that is missing or not in a panel goes straight to the fallback, and no job is
        // set.
        if (link == null || link.panel == null)
        {
            fallback?.Invoke();
            return;
        }
        if (Invoke(what, link))
        {
            // Step 20 gives FM 1 s to change the screen after the invoke before the click path is
            // taken.
            _job = new Job { What = what, Link = link, Fallback = fallback,
                Step = 20, ThenTab = thenTab, ThenItems = thenItems,
                Before = _invokedFrom, Until = Time.unscaledTime + 1f };
            return;
        }
        _job = new Job { What = what, Link = link, Fallback = fallback, Step = 10,
            ThenTab = thenTab, ThenItems = thenItems };
        // The veil is shown only when a fallback exists.
        if (fallback != null) ShowVeil();
    }

    /// <summary>Invokes the first link of FM's text directly; false when it
    /// has none or its link has no action.</summary>
    private static bool Invoke(string what, VisualElement link)
    {
        try
        {
            var text = link.TryCast<SIText>();
            if (text == null) return false;
            var count = text.EmbeddedLinkCount;
            var raw = text.text ?? "";
            // The index comes from the first rich-text link tag, so `<link="3">` gives 3. Without
            // a tag, index 0 is tried, but only when EmbeddedLinkCount says there is a link.
            var first = System.Text.RegularExpressions.Regex.Match(raw, "<link=\"?(\\d+)");
            var index = first.Success ? int.Parse(first.Groups[1].Value) : 0;
            // A text with neither a counted link nor a link tag has nothing to invoke.
            if (count <= 0 && !first.Success)
            {
                Once("noinv" + what, $"Navigation {what}: FM text has no link ('{raw}') – click path.");
                return false;
            }
            if (!text.IsValidLink(index) || !text.LinkHasActions(index))
            {
                Once("noact" + what, $"Navigation {what}: FM link {index} has no action (links {count}, '{raw}') – click path.");
                return false;
            }
            // The screen is recorded before the link is invoked, because FM may switch screens
            // inside InvokeLink; step 20 compares against this key to tell whether anything
            // happened.
            _invokedFrom = MouseBack.ScreenKey();
            text.InvokeLink(index);
            Plugin.Logger.LogInfo($"Navigation {what}: FM link {index} invoked directly ('{Bind.Plain(raw)}').");
            return true;
        }
        catch (Exception ex)
        {
            Once("invx" + what, $"Navigation {what}: direct link failed ({ex.Message}) – click path.");
            return false;
        }
    }

    /// <summary>The links in an element's string, 0 when it has none.</summary>
    public static int LinkCount(VisualElement e)
    {
        try { return e?.TryCast<SIText>()?.EmbeddedLinkCount ?? 0; }
        catch (Exception) { return 0; }
    }

    private static readonly List<(VisualElement, PickingMode)> Unpicked = new();
    private static readonly HashSet<string> Said = new();
    /// <summary>
    /// Each key logs once per session; keys combine the message kind with What.
    /// </summary>
    private static void Once(string key, string line)
    {
        if (Said.Add(key)) Plugin.Logger.LogInfo(line);
    }

    /// <summary>Waits for the invoked link to change the screen; otherwise
    /// clicks the link's first character (elements picking above it are set
    /// aside for the click) and waits for FM's reaction, then falls back.</summary>
    private static void LinkStep(Job j)
    {
        var link = j.Link;
        var now = Time.unscaledTime;
        if (j.Step == 20)
        {
            if (MouseBack.ScreenKey() != j.Before)
            {
                Plugin.Logger.LogInfo($"Navigation {j.What}: opened directly (no click).");
                _job = AfterLink(j);
                return;
            }
            if (now < j.Until) return;
            Plugin.Logger.LogInfo($"Navigation {j.What}: FM did not react to the invoked link – click path.");
            j.Step = 10;
            if (j.Fallback != null) ShowVeil();
        }
        if (j.Step == 10)
        {
            // Let FM's link size itself, show it and let it pick the click
            link.style.width = StyleKeyword.Auto;
            link.style.height = StyleKeyword.Auto;
            link.style.visibility = Visibility.Visible;
            link.style.overflow = Overflow.Visible;
            link.style.fontSize = 14f;
            link.pickingMode = PickingMode.Position;
            if (link.hierarchy.parent is VisualElement parent)
                parent.style.overflow = Overflow.Visible;
            j.Before = MouseBack.ScreenKey();
            j.Step = 11;
            // Waits 0.08 s so the style changes can be laid out before worldBound is read in step
            // 11.
            j.NextTry = now + 0.08f;
            return;
        }
        if (j.Step == 11)
        {
            if (now < j.NextTry) return;
            if (link.panel == null || link.worldBound.width <= 0f)
            { LinkFailed(j, "FM text has no size"); return; }
            // The first character; elements picking above the link are set aside.
            Vector2 point = new((float)(link.worldBound.xMin + Math.Min(8f, link.worldBound.width / 2f)),
                (float)link.worldBound.center.y);
            // At most 12 covering elements are set aside. The loop stops at the link itself, or at
            // anything inside it or containing it, since a hit there already reaches the link.
            for (var tries = 0; tries < 12; tries++)
            {
                var element = link.panel.Pick(point);
                // Elements are compared by their native Pointer, because two managed wrappers can
                // refer to the same element.
                if (element == null || element.Pointer == link.Pointer
                    || Within(element, link) || Within(link, element)) break;
                Unpicked.Add((element, element.pickingMode));
                element.pickingMode = PickingMode.Ignore;
            }
            // This hit is used only in the log line.
            var hit = link.panel.Pick(point);
            Pointer<PointerMoveEvent>(link, EventType.MouseMove, point);
            Pointer<PointerDownEvent>(link, EventType.MouseDown, point);
            Pointer<PointerUpEvent>(link, EventType.MouseUp, point);
            // The pointer is put back before the set-aside elements regain their picking mode; the
            // list is cleared because it is static and reused on the next click.
            Restore(link);
            foreach (var (elem, mode) in Unpicked)
                try { elem.pickingMode = mode; } catch (Exception) { }
            Unpicked.Clear();
            Plugin.Logger.LogInfo($"Navigation {j.What}: FM result link '{Bind.Plain(Tree.Text(link))}' clicked (hit {Tree.TypeName(hit)} #{hit?.name}).");
            j.Step = 12;
            j.Until = now + 1.2f;
            return;
        }
        if (MouseBack.ScreenKey() != j.Before)
        {
            Plugin.Logger.LogInfo($"Navigation {j.What}: opened directly.");
            Hide(link);
            _job = AfterLink(j);
            return;
        }
        if (now > j.Until) LinkFailed(j, "FM did not react");
    }

    /// <summary>After the linked page opened: its tab and menu entry, when
    /// asked for.</summary>
    private static Job AfterLink(Job j)
    {
        // Step 4 waits up to 4 s for the linked page's tab. Section only names the page in the
        // log.
        if (j.ThenTab != null)
            return new Job { What = j.What, Tabs = new List<string[]> { j.ThenTab },
                Items = j.ThenItems, Section = "the opened page", Step = 4,
                Until = Time.unscaledTime + 4f };
        return null;
    }

    private static void LinkFailed(Job j, string why)
    {
        Plugin.Logger.LogInfo($"Navigation {j.What}: direct link failed ({why}) – via the FM form page.");
        Hide(j.Link);
        // The fallback sets its own job.
        _job = null;
        j.Fallback?.Invoke();
    }

    private static void Hide(VisualElement link)
    {
        if (link == null) return;
        try
        {
            // Collapses the link to zero size and makes it unpickable, so it neither shows nor
            // takes clicks.
            link.style.width = 0;
            link.style.height = 0;
            link.style.visibility = Visibility.Hidden;
            link.style.overflow = Overflow.Hidden;
            link.pickingMode = PickingMode.Ignore;
            if (link.hierarchy.parent is VisualElement parent)
                parent.style.overflow = Overflow.Hidden;
        }
        catch (Exception) { }
    }

    private static bool Within(VisualElement e, VisualElement root)
    {
        for (VisualElement cur = e; cur != null; cur = cur.hierarchy.parent)
            if (cur.Pointer == root.Pointer) return true;
        return false;
    }

    private static bool Ours(VisualElement e)
    {
        for (VisualElement cur = e; cur != null; cur = cur.hierarchy.parent)
            if ((cur.name ?? "").StartsWith("jm-", StringComparison.Ordinal)
                || Tree.Classes(cur).Any(c => c.StartsWith("jm-", StringComparison.Ordinal))) return true;
        return false;
    }

    private const float VeilFor = 4f;

    private static readonly HashSet<string> RowsLogged = new();
    /// <summary>
    /// Whitespace is removed and en dashes and colons become hyphens, so " 2 – 1 " and "2:1" both
    /// give "2-1"; IsScore accepts only digits-hyphen-digits.
    /// </summary>
    internal static string ScoreKey(string t) => Regex.Replace(t ?? "", "\\s+", "")
        .Replace('–', '-').Replace(':', '-');
    internal static bool IsScore(string t) => Regex.IsMatch(ScoreKey(t), "^\\d+-\\d+$");

    /// <summary>Covers FM's page below the menu title with a veil while a page
    /// is being opened; it sits before FM's Overlay when there is one.</summary>
    private static void ShowVeil()
    {
        try
        {
            HideVeil();
            VisualElement main = null;
            foreach (var e in Panels.FindAll("GridSafeArea"))
            {
                if (!Shown.Visible(e)) continue;
                if (e.worldBound.width <= 200) continue;
                // The largest visible GridSafeArea wider than 200 px is chosen; on equal areas the
                // later one wins.
                if (main == null || e.worldBound.width * e.worldBound.height
                    >= main.worldBound.width * main.worldBound.height) main = e;
            }
            var doc = main?.panel?.visualTree;
            if (doc == null) return;
            // Overlay is one of -container's own children: the veil goes before it.
            VisualElement inCard = null;
            VisualElement overlay = null;
            var container = Tree.ByName(doc, "MainUIDocument-container");
            if (container != null)
                for (var k = 0; k < container.hierarchy.childCount; k++)
                    if (container.hierarchy[k].name == "Overlay")
                    { inCard = container; overlay = container.hierarchy[k]; break; }
            var panel = main.worldBound;
            var title = Tree.ByName(doc, "MenuTitle");
            // Without a laid-out MenuTitle, the veil starts at the top of the chosen GridSafeArea
            // instead.
            var top = title is { worldBound.height: > 0f } ? (float)title.worldBound.yMax : (float)panel.y;
            // The veil reaches from below the title to the bottom.
            panel = new Rect((float)doc.worldBound.x, top, (float)doc.worldBound.width, (float)doc.worldBound.yMax - top);
            // The veil and its label ignore picking, so they never take clicks meant for FM.
            var veil = new VisualElement { name = "jm-navveil", pickingMode = PickingMode.Ignore };
            veil.AddToClassList("jm-navveil");
            veil.style.position = Position.Absolute;
            veil.style.left = (float)panel.x;
            veil.style.top = (float)panel.y;
            veil.style.width = (float)panel.width;
            veil.style.height = (float)panel.height;
            // The same frame FM frames its cards with
            foreach (var frame in Panels.FindAll("Card-frame"))
            {
                if (!Shown.Visible(frame) || frame.resolvedStyle.backgroundImage.texture == null) continue;
                veil.style.backgroundImage = new StyleBackground(frame.resolvedStyle.backgroundImage.texture);
                break;
            }
            var label = new Label(Plugin.German ? "Öffne …" : "Opening …") { pickingMode = PickingMode.Ignore };
            label.AddToClassList("jm-navveil__text");
            veil.Add(label);
            if (inCard != null)
            {
                // Inserted at Overlay's index, so the veil sits just before Overlay and Overlay is
                // still drawn above it.
                inCard.hierarchy.Insert(inCard.hierarchy.IndexOf(overlay), veil);
            }
            else
            {
                doc.Add(veil);
            }
            // Positioned relative to the parent it ended up in.
            veil.style.left = (float)(panel.x - (veil.hierarchy.parent?.worldBound.x ?? 0));
            veil.style.top = (float)(panel.y - (veil.hierarchy.parent?.worldBound.y ?? 0));
            _veil = veil;
            _veilUntil = Time.unscaledTime + VeilFor;
            _veilHideAt = 0f;
        }
        catch (Exception ex) { Plugin.Logger.LogWarning($"Navigation: veil {ex.Message}"); }
    }

    private static void HideVeil()
    {
        if (_veil == null) return;
        try { _veil.RemoveFromHierarchy(); } catch (Exception) { }
        _veil = null;
    }

    /// <summary>A dialog or the expired timeout removes the veil; while work
    /// is running the timeout is longer, otherwise the veil goes shortly after.</summary>
    private static void VeilTick()
    {
        if (_veil == null) return;
        var now = Time.unscaledTime;
        // A visible, non-empty dialog removes the veil and also drops the current job, so no
        // further clicks land on the dialog.
        foreach (var dlg in Panels.FindAll("ModalDialog"))
            if (dlg.worldBound.width > 0 && dlg.childCount > 0 && Shown.Visible(dlg))
            {
                HideVeil();
                if (_job != null)
                {
                    Plugin.Logger.LogInfo($"Navigation {_job.What}: FM shows a dialog – aborted.");
                    _job = null;
                }
                return;
            }
        var working = (_job != null && (_job.After != null || _job.Link != null || _job.Tabs != null))
            || _rowCheck != null || _tileWait != null;
        // While work is running the veil may stay VeilFor + 4 = 8 s; otherwise it stays at most
        // VeilFor = 4 s.
        if (now > _veilUntil + (working ? 4f : 0f))
        {
            HideVeil();
            return;
        }
        if (working) return;
        // Shortly after the last page work.
        if (_veilHideAt == 0f) _veilHideAt = now + 0.35f;
        else if (now >= _veilHideAt) HideVeil();
    }

    private static void Reached(Job j)
    {
        // Without an After step, the job ends here. Otherwise After is first tried after 0.3 s and
        // then every 0.25 s, until 8 s have passed.
        if (j.After == null) { _job = null; return; }
        j.Step = 5;
        j.Until = Time.unscaledTime + 8f;
        j.NextTry = Time.unscaledTime + 0.3f;
    }

    private static void RunAfter(Job j)
    {
        if (Time.unscaledTime < j.NextTry) return;
        j.NextTry = Time.unscaledTime + 0.25f;
        // After returning true ends the job; false keeps it retrying until the deadline.
        if (j.After()) { _job = null; return; }
        if (Time.unscaledTime < j.Until) return;
        Plugin.Logger.LogInfo($"Navigation {j.What}: last step not found, FM's page stays.");
        _job = null;
    }

    /// <summary>Opens the row showing those words.</summary>
    public static bool OpenRow(string what, params string[] words)
    {
        return OpenRowWhere(what, null, words);
    }

    /// <summary>Clicks the first shown FM table row (not one of ours) whose texts hold every word
    /// and pass the test: on its score when it shows one (a result opens its match), else on the
    /// text with the first word. RowCheck then waits for FM to react.</summary>
    public static bool OpenRowWhere(string what, Func<IEnumerable<string>, bool> rowTest, params string[] words)
    {
        foreach (var doc in Panels.Roots())
            foreach (var row in doc.Query(null, "streamed-table__row").Build().ToList())
            {
                if (!Shown.Visible(row) || Ours(row)) continue;
                var texts = Tree.Texts(row).Select(t => (Bind.Plain(t) ?? "").Trim()).ToList();
                if (!words.All(w => texts.Any(t => t.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                    || (rowTest != null && !rowTest(texts))) continue;
                bool Holds(VisualElement x, Func<string, bool> p) =>
                    x.TryCast<TextElement>() != null && Shown.Visible(x) && p((Bind.Plain(Tree.Text(x)) ?? "").Trim());
                var on = Tree.Find(row, x => Holds(x, IsScore))
                    ?? (words.Length > 0 ? Tree.Find(row, x => Holds(x, t => t.IndexOf(words[0], StringComparison.OrdinalIgnoreCase) >= 0)) : null)
                    ?? row;
                var before = MouseBack.ScreenKey();
                ClickAt(on, TextPoint(on, false));
                _rowCheck = (what, on, before, Time.unscaledTime, 0);
                if (RowsLogged.Add(what + "|" + string.Join("|", texts)))
                    Plugin.Logger.LogInfo($"Navigation {what}: FM's row '{string.Join(" · ", texts.Where(t => t.Length > 0))}' clicked on '{Bind.Plain(Tree.Text(on))}'.");
                return true;
            }
        return false;
    }

    /// <summary>Opens the match row by its score (either way round) and
    /// opponent; without a score, a row without one. When no row opens and
    /// FM's team tile shows the match, that tile is pressed instead.</summary>
    public static bool OpenMatchRow(string what, string opp, string score)
    {
        // "2 : 1" gives own "2-1" and rev "1-2", so a row is found whichever side FM shows first.
        var m = Regex.Match(score ?? "", @"(\d+)\s*[-–:]\s*(\d+)");
        string own = m.Success ? m.Groups[1].Value + "-" + m.Groups[2].Value : null;
        string rev = m.Success ? m.Groups[2].Value + "-" + m.Groups[1].Value : null;
        // The opponent's full name, else its last word when that is long enough.
        var opps = new List<string> { opp };
        var words = (opp ?? "").Split(new[] { ' ', '.' }, StringSplitOptions.RemoveEmptyEntries);
        // "FC Bayern München" also tries "München". A short last word such as "F" from "Real
        // Madrid C.F." is not added, because it would match too many rows.
        if (words.Length > 1) { var last = words[^1]; if (last.Length >= 4) opps.Add(last); }
        foreach (var opponent in opps)
        {
            if (own != null)
            {
                if (OpenRowWhere(what, t => t.Any(x => ScoreKey(x) == own), opponent)
                    || OpenRowWhere(what, t => t.Any(x => ScoreKey(x) == rev), opponent)) return true;
            }
            else if (OpenRowWhere(what, t => !t.Any(IsScore), opponent)) return true;
        }
        // The tile fallback applies only to unplayed matches, those without a score, and only when
        // no tile wait is pending.
        if (own == null && _tileWait == null)
            foreach (var tileOpp in opps)
                if (NextTileShows(tileOpp))
                {
                    // Since is set 0.25 s in the past, so TileStep's initial wait has already
                    // passed on the next tick. Row is null here, so if the tile never shows, the
                    // timeout only ends the wait and no row is clicked.
                    _tileWait = (what, tileOpp, (VisualElement)null, MouseBack.ScreenKey(), Time.unscaledTime - 0.25f);
                    Plugin.Logger.LogInfo($"Navigation {what}: row not drawn, FM's block beside the list shows the match against {tileOpp} – its match tile.");
                    return true;
                }
        return false;
    }

    /// <summary>A fixture tile of a team tab page shows the match with the
    /// opponent's name.</summary>
    private static bool NextTileShows(string opp)
    {
        if (string.IsNullOrWhiteSpace(opp)) return false;
        foreach (var doc in Panels.Roots())
        {
            // Blocks inside PortalScreen panels are not considered.
            var body = Tree.Find(doc, x => x.name == "FixtureTeamBody" && Shown.Visible(x)
                && PanelName(x) != "PortalScreen");
            if (body != null && Tree.Texts(body).Any(t =>
                    (Bind.Plain(t) ?? "").IndexOf(opp, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
        }
        return false;
    }

    private static string PanelName(VisualElement e)
    {
        for (var cur = e?.hierarchy.parent; cur != null; cur = cur.hierarchy.parent)
            if (Panels.IsPanel(cur)) return cur.name ?? "";
        return "";
    }

    /// <summary>Presses FM's own result button, found by <paramref name="get"/>,
    /// and runs the fallback when there is none or FM does not react.</summary>
    private static (string What, Func<VisualElement> Get, Action Fallback, float Since, string Before, bool Pressed)? _press;
    public static void PressFmButton(string what, Func<VisualElement> get, Action fallback, float delay = 0f)
    {
        _press = (what, get, fallback, Time.unscaledTime + delay, null, false);
    }

    private static void PressStep()
    {
        if (_press is not { } j) return;
        var now = Time.unscaledTime;
        if (!j.Pressed)
        {
            if (now < j.Since) return;
            VisualElement got = null;
            try { got = j.Get(); } catch (Exception) { }
            var button = got?.TryCast<SIButton>()
                ?? (got != null ? Tree.Find(got, x => x.TryCast<SIButton>() != null)?.TryCast<SIButton>() : null);
            if (button == null)
            {
                // The button lookup is retried for 1 s from Since, which already includes the
                // delay, before the fallback takes over.
                if (now - j.Since < 1f) return;
                _press = null;
                Plugin.Logger.LogInfo($"Navigation {j.What}: FM's result cell has no button – via the schedule.");
                j.Fallback?.Invoke();
                return;
            }
            var key = MouseBack.ScreenKey();
            button.SimulateButtonClick();
            Plugin.Logger.LogInfo($"Navigation {j.What}: FM's result cell (own, bound to the match) pressed.");
            // Since restarts at the press, and Before holds the screen from just before it; FM
            // then has 1.2 s to change the screen.
            _press = (j.What, j.Get, j.Fallback, now, key, Pressed: true);
            return;
        }
        if (MouseBack.ScreenKey() != j.Before)
        {
            _press = null;
            Plugin.Logger.LogInfo($"Navigation {j.What}: opened directly (FM's result cell).");
            return;
        }
        if (now - j.Since < 1.2f) return;
        _press = null;
        Plugin.Logger.LogInfo($"Navigation {j.What}: FM did not react to the result cell – via the schedule.");
        j.Fallback?.Invoke();
    }

    /// <summary>A match FM shows in its team tile: the tile's button is pressed
    /// once it appears, else the row is clicked.</summary>
    private static (string What, string Opp, VisualElement Row, string Before, float Since)? _tileWait;

    private static void TileStep()
    {
        if (_tileWait is not { } tw) return;
        var t = Time.unscaledTime;
        if (t - tw.Since < 0.25f) return;
        VisualElement tile = null;
        bool reported = false;
        foreach (var doc in Panels.Roots())
        {
            // Only the first root with a visible FixtureTeamBody is examined. The tile must also
            // be an enabled SIButton inside a visible MatchReport.
            var body = Tree.Find(doc, x => x.name == "FixtureTeamBody" && Shown.Visible(x));
            if (body == null) continue;
            reported = Tree.Texts(body).Any(tx =>
                (Bind.Plain(tx) ?? "").IndexOf(tw.Opp, StringComparison.OrdinalIgnoreCase) >= 0);
            var report = Tree.Find(doc, x => x.name == "MatchReport" && Shown.Visible(x));
            tile = report == null ? null
                : Tree.Find(report, x => x.name == "layout-tile-interaction-button"
                    && x.TryCast<SIButton>() != null && !x.ClassListContains("unity-disabled"));
            break;
        }
        if (tile != null && reported)
        {
            _tileWait = null;
            tile.TryCast<SIButton>().SimulateButtonClick();
            // Tries is 1, so RowCheck only reports the outcome and does not click a second time.
            _rowCheck = (tw.What, tw.Row, tw.Before, t, 1);
            Plugin.Logger.LogInfo($"Navigation {tw.What}: FM's match tile (MatchReport) pressed.");
            return;
        }
        if (t - tw.Since < 3f) return;
        _tileWait = null;
        Plugin.Logger.LogInfo($"Navigation {tw.What}: FM's match tile did not appear (block {(reported ? "shows the match" : "does not show it")}, tile {(tile == null ? "missing" : "present")}) – pointer on the row.");
        if (tw.Row?.panel == null) return;
        ClickAt(tw.Row, TextPoint(tw.Row, false));
        _rowCheck = (tw.What, tw.Row, tw.Before, t, 1);
    }

    /// <summary>Where a press hits the element's text: near its first
    /// character, or the middle of its ink, by the text's alignment.</summary>
    private static Vector2 TextPoint(VisualElement e, bool first)
    {
        var b = e.worldBound;
        var text = e.TryCast<TextElement>();
        float ink = b.width;
        // Undefined measure modes give the text's natural width, which is capped at the element's
        // width.
        try { if (text != null) ink = (float)Math.Min(b.width,
                text.MeasureTextSize(text.text ?? "", 0f,
                    VisualElement.MeasureMode.Undefined, 0f,
                    VisualElement.MeasureMode.Undefined).x); }
        catch (Exception) { }
        var rs = e.resolvedStyle;
        float left = b.xMin + rs.paddingLeft, right = b.xMax - rs.paddingRight;
        var align = rs.unityTextAlign;
        // With a 200 px bound at x 100, 10 px padding on each side, 50 px of ink and centred text:
        // left 110, right 290, x = 175. The first-character point is then 179 and the middle point
        // 200, both clamped to 101–299.
        var x = align is TextAnchor.UpperCenter or TextAnchor.MiddleCenter or TextAnchor.LowerCenter
            ? (left + right - ink) / 2f
            : align is TextAnchor.UpperRight or TextAnchor.MiddleRight or TextAnchor.LowerRight
            ? right - ink : left;
        return new Vector2((float)Math.Clamp(first ? x + Math.Min(4f, ink / 2f) : x + ink / 2,
            b.xMin + 1, b.xMax - 1), b.center.y);
    }

    private static (string What, VisualElement E, string Before, float Since, int Tries)? _rowCheck;
    private static void RowCheck()
    {
        if (_rowCheck is not { } rc) return;
        // FM gets 1.3 s to change the screen after a row click before the outcome is judged.
        if (Time.unscaledTime - rc.Since < 1.3f) return;
        _rowCheck = null;
        if (MouseBack.ScreenKey() != rc.Before)
        {
            Plugin.Logger.LogInfo($"Navigation {rc.What}: FM opened the match.");
            return;
        }
        // Only one retry is made: the retry stores Tries 1, and an element that has left its panel
        // cannot be clicked.
        if (rc.Tries > 0 || rc.E.panel == null)
        {
            Plugin.Logger.LogInfo($"Navigation {rc.What}: FM did not react to the click in the row.");
            return;
        }
        var p = TextPoint(rc.E, first: true);
        ClickAt(rc.E, p);
        Plugin.Logger.LogInfo($"Navigation {rc.What}: nothing opened – clicking again on the first character ({p.x - rc.E.worldBound.xMin:0} px).");
        _rowCheck = (rc.What, rc.E, rc.Before, Time.unscaledTime, 1);
    }

    /// <summary>Advances the queued navigation, one step per frame.</summary>
    public static void Tick()
    {
        // The veil is checked first, so a dialog aborts the job before any step of it runs in this
        // frame.
        VeilTick();
        RowCheck();
        TileStep();
        PressStep();
        var j = _job;
        if (j == null) return;
        // Never while the left mouse button is held down.
        if (MouseInput.LeftHeld()) return;
        try
        {
            if (j.Button != null)
            {
                DoPress(j);
                _job = null;
                return;
            }
            if (j.Link != null)
            {
                LinkStep(j);
                return;
            }
            switch (j.Step)
            {
                case 0:  StartTab(j); break;
                case 1:  WaitForMenu(j); break;
                case 2:  WaitForPage(j); break;
                case 3:  PressSection(j); break;
                case 4:  WaitForSection(j); break;
                case 5:  RunAfter(j); break;
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the job, so a broken page cannot make it fail again every frame.
            Plugin.Logger.LogWarning($"Navigation {j.What}: {ex.Message}");
            _job = null;
        }
    }

    private static void DoPress(Job j)
    {
        var button = j.Button.TryCast<SIButton>()
                     ?? Tree.Find(j.Button, x => x.TryCast<SIButton>() != null)?.TryCast<SIButton>();
        if (button == null || button.panel == null) { Plugin.Logger.LogInfo($"Navigation {j.What}: FM's button is gone."); return; }
        button.SimulateButtonClick();
        Plugin.Logger.LogInfo($"Navigation {j.What}: FM's button {button.name} invoked.");
    }
    /// <summary>Presses the main menu's button named by the job's section.</summary>
    private static void PressSection(Job j)
    {
        SIButton button = null;
        foreach (var cr in Panels.FindAll(j.Section))
            if (Shown.Visible(cr))
            {
                button = cr.TryCast<SIButton>() ?? Tree.Find(cr, x => x.TryCast<SIButton>() != null)?.TryCast<SIButton>();
                if (button != null) break;
            }
        if (button == null)
        {
            Plugin.Logger.LogInfo($"Navigation {j.What}: FM's button {j.Section} not found.");
            _job = null;
            return;
        }
        button.SimulateButtonClick();
        Plugin.Logger.LogInfo($"Navigation {j.What}: FM's main menu {j.Section} invoked.");
        j.Step = 4;
        j.Until = Time.unscaledTime + 4f;
    }

    /// <summary>Waits for the page the menu button switches FM to, until its
    /// tab shows, and then switches its tab.</summary>
    private static void WaitForSection(Job j)
    {
        // Only the first tab alternative is waited for. Once it appears, the job runs from step 0
        // with TabIndex 0.
        if (FindTab(j.Tabs[0]) != null) { j.Step = 0; j.TabIndex = 0; return; }
        if (Time.unscaledTime < j.Until) return;
        Plugin.Logger.LogInfo($"Navigation {j.What}: tab {j.Tabs[0][0]} did not appear after {j.Section}.");
        _job = null;
    }

    private static void StartTab(Job j)
    {
        // Once every tab has been tried without finding the entry, the menu entries are dropped
        // and the job starts over at the first tab as a plain tab click.
        if (j.TabIndex >= j.Tabs.Count)
        {
            Plugin.Logger.LogInfo($"Navigation {j.What}: no menu entry {string.Join("/", j.Items ?? Array.Empty<string>())}, tab {j.Tabs[0][0]}.");
            j.Items = null; // next time: just the tab
            j.TabIndex = 0;
        }
        var alt = j.Tabs[j.TabIndex];
        var tab = FindTab(alt);
        if (tab == null) { Plugin.Logger.LogInfo($"Navigation {j.What}: tab {alt[0]} not found."); _job = null; return; }
        j.Tab = tab;
        j.Drop = Tree.Find(tab, x => x.TryCast<SIDropdown>() != null && Shown.Visible(x))?.TryCast<SIDropdown>();
        if (j.Items != null && j.Drop != null)
        {
            // The pointer hovers the dropdown first; WaitForMenu opens it once 0.3 s have passed
            // (Until − 0.9 of the 1.2 s window).
            Pointer<PointerMoveEvent>(tab, EventType.MouseMove, Center(j.Drop));
            j.Step = 1;
            j.Until = Time.unscaledTime + 1.2f;
            j.Shown = false;
            return;
        }
        ClickTab(j);
    }

    private static void WaitForMenu(Job j)
    {
        // The dropdown is opened once, shortly after hovering its tab.
        if (!j.Shown && Time.unscaledTime > j.Until - 0.9f && j.Drop != null && !j.Drop.IsOpen)
        {
            j.Shown = true;
            j.Drop.ShowDropdown();
        }
        var root = j.Tab?.panel?.visualTree?.Q("floating-element-root");
        var menu = root == null ? new List<(VisualElement, string)>() : MenuTexts(root);
        if (menu.Count > 0)
        {
            var tabName = j.Tabs[j.TabIndex][0];
            // Each tab's menu is logged once, by the tab's first name.
            if (MenusLogged.Add(tabName))
                Plugin.Logger.LogInfo($"Navigation: menu {tabName}: {string.Join(", ", menu.Select(e => e.Item2))}");
            // An exact, case-insensitive match wins. Otherwise the first entry that starts with a
            // sought text is taken, so "Contract" also matches "Contract offers".
            var hit = menu.FirstOrDefault(e => j.Items.Any(i => string.Equals(e.Item2, i, StringComparison.OrdinalIgnoreCase)));
            // Else the first entry that extends a sought text.
            if (hit.Item1 == null)
                hit = menu.FirstOrDefault(e =>
                    j.Items.Any(i => e.Item2.StartsWith(i, StringComparison.OrdinalIgnoreCase)));
            if (hit.Item1 != null)
            {
                Click(Clickable(hit.Item1));
                Plugin.Logger.LogInfo($"Navigation {j.What}: {tabName} › {hit.Item2}.");
                Restore(j.Tab);
                Reached(j);
                return;
            }
        }
        if (Time.unscaledTime < j.Until) return;
        if (j.Drop != null && j.Drop.IsOpen) j.Drop.HideDropdown();
        // On timeout the open dropdown is closed and the next tab alternative is tried from step
        // 0.
        j.TabIndex++;
        j.Step = 0;
    }

    private static void ClickTab(Job j)
    {
        var sibutton = Tree.Find(j.Tab, x => x.TryCast<SIButton>() != null && Shown.Visible(x))?.TryCast<SIButton>();
        if (sibutton != null)
        {
            sibutton.SimulateButtonClick();
            Plugin.Logger.LogInfo($"Navigation {j.What}: tab {j.Tabs[j.TabIndex][0]} (button).");
            // With a button, the tab counts as reached at once; only the click path waits for the
            // active class.
            Reached(j);
            return;
        }
        VisualElement target = j.Drop?.Q("SelectionField") ?? (VisualElement)j.Drop ?? j.Tab;
        Click(target);
        j.Step = 2;
        j.Until = Time.unscaledTime + 1.2f;
    }

    private static void WaitForPage(Job j)
    {
        var alt = j.Tabs[j.TabIndex][0];
        if (Active(j.Tab))
        {
            Plugin.Logger.LogInfo($"Navigation {j.What}: tab {alt}.");
            Restore(j.Tab);
            Reached(j);
            return;
        }
        if (Time.unscaledTime < j.Until) return;
        // The tab opened a menu instead: its first entry is taken.
        var root = j.Tab?.panel?.visualTree?.Q("floating-element-root");
        var menu = root == null ? new List<(VisualElement, string)>() : MenuTexts(root);
        if (menu.Count > 0)
        {
            Click(Clickable(menu[0].Item1));
            Plugin.Logger.LogInfo($"Navigation {j.What}: tab {alt} opened its menu, first entry {menu[0].Item2}.");
        }
        else
        {
            Plugin.Logger.LogInfo($"Navigation {j.What}: tab {alt} clicked, FM does not show it as active.");
        }
        Restore(j.Tab);
        _job = null;
    }

    private static VisualElement FindTab(string[] names)
    {
        foreach (var strip in Panels.FindAll("SecondaryTabsList"))
        {
            if (!Shown.Visible(strip)) continue;
            // Returns the tab's list item, not its text element, so hovers and clicks act on the
            // whole tab.
            foreach (var item in strip.Query(null, "streamed-object-list-item").Build().ToList())
            {
                if (!Shown.Visible(item)) continue;
                foreach (var txt in item.Query(null, "secondary-navigation-tab-text").Build().ToList())
                {
                    if (!Shown.Visible(txt)) continue;
                    var text = Bind.Plain(Tree.Text(txt)) ?? "";
                    if (names.Any(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase))) return item;
                }
            }
        }
        return null;
    }

    private static bool Active(VisualElement tab) =>
        tab != null && Tree.Find(tab, x => Tree.Classes(x).Any(c => c.EndsWith("-active-true", StringComparison.Ordinal))) != null;

    private static List<(VisualElement, string)> MenuTexts(VisualElement menu)
    {
        var list = new List<(VisualElement, string)>();
        foreach (var e in menu.Query(null, "sitext").Build().ToList())
        {
            if (!Shown.Visible(e)) continue;
            var s = Bind.Plain(Tree.Text(e))?.Trim() ?? "";
            // Empty texts, texts of 60 or more characters and repeated texts are skipped; the
            // first element with a given text is kept.
            if (s.Length == 0 || s.Length >= 60 || list.Any(x => x.Item2 == s)) continue;
            list.Add((e, s));
        }
        return list;
    }

    /// <summary>The hitbox behind a title text — or the element itself.</summary>
    private static VisualElement Clickable(VisualElement e)
    {
        // Walks up to the nearest SIButton or HasSIClickable element, because the menu text itself
        // may not react to a press.
        for (VisualElement cur = e; cur != null; cur = cur.hierarchy.parent)
            if (cur.TryCast<SIButton>() != null || cur.ClassListContains("HasSIClickable")) return cur;
        return e;
    }

    private static Vector2 Center(VisualElement e) => (Vector2)e.worldBound.center;

    private static void Click(VisualElement e)
    {
        if (e?.panel == null) return;
        var p = Center(e);
        Pointer<PointerMoveEvent>(e, EventType.MouseMove, p);
        Pointer<PointerDownEvent>(e, EventType.MouseDown, p);
        Pointer<PointerUpEvent>(e, EventType.MouseUp, p);
    }

    /// <summary>Presses FM's hitbox at a point inside it and puts FM's
    /// pointer back afterwards.</summary>
    internal static void ClickAt(VisualElement on, Vector2 at)
    {
        if (on?.panel == null) return;
        Pointer<PointerMoveEvent>(on, EventType.MouseMove, at);
        Pointer<PointerDownEvent>(on, EventType.MouseDown, at);
        Pointer<PointerUpEvent>(on, EventType.MouseUp, at);
        Restore(on);
    }

    private static void Pointer<T>(VisualElement on, EventType type, Vector2 at) where T : PointerEventBase<T>, new()
    {
        var doc = on?.panel?.visualTree;
        if (doc == null) return;
        // A move carries button −1 and click count 0; down and up carry the left button (0) and
        // click count 1. The pooled event is disposed after sending.
        var evt = PointerEventBase<T>.GetPooled(
            type, new Vector3(at.x, at.y, 0), Vector2.zero,
            type == EventType.MouseMove ? -1 : 0, type == EventType.MouseMove ? 0 : 1, 0, 0);
        doc.SendEvent(evt);
        evt.Dispose();
    }

    /// <summary>Puts FM's pointer back after our clicks.</summary>
    private static void Restore(VisualElement on)
    {
        // The pointer is moved back to the real mouse position only while the mouse is inside that
        // panel, so FM's hover state matches the mouse again.
        if (on?.panel == null || !MouseInput.InPanel(on, out var mouse)) return;
        Pointer<PointerMoveEvent>(on, EventType.MouseMove, mouse);
    }
}
