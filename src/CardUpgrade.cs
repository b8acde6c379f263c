using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

// Remembers per save which tier, foils and badge levels each card has shown, and plays a staged
// overlay when a card levels up (only at the player's own club and with "Show upgrades" on; otherwise
// the upgrade waits for the button in the card editor).
internal static class CardUpgrade
{
    // The remembered states, one file per save, read lazily and written 2 s after a change.
    static string Folder =>
            System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia", "upgrades");
    static string FileOf(string save)
    {
        // Characters not allowed in a file name become '_'.
        var safe = new string((save ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        // An empty or whitespace-only save name, after trimming, becomes "save.json". For example,
        // "a/b" becomes "a_b.json".
        return System.IO.Path.Combine(Folder, (safe.Length > 0 ? safe : "save") + ".json");
    }
    static Dictionary<string, State> _seen;
    static string _seenSave = "";
    // Per save and card: the state last noted, so the same state is handled only once.
    static readonly Dictionary<string, string> Checked = new();
    static bool _dirty;
    static float _writeAt;
    // What is remembered of a card: tier, foils, badges by coin key, and the last award shown.
    internal sealed class State
    {
        public int Tier;
        public List<Ev> Last = new();              // the events of the last award
        public List<string> Foils = new();          // foil kinds (CardParts.FoilKinds)
        public Dictionary<string, int> Coins = new(); // badge tier by coin key
    }
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true, WriteIndented = false };
    // The last card shown per card key – what the buttons need to play or test an upgrade.
    static readonly Dictionary<string, Context> Contexts = new();
    internal sealed class Ev
    {
        public string Kind = "", Id = "";
        public int From, To;
    }
    sealed class Context
    {
        public VisualElement Card;
        public List<string> Keys;
        public List<string> Positions;
        public List<string> Foils;
        public CardData Jb;
        public int Tier;
        public bool Cheated;
        public string Name = "";
        public string Tone = "";
        public string Club = "";
    }
    static Dictionary<string, State> Seen(string save)
    {
        if (_seen != null && _seenSave == save) return _seen;
        // Write uses _seenSave to choose the file, so the old save must be flushed before
        // _seenSave changes.
        Write(); // the previous save's changes before switching
        _seenSave = save;
        try
        {
            var file = FileOf(save);
            // A missing or unreadable file gives an empty map. Every card is then recorded on its
            // next Note without being announced.
            _seen = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, State>>(File.ReadAllText(file), Options)
                : null;
        }
        catch (Exception e) { Plugin.Logger.LogWarning("Upgrades: remembered cards not readable – " + e.Message); _seen = null; }
        return _seen ?? (_seen = new());
    }
    static void Write()
    {
        if (!_dirty || _seen == null || _seenSave.Length == 0) return;
        // _dirty is cleared before the attempt, so a failed write is retried only after the next
        // change.
        _dirty = false;
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FileOf(_seenSave), JsonSerializer.Serialize(_seen, Options));
        }
        catch (Exception e) { Plugin.Logger.LogWarning("Upgrades: not saved – " + e.Message); }
    }
    static State StateOf(CardData jb)
    {
        var s = new State
        {
            Tier = Math.Clamp(Career.EarnedTier(jb.AllCoins), 0, 4),
            Foils = (jb.EarnedFoils ?? new()).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList(),
        };
        // Coins with an empty key or tier 0 are skipped. Duplicate keys keep the highest tier, so
        // coins x:2 and x:3 give x=3.
        foreach (var c in jb.AllCoins ?? new())
            if (!String.IsNullOrEmpty(c.Key) && c.Tier > 0)
                s.Coins[c.Key] = Math.Max(s.Coins.TryGetValue(c.Key, out var v) ? v : 0, c.Tier);
        return s;
    }
    // What the card has now plus what was remembered before, so nothing is announced twice.
    static State Merge(State old, State now)
    {
        // Merge never lowers a value. A card that drops from tier 3 to 2 stays remembered at 3, so
        // regaining tier 3 is not announced again.
        if (old == null) return now;
        var m = new State { Tier = Math.Max(old.Tier, now.Tier),
            Foils = old.Foils.Union(now.Foils).OrderBy(x => x, StringComparer.Ordinal).ToList(),
            Coins = new(old.Coins) };
        foreach (var kv in now.Coins) m.Coins[kv.Key] = Math.Max(m.Coins.TryGetValue(kv.Key, out var v) ? v : 0, kv.Value);
        return m;
    }
    /// <summary>
    /// A null on either side counts as different, so the state is stored.
    /// </summary>
    static bool Same(State a, State b) => a != null && b != null && a.Tier == b.Tier
        && a.Foils.SequenceEqual(b.Foils) && a.Coins.Count == b.Coins.Count
        && a.Coins.All(kv => b.Coins.TryGetValue(kv.Key, out var v) && v == kv.Value);
    // What grew – badges only among the shown ones, two at most.
    static List<Ev> Events(State old, State now, IEnumerable<string> shownCoins, ICollection<string> shownFoils)
    {
        var ev = new List<Ev>();
        if (old == null) return ev;
        if (now.Tier > old.Tier) ev.Add(new Ev { Kind = "tier", From = old.Tier, To = now.Tier });
        foreach (var f in now.Foils)
        {
            // A foil is announced only if the card shows it. The tier event does not depend on
            // what is shown.
            if (!old.Foils.Contains(f) && shownFoils.Contains(f)) ev.Add(new Ev { Kind = "foil", Id = f });
        }

        int n = 0;
        foreach (var key in shownCoins)
        {
            var from = old.Coins.TryGetValue(key, out var x) ? x : 0;
            var to = now.Coins.TryGetValue(key, out var y) ? y : 0;
            // n counts every badge that grew, but only the first two are added. Later badges that
            // grew are left out of the events while Merge still records them.
            if (to > from && n++ < 2) ev.Add(new Ev { Kind = "badge", Id = key, From = from, To = to });
        }

        return ev;
    }
    // Called whenever a card is filled, with everything it shows right now.
    public static void Note(VisualElement card, string name, List<string> keys, List<string> positions,
            CardData jb, bool cheated, int tier, string tone, List<string> foils, string hisClub)
    {
        if (card == null || jb == null || keys == null || keys.Count == 0) return;
        var id = keys.Last();
        // Opened cards are few, so rather clear once than prune.
        if (Contexts.Count > 200) Contexts.Clear();
        Contexts[id] = new Context
        {
            Card = card, Name = name ?? "", Keys = keys.ToList(), Positions = positions?.ToList() ?? new(),
            Jb = jb, Tier = tier, Tone = tone ?? "", Foils = foils?.ToList() ?? new(), Club = hisClub ?? "",
            Cheated = cheated,
        };
        // The context is still kept above, so the test button works on cheated cards.
        if (cheated) return; // cheated cards are never remembered
        var save = Career.SaveName;
        if (String.IsNullOrWhiteSpace(save)) return;
        var now = StateOf(jb);
        // The same state is handled once per save and card.
        var fp = now.Tier + "|" + String.Join(",", now.Foils) + "|"
                + String.Join(",", now.Coins.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + k.Value));
        // Checked is set before any handling, so a waiting upgrade is logged only once, however
        // often the card is refilled with the same state.
        if (Checked.TryGetValue(save + "|" + id, out var last) && last == fp) return;
        Checked[save + "|" + id] = fp;
        var seen = Seen(save);
        // The first time a card is seen, its state is only recorded and not announced, so upgrades
        // made before this card was first seen are never shown.
        if (!seen.TryGetValue(id, out var old) || old == null) { Keep(id, now); return; }
        var events = Pending(old, now, jb, foils);
        // No visible event does not mean no change. A foil the card does not show, or a badge
        // beyond the first five or the first two, is stored here without being announced.
        if (events.Count == 0)
        {
            var merged = Merge(old, now);
            // The remembered last award stays – the replay button offers it.
            merged.Last = old.Last ?? new();
            if (!Same(merged, old)) Keep(id, merged);
            return;
        }

        var wasHome = Career.AtMyClub(hisClub);
        Plugin.Logger.LogInfo($"Upgrade {name}: " + String.Join(", ", events.Select(e =>
                e.Kind + (e.Id.Length > 0 ? " " + e.Id : "") + (e.Kind != "foil" ? $" {e.From}→{e.To}" : "")))
                + (Plugin.ShowUpgrades.Value
                    ? wasHome ? "" : " – waiting for the button in the card editor (not at your club)"
                    : " – waiting for the button in the card editor (automatic off)"));
        // Returning here records nothing, so the upgrade stays pending and Offer reports "new"
        // until the button plays it. A running overlay (_stage set) defers it the same way.
        if (!Plugin.ShowUpgrades.Value || !wasHome || _stage != null) return;
        // The state is recorded before playing, so the upgrade counts as seen even if the stage
        // cannot be built.
        Acknowledge(id, old, now, events);
        Play(card, name, keys, positions, jb, tier, tone, foils ?? new(), events);
    }
    /// <summary>
    /// Every change pushes the write 2 s further out, and Frame performs it. This relies on Seen
    /// having loaded _seen for the current save.
    /// </summary>
    static void Keep(string id, State s) { _seen[id] = s; _dirty = true; _writeAt = Time.unscaledTime + 2; }
    // What a card has over the remembered state – only the first five badges count, as the card shows those.
    static List<Ev> Pending(State old, State now, CardData jb, List<string> foils)
    {
        // Empty keys are skipped here but still occupy one of the five slots.
        var coins = (jb.Coins ?? new()).Take(5).Select(c => c.Key).Where(k => !String.IsNullOrEmpty(k)).ToList();
        return Events(old, now, coins, foils ?? new());
    }
    static void Acknowledge(string id, State old, State now, List<Ev> events)
    {
        var s = Merge(old, now);
        s.Last = events;
        Keep(id, s);
    }
    // What the "Upgrade" button offers for the card in the card editor: "new", "last", or null when
    // there is nothing (hidden then).
    public static string Offer(List<string> keys)
    {
        var save = Career.SaveName;
        var id = keys?.LastOrDefault() ?? "";
        if (String.IsNullOrWhiteSpace(save) || !Contexts.TryGetValue(id, out var cx) || cx.Cheated) return null;
        if (!Seen(save).TryGetValue(id, out var old) || old == null) return null;
        // A pending upgrade takes precedence over replaying the last one.
        if (Pending(old, StateOf(cx.Jb), cx.Jb, cx.Foils).Count > 0) return "new";
        // Otherwise the remembered last award, if there is one.
        var last = old.Last;
        return last != null && last.Count > 0 ? "last" : null;
    }
    // Any remembered card that is on screen can be tested.
    public static bool CanTest(List<string> keys)
    {
        return Contexts.TryGetValue(keys?.LastOrDefault() ?? "", out var c) && c.Card != null && c.Card.panel != null && c.Jb != null;
    }
    // A development aid: plays a made-up upgrade on the card, so the overlay can be reviewed without
    // editing the save: all, tier, foil or badge.
    public static string Test(List<string> keys, string kind)
    {
        var id = keys?.LastOrDefault() ?? "";
        if (_stage != null) return Loc.T("Läuft schon.", "Already running.");
        if (!Contexts.TryGetValue(id, out var cx) || cx.Card == null || cx.Card.panel == null || cx.Jb == null)
            return Loc.T("Erst das Profil mit der Karte öffnen.", "Open the profile with the card first.");
        var events = new List<Ev>();
        int tier = cx.Tier;
        var foils = (cx.Foils ?? new()).ToList();
        if (kind == "tier" || kind == "all")
        {
            // An untiered card is staged as tier 1, so the event reads from 0 to 1.
            if (tier <= 0) tier = 1; // cards without a tier show "none → Bronze"
            events.Add(new Ev { Kind = "tier", From = tier - 1, To = tier });
        }

        if (kind == "foil" || kind == "all")
        {
            var foil = foils.FirstOrDefault() ?? CardParts.FoilKinds.FirstOrDefault();
            if (foil != null)
            {
                // The staged foil is added so that the "after" card shows it.
                if (!foils.Contains(foil)) foils.Add(foil);
                events.Add(new Ev { Kind = "foil", Id = foil });
            }
        }

        if (kind == "badge" || kind == "all")
        {
            var coin = (cx.Jb.Coins ?? new()).Take(5).FirstOrDefault(c => c.Tier > 0 && !String.IsNullOrEmpty(c.Key));
            if (coin != null) events.Add(new Ev { Kind = "badge", Id = coin.Key, From = coin.Tier - 1, To = coin.Tier });
            else if (kind == "badge") return Loc.T("Kein Abzeichen auf der Karte.", "No badge on the card.");
        }

        if (events.Count == 0) return Loc.T("Nichts zu zeigen.", "Nothing to show.");
        Plugin.Logger.LogInfo($"Upgrade test {cx.Name}: {kind} "
                + $"({String.Join(", ", events.Select(e => e.Kind))}).");
        Play(cx.Card, cx.Name, cx.Keys, cx.Positions, cx.Jb, tier, cx.Tone, foils, events);
        // An empty string means the test is playing. Otherwise the text explains why it is not.
        return "";
    }
    // The button: plays a pending upgrade (and remembers it), otherwise replays the last award.
    public static void PlayFor(List<string> keys)
    {
        var save = Career.SaveName;
        var id = keys?.LastOrDefault() ?? "";
        if (_stage != null || String.IsNullOrWhiteSpace(save) || !Contexts.TryGetValue(id, out var cx)
            || cx.Card == null || cx.Card.panel == null || cx.Cheated) return;
        if (!Seen(save).TryGetValue(id, out var old) || old == null) return;
        var now = StateOf(cx.Jb);
        var pending = Pending(old, now, cx.Jb, cx.Foils);
        // A pending upgrade is recorded before it plays. Without one, the last recorded award is
        // replayed unchanged.
        if (pending.Count > 0) Acknowledge(id, old, now, pending);
        var events = pending.Count > 0 ? pending : old.Last ?? new();
        if (events.Count == 0) return;
        Plugin.Logger.LogInfo($"Upgrade {cx.Name} via the button ({events.Count}).");
        Play(cx.Card, cx.Name, cx.Keys, cx.Positions, cx.Jb, cx.Tier, cx.Tone, cx.Foils, events);
    }

    // The overlay: card size, how long an event holds, the fade-out, and when the marking starts per kind.
    const float W = 210f;
    const float H = 360f;
    const float Hold = 4.2f;
    const float Out = 0.4f;
    static readonly Dictionary<string, float> SparkAt = new() { ["tier"] = 2.25f, ["foil"] = 1.35f, ["badge"] = 1.15f };
    static VisualElement _stage, _veil, _burst, _rays, _head, _cap, _hint, _holder, _ring, _cardBox, _bar, _skipAll;
    static Label _cnt, _skipText, _kick, _w, _d;
    static List<Ev> _events;
    static int _at;
    static float _t0, _outAt;
    static Func<string, VisualElement> _build;
    static VisualElement _before, _after, _back, _clip, _beamBox, _beam, _coin;
    static float _cx, _cy;
    static CardBack.Info _backInfo;
    static CardData _jb;
    static List<string> _foils;
    static int _tier;
    static bool _sizeChecked;
    static readonly List<VisualElement> Sparks = new();
    static float _k = 1f;
    static float _ch = 360f;
    static readonly HashSet<string> Logged = new();

    // Builds the overlay on the card's layer and starts the first event.
    static void Play(VisualElement card, string name, List<string> keys, List<string> positions,
            CardData jb, int tier, string tone, List<string> foils, List<Ev> events)
    {
        var root = ProfileLayout.LayerShown ?? CardEditor.Layer;
        // The loop does not stop at the first match, so the outermost ancestor that carries
        // stylesheets wins. Those stylesheets are what style the "jm-up" classes.
        if (root == null)
            for (var el = card.hierarchy.parent; el != null; el = el.hierarchy.parent)
                if (el.styleSheets.count > 0) root = el;
        root ??= card.panel?.visualTree;
        if (root == null) return;
        Plugin.Logger.LogInfo($"Upgrade: stage in {root.name} ({Tree.TypeName(root)}), card {W}×{H}.");
        try
        {
            // The card's own photo, or a copy of it.
            var own = Shown.Pic(Tree.ByName(card, "jm-photo"), 0);
            var photo = own == null ? null : own.Own ? own.Texture : own.Copy(256)?.Texture;
            var club = ProfileLayout.BandClub;
            var nation = Bind.Plain(Tree.Text(Tree.ByName(card, "jm-nation"))) ?? "";
                var pref = PageMemory.CardPrefOf(keys);
                var back = CardBack.Of(card, CardDesigns.Apply(pref, club), "", 0);
            _jb = jb; _foils = foils; _tier = tier;
            _build = which =>
            {
                // The closure reads _events[_at], so it must only be called after Next has set
                // _at.
                var ev = _events[_at];
                int t = which == "before" && ev.Kind == "tier" ? ev.From : _tier;
                var f = which == "before" && ev.Kind == "foil" ? _foils.Where(x => x != ev.Id).ToList() : _foils;
                var el = PlayerCard.Shell("jm-upgrade-card", false);
                PlayerCard.FillPopup(el, name, keys, positions, club, nation, _ => null, photo,
                    (_jb, false, t, tone, f), null, null, null);
                Tree.ByName(el, "jm-nick").SetDisplay(false);
                el.pickingMode = PickingMode.Ignore;
                el.style.position = Position.Absolute;
                el.style.left = el.style.top = 0;
                return el;
            };
            // _at starts at -1 so that Next moves to event 0.
            _events = events; _at = -1;
            _outAt = 0f;
            // Stage creates _cardBox, so it must run before the back is added.
            Stage(root, name);
            _backInfo = back; _ch = H;
            _back = CardBack.Build(back, W, H);
            _back.style.position = Position.Absolute;
            _back.style.left = _back.style.top = 0;
            _back.SetDisplay(false);
            _cardBox.Add(_back);
            Next();
            Plugin.Logger.LogInfo($"Upgrade shown: {name} ({events.Count}).");
        }
        catch (Exception e) { Plugin.Logger.LogWarning("Upgrade: stage not built – " + e); Close(); }
    }

    static VisualElement Abs(VisualElement parent, Texture2D tex = null)
    {
        var el = new VisualElement { pickingMode = PickingMode.Ignore };
        el.style.position = Position.Absolute;
        if (tex != null)
        {
            el.style.backgroundImage = new StyleBackground(tex);
            el.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)));
        }

        parent.Add(el);
        return el;
    }
    static Label Text(VisualElement parent, string cls)
    {
        var l = new Label { pickingMode = PickingMode.Ignore, enableRichText = true };
        l.AddToClassList(cls);
        parent.Add(l);
        return l;
    }
    static VisualElement Button(VisualElement parent, out Label text)
    {
        var b = new VisualElement { pickingMode = PickingMode.Ignore };
        b.AddToClassList("jm-up__btn");
        parent.Add(b);
        text = Text(b, "jm-up__btn-t");
        return b;
    }
    // The stage: background veil, light, headline, card, caption, hint and bar (all absolute, under "jm-up").
    static void Stage(VisualElement root, string name)
    {
        // Position picking on the full-size stage catches clicks that would otherwise reach the
        // page underneath.
        _stage = new VisualElement { name = "jm-upgrade", pickingMode = PickingMode.Position };
        _stage.AddToClassList("jm-up");
        _stage.style.position = Position.Absolute;
        _stage.style.left = _stage.style.top = _stage.style.right = _stage.style.bottom = 0;
        _stage.style.overflow = Overflow.Hidden;
        Hover.OnClick(_stage, Skip); // any click on the stage goes on
        _veil = Abs(_stage, CardParts.Tex("up-veil"));
        _veil.style.left = _veil.style.top = _veil.style.right = _veil.style.bottom = 0;
        // The light BEHIND the card.
        _rays = Abs(_stage, CardParts.Tex("up-rays"));
        _burst = Abs(_stage, CardParts.Tex("up-burst"));
        // The headline: kind of upgrade and the player's name.
        _head = Abs(_stage);
        _head.style.left = _head.style.right = 0;
        _head.style.alignItems = Align.Center;
        _kick = Text(_head, "jm-up__k");
        Text(_head, "jm-up__n").text = (name ?? "").ToUpperInvariant();
        _holder = Abs(_stage);
        _holder.style.width = W;
        _holder.style.height = H;
        _cardBox = Abs(_holder);
        _cardBox.style.left = _cardBox.style.top = 0;
        _cardBox.style.width = W;
        _cardBox.style.height = H;
        _cap = Abs(_stage);
        _cap.style.left = _cap.style.right = 0;
        _cap.style.alignItems = Align.Center;
        _w = Text(_cap, "jm-up__w");
        _d = Text(_cap, "jm-up__d");
        // The hint: how to go on and where to turn the overlay off.
        _hint = Abs(_stage);
        _hint.style.right = 32;
        _hint.style.bottom = 22;
        Text(_hint, "jm-up__hint").text
                = Loc.T("Klick: weiter · Aus: Einstellungen › Karten › Aufwertungen zeigen",
                    "Click: continue · Off: Settings › Cards › Show upgrades");

        // The bar: counter, skip and skip all.
        _bar = Abs(_stage);
        _bar.style.left = 32;
        _bar.style.bottom = 18;
        _bar.style.flexDirection = FlexDirection.Row;
        _bar.style.alignItems = Align.Center;
        _cnt = Text(_bar, "jm-up__cnt");
        Hover.OnClick(Button(_bar, out _skipText), Skip);
        _skipAll = Button(_bar, out var skipAll); skipAll.text = Loc.T("Alle überspringen »", "Skip all »");
        Hover.OnClick(_skipAll, SkipAll);
        _ring = Abs(_stage);
        _ring.style.borderLeftWidth = _ring.style.borderRightWidth
                = _ring.style.borderBottomWidth = _ring.style.borderTopWidth = 2;
        var gold = new Color(1f, .886f, .55f, .9f);
        _ring.style.borderLeftColor = _ring.style.borderRightColor
                = _ring.style.borderBottomColor = _ring.style.borderTopColor = gold;
        // Sparks, hidden until the marking starts; width and height are set explicitly.
        Sparks.Clear();
        var spark = CardParts.Tex("up-spark");
        for (int i = 0; i < 16; i++)
        {
            var s = Abs(_stage, spark);
            s.style.width = s.style.height = 18;
            s.style.opacity = 0;
            Sparks.Add(s);
        }
        root.Add(_stage);
        // Registered as the first modal while it runs.
        Hover.Modal.Insert(0, _stage);
    }

    public static void Frame()
    {
        // Pending writes happen here even when no overlay is running.
        if (_dirty && Time.unscaledTime >= _writeAt) Write();
        if (_stage == null) return;
        try
        {
            // profile/page switched: the stage is no longer in any panel
            if (_stage.panel == null) { Close(); return; }
            Step();
        }
        catch (Exception e) { Plugin.Logger.LogWarning("Upgrade: " + e.Message); Close(); }
    }
    static void Step()
    {
        var now = Time.unscaledTime;
        if (_outAt > 0 && now - _outAt > Out) { Close(); return; }
        // After the last event Next leaves _at equal to the event count, so the index is capped to
        // keep the last event on screen during the fade-out.
        var ev = _events[Math.Min(_at, _events.Count - 1)];
        float t = now - _t0;
        float move = SparkAt[ev.Kind];
        // Only the first event fades in over 0.45 s. Later events start at full strength.
        float dim = _at == 0 ? Ease(Lin(t, 0, 0.45f)) : 1f;
        float fade = _outAt > 0 ? 1 - Ease((now - _outAt) / Out) : 1f;
        var rect = _stage.worldBound;
        float w = rect.width, h = rect.height;
        if (w <= 0 || h <= 0) return;
        _veil.style.opacity = dim * fade;
        _head.style.top = h * 0.04f;
        _head.style.opacity = Lin(t, .3f, .7f) * fade;
        _hint.style.opacity = Lin(t, 1f, 1.4f) * fade;
        _bar.style.opacity = (_at == 0 ? Lin(t, .3f, .7f) : 1) * fade;
        // The card scale is held between 1 and 1.8. At 1920×1080 it is min(780/360, 1840/210) ≈
        // 2.17, capped to 1.8. At a height of 600 it is 0.83, raised to 1.
        _k = Math.Max(1f, Math.Min(1.8f, Math.Min((h - 300) / H, (w - 80) / W)));
        float angle = 0;
        if (ev.Kind == "tier")
        {
            // 720° means two full turns between 0.6 s and 2.3 s.
            angle = 720 * Ease(Lin(t, .6f, 2.3f)); // old → new tier
            // the back shows while the card is turned away
            float part = angle % 360;
            bool mid = part > 90 && part < 270;
            _back.SetDisplay(mid);
            // the old card only before the first turn, the new one after it
            if (_before != null) _before.SetDisplay(!mid && angle < 90);
            if (_after != null) _after.SetDisplay(!mid && angle >= 90);
            var big = _after == null ? null : Tree.ByName(_after, "jm-tier");
            if (big != null)
            {
                // from 2.2 s the tier settles into place with an overshoot
                float off = t < 2.2f ? 1f : Mix(1.7f, 1f, BackOut(Lin(t, 2.2f, 2.55f)));
                big.style.scale = new Scale(new Vector3(off, off, 1));
                big.style.opacity = t >= 2.2f ? 1 : 0;
            }

            // The light rises from 1.2 s to 2.3 s and falls from 3.2 s to Hold.
            float light = Lin(t, 1.2f, 2.3f) * (1f - Lin(t, 3.2f, Hold));
            _burst.style.opacity = light * fade;
            _rays.style.opacity = light * .9f * fade;
            _rays.style.rotate = new StyleRotate(new UnityEngine.UIElements.Rotate(new Angle(t * 14f)));
        }
        else
        {
            _back.SetDisplay(false); // front only, no spin
            _rays.style.opacity = 0;
            float pulse = ev.Kind == "foil" ? Lin(t, 1.1f, 1.7f) * (1f - Lin(t, 3.2f, Hold)) * .6f
                    : Lin(t, 1.1f, 1.5f) * (1f - Lin(t, 3f, 4)) * .55f;
            _burst.style.opacity = pulse * fade;
        }

        Place(_burst, w / 2, h / 2, 1200, 1200);
        Place(_rays, w / 2, h / 2, 1500, 1500); // bigger than the burst – the rays peek out past its edges
        if (ev.Kind == "foil")
        {
            float sweep = Lin(t, .6f, 1.3f);
            // The clip width runs from -8% to 108% of W and is clamped, so the reveal completes
            // slightly before the sweep ends.
            if (_clip != null) _clip.style.width = W * Clamp01(Mix(-.08f, 1.08f, sweep));
            if (_beam != null) _beam.style.left = Mix(-140, 260, sweep);
        }

        // If the card is much larger than staged, the stylesheets do not apply – warned once per event.
        if (!_sizeChecked && _after != null)
        {
            float layoutW = _after.layout.width;
            // Before layout has resolved, the width is 0 or NaN, so the check waits until a real
            // width arrives.
            if (layoutW > 1f)
            {
                _sizeChecked = true;
                float layoutH = _after.layout.height;
                if (layoutW > W * 1.2f || layoutH > H * 1.3f)
                    Plugin.Logger.LogWarning($"Upgrade: card {layoutW:0}×{layoutH:0} instead of {W}×{H}"
                            + $" – stylesheets do not apply ({_stage.hierarchy.parent?.name}).");
                else if (Logged.Add("size"))
                    Plugin.Logger.LogInfo($"Upgrade: card {layoutW:0}×{layoutH:0} – fits.");
            }
        }

        // The card box follows the card's real height.
        {
            var live = _before ?? _after;
            float measured = live == null ? 0 : live.layout.height;
            // The card is resized only for a real height above 200 that differs by more than 0.5
            // px, so it is not rebuilt every frame.
            if (!float.IsNaN(measured) && measured > 200 && Math.Abs(measured - _ch) > .5f) Height(measured);
        }
        float scale = _k * Mix(.7f, 1f, dim); // intro grows to actual size instead of jumping in
        // Tier flip: the card narrows with the turn (cos).
        float flip = Math.Abs((float)Math.Cos(angle * Math.PI / 180));
        // The holder is centred on the stage. Scaling happens around its centre, so it stays
        // centred while growing and flipping.
        _holder.style.left = w / 2 - W / 2;
        _holder.style.top = h / 2 - _ch / 2 + 10; // +10 px – shift the whole staged card down
        // The floor of 0.01 keeps the horizontal scale from reaching 0 at 90° and 270° of the
        // flip.
        _holder.style.scale = new Scale(new Vector3(Math.Max(.01f, scale * (ev.Kind == "tier" ? flip : 1)), scale, 1));
        _holder.style.opacity = dim * fade;

        // The badge flies onto the card first – the ring follows.
        if (_coin != null)
        {
            float land = Lin(t, .6f, 1.15f);
            float e = Ease(land);
            // The badge drops from 150 px above at 3× size and turned by -200°, landing between
            // 0.6 s and 1.15 s. It stays hidden before that.
            _coin.style.translate = new UnityEngine.UIElements.StyleTranslate(new UnityEngine.UIElements.Translate(0, -(1f - e) * 150));
            _coin.style.scale = new Scale(new Vector3(Mix(3f, 1f, e), Mix(3f, 1f, e), 1));
            _coin.style.rotate = new StyleRotate(new UnityEngine.UIElements.Rotate(new Angle((1f - e) * -200f)));
            _coin.style.opacity = land > 0 ? 1f : 0f;
        }

        if (t >= move - .05f)
        {
            // The centre is measured from just before the marking until it starts, then frozen so
            // the ring and sparks do not drift. _cx is 0 after Next, which forces one measurement.
            if (_cx == 0 || t < move)
            {
                var cr = (_coin ?? _holder).worldBound;
                _cx = cr.center.x - rect.xMin;
                _cy = cr.center.y - rect.yMin;
            }
        }

        // A new badge gets a small ring and sparkles; a tier or foil the whole card.
        bool levelAll = ev.Kind != "badge";
        float mark = Lin(t, move, move + .9f);
        // The radius grows from 10 to 300 for a tier or foil, or to 90 for a badge. The ring shows
        // only while the marking runs.
        float r = Mix(10, levelAll ? 300 : 90, Ease(mark));
        Place(_ring, _cx, _cy, r * 2, r * 2);
        _ring.style.borderTopLeftRadius = _ring.style.borderTopRightRadius
                = _ring.style.borderBottomLeftRadius = _ring.style.borderBottomRightRadius = r;
        _ring.style.opacity = mark > 0 && mark < 1 ? (1 - mark) * fade : 0f;
        for (int i = 0; i < Sparks.Count; i++)
        {
            // Each spark starts 0.02 s after the previous one. Its opacity sin(p·π) peaks halfway
            // through its flight.
            float p = Lin(t, move + i * .02f, move + .8f + i * .03f);
            float a = i / 16f * 6.283f + i % 3 * .3f; // not a clean circle – a star burst
            // i * 37 % 90 binds as (i * 37) % 90. For i = 3 that gives 60 + 21 = 81 px, or about
            // 211 px after ×2.6.
            float d = (60 + i * 37 % 90) * (levelAll ? 2.6f : .8f) * Ease(p);
            Place(Sparks[i], _cx + (float)Math.Cos(a) * d, _cy + (float)Math.Sin(a) * d, 18, 18);
            Sparks[i].style.opacity = p > 0 && p < 1 ? (float)Math.Sin(p * 3.14f) * fade : 0f;
        }

        // The caption sits 24 px below the card at full scale, but never lower than 90 px above
        // the bottom.
        _cap.style.top = Math.Min(h - 90, h / 2 + _ch * _k / 2 + 24);
        _cap.style.opacity = Lin(t, move + .2f, move + .6f) * fade;
        // Each event advances by itself after Hold (4.2 s) unless the fade-out has started.
        if (_outAt <= 0 && t > Hold) Next();
    }
    // The staged card follows its own real height; the back is rebuilt to match.
    static void Height(float h)
    {
        _ch = h;
        _holder.style.height = h;
        _cardBox.style.height = h;
        if (_clip != null) _clip.style.height = h;
        if (_beamBox != null) _beamBox.style.height = h;
        if (_beam != null) _beam.style.height = h + 120;
        if (_backInfo != null && _back != null && Math.Abs(_back.layout.height - h) > 2f)
        {
            // The replacement keeps the old back's visibility and its position among the siblings,
            // so the draw order is unchanged.
            var was = _back.resolvedStyle.display != UnityEngine.UIElements.DisplayStyle.None;
            var next = CardBack.Build(_backInfo, W, h);
            next.style.position = Position.Absolute;
            next.style.left = next.style.top = 0;
            next.SetDisplay(was);
            _back.parent?.Insert(_back.parent.IndexOf(_back), next);
            _back.RemoveFromHierarchy();
            _back = next;
        }

    }
    static void Place(VisualElement e, float cx, float cy, float w, float h)
    {
        e.style.left = cx - w / 2;
        e.style.top = cy - h / 2;
        e.style.width = w;
        e.style.height = h;
    }

    static void Skip()
    {
        if (_stage == null || _outAt > 0) return;
        Next();
    }
    // Skips all remaining events and fades out.
    static void SkipAll()
    {
        if (_stage == null || _outAt > 0) return;
        _outAt = Time.unscaledTime;
    }
    static void Next()
    {
        _at++;
        if (_at >= _events.Count) { _outAt = Time.unscaledTime; return; }
        var ev = _events[_at];
        // Drop the cards of the previous event.
        _before?.RemoveFromHierarchy(); _after?.RemoveFromHierarchy(); _clip?.RemoveFromHierarchy(); _beamBox?.RemoveFromHierarchy();
        _coin = null; _beam = null; _beamBox = null; _clip = null; _after = null; _before = null;
        if (ev.Kind == "foil")
        {
            // The new card is revealed over the old one behind a sweeping beam.
            _before = _build("before");
            _cardBox.Add(_before);
            _clip = Abs(_cardBox);
            _clip.style.left = _clip.style.top = 0;
            _clip.style.height = _ch;
            // The new card starts fully clipped. Step widens the clip as the beam sweeps across.
            _clip.style.width = 0;
            _clip.style.overflow = Overflow.Hidden;
            _after = _build("after");
            _clip.Add(_after);
            _beamBox = Abs(_cardBox);
            _beamBox.style.left = _beamBox.style.top = 0;
            _beamBox.style.width = W;
            _beamBox.style.height = _ch;
            _beamBox.style.overflow = Overflow.Hidden;
            _beamBox.style.borderBottomLeftRadius = _beamBox.style.borderBottomRightRadius
                    = _beamBox.style.borderTopLeftRadius = _beamBox.style.borderTopRightRadius = 12;
            _beam = Abs(_beamBox, CardParts.Tex("beam"));
            _beam.style.width = 95; _beam.style.height = 480;
            _beam.style.top = -60; _beam.style.rotate = new StyleRotate(new UnityEngine.UIElements.Rotate(new Angle(14f)));
        }
        else
        {
            // Tier: the old card turns away, the new one comes back.
            _before = ev.Kind == "tier" ? _build("before") : null;
            _after = _build("after");
            if (_before != null) _cardBox.Add(_before);
            _cardBox.Add(_after);
            // The badge card shows at once. For a tier, Step decides which front is visible.
            _after.SetDisplay(_before == null);
            if (ev.Kind == "badge")
            {
                // The index counts all of the first five coins, including ones with an empty key,
                // to match the coin elements in the row.
                var keys = (_jb.Coins ?? new()).Take(5).Select(c => c.Key).ToList();
                int i = keys.IndexOf(ev.Id);
                var coins = Tree.ByName(_after, "jm-coins");
                // Only the coin elements in the row count, so the index matches the badge list.
                List<VisualElement> onCard = null;
                if (coins != null)
                {
                    onCard = new();
                    for (int b = 0; b < coins.childCount; b++)
                    {
                        var c = coins[b];
                        if (c.ClassListContains("jm-coin")) onCard.Add(c);
                    }
                }
                _coin = onCard != null && i >= 0 && i < onCard.Count ? onCard[i] : null;
            }
        }

        _back.BringToFront();
        bool many = _events.Count > 1;
        _cnt.text = many ? Loc.T($"AUFWERTUNG {_at + 1} VON {_events.Count}", $"UPGRADE {_at + 1} OF {_events.Count}") : "";
        _cnt.SetDisplay(many);
        // On the last event "Skip" becomes "Close", and "Skip all" goes.
        _skipText.text = many && _at < _events.Count - 1 ? Loc.T("Überspringen ›", "Skip ›")
                : Loc.T("Schließen ›", "Close ›");
        // Without this, "Skip all" on the last event would do the same as "Close".
        _skipAll.SetDisplay(many && _at < _events.Count - 1);
        switch (ev.Kind)
        {
            case "tier":
                _kick.text = Loc.T("NEUE KARTENSTUFE", "NEW CARD TIER");
                _w.text = $"<color=#E9C02A>{TierName(ev.To)}</color>" + (ev.From > 0 ? Loc.T(" – vorher ", " – was ") + TierName(ev.From) : "");
                _d.text = Loc.T($"mindestens drei Abzeichen in {TierName(ev.To)} oder besser", $"at least three badges at {TierName(ev.To)} or better");
                break;
            case "foil":
                _kick.text = Loc.T("NEUER FOIL", "NEW FOIL");
                _w.text = $"<color=#E9C02A>{CardStyles.FoilName(ev.Id)}</color>";
                _d.text = CardEditor.FoilWhy(ev.Id);
                break;
            default:
                _kick.text = ev.From > 0 ? Loc.T("ABZEICHEN STEIGT", "BADGE UP") : Loc.T("NEUES ABZEICHEN", "NEW BADGE");
                var coin = (_jb.Coins ?? new()).FirstOrDefault(c => c.Key == ev.Id);
                _w.text = $"<color=#E9C02A>{(coin == null ? ev.Id : String.IsNullOrEmpty(coin.Name) ? coin.Label : coin.Name)}</color> · {TierName(ev.To)}";
                _d.text = coin?.Detail?.Split('\n').FirstOrDefault() ?? "";
                break;
        }

        _cx = 0;
        _t0 = Time.unscaledTime;
        _sizeChecked = false; // re-check the size for this event's card
    }
    static string TierName(int t) => t switch
    {
        1 => "Bronze", 2 => Loc.T("Silber", "Silver"), 3 => "Gold", 4 => "Elite",
        _ => Loc.T("ohne Stufe", "no tier")
    };

    public static void Close()
    {
        // Detach the stage and drop every reference, so callbacks still pending find nothing to work on.
        try { _stage?.RemoveFromHierarchy(); } catch (Exception) { }
        // Removal errors are ignored so that the references below are always dropped.
        if (_stage != null) Hover.Modal.Remove(_stage);
        _stage = null;
        _events = null;
        _build = null; _coin = null; _beam = null; _beamBox = null; _clip = null; _back = null;
        _after = null; _before = null; _skipAll = null; _bar = null; _skipText = null; _cnt = null;
        Sparks.Clear();
    }

    static float Clamp01(float x) => Math.Clamp(x, 0f, 1f);
    static float Lin(float t, float a, float b) => Clamp01((t - a) / (b - a));
    /// <summary>
    /// For example, x = 0.5 gives 0.875.
    /// </summary>
    static float Ease(float x) { x = Clamp01(x); return 1f - (1f - x) * (1f - x) * (1f - x); } // strongly eased out
    static float Mix(float a, float b, float k) => a + (b - a) * k;
    /// <summary>
    /// This gives 0 at x = 0 and 1 at x = 1, rising above 1 in between.
    /// </summary>
    static float BackOut(float x) { x = Clamp01(x); return 1f + 2.7f * (float)Math.Pow(x - 1, 3) + 1.7f * (float)Math.Pow(x - 1, 2); }
}
