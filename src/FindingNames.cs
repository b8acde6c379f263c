using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;
using Image = UnityEngine.UIElements.Image;

namespace IxveVia;

/// <summary>
/// Lays a clickable cover over the name at the start of a key findings paragraph, which opens
/// that person, and shows a photograph of them beside it where there is room.
/// </summary>
internal static class FindingNames
{
    /// <summary>The look up table of the name box: the paragraph's IL2CPP pointer into it.</summary>
    private static readonly Dictionary<nint, Item> Items = new();

    /// <summary>
    ///   A man in the paragraph of their own, under construction.
    /// </summary>
    private sealed class Face
    {
        public BindingRemapper? Box;
        public VisualElement? Probe;
        public VisualElement? Picture;
        public float Since;
        public string? Id;
        public Texture? Tex;
        public bool Done, Drawn;
    }

    /// <summary>The looked up men by name they point at – looked up once a run.</summary>
    private static readonly Dictionary<string, Face> Faces = new();

    /// <summary>
    /// Keys are prefixed "name" or "face", so each message appears once per name per run.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    private static VisualElement? _who;

    private sealed class Item
    {
        public SIText Text = null!;
        public VisualElement Body = null!;
        /// <summary>Covers the man's name – sits alone on top of the bit that opens the panel.</summary>
        public VisualElement Holder = null!;
        /// <summary>Clicking this is clicking its name.</summary>
        public VisualElement Hit = null!;
        public VisualElement Photo = null!;
        public Image Img = null!;
        public string Raw = "", Name = "";
        public (VisualElement, SIText, int) Target;
        public bool Person;
    }

    /// <summary>The name off the paragraph's first link.</summary>
    private static readonly Regex FirstLink = new(@"<link[^>]*>(.*?)</link>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>
    /// A fresh cover over the name, with the photograph beside it.
    /// </summary>
    private static Item Make(SIText t, VisualElement body)
    {
        var it = new Item { Text = t, Body = body };

        // Absolute, zero size and overflow visible, so the children are placed from the
        // paragraph's corner and the holder itself takes no pointer.
        it.Holder = new VisualElement { name = "jm-kf", pickingMode = PickingMode.Ignore };
        it.Holder.style.position = Position.Absolute;

        it.Holder.style.left = 0;
        it.Holder.style.top = 0;
        it.Holder.style.width = 0; /* until the name's place is worked out */

        it.Holder.style.height = 0;
        it.Holder.style.overflow = Overflow.Visible;

        /* the name, and nothing else down in it – it's cover for the bit of paragraph only */
        it.Hit = new VisualElement { name = "jm-kf-name", pickingMode = PickingMode.Ignore };
        it.Hit.style.position = Position.Absolute;
        it.Holder.Add(it.Hit);


        /* The portrait beside the name: a tilted frame with the man in it. */
        it.Photo = new VisualElement { name = "jm-kf-photo", pickingMode = PickingMode.Ignore };
        it.Photo.style.position = Position.Absolute;
        it.Photo.style.width = 46; it.Photo.style.height = 56;
        it.Photo.style.backgroundColor = new Color(0.95f, 0.93f, 0.89f);
        it.Photo.style.paddingLeft = it.Photo.style.paddingRight = it.Photo.style.paddingTop = 3;
        it.Photo.style.paddingBottom = 7;
        it.Photo.style.borderRightWidth = it.Photo.style.borderBottomWidth = 1;
        it.Photo.style.borderRightColor = it.Photo.style.borderBottomColor = new Color(0f, 0f, 0f, 0.35f);
        it.Photo.style.rotate = new Rotate(new Angle(-2f));
        // Hidden until Lay finds both a picture and room for it.
        it.Photo.style.display = DisplayStyle.None;

        var frame = new VisualElement { name = "jm-kf-frame", pickingMode = PickingMode.Ignore };
        frame.style.flexGrow = 1;
        frame.style.overflow = Overflow.Hidden;
        frame.style.backgroundColor = new Color(0.16f, 0.15f, 0.14f);
        it.Img = new Image { name = "jm-kf-img", pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleAndCrop };
        it.Img.style.position = Position.Absolute; it.Img.style.top = 0;
        it.Img.style.height = Length.Percent(100); it.Img.style.width = Length.Percent(100);
        frame.Add(it.Img);
        it.Photo.Add(frame);
        it.Holder.Add(it.Photo);

        return it;
    }

    /// <summary>
    /// Reads the paragraph again, if it changed.
    /// </summary>
    private static void Read(Item it, string raw)
    {
        it.Raw = raw;
        var m = FirstLink.Match(raw);
        it.Name = m.Success ? Bind.Plain(m.Groups[1].Value)?.Trim() ?? "" : "";

        // The old entry is removed by its tuple value, so no stale one is left behind for this
        // cover.
        if (it.Target.Item1 != null)
        {
            MailPopups.Targets.Remove(it.Target);
        }
        it.Target = (it.Hit, it.Text, 0);


        var v = MailPopups.LinkValues(it.Text).FirstOrDefault(x => x != null && !x.IsNull);
        it.Person = v != null && MailPopups.PersonLike(v, out _);

        it.Img.image = null;
        it.Photo.style.display = DisplayStyle.None; /* until a picture of them has been found */
        // Faces is keyed by name, so each name is looked up at most once, however many paragraphs
        // show it.
        if (it.Person && it.Name.Length > 0 && !Faces.ContainsKey(it.Name))
        {
            Start(it.Name, it.Text, v!);
        }

        /* Opens the panel the way the link it covers would */
        string who = it.Name; var text = it.Text;
        // Local copies are captured, so the click uses this read's name and text.
        Hover.OnClick(it.Hit, () => FmNav.OpenLink("key findings " + who, text));
        if (Logged.Add("name" + it.Name))
        {
            Plugin.Logger.LogInfo($"Key findings: '{it.Name}' ({(it.Person ? "a person" : "no person")}) takes FM's popup and click over FM's row button.");
        }
    }

    /// <summary>Putting the name in its place, and the photograph where that leaves room.</summary>
    private static void Lay(Item it, Rect b)
    {
        /* Where that paragraph is, in the same coordinates the pointer looks at it with */
        var m = it.Body.worldBound;
        // Before the first layout the bounds are NaN; the cover keeps its last place until then.
        if (float.IsNaN(m.width))
        {
            return;
        }

        /* The paragraph's own text, starting with the name. */
        string text = Bind.Plain(it.Raw) ?? "";
        float nw = b.width, nh = b.height;
        // Only when the text really starts with the name is the cover narrowed to it; otherwise it
        // covers all of b.
        if (it.Name.Length > 0 && text.TrimStart().StartsWith(it.Name, StringComparison.Ordinal))
        {
            // The 4 pixels pad the measured name, and b.width caps it. If measuring throws, the
            // full width stays.
            try { nw = Math.Min(b.width, ((TextElement)it.Text).MeasureTextSize(it.Name, 0, VisualElement.MeasureMode.Undefined, 0, VisualElement.MeasureMode.Undefined).x + 4f); }
            catch { }

            float fs = ((TextElement)it.Text).resolvedStyle.fontSize;
            if (fs > 4f)
            {
                /* one line high, no more than the paragraph */
                nh = Math.Min(b.height, fs * 1.45f);
            }
        }

        /* Over the name's own place, and no further. */
        Set(it.Hit, b.x - m.x - 2, b.y - m.y, nw, nh);


        /* The photograph left of FM's row button, if there's room past the content. */
        var btn = Tree.Find(it.Body, x => x.name == "DataPointButton" && x.worldBound.width > 1f);
        var content = Tree.ByName(it.Body, "Content");
        float pw = 46f;
        // A button at m.x + 400 gives 400 - 14 - 46 = 340 as the photo's left edge. Without a
        // button the edge is 16 px in from the paragraph's right side.
        float limit = (btn != null ? btn.worldBound.x - m.x - 14 : m.width - 16) - pw;
        // With no content element there is always room.
        bool room = content == null || content.worldBound.xMax - m.x + 10 < limit;
        bool show = it.Person && it.Img.image != null && room;
        var disp = show ? DisplayStyle.Flex : DisplayStyle.None;
        if (it.Photo.style.display.value != disp)
        {
            it.Photo.style.display = disp;
        }
        if (show)
        {
            // Centred in height: a paragraph 80 high puts the 56-high photo 12 down.
            Set(it.Photo, limit, (m.height - 56f) / 2f, pw, 56f);
        }
    }

    private static void Set(VisualElement e, float x, float y, float w, float h)
    {
        /* only when it has changed */
        if (Mathf.Abs(e.style.left.value.value - x) > 0.5f || e.style.left.keyword != StyleKeyword.Undefined) { e.style.left = x; }
        if (Mathf.Abs(e.style.top.value.value - y) > 0.5f || e.style.top.keyword != StyleKeyword.Undefined) { e.style.top = y; }
        if (Mathf.Abs(e.style.width.value.value - w) > 0.5f) { e.style.width = w; }
        if (Mathf.Abs(e.style.height.value.value - h) > 0.5f) { e.style.height = h; }
    }

    /// <summary>Up from e to the element with this name, or nothing, levels up.</summary>
    private static VisualElement? Up(VisualElement? e, string name, int levels)
    {
        // The element itself and up to `levels` parents are checked, so 0 checks only e.
        for (int i = 0; e != null && i <= levels; i++, e = e.hierarchy.parent)
        {
            if (e.name == name) return e;
        }
        return null;
    }


    /* A box bound onto somebody the mail is about, with a probe for their id in it.
       At most eight are looked up at a time. */
    private static void Start(string name, SIText text, TypedValue v)
    {
        var f = new Face { Since = Time.unscaledTime };
        Faces[name] = f;
        // f is already in Faces and still pending, so it counts itself: a ninth pending face is
        // marked done at once and never looked up this run. With no host element nothing is looked
        // up at all.
        if (_who == null || Faces.Values.Count(x => !x.Done) > 8)
        {
            f.Done = true;
            return;
        }
        var pic = Bind.Remap("jmnone", "game", 0);
        pic.name = "jm-kf-whobox";
        pic.pickingMode = PickingMode.Ignore;
        pic.style.width = 64; pic.style.height = 64;
        _who.Add(pic);
        Bind.Now(pic);
        // If the person cannot be bound in, the box is removed and the face is finished without an
        // id.
        if (!BindList.SetValue(text, pic, "binding", v))
        {
            try { ((VisualElement?)pic).RemoveFromHierarchy(); } catch { }
            f.Done = true;
            return;
        }
        f.Box = pic;
        f.Probe = Bind.Probe("binding.UniqueId");
        pic.Add(f.Probe);
        Bind.Now(f.Probe);
    }


    /// <summary>Works on each face still pending: its id first, then a picture for it.</summary>
    private static void Who()
    {
        float now = Time.unscaledTime;
        foreach (var (name, f) in Faces)
        {
            if (f.Done)
            {
                continue;
            }
            if (f.Id == null)
            {
                // Only the digits of the probe's text count, and only an id of one to ten digits
                // is taken; otherwise the next pass tries again.
                string id = new((Bind.Value(f.Probe) ?? "").Where(char.IsDigit).ToArray());
                if (id.Length > 0 && id.Length < 11)
                {
                    f.Id = id;
                }
            }
            // Nothing is looked up until the index is ready, though the timeout keeps running.
            if (f.Id != null && f.Tex == null && GraphicsIndex.Ready)
            {
                var face = GraphicsIndex.Face(f.Id);
                if (face != null)
                {
                    f.Tex = face;
                    f.Drawn = GraphicsIndex.IsDrawnFace(f.Id);
                }
                else if (FaceCache.Find(f.Id, name) is Texture art && art != null)
                {
                    f.Tex = art;
                }
                else if (f.Picture == null)
                {
                    /* FM's own picture of them: a person box bound onto them with FM's
                       picture template in it; its picture is copied out once it shows. */
                    var person = Bind.Remap("person", "binding", 1145176065u);
                    var kit = Templates.Instantiate("PersonPicture");
                    if (kit != null)
                    {
                        person.Add(kit);
                        // Box is never null here: every face Start leaves pending has one.
                        f.Box.Add(person);
                        Bind.Now(person);
                        f.Picture = person;
                    }
                }
                else if (Shown.Pic(f.Picture) is Pic p && p.Texture != null)
                {
                    // The picture is copied out at 128 so the face keeps a texture after its box
                    // is removed below.
                    f.Tex = p.Copy(128).Texture;
                }
            }
            // The six seconds run on unscaled time from Start, so a paused game does not hold a
            // face pending. Found or not, the face is then finished and its box removed.
            if (f.Tex != null || now - f.Since > 6f)
            {
                f.Done = true;
                try { ((VisualElement?)f.Box)?.RemoveFromHierarchy(); } catch { }
                f.Box = null;
                if (Logged.Add("face" + name))
                {
                    Plugin.Logger.LogInfo($"Key findings: photo of {name} – id {f.Id ?? "?"}, {(f.Tex == null ? "none" : f.Picture != null ? "FM's face" : "face pack")}.");
                }
            }
        }
    }

    /// <summary>
    /// The pass from the message hub: every key findings paragraph of the open mail (a text starting
    /// with a link, in a findings block) gets its cover, read again when its text changes and laid
    /// over the name; faces are worked on, and covers whose paragraph is gone are dropped.
    /// </summary>
    public static void Frame(VisualElement root)
    {
        var seen = new HashSet<nint>();
        var block = Tree.Find(root, x => (x.name ?? "").Contains("Findings"));
        if (block != null)
        {
            if (_who == null || _who.panel == null)
            {
                // The host of the face bindings, out of sight.
                _who = new VisualElement { name = "jm-kf-who", pickingMode = PickingMode.Ignore };
                _who.style.position = Position.Absolute;
                _who.style.left = -5000;
                _who.style.opacity = 0f;
                root.Add(_who);
            }
            foreach (var e in block.Query().Build().ToList())
            {
                var t = e.TryCast<SIText>();
                string raw = t?.text ?? "";
                if (t == null || !FirstLink.IsMatch(raw) || (t.name ?? "").StartsWith("jm-", StringComparison.Ordinal)) continue;
                /* the paragraph: the element around the text's content */
                var body = Up(t, "Content", 3)?.hierarchy.parent;
                if (body == null || body.panel == null) continue;
                if (!Items.TryGetValue(t.Pointer, out var it) || it.Holder.panel == null)
                {
                    Drop(it);
                    it = Make(t, body);
                    body.Add(it.Holder);
                    Items[t.Pointer] = it;
                }
                if (raw != it.Raw) Read(it, raw);
                var rs = t.resolvedStyle;
                var wb = t.worldBound;
                Lay(it, new Rect(wb.x + rs.paddingLeft, wb.y + rs.paddingTop, wb.width - rs.paddingLeft - rs.paddingRight, wb.height - rs.paddingTop - rs.paddingBottom));
                if (it.Person && !MailPopups.Targets.Contains(it.Target)) MailPopups.Targets.Add(it.Target);
                if (it.Img.image == null && Faces.TryGetValue(it.Name, out var f) && f.Tex != null) it.Img.image = f.Tex;
                seen.Add(t.Pointer);
            }
        }
        Who();
        foreach (var key in Items.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            Drop(Items[key]);
            Items.Remove(key);
        }
    }

    private static void Drop(Item? it)
    {
        if (it == null)
        {
            return;
        }
        if (it.Target.Item1 != null)
        {
            MailPopups.Targets.Remove(it.Target);
        }
        try { it.Holder?.RemoveFromHierarchy(); } catch { }
    }

    /// <summary>
    /// Faces with no texture are dropped so they can be tried again. The rest keep their texture
    /// and are marked done, since their boxes are gone. With _who cleared, Start finishes every new
    /// face at once until it is set again.
    /// </summary>
    public static void RemoveAll()
    {
        foreach (var it in Items.Values)
        {
            Drop(it);
        }
        Items.Clear();

        foreach (var f in Faces.Values)
        {
            try { ((VisualElement?)f.Box)?.RemoveFromHierarchy(); } catch { }
        }
        foreach (var key in Faces.Where(kv => kv.Value.Tex == null).Select(kv => kv.Key).ToList())
        {
            Faces.Remove(key);
        }
        foreach (var f in Faces.Values)
        {
            f.Done = true;
        }

        try { _who?.RemoveFromHierarchy(); } catch { }
        _who = null;
    }
}
