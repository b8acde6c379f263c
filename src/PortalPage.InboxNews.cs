/*
 * Builds two portal panels from a Data snapshot: an inbox that mirrors FM's mail filter tabs and
 * messages as clickable rows, and a tilted newspaper page with a masthead, a lead story, two small
 * stories and a line of briefs. Clicks on the built elements go through Press to the buttons
 * carried in Data, so the game performs the actual action. Inbox stores its box in _inbox, and
 * Wheel only forwards the mouse wheel to FM's own mail scroll view (_fmScroll) while the cursor is
 * inside that box. PaperKey and FixKey flatten everything the paper and the fixtures depend on
 * into one string, which differs whenever any of those inputs differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace IxveVia
{
    internal static partial class PortalPage
    {
        // ======================================================================= the Inbox =====

        private static void Inbox(VisualElement box, Data d, bool de)
        {
            BoxLook(box, de ? "Posteingang" : "Inbox", null);
            // Kept so that Wheel can test whether the cursor is over this box; each rebuild
            // replaces it.
            _inbox = box;
            string[] labels = { "Alle", "Neu", "Aufgaben", "Ungelesen" };
            string[] enLabels = { "All", "New", "Tasks", "Unread" };
            // Tabs are found by these ids, not by their shown text; index i pairs each id with the
            // same slot in labels and enLabels.
            string[] ids =
                { "AllMessagesTutorial", "NewMessagesTutorial", "TaskMessagesTutorial", "UnreadMessagesTutorial" };
            var row = FlexRow(box, 12, 36, 446, 26);
            for (int i = 0; i < 4; i++)
            {
                // A tab missing from d.Tabs is skipped, so the row can hold fewer than four chips.
                var t = d.Tabs.FirstOrDefault(x => x.Label == ids[i]);
                if (t == null) continue;
                // A negative Count hides the number: Count 3 gives "New <b>3</b>", Count -1 gives
                // just "New".
                string text = (de ? labels[i] : enLabels[i])
                              + (t.Count >= 0 ? " <b>" + t.Count + "</b>" : "");
                var tab = t;
                string what = de ? labels[i] : enLabels[i];
                Chip(row, text, t.On, () =>
                {
                    Press(tab.Button);
                    // The result only changes the wording of the log line below.
                    bool fromUs = Bind.StringFirst(tab, "Name", "TabName", "Title");
                    Log("portal inbox tab " + what + " " + (fromUs ? "by us" : "by FM"));
                }, de ? "Filter umschalten" : "Switch filter");
            }

            // The mailbox: a day heading (28) before each new day, a row (62) for each mail, as many
            // as fit into the box.
            var list = El(box, 12, 68, 446, 718);
            // Overflow is hidden and the loop stops when the list is full, so mails that do not
            // fit are never drawn and the list does not scroll.
            list.style.overflow = Overflow.Hidden;
            list.style.flexDirection = FlexDirection.Column;
            float y = 0;
            foreach (var n in d.Msgs)
            {
                if (n.Day.Length > 0)
                {
                    // A heading is drawn only if it and at least one mail row still fit, so a
                    // heading never ends the list alone: at y = 640, 640 + 28 + 62 = 730 > 718
                    // stops the loop.
                    if (y + 28 + 62 > 718) break;
                    var head = new Label { text = DayHead(n.Day, de), pickingMode = PickingMode.Ignore };
                    head.AddToClassList("jm-co__t");
                    head.AddToClassList("jm-co--bc");
                    head.style.fontSize = 12f;
                    head.style.color = Mu;
                    head.style.height = 28f;
                    head.style.paddingTop = 9f;
                    head.style.paddingLeft = 2f;
                    head.style.flexShrink = 0f;
                    head.style.borderBottomWidth = 1f;
                    head.style.borderBottomColor = Line;
                    list.Add(head);
                    y += 28;
                }
                // Without headings, 11 rows fit (11 × 62 = 682); a 12th would need 744.
                if (y + 62 > 718) break;

                var item = new VisualElement { pickingMode = PickingMode.Ignore };
                item.style.height = 62f;
                item.style.flexShrink = 0f;
                item.style.borderBottomWidth = 1f;
                item.style.borderBottomColor = new Color(0.92f, 0.9f, 0.85f, 0.06f);
                if (n.Selected)
                    item.style.backgroundColor = A(Gold, 0.08f);
                list.Add(item);
                y += 62;

                // Unread mails get a thin gold bar at the left edge of the row.
                if (n.Unread)
                    Round(Fill(item, 0, 10, 3, 42, Gold), 2);

                var badge = El(item, 10, 13, 36, 36);
                Round(badge, 18);
                badge.style.backgroundColor = new Color(0.204f, 0.188f, 0.169f);
                Border(badge, 1, A(Gold, 0.25f));
                // The fallback glyph is the tag's first letter in upper case, or "·" when there is
                // no tag.
                Icon(badge, TagIcon(n.Tag), 8, 8, 18, new Color(0.8f, 0.75f, 0.61f),
                    n.Tag.Length > 0 ? n.Tag.Substring(0, 1).ToUpperInvariant() : "·");

                T(item, n.Sender, 56, 12, 12, Mu, "r", 270, TextAnchor.UpperLeft);
                T(item, n.Subject, 56, 29, 15,
                    n.Unread ? new Color(0.957f, 0.933f, 0.886f) : new Color(0.612f, 0.584f, 0.537f),
                    "sb", 278, TextAnchor.UpperLeft);

                if (n.Tag.Length > 0)
                {
                    // Without a TagColour the text is a default beige and the border is gold at
                    // 35%; with one, the border is that colour at 55%.
                    Color tagColour = n.TagColour ?? new Color(0.85f, 0.78f, 0.6f);
                    var tag = T(item, TagText(n.Tag, de).ToUpperInvariant(), 0, 13, 11, tagColour, "bc", 0,
                        TextAnchor.UpperLeft);
                    // Clearing left and setting right pins the tag label to the row's right edge;
                    // the time label below does the same.
                    tag.style.left = StyleKeyword.Auto;
                    tag.style.right = 8f;
                    tag.style.paddingLeft = tag.style.paddingRight = 5f;
                    tag.style.height = 17f;
                    Border(tag, 1, n.TagColour is Color tc ? A(tc, 0.55f) : A(Gold, 0.35f));
                    Round(tag, 3);
                }

                // Unread mails show a gold dot before the time.
                var time = T(item, (n.Unread ? "<color=#E9C02A>●</color> " : "") + n.Time, 0, 36, 12, Mu, "r", 0,
                    TextAnchor.UpperLeft);
                time.style.left = StyleKeyword.Auto;
                time.style.right = 8f;

                item.tooltip = n.Subject;
                var btn = n.Button;
                // btn is a per-mail local, so each row presses its own mail's button.
                Hover.OnClick(item, () => Press(btn));
            }
            // The empty notice appears only when there are no messages at all, not when none fit.
            if (d.Msgs.Count == 0)
                T(list, de ? "Keine Nachrichten." : "No messages.", 2, 10, 14, Dim, "r", 0, TextAnchor.UpperLeft);
        }

        // The wheel moves FM's mailbox scroll while the cursor is over the inbox; a failure is
        // logged once.
        static void Wheel()
        {
            // Both the inbox box and FM's scroll view must exist and still be attached to a panel;
            // otherwise the wheel is ignored.
            if (_inbox == null || _inbox.panel == null
                || _fmScroll == null || _fmScroll.panel == null) return;
            float v = ScrollDelta();
            if (v == 0f) return;
            Vector2 p;
            // The cursor must map into the inbox's panel and lie inside the box's world bounds.
            if (!MouseInput.InPanel(_inbox, out p) || !_inbox.worldBound.Contains(p)) return;
            try
            {
                var o = _fmScroll.scrollOffset;
                // maxY is content height minus viewport height, floored at 0. Content 1500 and
                // viewport 700 give 800; from offset 100, v = 1 gives 30 and v = -2 gives 240.
                float maxY = Math.Max(0, _fmScroll.contentContainer.layout.height
                                         - _fmScroll.contentViewport.layout.height);
                o.y = Mathf.Clamp(o.y - v * 70f, 0, maxY);
                _fmScroll.scrollOffset = o;
                // _next is only ever moved earlier here, to at most 0.06 s from now.
                _next = Math.Min(_next, Time.unscaledTime + 0.06f);
            }
            catch (Exception e)
            {
                if (Logged.Add("wheel"))
                    Plugin.Logger.LogWarning("Portal: mouse wheel – " + e.Message);
            }
        }

        // One wheel step: the Input System first, then the legacy Input; large raw deltas are
        // turned into notches (120 a notch).
        static float ScrollDelta()
        {
            // Each source is switched off for the rest of the session after its first exception,
            // since the flags are static and never reset here.
            if (!_newWheelBroken)
            {
                try
                {
                    var mouse = Mouse.current;
                    if (mouse != null)
                    {
                        float y = mouse.scroll.ReadValue().y;
                        // Values above 20 in size are taken as raw deltas of 120 a notch: 120
                        // gives 1, -240 gives -2, while 1 stays 1.
                        return Math.Abs(y) > 20f ? y / 120f : y;
                    }
                }
                catch (Exception)
                {
                    _newWheelBroken = true;
                }
            }
            if (!_oldWheelBroken)
            {
                try
                {
                    // Reached when the Input System is switched off or there is no current mouse.
                    return Input.mouseScrollDelta.y;
                }
                catch (Exception)
                {
                    _oldWheelBroken = true;
                }
            }
            // With both sources unusable the delta is 0, and Wheel returns early.
            return 0f;
        }

        // ======================================================================= the Paper =====

        static string PaperKey(Data d, bool de)
        {
            // A null story becomes "-"; the body counts only by its length, so an edit that keeps
            // the length leaves the key unchanged.
            string S(Story s)
            {
                if (s == null) return "-";
                return s.Head + "/" + s.Age + "/" + s.Category + "/" + s.Sub + "/" + PicKey(s.Photo) + PicKey(s.Face)
                       + "/" + string.Join(",", s.Marks.Select(PicKey)) + "/" + s.Body.Length;
            }

            // Covers the language (as "True" or "False"), the date, both club name sources, the
            // lead and every story, plus the graphics index version and stadium table readiness.
            return de + "|" + d.Today + "|" + V("game.GameCurrentManager.Club.Name") + Career.ManagerClubName
                   + "|" + S(d.Lead) + "|" + string.Join(";", d.Stories.Select(S)) + "|"
                   + GraphicsIndex.Version + StadiumTable.Ready;
        }

        // The story's first paragraph on one line, cut at a word before max.
        static string Lead(string raw, int max)
        {
            // Literal backslash-n sequences become real line breaks before Plain; a null from
            // Plain becomes an empty string.
            string text = Bind.Plain(raw.Replace("\\n", "\n")) ?? "";
            int para = text.IndexOf("\n\n", StringComparison.Ordinal);
            // Only the first paragraph is kept; when the text starts with a blank line (para is 0)
            // the whole text is kept.
            if (para > 0) text = text.Substring(0, para);
            text = Regex.Replace(text, "\\s+", " ").Trim();
            if (text.Length <= max) return text;
            // The search runs backwards from index max. For max 10 and "one two three four", the
            // last space at or before 10 is at 7, giving "one two …"; with no earlier space the
            // text is cut hard at max.
            int cut = text.LastIndexOf(' ', max);
            return text.Substring(0, cut > 0 ? cut : max).TrimEnd(',', ';', ':') + " …";
        }

        private static void Paper(VisualElement box, Data d, bool de)
        {
            Sheets(box);
            box.style.overflow = Overflow.Hidden;
            Round(box, 1);
            // The whole sheet is tilted 0.7 degrees anticlockwise.
            box.style.rotate = new StyleRotate(new Rotate(new Angle(-0.7f, AngleUnit.Degree)));
            Bg(box, VGrad(new[]
            {
                (0f, new Color(0.89f, 0.871f, 0.82f)),
                (0.7f, new Color(0.851f, 0.827f, 0.765f)),
                (1f, new Color(0.824f, 0.796f, 0.722f))
            }), false);
            // Layers over the base gradient: paper noise, a fading highlight over the top 300 px,
            // and a fold band at y 244 to 258.
            Bg(El(box, 0, 0, 680, 470), Noise(), false);
            Bg(El(box, 0, 0, 680, 300), VGrad(new[]
            {
                (0f, new Color(1f, 1f, 0.98f, 0.28f)),
                (1f, new Color(1f, 1f, 0.98f, 0f))
            }), false);
            Bg(El(box, 0, 244, 680, 14), VGrad(new[]
            {
                (0f, new Color(0f, 0f, 0f, 0f)),
                (0.45f, new Color(0f, 0f, 0f, 0.07f)),
                (0.55f, new Color(1f, 1f, 1f, 0.28f)),
                (1f, new Color(1f, 1f, 1f, 0f))
            }), false);

            string fmClub = V("game.GameCurrentManager.Club.Name");
            // FM's live club name wins; the career name is the fallback.
            string club = string.IsNullOrEmpty(fmClub) ? Career.ManagerClubName ?? "" : fmClub;

            // masthead
            Fill(box, 18, 12, 644, 1, Ink);
            Fill(box, 18, 30, 644, 1, Ink);
            string date = d.Today.HasValue
                ? d.Today.Value.ToString(de ? "dddd, d. MMMM yyyy" : "dddd, d MMMM yyyy", de ? DeC : EnC)
                    .ToUpperInvariant()
                : "";
            T(box, date, 20, 14, 11.5f, Ink, "bcs", 220, TextAnchor.UpperLeft);
            if (club.Length > 0)
                T(box, (de ? "AUSGABE " : "") + club.ToUpperInvariant() + (de ? "" : " EDITION"), 18, 14, 11.5f, Ink,
                    "bcs", 644, TextAnchor.UpperCenter);
            // The issue number is the day of the year, or 1 when there is no date.
            int issue = d.Today?.DayOfYear ?? 1;
            T(box, $"Nº {issue} · €2,50", 18, 14, 11.5f, Ink, "bcs", 642, TextAnchor.UpperRight);
            T(box, de ? "FUSSBALL-ZEITUNG" : "FOOTBALL DAILY", 18, 32, 44, new Color(0.078f, 0.067f, 0.051f), "bc",
                644, TextAnchor.UpperCenter).style.letterSpacing = 3f;
            Fill(box, 18, 80, 644, 1, Ink);
            Fill(box, 18, 83, 644, 1, Ink);

            // the lead story
            var story = d.Lead;
            // Without a lead story only the masthead and this notice are drawn; the small stories
            // and briefs are skipped as well.
            if (story == null)
            {
                T(box, de ? "Heute keine Meldungen." : "No news today.", 18, 120, 18, Ink3, "bc", 644,
                    TextAnchor.UpperCenter);
                return;
            }
            string kicker = ((story.Category.Length > 0 ? TagText(story.Category, de) : de ? "Nachrichten" : "News")
                             + (story.Age.Length > 0 ? " · " + Age(story.Age, de) : "")).ToUpperInvariant();
            T(box, kicker, 18, 92, 12, Red, "bc", 644, TextAnchor.UpperLeft);
            // Headlines over 54 characters use 24, over 42 use 28, else 33; the top moves down by
            // half the shrink, so 24 starts at 106 + 4.5.
            float size = story.Head.Length > 54 ? 24 : story.Head.Length > 42 ? 28 : 33;
            var headline = T(box, story.Head, 18, 106 + (33 - size) / 2, size, new Color(0.078f, 0.067f, 0.051f),
                "bc", 644, TextAnchor.UpperLeft);

            var photo = El(box, 18, 150, 300, 168);
            photo.style.backgroundColor = new Color(0.47f, 0.47f, 0.47f);
            Border(photo, 1, new Color(0.078f, 0.067f, 0.051f, 0.55f));
            // Picture order: FM's real photo, else the crests on a plate, else the own ground
            // texture if there is one, else the plain grey box.
            bool shown = RealPhoto(story.Photo, out string pic);
            Once("photo" + pic, $"Portal newspaper: FM's picture {pic} – {(shown ? "shown" : story.Marks.Count > 0 ? $"no photo, {story.Marks.Count} crest(s) on a plate" : "no photo and no crest, own stadium")}.");
            if (shown)
                PicEl(photo, story.Photo, 0, 0, 298, 166, ScaleMode.ScaleAndCrop);
            else if (story.Marks.Count > 0)
                Marks(photo, story.Marks, 298, 166, 92, 18);
            else
            {
                Texture2D ground = OwnGround();
                if (ground is not null)
                    Bg(El(photo, 0, 0, 298, 166), ground, true);
            }
            // The face inset sits at the lower left of the photo and is drawn only while Face is
            // alive.
            if (story.Face != null && story.Face.Alive)
            {
                var face = El(photo, 8, 92, 66, 66);
                face.style.backgroundColor = new Color(0.86f, 0.84f, 0.78f);
                Border(face, 2, new Color(0.92f, 0.9f, 0.85f));
                PicEl(face, story.Face, 0, 0, 62, 62, ScaleMode.ScaleAndCrop);
            }
            // Dot screen and sepia tint lie over every photo choice, including the face.
            var dots = El(photo, 0, 0, 298, 166);
            Bg(dots, Dots(), false);
            dots.style.opacity = 0.5f;
            Fill(photo, 0, 0, 298, 166, new Color(0.55f, 0.42f, 0.2f, 0.08f)).name = "sepia";
            if (story.Sub.Length > 0)
                T(box, story.Sub, 18, 322, 11, Ink3, "r", 300, TextAnchor.UpperLeft);

            // The first paragraph is cut to 330 characters; its first character is set large and
            // bold as a drop cap.
            string body = Lead(story.Body, 330);
            if (body.Length > 0)
                Para(box, "<size=30><b>" + body.Substring(0, 1) + "</b></size>" + body.Substring(1), 334, 148, 310, 150,
                    14, Ink2, "r");
            var more = T(box, "<u>" + (de ? "WEITER AUF SEITE 2 →" : "CONTINUED ON PAGE 2 →") + "</u>", 334, 304,
                11.5f, Ink3, "bcs", 310, TextAnchor.UpperRight);
            // Headline, photo and the "continued" link all open the lead story.
            foreach (var el in new VisualElement[] { headline, photo, more })
            {
                el.tooltip = story.Head;
                var button = story.Button;
                Hover.OnClick(el, () => Press(button));
            }

            // two small stories
            Fill(box, 18, 342, 644, 2, Ink);
            Fill(box, 340, 351, 1, 58, new Color(0.078f, 0.067f, 0.051f, 0.45f));
            // At most two small stories, in columns at x 18 and 354, split by the rule at x 340.
            for (int i = 0; i < 2 && i < d.Stories.Count; i++)
            {
                var small = d.Stories[i];
                float x = 18 + i * 336;
                var thumb = El(box, x, 351, 76, 58);
                thumb.style.backgroundColor = new Color(0.81f, 0.78f, 0.71f);
                Border(thumb, 1, new Color(0.078f, 0.067f, 0.051f, 0.55f));
                bool hasPhoto = RealPhoto(small.Photo, out string which);
                Once("small" + small.Head, $"Portal newspaper, small story '{small.Head}': {small.Marks.Count} mark(s), face {(small.Face != null && small.Face.Alive ? "yes" : "no")}, FM's picture {which}.");
                // Thumbnail order differs from the lead: crests first, then face, then photo, then
                // the category name on a dark tile.
                if (small.Marks.Count > 0)
                    Marks(thumb, small.Marks, 76, 58, 40, 6);
                else if (small.Face != null && small.Face.Alive)
                    PicEl(thumb, small.Face, 2, 2, 72, 54, ScaleMode.ScaleAndCrop);
                else if (hasPhoto)
                    PicEl(thumb, small.Photo, 2, 2, 72, 54, ScaleMode.ScaleAndCrop);
                else
                {
                    thumb.style.backgroundColor = new Color(0.16f, 0.15f, 0.14f);
                    string cat = (small.Category.Length > 0 ? TagText(small.Category, de) : de ? "Meldung" : "News")
                        .ToUpperInvariant();
                    // Category names longer than 9 characters drop from size 12 to 10 to fit the
                    // 72 px tile.
                    T(thumb, cat, 2, 20, cat.Length > 9 ? 10 : 12, Gold, "bc", 72, TextAnchor.UpperCenter);
                }
                // The story's age is shown when known, otherwise its category.
                T(box, (small.Age.Length > 0 ? Age(small.Age, de) : TagText(small.Category, de)).ToUpperInvariant(),
                    x + 86, 350, 12, Red, "bc", 222, TextAnchor.UpperLeft);
                var smallHead = Para(box, small.Head, x + 86, 364, 222, 42, 18.5f, new Color(0.078f, 0.067f, 0.051f),
                    "bc");
                var smallButton = small.Button;
                // One action is shared by the thumbnail and the headline.
                Action open = () => Press(smallButton);
                foreach (var el in new VisualElement[] { thumb, smallHead })
                {
                    el.tooltip = small.Head;
                    Hover.OnClick(el, open);
                }
            }

            // in brief
            Fill(box, 18, 420, 644, 1, Ink);
            Fill(box, 18, 423, 644, 1, Ink);
            var row = FlexRow(box, 18, 429, 644, 20);

            void Word(string text, Color colour, string font, float fontSize, float gap)
            {
                var l = T(row, text, 0, 0, fontSize, colour, font, 0, TextAnchor.UpperLeft);
                l.style.position = Position.Relative;
                l.style.marginRight = gap;
            }

            Word(de ? "KURZ GEMELDET" : "IN BRIEF", Ink, "bc", 12, 12);
            // Briefs are the stories after the first two, followed by the subjects of mails tagged
            // "Transfers" in any letter case, with duplicates removed.
            List<string> heads = d.Stories.Skip(2).Select(s => s.Head)
                .Concat(d.Msgs.Where(m => m.Tag.Equals("Transfers", StringComparison.OrdinalIgnoreCase))
                    .Select(m => m.Subject))
                .Distinct().ToList();
            // room is a budget of 62 characters; each entry costs its length plus 3 for the
            // separator. Two 29-character heads leave 33 and then 1, and the loop stops at the
            // first head that does not fit rather than skipping it.
            int room = 62;
            bool first = true;
            foreach (string h in heads)
            {
                // Heads over 30 characters are cut to 28, trimmed and given an ellipsis.
                string shortHead = h.Length > 30 ? h.Substring(0, 28).TrimEnd() + "…" : h;
                if (shortHead.Length > room) break;
                if (!first) Word("■", Red, "r", 8, 9);
                Word(shortHead, Ink2, "r", 12.5f, 9);
                room -= shortHead.Length + 3;
                first = false;
            }
            var all = T(box, "<u>" + (de ? "ALLE NACHRICHTEN →" : "ALL NEWS →") + "</u>", 18, 431, 12, Ink3, "bcs", 644,
                TextAnchor.UpperRight);
            all.style.width = StyleKeyword.Auto;
            all.style.left = StyleKeyword.Auto;
            all.style.right = 18f;
            all.style.backgroundColor = new Color(0.835f, 0.808f, 0.737f);
            all.style.paddingLeft = 8f;
            // The "all news" label is always drawn but only clickable when a news link exists.
            if (d.NewsLink is not null)
            {
                all.tooltip = de ? "FMs Nachrichten" : "FM's news";
                Hover.OnClick(all, () => Press(d.NewsLink));
            }
        }

        static string FixKey(Data d, bool de)
        {
            // Built like PaperKey, from the language, the date, the next kickoff time and each
            // fixture's date, competition, venue, club, result and crest.
            return de + "|" + d.Today + "|" + V("game.GameCurrentManager.Club.MainTeam.NextFixture.KickoffTime")
                   + "|" + string.Join(";",
                       d.Fixtures.Select(f => f.Date + f.Comp + f.Venue + f.Club + f.Result + PicKey(f.Crest)));
        }
    }
}
