using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// The front page – your club.
///
/// Built from FM's own home screen: the news list, the fixtures, the table and the
/// week are read from FM's tiles and laid out again in elements of our own.
/// </summary>
internal static partial class PortalPage
{
    // -------- the news column -------------------------------------------

    /// <summary>The home news list: FM's own articles, read from its own rows – each
    /// story's headline, category, age line, subtitle, body, photograph, portrait and
    /// the club marks in its foreground.</summary>
    private static void ReadNews(Data d, VisualElement news)
    {
        if (news is null) return;
        // The list's own title link.
        d.NewsLink = All(news, "title-link-button").FirstOrDefault();

        foreach (VisualElement title in All(news, "newsHeadlineText").OrderBy(b => Top(b)))
        {
            if (!Laid(title)) continue;

            // Up from the heading to the button that opens this story, stopping at the
            // list itself; a story with no button keeps the heading's parent.
            VisualElement tile = title.hierarchy.parent;
            // Walk up to the nearest row button or news-button, and stop at the list itself so one
            // story never climbs into another.
            while (tile is not null && !Is(tile, news) && !tile.ClassListContains("layout-tile-interaction-button") && !tile.ClassListContains("news-button"))
                tile = tile.hierarchy.parent;
            // Reaching the list means this heading has no button of its own. The story is then
            // read from the heading's parent, and Button stays null.
            if (tile is not null && Is(tile, news)) tile = null;              // no control at all between the heading and the list
            VisualElement box = tile ?? title.hierarchy.parent;

            // A news-button sits inside the row's interaction button: take that outer
            // button as the story's row.
            if (tile is not null && tile.ClassListContains("news-button") && tile.hierarchy.parent is not null)
            {
                // Look further up for the outer interaction button. It is used only if it is found
                // before the list is reached; otherwise the news-button stays the row.
                VisualElement rows = tile.hierarchy.parent;
                while (rows is not null && !Is(rows, news) && !rows.ClassListContains("layout-tile-interaction-button")) rows = rows.hierarchy.parent;
                if (rows is not null && !Is(rows, news)) { tile = rows; box = rows; }
            }

            var s = new Story { Head = Txt(title), Body = Raw(Tree.ByName(box, "newsBodyText")), Category = Txt(Tree.ByName(box, "SIText_category")),
                                Age = Txt(Tree.ByName(box, "SIText_newsitemagestring")), Sub = Txt(Tree.ByName(box, "SIText_headlinesubtitle")), Button = tile };
            VisualElement img = Tree.ByName(box, "DynamicBackgroundImage_Club");
            s.Photo = Shown.Pic(img, 0) ?? Shown.Pic(Tree.ByName(box, "NewsDynamicBG"), 0);

            // The portrait and the foreground: the person and the clubs in the picture.
            VisualElement per = Tree.ByName(box, "PersonImage");
            if (Laid(per)) s.Face = Shown.Pic(per, 0);
            foreach (VisualElement fg in All(box, "DynamicNewsForegroundContent"))
            {
                if (!Laid(fg)) continue;
                var mine = new List<Pic>();
                var theirs = new List<Pic>();
                foreach (VisualElement u in All(fg, null, "unity-image"))
                {
                    // Images narrower than 14 units, not yet laid out, or not shown within the
                    // foreground are skipped.
                    if (!Laid(u) || u.layout.width < 14 || !ShownIn(u, fg)) continue;
                    Pic p = Shown.Pic(u, 0);
                    // A dead picture is skipped. So is a second picture from a source already
                    // taken, even when one is a crest and the other is not.
                    if (p is null || !p.Alive || mine.Concat(theirs).Any(o => o.SourceOf == p.SourceOf)) continue;
                    (u.name == "ClubImage" ? mine : theirs).Add(p);
                }

                // Two marks at most: club crests first, then any other picture.
                s.Marks.AddRange(mine.Count >= 2 ? mine.Take(2) : mine.Concat(theirs).Take(2));
                // Only the first laid-out foreground in the row is read.
                break;
            }

            // A story without a headline is not shown.
            if (s.Head.Length == 0) continue;

            // Remember the club marks under the headline while they are there; restore
            // them once they have faded.
            if (s.Marks.Count > 0)
            {
                // Marks are kept by headline. They are kept again when there is no entry yet, when
                // the count has changed, or when any kept picture has died.
                if (!SeenMarks.TryGetValue(s.Head, out List<Pic> m) || m.Count != s.Marks.Count || !m.All(p => p.Alive))
                    KeepMarks(s.Head, s.Marks.Select(p => p.Copy()).ToList());
            }
            else if (SeenMarks.TryGetValue(s.Head, out List<Pic> mine) && mine.All(p => p.Alive))
                s.Marks.AddRange(mine);

            // Each headline once; the first story with a body leads.
            if (d.Stories.Any(o => o.Head == s.Head)) continue;
            // The lead is not in Stories, so a repeat of its headline has to be checked on its
            // own.
            if (d.Lead?.Head == s.Head) continue;
            // The first story with a body becomes the lead. Every later story, with a body or not,
            // joins Stories in screen order.
            if (d.Lead is null && s.Body.Length > 0) d.Lead = s; else d.Stories.Add(s);
        }

        // No story with a body: the first story in the list leads.
        if (d.Lead is null && d.Stories.Count > 0) { d.Lead = d.Stories[0]; d.Stories.RemoveAt(0); }
    }

    /// <summary>The table row's cell elements, left to right.</summary>
    private static List<VisualElement> Cells(VisualElement row)
    {
        var cells = new List<VisualElement>();
        // Only direct children count as cells, so cells nested deeper are not picked up.
        for (int i = 0; i < row.hierarchy.childCount; i++)
            if (row.hierarchy[i].ClassListContains("streamed-table__cell")) cells.Add(row.hierarchy[i]);
        return cells;
    }

    /// <summary>The visible text of a cell, outside its tooltip.  Returns "" if
    /// the cell genuinely is empty.</summary>
    private static string CellText(VisualElement cell) =>
        cell is null ? "" : Txt(Tree.FindOutside(cell, x => !string.IsNullOrWhiteSpace(Bind.Plain(Tree.Text(x))), "tooltip", 0));

    /// <summary>The tile's own table rows, top to bottom.</summary>
    private static List<VisualElement> Rows(VisualElement tile) =>
        All(tile, null, "streamed-table__row").Where(Laid).OrderBy(r => r.worldBound.y).ToList();

    /// <summary>The next fixtures of our club, FM's own way – its fixtures tile,
    /// read as a table: five cells a row.</summary>
    private static void ReadFixtures(Data d, VisualElement tile)
    {
        if (tile is null) return;
        // The tile's own title link.
        d.FixturesLink = All(tile, "title-link-button").FirstOrDefault();

        foreach (VisualElement row in Rows(tile))
        {
            List<VisualElement> c = Cells(row);
            // Rows with fewer than five cells are skipped. The code relies on the cell order date,
            // club, venue, result, competition.
            if (c.Count < 5) continue;                  // empty placeholder rows
            var f = new Fx { Date = CellText(c[0]),
                             ClubLink = Tree.ByName(c[1], "primary-text"), Crest = Shown.Pic(Tree.ByName(c[1], "ClubImage"), 0),
                             Venue = CellText(c[2]), ResultButton = Tree.ByName(c[3], "CellButton"), CompLink = Tree.ByName(c[4], "primary-text") };
            f.Club = Txt(f.ClubLink);

            // The result is the button's text, when it shows one.
            f.ResultLink = Tree.ByName(f.ResultButton, "primary-text");
            // A result button with no laid-out text gives an empty result, as with a match not yet
            // played.
            f.Result = Laid(f.ResultLink) ? Txt(f.ResultLink) : "";
            f.Comp = Txt(f.CompLink);
            // When the competition has no link text, the plain cell text is used instead.
            if (f.Comp.Length == 0) f.Comp = CellText(c[4]);
            f.When = ParseDate(f.Date);
            // Rows without a club name are dropped.
            if (f.Club.Length > 0) d.Fixtures.Add(f);
        }
    }

    /// <summary>The first whole number in a table figure – "21", "+4", "-3", "3rd".</summary>
    private static int Int(string v)
    {
        // The plus sign is removed and the first run of digits is taken, with a leading minus
        // kept. "+4" gives 4, "-3" gives -3, "3rd" gives 3.
        Match m = Regex.Match((v ?? "").Replace("+", ""), @"-?\d+");
        // Text with no digits, or a number too large for int, gives 0.
        return m.Success && int.TryParse(m.Value, out int n) ? n : 0;
    }

    /// <summary>The table, FM's way: the division's rows, each with its crest, its
    /// figures and the zone it sits in; our own row is marked.</summary>
    private static void ReadTable(Data d, VisualElement tile)
    {
        if (tile is null) return;
        d.TableLink = All(tile, "title-link-button").FirstOrDefault();
        // The division's name, from the label bound to comp.Name.
        d.League = Txt(All(tile, "label").FirstOrDefault(x => Bind.PathOf(x) == "comp.Name"));

        // Our own row: FM's highlight colour in the club's name, or the club's own name.
        string mine = Career.ManagerClubName ?? "", now = OwnClub().Name;
        foreach (VisualElement row in Rows(tile))
        {
            List<VisualElement> c = Cells(row);
            // Seven cells are needed: position, club, played, won, lost, goal difference and
            // points.
            if (c.Count < 7) continue;
            VisualElement clubNode = Tree.ByName(c[1], "primary-text");

            var r = new Row { Pos = Int(Txt(Tree.ByName(c[0], "Position"))), Club = Txt(clubNode), Link = clubNode,
                              Crest = Shown.Pic(Tree.ByName(c[1], "ClubImage"), 0), Pld = Int(CellText(c[2])),
                              W = Int(CellText(c[3])), L = Int(CellText(c[4])), GD = Int(CellText(c[5])), Pts = Int(CellText(c[6])) };

            // The zone is the '…-color-group' class on the position cell.
            VisualElement zone = Tree.Find(c[0], e => Tree.Classes(e).Any(k => k.EndsWith("-color-group", StringComparison.Ordinal)));
            // The zone is the first matching class on the first element found under the position
            // cell.
            if (zone is not null) r.Zone = Tree.Classes(zone).First(k => k.EndsWith("-color-group", StringComparison.Ordinal));

            string raw = Raw(clubNode);
            // The highlight colour is searched in the raw text, ignoring case. The name test only
            // runs for a non-empty club name, so an empty name never matches an empty career name.
            r.Me = raw.IndexOf("#FF5A28", StringComparison.OrdinalIgnoreCase) >= 0
                || (r.Club.Length > 0 && (r.Club == mine || r.Club == now));
            if (r.Club.Length > 0) d.Table.Add(r);
        }
    }

    // -------- the week --------------------------------------------------

    /// <summary>The training tile's week plan.
    ///
    /// Every day is FM's own calendar tile – heading, passed/today state (the tile's
    /// PassedStyle/CurrentOrFutureStyle elements) and its own event icons.  An icon
    /// inside a 'calendar-training-gradient-…' tile is a session of that kind; any
    /// other icon is the match.</summary>
    private static void ReadWeek(Data d, VisualElement tile)
    {
        if (tile is null) return;
        d.TrainingButton = TileButton(tile);

        // Only day tiles that have a PassedStyle child and are laid out are read, ordered left to
        // right by screen position.
        foreach (VisualElement t in All(tile, null, "calendar-tile-small").Where(e => e.ClassListContains("calendar-tile-small") && Tree.ByName(e, "PassedStyle") is not null && Laid(e)).OrderBy(e => e.worldBound.x).ToList())
        {
            // The week tile, or any tile that holds one, is not a day.
            if (Tree.ByName(t, "Week") is not null || t.name == "Week") continue;     // keep the day tiles only
            VisualElement passed = Tree.ByName(t, "PassedStyle"), today = Tree.ByName(t, "CurrentOrFutureStyle");
            var day = new Day { Name = Txt(Tree.ByName(t, "text")),
                                Passed = passed is not null && passed.ClassListContains("calendar-day-passed"),
                                Today = today is not null && today.ClassListContains("calendar-day-current") };
            foreach (VisualElement icon in All(t, "Icon").Where(Laid).OrderBy(x => x.worldBound.y).ToList())
            {
                var ev = new Ev { Fm = icon };
                ev.Icon = Tree.Classes(icon).FirstOrDefault(k => k.StartsWith("game-concepts-", StringComparison.Ordinal)) ?? "";
                VisualElement p = icon.hierarchy.parent;
                // Up to four ancestors are searched, and the search stops at the first
                // training-gradient class. Substring(27) removes the 27-character
                // "calendar-training-gradient-" prefix and keeps only the kind suffix.
                for (int i = 0; i < 4 && p is not null && ev.Kind.Length == 0; i++, p = p.hierarchy.parent)
                    ev.Kind = Tree.Classes(p).FirstOrDefault(k => k.StartsWith("calendar-training-gradient-", StringComparison.Ordinal))?.Substring(27) ?? "";

                // An icon under no training gradient is the match.
                if (ev.Kind.Length == 0)
                {
                    // For the match, the icon's picture is read as well. A match has no training
                    // gradient to describe it.
                    ev.Match = true;
                    ev.Kind = "match";
                    ev.Pic = Shown.Pic(icon, 0);
                }
                else if (ev.Icon.Length == 0) ev.Pic = Shown.Pic(icon, 0);
                day.Events.Add(ev);
            }
            // Days with no heading are dropped.
            if (day.Name.Length > 0) d.Week.Add(day);
        }
    }

    // -------- building the window ---------------------------------------
    //
    // Plain elements laid by hand; every text here names its own colour.

    private static VisualElement El(VisualElement parent, float x, float y, float w, float h)
    {
        // The element ignores the pointer and is placed absolutely at x, y inside its parent.
        var e = new VisualElement { pickingMode = PickingMode.Ignore };
        e.style.position = Position.Absolute; e.style.left = x; e.style.top = y;
        // A width or height of zero or less is left unset.
        if (w > 0) e.style.width = w;
        if (h > 0) e.style.height = h;
        // With no parent, the element is returned unattached.
        parent?.Add(e);
        return e;
    }

    private static Label T(VisualElement parent, string text, float x, float y, float size, Color colour,
                           string font = "r", float w = 0, TextAnchor align = TextAnchor.UpperLeft)
    {
        // Rich text is on so that underlined links written as <u> tags render.
        var l = new Label { text = text ?? "", pickingMode = PickingMode.Ignore, enableRichText = true };
        l.AddToClassList("jm-co__t");
        l.AddToClassList("jm-co--" + font);
        l.style.position = Position.Absolute; l.style.left = x; l.style.top = y;
        l.style.fontSize = size; l.style.color = colour;
        // A positive width clips the label and ends overflowing text with an ellipsis.
        if (w > 0) { l.style.width = w; l.style.overflow = Overflow.Hidden; l.style.textOverflow = TextOverflow.Ellipsis; }
        l.style.unityTextAlign = align;
        parent?.Add(l);
        return l;
    }

    /// <summary>A wrapping paragraph with a fixed height.</summary>
    private static Label Para(VisualElement parent, string text, float x, float y, float w, float h,
                              float size, Color colour, string font = "r")
    {
        Label l = T(parent, text, x, y, size, colour, font, w);
        l.style.whiteSpace = WhiteSpace.Normal;
        l.style.height = h;
        // This overrides the ellipsis that T sets when given a width.
        l.style.textOverflow = TextOverflow.Clip;   // fixed-height paragraphs are clipped, not ellipsed
        return l;
    }

    private static void Round(VisualElement e, float r) =>
        e.style.borderTopLeftRadius = e.style.borderTopRightRadius = e.style.borderBottomLeftRadius = e.style.borderBottomRightRadius = r;

    private static void Border(VisualElement e, float w, Color c)
    {
        e.style.borderTopWidth = e.style.borderBottomWidth = e.style.borderLeftWidth = e.style.borderRightWidth = w;
        e.style.borderTopColor = e.style.borderBottomColor = e.style.borderLeftColor = e.style.borderRightColor = c;
    }

    private static VisualElement Fill(VisualElement parent, float x, float y, float w, float h, Color c)
    {
        VisualElement e = El(parent, x, y, w, h);
        e.style.backgroundColor = c;
        return e;
    }

    private static void Bg(VisualElement e, Texture2D t, bool cover = true)
    {
        if (t == null) return;
        e.style.backgroundImage = new StyleBackground(t);
        e.style.backgroundSize = cover ? new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover))
                                       : new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
    }

    /// <summary>A box with a gold rule along the top, an uppercase title at the top
    /// left and an optional note at the right.</summary>
    private static VisualElement BoxLook(VisualElement box, string title, string note = null,
                                         Action noteClick = null, string noteTip = null)
    {
        box.style.backgroundColor = BoxBg;
        Round(box, 0);
        box.style.overflow = Overflow.Hidden;
        // The box's inline width must be set before this call. Both the rule and the note take
        // their width from box.style.width.
        Fill(box, 0, 0, box.style.width.value.value, 2, Gold);   // the rule along the top
        if (title != null)
            T(box, title.ToUpperInvariant(), 14, 6, 20, Cream, "bc");
        if (note != null)
        {
            // A note the player can act on is an underlined link on the line itself.
            var lbl = T(box, noteClick != null ? "<u>" + note + "</u>" : note, 14, 13, 12, Mu, "r",
                        box.style.width.value.value - 28, TextAnchor.UpperRight);
            // A clickable note is set to auto width and anchored 14 from the right edge, so the
            // label shrinks to its text.
            if (noteClick != null) { lbl.style.width = StyleKeyword.Auto; lbl.style.left = StyleKeyword.Auto; lbl.style.right = 14; lbl.tooltip = noteTip ?? note; Hover.OnClick(lbl, noteClick); }
        }
        return box;
    }

    /// <summary>One of FM's pictures, drawn in a box of its own.</summary>
    private static VisualElement PicEl(VisualElement parent, Pic p, float x, float y, float w, float h,
                                       ScaleMode mode = ScaleMode.ScaleToFit)
    {
        VisualElement box = El(parent, x, y, w, h);
        // With no living picture, an empty box is still returned so the layout stays in place.
        if (p == null || !p.Alive) return box;
        var img = new Image { pickingMode = PickingMode.Ignore, scaleMode = mode };
        p.ShowIn(img);
        img.style.width = w; img.style.height = h;
        box.Add(img);
        return box;
    }

    /// <summary>A mark drawn with FM's own icon class, tinted.
    /// When FM's icon sprites do not work on our elements (or there is no class), the
    /// fallback letter is drawn instead, or an empty box when there is none.  The first
    /// few icons are kept for CheckIcons to measure.</summary>
    private static VisualElement Icon(VisualElement parent, string cls, float x, float y, float size, Color tint, string fallback = null)
    {
        // _iconsWork is null until CheckIcons decides. While it is unknown, icons are still drawn
        // with FM's class; once it is false, letters are drawn.
        if (_iconsWork == false || string.IsNullOrEmpty(cls))
        {
            if (fallback is null) return El(parent, x, y, size, size);
            // The letter is 80% of the box and starts 10% down. For a size of 20, that is a
            // 16-point letter placed 2 units lower.
            return T(parent, fallback, x, y + size * 0.1f, size * 0.8f, tint, "bc", size, TextAnchor.UpperCenter);
        }
        VisualElement e = El(parent, x, y, size, size);
        e.AddToClassList(cls);
        e.style.unityBackgroundImageTintColor = tint;
        e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
        // Up to six icons are kept for measuring, and only while the answer is unknown.
        if (_iconsWork is null && IconChecks.Count < 6) IconChecks.Add(e);
        return e;
    }

    /// <summary>Once the kept icons have been laid out, look once whether any of them
    /// resolved a background image, and remember the answer.</summary>
    private static void CheckIcons()
    {
        // The answer is fixed once, and the check is not repeated.
        if (_iconsWork is not null || IconChecks.Count == 0) return;
        var made = IconChecks.Where(e => e.panel is not null && e.layout.width > 0).ToList();
        // If none of the kept icons is on a panel and laid out yet, the list is kept and the check
        // runs again later.
        if (made.Count == 0) return;
        bool any = made.Any(e =>
        {
            Background b = e.resolvedStyle.backgroundImage;
            // Any kind of resolved background counts, including a render texture.
            return b.texture != null || b.sprite != null || b.vectorImage != null || b.renderTexture != null;
        });
        _iconsWork = any;
        IconChecks.Clear();
        Plugin.Logger.LogInfo(any ? "Portal: FM's icons appear on the own elements."
                                  : "Portal: FM's icons do not appear – letters instead.");

        if (!any) Keys.Clear();
    }

    /// <summary>An event's mark for the own row: the picture read from FM's icon when
    /// there is one; else a copy of the background FM's icon element resolved; else
    /// FM's icon class, with the kind's letter as the fallback.</summary>
    private static VisualElement CopyIcon(VisualElement parent, Ev ev, float x, float y, float size, Color tint)
    {
        if (ev.Pic != null && ev.Pic.Alive)
            return PicEl(parent, ev.Pic, x, y, size, size, ScaleMode.ScaleToFit);

        // resolvedStyle is read only while FM's element is still on a panel.
        if (ev.Fm is not null && ev.Fm.panel is not null)
        {
            Background bg = ev.Fm.resolvedStyle.backgroundImage;
            if (bg.texture != null || bg.sprite != null || bg.vectorImage != null)
            {
                VisualElement e = El(parent, x, y, size, size);
                e.style.backgroundImage = new StyleBackground(bg);
                e.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
                e.style.unityBackgroundImageTintColor = tint;
                return e;
            }
        }
        // The last resort is FM's icon class, falling back to the kind's letter.
        return Icon(parent, ev.Icon, x, y, size, tint, KindLetter(ev.Kind));
    }

    // -------- small data helpers ----------------------------------------

    /// <summary>A picture's key: its source pointer in hex, "-" for none.</summary>
    private static string PicKey(Pic p)
        => p is null ? "-" : p.SourceOf.ToInt64().ToString("x");

    /// <summary>
    /// The colour is kept and only its alpha is replaced.
    /// </summary>
    private static Color A(Color c, float a) => new(c.r, c.g, c.b, a);
}
