/*
 * Draws a styled card over every player tile on the tactics pitches, leaving the game's tile in
 * place at opacity 0 so its layout, input and popups keep working underneath. Layout maps each
 * shirt to its tile and pitch and keeps one Deck layer per pitch and one Card per tile, reusing a
 * parked card by player name when the game rebuilds a tile. It then fills each card from the
 * player's bound values, and Place arranges the deck and stores the result per phase in Last, so
 * an unchanged pitch is not solved again. Frame tracks the hovered card, restacks the cards and
 * recuts their input areas, carries out a pending swap once the mouse button is up, and fetches
 * missing faces while the mouse rests. Every style changed on the game's elements is recorded on
 * the Card or Deck and written back by Drop and GiveBack, which Keep and RemoveAll call.
 */
using BepInEx.Configuration;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using static IxveVia.Tree;

namespace IxveVia;

internal static partial class TacticsCards
{
    /// <summary>
    /// Spot hands out a photo spot of this size for each shirt, centred across the shirt's width.
    /// </summary>
    public const float PhotoW = 40f;
    public const float PhotoH = 40f;
    /// <summary>
    /// A card's unscaled size in layout units. Make fixes the width and Place forces the minimum
    /// height. Every position, scale and visible rectangle is worked out from these before S is
    /// applied.
    /// </summary>
    private const float DesignH = 336f;
    private const float DesignW = 210f;
    /// <summary>
    /// Scale bounds. The arranger starts from SLarge when the size setting is "large" and from
    /// SNormal otherwise, and goes no lower than SFloorNew. The fallback Try steps from SFloorNew
    /// down to SFloor, and SFloor is also the scale of the last-resort layout.
    /// </summary>
    private const float SLarge = 0.56f;
    private const float SNormal = 0.48f;
    private const float SFloorNew = 0.36f;
    private const float SFloor = 0.3f;
    /// <summary>
    /// GkSink and TopRoom, like Pad, are passed straight to CardArrange.Solve.
    /// </summary>
    private const float GkSink = 14f;
    private const float TopRoom = 14f;
    /// <summary>
    /// In Try a lane must be at least a card width plus Gap wide. Unfanned cards in the same lane
    /// need a card height plus Gap between their centres.
    /// </summary>
    private const float Gap = 16f;
    /// <summary>
    /// Pad is also the margin kept at the pitch's sides when the last-resort layout clamps cards to
    /// the game's spots.
    /// </summary>
    private const float Pad = 6f;
    private const float RowMove = 0.2f;
    /// <summary>
    /// TileOf takes the nearest shirt ancestor with this class as the tile, but only when a pitch
    /// lies further up.
    /// </summary>
    private const string TileClass = "tactics-position-layout";

    /// <summary>
    /// One overlay card per game tile. Root is that tile, kept at opacity 0 while the card exists.
    /// Opacity and Overflow are its values from before Take, and Drop writes them back.
    /// </summary>
    private sealed class Card
    {
        /// <summary>
        /// El is the card drawn in the deck layer. Shirt and Face are the game's elements the data
        /// is read from. Hit is the invisible input area inside Root, and Pitch bounds the ancestor
        /// walk in Lay.
        /// </summary>
        public VisualElement Root, Shirt, El, Hit, Face, Pitch;
        public StyleFloat Opacity;
        public StyleEnum<Overflow> Overflow;
        /// <summary>
        /// The original translate of each game element Lay has moved, keyed by its pointer. It is
        /// recorded only on the first move, so Drop restores the value from before any move.
        /// </summary>
        public readonly Dictionary<nint, (VisualElement El, StyleTranslate T)> Moved = new();
        /// <summary>
        /// Ancestors whose overflow Lay switched to visible, each with its earlier value; Drop
        /// restores them and empties the list.
        /// </summary>
        public readonly List<(VisualElement El, StyleEnum<Overflow> O)> Clips = new();
        public int Tier;
        /// <summary>
        /// Centre in the pitch's layout units, and scale. An S of 0 marks a card not yet laid out,
        /// which Place and Changed treat as new.
        /// </summary>
        public float X, Y, S;
        /// <summary>
        /// Vis is the card's scaled rectangle in world coordinates. Cut is the world y where a card
        /// in front starts covering it (see Hits).
        /// </summary>
        public Rect Vis;
        public float Cut;
        public bool Seen;
        public string Pos = "";
        /// <summary>
        /// -1 differs from any parsed nation id, 0 included, so the first Fill always builds the
        /// flag box.
        /// </summary>
        public int FlagId = -1;
        /// <summary>
        /// Signature of the last look painted by Look. Emptying it forces a repaint.
        /// </summary>
        public string LookKey = "";
        public string Name = "";
        /// <summary>
        /// Metal colour of the current tier. Look sets it and Roles uses it for the pill borders.
        /// </summary>
        public Color Metal = new(0.55f, 0.52f, 0.46f);
        public readonly List<VisualElement> RoleButtons = new();
    }

    /// <summary>
    /// One overlay layer per pitch. El covers the pitch and holds every card, and Overflow is the
    /// pitch's own value from before DeckOf opened it. S and Fan describe the current layout. Mode
    /// is the phase key ("ip", "oop" or "combined"), which also indexes Last. Cards lists this
    /// pass's cards.
    /// </summary>
    private sealed class Deck
    {
        public VisualElement Pitch, El;
        public StyleEnum<Overflow> Overflow;
        public bool Fan;
        public float S;
        public string Mode = "";
        public List<Card> Cards = new();
    }

    /// <summary>
    /// Working record for one card during Place. Tx,Ty is the game's spot in pitch layout units,
    /// X,Y the centre chosen for the card, and Lane its column in Try.
    /// </summary>
    private sealed class Slot
    {
        public Card C;
        public int Lane;
        public float Tx, Ty, X, Y;
    }

    /// <summary>
    /// Cards at about the same height in Solve. Ref is the Ty of the first card put in the row, and
    /// D the vertical shift applied to all of them. Lo..Hi is the range of D that keeps the row
    /// inside the pitch.
    /// </summary>
    private sealed class Row
    {
        public float Ref, D, Lo, Hi;
        public List<Slot> Cards = new();
    }

    /// <summary>
    /// A remembered spot and the centre chosen for it, stored per player name.
    /// </summary>
    private sealed class Placed
    {
        public float Tx, Ty, X, Y;
    }

    /// <summary>
    /// The layout last solved for one phase. It holds the pitch size W×H, the rounded card height
    /// H0, the scale and fan flag, the settings signature (SizeMode plus KeeperAside) in Mode, and
    /// in Pending a change already seen once.
    /// </summary>
    private sealed class Solved
    {
        public float W, H, H0, S;
        public bool Fan;
        public string Mode;
        public string Pending;
        public Dictionary<string, Placed> At = new();
    }

    /// <summary>
    /// Result of the fallback Try: the scale, the fan flag, and a text of the row shifts for the
    /// log.
    /// </summary>
    private struct Fit
    {
        public float S;
        public bool Fan;
        public string Shifts;
    }

    /// <summary>
    /// Cards are keyed by the game tile's pointer, decks by the pitch's pointer.
    /// </summary>
    private readonly static Dictionary<nint, Card> Cards = new();
    private readonly static Dictionary<nint, Deck> Decks = new();
    /// <summary>
    /// Keys already logged, so each message appears only once. Several call sites also stop logging
    /// once the set holds a given number of entries.
    /// </summary>
    private readonly static HashSet<string> Logged = new();
    /// <summary>
    /// _hover is the card under the mouse. _swapFor is the card whose swap button was clicked; it
    /// waits in Frame until the button is released.
    /// </summary>
    private static Card _hover;
    private static Card _swapFor;
    /// <summary>
    /// The dropdown ShowDropdown was called on. CheckDrop checks it once, after _dropCheck.
    /// </summary>
    private static SIDropdown _drop;
    private static VisualElement _floatRoot;
    internal static float FastUntil = -1f;
    /// <summary>
    /// Counts swaps. Only the first four schedule a read of the floating layer, and the messages
    /// stop after a few more.
    /// </summary>
    private static int _swaps;
    private static string _dropName;
    private static float _dropCheck;
    private static bool _dropLogged;
    /// <summary>
    /// Earliest time of the next preload attempt, and the time the mouse last moved by more than 2
    /// px.
    /// </summary>
    private static float _preNext;
    private static float _mouseRestAt;
    private static Vector2 _mouseLast;
    /// <summary>
    /// Time of the swap click; Frame waits at least 0.05 s after it.
    /// </summary>
    private static float _swapAt = -1f;
    /// <summary>
    /// Limits the re-layout warning in Resolves to one per 30 s.
    /// </summary>
    private static float _jumpLogged = -100f;
    /// <summary>
    /// When to log the floating layer after a swap; -1 means nothing is pending.
    /// </summary>
    private static float _floatAt = -1f;

    /// <summary>
    /// Player id to name for cards with no face from any source. Preload works through it and drops
    /// ids that have a cached face by then.
    /// </summary>
    private static readonly Dictionary<string, string> Faceless = new();
    /// <summary>
    /// Ids already handed to the silent popup. An aborted id is removed so it can be tried again.
    /// </summary>
    private static readonly HashSet<string> PreTried = new();
    /// <summary>
    /// Cards let go by Keep, by player name, for Reuse to move onto a rebuilt tile. The whole map
    /// is cleared once it reaches 40.
    /// </summary>
    private static readonly Dictionary<string, Card> Spare = new();
    private readonly static HashSet<string> PhotoLogged = new();
    private readonly static HashSet<string> NoFaceLogged = new();
    /// <summary>
    /// Fatigue steps 0..4 by index. They are used both to read the table's fatigue icon and to
    /// build the icon class shown on the heart.
    /// </summary>
    private static readonly string[] FatigueSteps = { "fresh", "low", "becoming-fatigued", "fatigued", "exhuasted" };
    /// <summary>
    /// Slot text accepted from the table: one to four capitals, optionally more after slashes, and
    /// an optional side of up to three capitals in parentheses, e.g. "D/WB (R)" or "AM (C)".
    /// </summary>
    private static readonly Regex PosText = new("^[A-ZÄÖÜ]{1,4}(/[A-ZÄÖÜ]{1,4})*( \\([A-ZÄÖÜ]{1,3}\\))?$");
    /// <summary>
    /// Position-indicator names: a line code with an optional side. FromCode turns a match into
    /// pill text.
    /// </summary>
    private static readonly Regex PosCode = new("^(GK|WB|DM|AM|ST|D|M|S)(L|R|C|CL|CR|LC|RC)?$");
    /// <summary>
    /// Layouts by deck mode, reused while nothing relevant has changed. Remember clears every entry
    /// once there are more than 20, and Changed() clears them on any change.
    /// </summary>
    private static readonly Dictionary<string, Solved> Last = new();
    /// <summary>
    /// Times of recent re-solves per pitch, for the warning in Resolves.
    /// </summary>
    private static readonly Dictionary<nint, List<float>> SolveTimes = new();

    // The last reading per player, so the table is not read again on every refresh.
    private static readonly Dictionary<string,
        (int Tier, List<string> Foils)> QuickLooks = new();

    /// <summary>
    /// Cards are drawn only while the setting is on (on by default when the entry is missing) and
    /// the size is not "off". Neither of TacticsPage's Both and Phases views may be active.
    /// </summary>
    internal static bool Enabled =>
        (Plugin.TacticsCardsEnabled?.Value ?? true) && SizeMode != "off"
        && !TacticsPage.Both && !TacticsPage.Phases;

    /// <summary>
    /// Returns "large" or "off" when the trimmed, lower-cased setting is one of them. Any other
    /// value, and a missing entry, reads as "auto", so callers compare against these three strings
    /// only.
    /// </summary>
    internal static string SizeMode =>
        (Plugin.TacticsSize?.Value ?? "auto").Trim().ToLowerInvariant() is "large" or "off"
            ? Plugin.TacticsSize.Value.Trim().ToLowerInvariant() : "auto";

    internal static bool ShowStatus => Plugin.TacticsStatus?.Value ?? true;

    internal static bool ShowStars => Plugin.TacticsStars?.Value ?? true;

    internal static bool ShowRoles => Plugin.TacticsRoles?.Value ?? true;

    /// <summary>
    /// Only the exact word "left" counts. The value is part of the settings signature stored in
    /// Solved.Mode, so changing it forces a fresh layout.
    /// </summary>
    internal static bool KeeperAside =>
        (Plugin.TacticsKeeper?.Value ?? "middle").Trim().ToLowerInvariant() is "left";

    /// <summary>
    /// The two element names a pitch carries. ModeOf reads the static one as the combined view.
    /// </summary>
    private static bool IsPitch(VisualElement e) =>
        e.name == "interactable-pitch-expanded" || e.name == "static-pitch-expanded";

    /// <summary>
    /// Deck layers still attached to a panel; detached ones are skipped.
    /// </summary>
    internal static IEnumerable<VisualElement> HoverRoots
    {
        get
        {
            foreach (var d in Decks.Values)
                if (d.El.panel != null)
                    yield return d.El;
        }
    }

    /// <summary>
    /// Forgets every stored layout, look signature and parked card. The next Layout then re-solves
    /// each pitch and Look repaints each card. When the feature has just been switched off,
    /// everything is handed back at once.
    /// </summary>
    internal static void Changed()
    {
        Last.Clear();
        foreach (var c in Cards.Values) c.LookKey = "";
        Spare.Clear();
        if (!Enabled) RemoveAll();
    }

    /// <summary>
    /// Walks at most 14 ancestors up from the shirt. The first one with TileClass becomes the tile,
    /// but it is returned only if a pitch turns up above it within the same 14 steps; otherwise the
    /// result is null, as it is when the feature is off.
    /// </summary>
    public static VisualElement TileOf(VisualElement shirt)
    {
        if (!Enabled || shirt == null) return null;
        VisualElement tile = null;
        var e = shirt.hierarchy.parent;
        for (var i = 0; e != null && i < 14; i++, e = e.hierarchy.parent)
        {
            if (tile == null && e.ClassListContains(TileClass)) tile = e;
            else if (tile != null && IsPitch(e)) return tile;
        }
        return null;
    }

    /// <summary>
    /// Searches up to 8 ancestors above the tile for the pitch.
    /// </summary>
    private static VisualElement PitchOf(VisualElement tile)
    {
        var e = tile.hierarchy.parent;
        for (var i = 0; e != null && i < 8; i++, e = e.hierarchy.parent)
            if (IsPitch(e)) return e;
        return null;
    }

    /// <summary>
    /// The photo sits on top, centred over the shirt. A shirt 60 wide gives Left = (60 − 40) / 2 =
    /// 10. Before layout, the width counts as 34, which gives Left = −3.
    /// </summary>
    public static PitchFaces.Spot Spot(VisualElement shirt)
    {
        var w = shirt.layout.width;
        if (float.IsNaN(w) || w < 1f) w = 34f;
        return new PitchFaces.Spot { H = PhotoH, W = PhotoW, Top = 0f, Left = (w - PhotoW) / 2f };
    }

    // Each slow pass after the faces: one card per FM tile on each pitch, then each pitch laid out.
    internal static void Layout(List<(VisualElement face, VisualElement shirt)> list)
    {
        // With the feature off, cards and layers left from before are removed and the game's tiles
        // restored.
        if (!Enabled)
        {
            if (Cards.Count > 0 || Decks.Count > 0) RemoveAll();
            return;
        }
        TacticsLists.Tick();
        // Reset first, so after the loop every card still unseen belongs to a tile the game no
        // longer lists.
        foreach (var c in Cards.Values) c.Seen = false;
        var decks = new List<Deck>();
        foreach (var (face, shirt) in list)
        {
            var tile = TileOf(shirt);
            var pitch = tile == null ? null : PitchOf(tile);
            if (pitch == null) continue;
            var deck = DeckOf(pitch);
            // A deck met for the first time in this pass reads its phase once and starts an empty
            // list. It then holds exactly this pass's cards, in input order.
            if (!decks.Contains(deck))
            {
                decks.Add(deck);
                deck.Mode = ModeOf(pitch, ActiveMode(pitch));
                deck.Cards.Clear();
            }
            // A card no longer in this pitch's layer (FM rebuilt the pitch) lets go and is taken up
            // again, by its player's name where it can.
            if (Cards.TryGetValue(tile.Pointer, out var c) && c.El.hierarchy.parent?.Pointer != deck.El.Pointer)
            {
                Keep(c);
                c = null;
            }
            // `??=` keeps an existing card. Otherwise a parked card of the same player is moved
            // onto this tile, and only without one is a new card built. An empty name never
            // matches, since Reuse rejects it.
            c ??= Reuse(Bind.Plain(Value(face, "position.Player.Name")) ?? "", tile, deck) ?? Make(tile, deck);
            Cards[tile.Pointer] = c;
            c.Face = face;
            c.Shirt = shirt;
            c.Pitch = pitch;
            c.Seen = true;
            deck.Cards.Add(c);
            // Each card is filled with its deck's phase, which decides whether roles count as in
            // or out of possession.
            Fill(c, deck.Mode);
        }
        // Tiles FM no longer shows get their card's hold back; pitches without cards get theirs.
        foreach (var (key, c) in Cards.ToList())
            if (!c.Seen)
            {
                Keep(c);
                Cards.Remove(key);
            }
        // Decks that got no card in this pass hand their pitch back and are dropped.
        foreach (var (key, d) in Decks.ToList())
            if (!decks.Contains(d))
            {
                GiveBack(d);
                Decks.Remove(key);
            }
        // Placing waits until every card is filled, because the layout needs the whole deck and
        // the cards' measured heights.
        foreach (var d in decks) Place(d);
    }

    /// <summary>
    /// Reuses the pitch's layer only while it is on a panel and still a direct child of this pitch.
    /// Otherwise the old layer is handed back and a new full-size one is added.
    /// </summary>
    private static Deck DeckOf(VisualElement pitch)
    {
        if (Decks.TryGetValue(pitch.Pointer, out var deck) && deck.El.panel != null
            && deck.El.hierarchy.parent?.Pointer == pitch.Pointer)
            return deck;
        if (deck != null) GiveBack(deck);
        // Leftover layers of the same name under this pitch are removed, so at most one stays.
        for (var i = pitch.hierarchy.childCount - 1; i >= 0; i--)
            if (pitch.hierarchy[i].name == "jm-tcd-deck") pitch.hierarchy[i].RemoveFromHierarchy();
        // The pitch's overflow is captured here, before it is switched to visible below, so
        // GiveBack restores the game's own value.
        deck = new Deck
        {
            Pitch = pitch,
            Overflow = pitch.style.overflow,
            El = El("jm-tcd-deck", "jm-tcd-deck")
        };
        deck.El.style.position = Position.Absolute;
        deck.El.style.top = deck.El.style.right = deck.El.style.bottom = deck.El.style.left = 0f;
        deck.El.style.overflow = Overflow.Visible;
        // Opening the pitch lets cards that are larger than it, or placed near its edges, draw
        // outside it.
        pitch.style.overflow = Overflow.Visible;
        pitch.hierarchy.Add(deck.El);
        Decks[pitch.Pointer] = deck;
        if (Logged.Add("deck")) Plugin.Logger.LogInfo("Tactics: own card layer placed on FM's pitch.");
        return deck;
    }

    /// <summary>
    /// Each step has its own try, so a layer already gone does not stop the overflow from being
    /// restored. The overflow is written only while the pitch is still on a panel.
    /// </summary>
    private static void GiveBack(Deck d)
    {
        try
        {
            d.El.RemoveFromHierarchy();
        }
        catch (Exception)
        {
        }
        try
        {
            if (d.Pitch.panel != null) d.Pitch.style.overflow = d.Overflow;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Every plugin element ignores picking, so presses pass through the card to the game's tile
    /// and reach it through the Hit element.
    /// </summary>
    private static VisualElement El(string name, params string[] classes)
    {
        var e = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
        foreach (var c in classes) e.AddToClassList(c);
        return e;
    }

    private static Label Text(string name, string cls)
    {
        var l = new Label { name = name, pickingMode = PickingMode.Ignore };
        l.AddToClassList(cls);
        return l;
    }

    /// <summary>
    /// An absolute element inset on all four sides. A negative inset makes it reach beyond its
    /// parent.
    /// </summary>
    private static VisualElement Abs(string name, float inset)
    {
        var e = El(name);
        e.style.position = Position.Absolute;
        e.style.top = e.style.right = e.style.bottom = e.style.left = inset;
        return e;
    }

    // The card lets go of a player in every way, not only on a swap.
    private static void Keep(Card c)
    {
        // Drop returns the tile and clears the hover and swap references. The input area and the
        // role-button references go with it.
        Drop(c);
        c.Hit = null;
        c.RoleButtons.Clear();
        // A card without a name cannot be found again by Reuse, so it is not parked.
        if (string.IsNullOrEmpty(c.Name) || c.El == null) return;
        // Instead of evicting single entries, the whole map is emptied once 40 cards are parked.
        if (Spare.Count >= 40) Spare.Clear();
        Spare[c.Name] = c;
    }

    /// <summary>
    /// Takes the parked card of this player, if any, and hands it a new tile and deck.
    /// </summary>
    private static Card Reuse(string who, VisualElement root, Deck deck)
    {
        if (who.Length == 0 || !Spare.TryGetValue(who, out var c)) return null;
        Spare.Remove(who);
        Take(root, c);
        // Its place is that of the layout it was kept from; like a fresh card it takes the one
        // remembered for this pitch, or gets laid out anew (Place).
        c.S = 0f;
        // Adding it to the new deck's layer moves the element out of its earlier parent.
        deck.El.Add(c.El);
        if (Logged.Add("reuse")) Plugin.Logger.LogInfo(
            $"Tactics: card of {who} moved to FM's new tile (not rebuilt).");
        return c;
    }

    /// <summary>
    /// Puts the card onto a game tile: plugin leftovers are cleared, the tile's opacity and
    /// overflow are recorded, and the tile is hidden and opened.
    /// </summary>
    private static void Take(VisualElement root, Card c)
    {
        // Children named with the "jm-tc" prefix, left in the tile by an earlier card, are removed
        // before this card takes it. This includes an old Hit element.
        for (var i = root.hierarchy.childCount - 1; i >= 0; i--)
            if ((root.hierarchy[i].name ?? "").StartsWith("jm-tc"))
                root.hierarchy[i].RemoveFromHierarchy();
        ByName(root, "jm-tc-hit")?.RemoveFromHierarchy();
        var opacity = root.style.opacity;
        // An inline opacity of 0, as a previous Take leaves it, is stored as Null instead. Drop
        // then clears the inline value rather than writing 0 back and leaving the tile invisible.
        if (opacity.keyword == StyleKeyword.Undefined && opacity.value == 0f)
            opacity = StyleKeyword.Null;
        c.Root = root;
        c.Opacity = opacity;
        c.Overflow = root.style.overflow;
        // The tile stays in the tree at opacity 0 so its layout and input still work. It is opened
        // so that elements Lay moves are not clipped.
        root.style.opacity = 0f;
        root.style.overflow = Overflow.Visible;
    }

    /// <summary>
    /// Builds the card's element tree. The names given here are the ones ByName looks up later in
    /// Fill, Look, Place and Moves, so renaming one needs the matching lookup changed too.
    /// </summary>
    private static Card Make(VisualElement root, Deck deck)
    {
        var c = new Card();
        Take(root, c);

        var el = El("jm-tcd", "jm-tcd");
        el.style.position = Position.Absolute;
        el.style.width = DesignW;
        // The shadow layer reaches 40 units past each edge, the frame 1 unit.
        el.Add(Abs("jm-tcd-sh", -40));
        el.Add(Abs("jm-tcd-frm", -1));

        var inner = El("jm-tcd-in", "jm-card__in", "jm-tcd__in");
        inner.Add(El("jm-tcd-guil", "jm-card__guil"));
        inner.Add(El("jm-tcd-fx", "jm-card__fx"));
        // Four corner pieces; Look shows them only from tier 3.
        foreach (var corner in new[] { "tl", "tr", "bl", "br" })
            inner.Add(El("jm-tcd-corner-" + corner, "jm-card__corner", "jm-card__corner--" + corner));
        inner.Add(El("jm-tcd-orn-top", "jm-card__orn", "jm-card__orn--top"));
        inner.Add(El("jm-tcd-orn-bottom", "jm-card__orn", "jm-card__orn--bottom"));

        var head = El("jm-tcd-head", "jm-tcd__head");
        head.Add(Text("jm-tcd-nr", "jm-tcd__nr"));
        var mid = El("jm-tcd-mid", "jm-tcd__mid");
        mid.Add(Text("jm-tcd-pos", "jm-tcd__pos"));
        mid.Add(El("jm-tcd-mv-ip", "jm-tcd__mv"));
        mid.Add(El("jm-tcd-mv-oop", "jm-tcd__mv"));
        head.Add(mid);
        head.Add(El("jm-tcd-flagbox", "jm-tcd__flagbox"));
        inner.Add(head);

        var r3 = El("jm-tcd-r3", "jm-tcd__r3");
        var r2 = El("jm-tcd-r2", "jm-tcd__r2");
        var r1 = El("jm-tcd-r1", "jm-tcd__r1");
        var ph = El("jm-tcd-ph", "jm-tcd__ph");
        ph.Add(El("jm-tcd-im", "jm-tcd__im"));
        r1.Add(ph);
        r2.Add(r1);
        r3.Add(r2);
        inner.Add(r3);

        var band = El("jm-tcd-band", "jm-tcd__band");
        band.Add(Text("jm-tcd-nm", "jm-tcd__nm"));
        inner.Add(band);

        var st = El("jm-tcd-st", "jm-tcd__st");
        var fitw = El("jm-tcd-fitw", "jm-tcd__fitw");
        fitw.Add(El("jm-tcd-heart", "jm-tcd__heart"));
        var bar = El("jm-tcd-bar", "jm-tcd__bar");
        bar.Add(El("jm-tcd-barfill", "jm-tcd__barfill"));
        fitw.Add(bar);
        st.Add(fitw);
        var feet = El("jm-tcd-feet", "jm-tcd__feet");
        feet.Add(El("jm-tcd-foot-left", "jm-foot", "jm-tcd__foot",
            "special-icons-left-foot-size-xxl--128px--strength-strong"));
        feet.Add(El("jm-tcd-foot-right", "jm-foot", "jm-tcd__foot",
            "special-icons-right-foot-size-xxl--128px--strength-strong"));
        st.Add(feet);
        st.Add(El("jm-tcd-mood", "jm-tcd__mood"));
        inner.Add(st);

        var stars = El("jm-tcd-stars", "jm-tcd__stars");
        // Five star slots. Stars copies as many as the game's rating shows and hides the rest.
        for (var i = 0; i < 5; i++) stars.Add(El("jm-tcd-star", "jm-tcd__star"));
        inner.Add(stars);

        inner.Add(El("jm-tcd-roles", "jm-tcd__roles"));
        el.Add(inner);

        el.Add(El("jm-tcd-crown", "jm-card__crown"));
        var over = Abs("jm-tcd-over", 0);
        over.AddToClassList("jm-card__over");
        over.Add(Abs("jm-tcd-gloss", 0));
        over.Add(Abs("jm-tcd-edge", 0));
        var beam = El("jm-tcd-beam", "jm-card__beam");
        over.Add(beam);
        el.Add(over);
        PlayerCard.AddBeam(beam);
        el.Add(El("jm-tcd-hl", "jm-tcd__hl"));
        var swap = El("jm-tcd-swap", "jm-tcd__swap");
        swap.Add(El("jm-tcd-swap-ic", "jm-tcd__swap-ic", "game-concepts-sub-on-and-off_small"));
        swap.Add(Text("jm-tcd-swap-text", "jm-tcd__swap-text"));
        el.Add(swap);
        // Hidden until Place has given the card a position, so it never shows at the layer's
        // origin.
        el.style.visibility = Visibility.Hidden;

        deck.El.Add(el);
        c.El = el;
        // A click only records the card and the time. Frame performs the swap once the mouse
        // button is up, so the game's list is not opened during the same press.
        Hover.OnClick(swap, () =>
        {
            _swapFor = c;
            _swapAt = Time.unscaledTime;
        });
        if (Logged.Add("made")) Plugin.Logger.LogInfo("Tactics: own player cards (sketch v9) placed over FM's tiles.");
        return c;
    }

    // FM's root and the plugin's holders go back.
    private static void Drop(Card c)
    {
        // Every restore is in its own try, so one element already gone does not stop the others
        // from being returned.
        try
        {
            c.El?.RemoveFromHierarchy();
        }
        catch (Exception)
        {
        }
        try
        {
            c.Hit?.RemoveFromHierarchy();
        }
        catch (Exception)
        {
        }
        try
        {
            c.Root.style.opacity = c.Opacity;
            c.Root.style.overflow = c.Overflow;
        }
        catch (Exception)
        {
        }
        // Moved and Clips are emptied after restoring, so a later Drop does not write stale values
        // back.
        foreach (var m in c.Moved.Values)
            try
            {
                m.El.style.translate = m.T;
            }
            catch (Exception)
            {
            }
        c.Moved.Clear();
        foreach (var (v, o) in c.Clips)
            try
            {
                v.style.overflow = o;
            }
            catch (Exception)
            {
            }
        c.Clips.Clear();
        // Clearing the hover and swap references keeps Frame from acting on a card that is no
        // longer shown.
        if (_hover == c) _hover = null;
        if (_swapFor == c) _swapFor = null;
    }

    /// <summary>
    /// Refreshes everything on one card from the player's bound values. It sets the name, look,
    /// shirt number, position, flag, photo, fitness, feet, mood, stars, roles and swap label. Most
    /// writes happen only when the value differs, so repeated passes leave an unchanged card alone.
    /// </summary>
    private static void Fill(Card c, string mode)
    {
        // The game may reset the tile's opacity when it refreshes the tile, so it is hidden again
        // on every pass.
        if (c.Root.style.opacity.value != 0f) c.Root.style.opacity = 0;
        var e = c.El;
        var name = Bind.Plain(Value(c.Face, "position.Player.Name")) ?? "";
        c.Name = name;

        var nm = ByName(e, "jm-tcd-nm").TryCast<Label>();
        var wantNm = name.ToUpperInvariant();
        if (nm.text != wantNm) nm.text = wantNm;

        // The chosen cards for this player, remembered by name – or, without
        // one, the look that follows from his table data.
        var keys = PageMemory.KeysOf(name);
        // A profile look chosen for this player wins. Without one, the look is worked out from the
        // table data below.
        var chosen = PlayerCard.FieldLookOf(keys);
        (int Tier, string Tone, List<string> Foils) look;
        if (chosen != null)
        {
            look = chosen.Value;
            look.Foils = CardParts.ShownFoils(look.Foils, PageMemory.CardPrefOf(keys));
            var pickStored = PageMemory.CardPrefOf(keys);
            // A card design shown for the manager's club sets the tone when its tone is "sand" or
            // "slate". Any other tone falls back to the configured one.
            if (CardDesigns.Shown(pickStored, Career.ManagerClubName, out _) != null)
            {
                var pick = CardDesigns.Apply(pickStored, Career.ManagerClubName);
                var pt = pick.Tone;
                look.Tone = pt is "sand" or "slate" ? pick.Tone : Plugin.CardTone.Value == "sand" ? "sand" : "slate";
            }
        }
        else
        {
            // A saved position wins over the row FM shows now.
            var stored = PageMemory.CardPrefOf(keys);
            // A position saved with the player's card preference is used; without it, the game's
            // best-position text.
            var posText = stored?.Position is { Length: > 0 } ss
                ? ss
                : Bind.Plain(Value(c.Face, "position.Player.BestPositionShortString")) ?? "";

            // Only the digits of the unique id are kept, the same form used for the table lookups
            // elsewhere in this class.
            var id = new string((Value(c.Face, "position.Player.UniqueId") ?? "").Where(char.IsDigit).ToArray());
            var cd = TacticsLists.For(c.Face, name, id, posText, Plugin.German,
                Bind.Plain(Value(c.Face, "position.Player.CareerMilestonesSummary.MostSignificantMilestoneString")) ?? "");
            if (cd != null)
            {
                // TacticsLists' tier is clamped to 0..4, and its foils are copied so later
                // filtering does not touch its list.
                look = (Math.Clamp(cd.Tier, 0, 4), "", cd.Foils.ToList());
                if (Logged.Count < 120 && Logged.Add("full" + name + look.Tier))
                    Plugin.Logger.LogInfo(
                        $"Tactics card {name}: tier {look.Tier} like the profile card (apps {cd.Apps}, goals {cd.Goals}, assists {cd.Assists}, {cd.AllCoins.Count} coins: {string.Join(", ", cd.AllCoins.Take(6).Select(m => m.Key + "=" + m.Tier))}).");
            }
            else
            {
                // Without table data, the look comes from the career numbers through QuickLook,
                // which is memoised.
                var q = QuickLook(c);
                look = (q.Tier, "", q.Foils);
            }

            // The card preference decides the tone the same way as above, and any foils it
            // switches off are removed before ShownFoils filters them.
            var pref = CardDesigns.Apply(PageMemory.CardPrefOf(keys), Career.ManagerClubName);
            look.Tone = pref?.Tone is "sand" or "slate" ? pref.Tone
                : Plugin.CardTone.Value == "sand" ? "sand" : "slate";
            if (pref?.FoilsOff != null)
                look.Foils = look.Foils.Where(f => !pref.FoilsOff.Contains(f)).ToList();
            look.Foils = CardParts.ShownFoils(look.Foils, pref);
        }
        // Clamped again so the tier Look uses as an index into CardParts.Tiers stays within 0..4
        // on every path.
        look.Tier = Math.Clamp(look.Tier, 0, 4);
        PitchFaces.NoteTier(Value(c.Face, "position.Player.UniqueId"), look.Tier);

        // Until the card parts are ready, nothing is painted. LookKey stays as it is, so a later
        // pass paints the card.
        if (CardParts.Ready)
            Look(c, look.Tier, look.Tone, look.Foils, PageMemory.CardPrefOf(keys)?.FoilColour);

        var nr = ByName(e, "jm-tcd-nr").TryCast<Label>();
        // The shirt number is read from the game's own shirt element, not from a bound value.
        var number = Bind.Plain(Tree.Text(ByName(c.Shirt, "fm-tactics-shirt-number"))) ?? "";
        if (nr.text != number) nr.text = number;

        SlotPosition(c);

        // Only the digits of the nation id are parsed: an id read as "123" gives 123, and no
        // digits give 0, which shows no flag.
        var flag = int.TryParse(new string(
                (Value(c.Face, "position.Player.Nation.UniqueId") ?? "").Where(char.IsDigit).ToArray()),
            out var nationId) ? nationId : 0;
        // The flag box is rebuilt only when the nation changes.
        if (flag != c.FlagId)
        {
            c.FlagId = flag;
            var flagbox = ByName(e, "jm-tcd-flagbox");
            flagbox.Clear();
            var el = flag > 0 ? FmImages.Nation(flag, "jm-tcd__flag") : null;
            if (el != null)
            {
                el.pickingMode = PickingMode.Ignore;
                flagbox.Add(el);
            }
        }

        Photo(c);

        Show(ByName(e, "jm-tcd-st"), ShowStatus);
        var cond = Value(c.Face, "position.Player.ConditionString") ?? "";

        Fitness(c, e, cond, name);

        Foot(ByName(e, "jm-tcd-foot-left"), Value(c.Face, "position.Player.Footedness.LeftFootednessString"), Value(c.Face, "position.Player.Footedness.LeftFootedness"));
        Foot(ByName(e, "jm-tcd-foot-right"), Value(c.Face, "position.Player.Footedness.RightFootednessString"), Value(c.Face, "position.Player.Footedness.RightFootedness"));

        var morale = Value(c.Face, "position.Player.MoraleString") ?? "";
        // The mood icon uses step 5 for good, 1 for low and 3 otherwise. Empty morale hides the
        // icon.
        var tone = MoraleTone(morale);
        var mood = ByName(e, "jm-tcd-mood");
        SetIcon(mood, "scaling-icons-morale-happiness-",
            "scaling-icons-morale-happiness-" + (tone == "good" ? "5" : tone == "low" ? "1" : "3")
                                              + "-size-small-16px-filled-false");
        foreach (var t in new[] { "good", "mid", "low" })
            mood.EnableInClassList("jm-tcd--" + t, t == tone);
        mood.style.visibility = tone.Length > 0 ? Visibility.Visible : Visibility.Hidden;

        Stars(c);
        // Roles runs after Look, so the pill borders take the metal of the tier just painted.
        Roles(c, mode);

        var swapText = ByName(e, "jm-tcd-swap-text").TryCast<Label>();
        const string swapText_de = "Auswechseln";
        const string swapText_en = "Swap";
        var want = Loc.T(swapText_de, swapText_en);
        if (swapText.text != want) swapText.text = want;

        // One log line per combination of which values were present, for as long as fewer than 60
        // keys are logged.
        if (Logged.Count < 60)
        {
            var sig = "data:" + (number.Length > 0) + (flag > 0) + (morale.Length > 0)
                      + (cond.Length > 0) + chosen.HasValue + c.RoleButtons.Count;
            if (Logged.Add(sig))
                Plugin.Logger.LogInfo(
                    $"Tactics card {name}: tier {look.Tier} ({(chosen != null ? "profile card" : "from FM's career numbers")}), tone {look.Tone}, foils [{string.Join(",", look.Foils)}], " +
                    $"Number '{number}', nation {flag}, mood '{morale}', condition '{cond}', roles {c.RoleButtons.Count} ({mode}).");
        }
    }

    /// <summary>
    /// Writes display only when it differs, or when the current style is not an inline value. A
    /// refreshed card thus causes no restyle.
    /// </summary>
    private static void Show(VisualElement e, bool on)
    {
        if (e == null) return;
        var d = on ? DisplayStyle.Flex : DisplayStyle.None;
        if (e.style.display.value != d || e.style.display.keyword != StyleKeyword.Undefined)
            e.style.display = d;
    }

    /// <summary>
    /// Picks the photo from a face pack first, then from an image the game shows for the player.
    /// Next come the face cache and the table row. With none of these, the player is queued for
    /// Preload. The image is then sized by its source and aspect ratio.
    /// </summary>
    private static void Photo(Card c)
    {
        var im = ByName(c.El, "jm-tcd-im");
        var id = new string((Value(c.Face, "position.Player.UniqueId") ?? "").Where(char.IsDigit).ToArray());
        Texture2D pack = id.Length > 0 ? GraphicsIndex.Face(id) : null;
        Texture tex = pack;
        Sprite sprite = null;
        if (tex == null)
        {
            // FM's own picture of the player, outside the plugin's own lists.
            var img = Tree.FindOutside(c.Face, x =>
            {
                // The probe elements and the plugin's own face image are skipped; any other Image
                // with a texture or a sprite counts.
                if (x.name == "jm-probe") return false;
                var i = x.TryCast<Image>();
                return i != null && x.name != "jm-face-file" && (i.image != null || i.sprite != null);
            }, "jm-tlists", 0)?.TryCast<Image>();
            tex = img?.image;
            sprite = img == null ? null : img.sprite;
            if (tex == null && sprite == null)
            {
                // A face stored earlier, or failing that one taken from the player's table row.
                tex = FaceCache.Find(id, c.Name) ?? RowFace(id, c.Name);
                NoFace(c, id, tex != null);
                // A player still without a face is queued for Preload, keyed by digit id.
                if (tex == null && id.Length > 0) Faceless[id] = c.Name;
                if (tex == null && id.Length > 0)
                {
                    var face = c.Face;
                    // The id is also offered to NewgenFaces together with a reader for the
                    // player's appearance binding, which is evaluated later against this face
                    // element.
                    NewgenFaces.Offer(id, c.Name, () =>
                    {
                        var remap = Tree.Find(face, x => x.ClassListContains("jm-face__remap"), 0)
                            ?.TryCast<BindingRemapper>();
                        return BindList.WatchValue(face, remap, "person.NewgenAppearanceDescription");
                    });
                }
            }
        }

        // Drawn pack faces and other pack faces each have their own sizing, and `own` covers every
        // image not from the pack.
        var drawn = pack != null && GraphicsIndex.IsDrawnFace(id);
        var own = pack == null;
        var bg = im.style.backgroundImage.value;
        float w = 0f, h = 0f;
        var t2 = tex as Texture2D;
        // When a plain cast yields no Texture2D, TryCast is tried as well.
        if (t2 is null && tex != null) t2 = tex.TryCast<Texture2D>();
        if (t2 is not null)
        {
            if (bg.texture != t2) im.style.backgroundImage = new StyleBackground(t2);
            w = t2.width;
            h = t2.height;
        }
        else if (tex != null && tex.TryCast<RenderTexture>() is { } rt)
        {
            if (bg.renderTexture != rt)
                im.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(rt));
            w = rt.width;
            h = rt.height;
        }
        else if (sprite != null)
        {
            if (bg.sprite != sprite)
                im.style.backgroundImage = new StyleBackground(Background.FromSprite(sprite));
            w = sprite.rect.width;
            h = sprite.rect.height;
        }
        else if (bg.texture != null || bg.sprite != null || bg.renderTexture != null)
        {
            im.style.backgroundImage = StyleKeyword.None;
        }

        // An unknown size counts as square.
        var ratio = w > 1f && h > 1f ? h / w : 1f;
        float width, height, left, top;
        // Drawn pack faces are 204 wide, centred on 170 and raised by a tenth of their overhang. A
        // square one gives height 204, left −17 and top (128 − 204) × 0.1 = −7.6.
        if (drawn)
        {
            width = 204.00002f;
            height = width * ratio;
            left = (170f - width) / 2f;
            top = (128f - height) * 0.1f;
        }
        else if (own)
        {
            // Images not from the pack fit inside 170 × 128, bottom-aligned. A 200 × 100 image has
            // ratio 0.5, so it would be 256 wide at height 128; it is capped at width 170 and
            // height 85, giving left 0 and top 43.
            height = 128f;
            width = height / ratio;
            if (width > 170f)
            {
                width = 170f;
                height = width * ratio;
            }
            left = (170f - width) / 2f;
            top = 128f - height;
        }
        else
        {
            // Other pack faces are 140.8 high and at least 119 wide. A square one gives left 14.6
            // and top −(140.8 − 128) × 0.15 = −1.92.
            height = 140.8f;
            width = height / ratio;
            if (width < 119f)
            {
                width = 119f;
                height = width * ratio;
            }
            left = (170f - width) / 2f;
            top = -(height - 128f) * 0.15f;
        }
        // Sizes are rewritten only when they are off by more than 0.3, so rounding noise causes no
        // restyle.
        if (Math.Abs(im.style.width.value.value - width) > 0.3f) im.style.width = width;
        if (Math.Abs(im.style.height.value.value - height) > 0.3f) im.style.height = height;
        if (Math.Abs(im.style.left.value.value - left) > 0.3f) im.style.left = left;
        if (Math.Abs(im.style.top.value.value - top) > 0.3f) im.style.top = top;
        PhotoLog(c, id, pack != null ? "facepack" : tex != null ? "FM image" : sprite != null ? "FM sprite" : "none", w, h, im);
    }

    /// <summary>
    /// Looks in the player's table row for a visible person image with a texture. The image is
    /// stored in the face cache under "table" and read back from it, so the cached copy is what the
    /// card uses.
    /// </summary>
    private static Texture RowFace(string id, string name)
    {
        var row = TacticsPage.RowFace(id);
        if (row == null) return null;
        var img = Tree.FindOutside(row, v =>
        {
            if (v.name is not ("PersonImage" or "DBSummaryPersonImage"))
                return false;
            return Shown.Visible(v) && v.TryCast<Image>()?.image != null;
        }, "jm-tlists", 0);
        var pic = img == null ? null : Shown.Pic(img, 0);
        if (pic?.Texture == null) return null;
        FaceCache.Store(id, name, pic, "table");
        return FaceCache.Find(id, name);
    }

    /// <summary>
    /// Logs why a card has no face, once per id, name and outcome, and no more once the set holds
    /// over 80 keys.
    /// </summary>
    private static void NoFace(Card c, string id, bool kept)
    {
        if (NoFaceLogged.Count > 80 || !NoFaceLogged.Add(id + c.Name + kept)) return;
        var pic = ByName(c.Face, "PersonPicture");
        string State(VisualElement e) => e == null ? "missing" : Shown.Visible(e) ? "visible" : "hidden";
        var detail = pic != null
            ? $"PersonPicture {pic.hierarchy.childCount} children, hasImage {State(ByName(pic, "hasImage"))}, DisabledImage {State(ByName(pic, "DisabledImage"))}"
            : "no PersonPicture";
        Plugin.Logger.LogInfo(
            $"Tactics card {c.Name} ({id}): FM shows no image – {(kept ? "FM's face from popup/profile shown" : "no FM face remembered yet (hover the player once)")}; {detail}.");
    }

    private static void PhotoLog(Card c, string id, string source, float w, float h, VisualElement im)
    {
        // Once per player and source, so a photo that changes its source shows up again.
        if (PhotoLogged.Count > 120 || !PhotoLogged.Add(id + c.Name + source)) return;
        Plugin.Logger.LogInfo(
            $"Tactics card {c.Name} ({id}): photo from {source} {w:0}×{h:0}, drawn {im.style.width.value.value:0}×{im.style.height.value.value:0} at {im.style.left.value.value:0},{im.style.top.value.value:0}.");
    }

    /// <summary>
    /// Copies the game's star classes onto the card's five stars. Only classes with the ability or
    /// star-rating prefixes are synced, so classes of the card's own stay. The row is hidden when
    /// the game shows no stars or the setting is off.
    /// </summary>
    private static void Stars(Card c)
    {
        var row = ByName(c.El, "jm-tcd-stars");
        var fm = ByClass(c.Root, "fm-star-rating-container");
        var on = fm != null && fm.hierarchy.childCount > 0 && ShowStars;
        Show(row, on);
        if (!on) return;
        for (var i = 0; i < row.hierarchy.childCount; i++)
        {
            var star = row.hierarchy[i];
            var src = i < fm.hierarchy.childCount ? fm.hierarchy[i] : null;
            var want = src == null
                ? new List<string>()
                : Classes(src).Where(x => x.StartsWith("ability-") || x.StartsWith("fm-star-rating-star")).ToList();
            foreach (var old in Classes(star))
                if ((old.StartsWith("ability-") || old.StartsWith("fm-star-rating-star")) && !want.Contains(old))
                    star.RemoveFromClassList(old);
            foreach (var cls in want)
                if (!star.ClassListContains(cls)) star.AddToClassList(cls);
            Show(star, src != null);
        }
    }

    /// <summary>
    /// Collects the visible, labelled role buttons of the game's pitch-position element and shows
    /// one pill per button. Each pill's click presses that button.
    /// </summary>
    private static void Roles(Card c, string mode)
    {
        var box = ByName(c.El, "jm-tcd-roles");
        var position = Tree.FindOutside(c.Root, x => TypeName(x) == "FMPitchPosition", "jm-face", 0);
        var buttons = position != null ? All(position, x => x.name == "RoleButton") : new List<VisualElement>();
        c.RoleButtons.Clear();
        var roles = new List<(string Text, bool Ip, VisualElement Button)>();
        foreach (var b in buttons)
        {
            if (b.resolvedStyle.display == DisplayStyle.None) continue;
            var text = Bind.Plain(Tree.Text(ByName(b, "text"))) ?? "";
            if (text.Length == 0) continue;
            // A button under an "IP" ancestor counts as in possession and one under "OOP" as out
            // of it. A button under neither follows the phase: out of possession only in "oop".
            var ip = Ancestor(b, position, "IP") || !Ancestor(b, position, "OOP") && mode != "oop";
            roles.Add((text, ip, b));
            c.RoleButtons.Add(b);
        }
        Show(box, ShowRoles && roles.Count > 0);
        if (!ShowRoles) return;
        box.EnableInClassList("jm-tcd__roles--one", roles.Count == 1);
        // Pills are created as needed but never removed; the ones beyond the current count are
        // hidden below.
        while (box.hierarchy.childCount < roles.Count)
        {
            var pill = El("jm-tcd-role", "jm-tcd__rp");
            pill.Add(El("jm-tcd-role-ic", "jm-tcd__rp-ic"));
            pill.Add(Text("jm-tcd-role-text", "jm-tcd__rp-text"));
            box.Add(pill);
        }
        for (var i = 0; i < box.hierarchy.childCount; i++)
        {
            var pill = box.hierarchy[i];
            Show(pill, i < roles.Count);
            if (i >= roles.Count) continue;
            var (text, ip, button) = roles[i];
            var label = ByName(pill, "jm-tcd-role-text").TryCast<Label>();
            if (label.text != text) label.text = text;
            pill.EnableInClassList("jm-tcd__rp--ip", ip);
            pill.EnableInClassList("jm-tcd__rp--oop", !ip);
            SetIcon(ByName(pill, "jm-tcd-role-ic"), "game-concepts-",
                ip ? "game-concepts-in-possession_small" : "game-concepts-out-of-possession_small");
            Border(pill, c.Metal);
            var target = button;
            var what = text;
            // A click on the pill presses FM's own role button.
            Hover.OnClick(pill, () =>
            {
                // Pressed only while the game's button is still on a panel, since the pill can
                // outlive a rebuilt tile.
                var fmButton = target?.TryCast<SIButton>();
                if (fmButton == null || target.panel == null) return;
                fmButton.SimulateButtonClick(false);
                if (Logged.Add("role"))
                    Plugin.Logger.LogInfo($"Tactics: role '{what}' on the card – FM's role button pressed.");
            });
        }
    }

    /// <summary>
    /// Depth-first search of the whole subtree, 40 levels deep at most, collecting every match in
    /// document order.
    /// </summary>
    private static List<VisualElement> All(VisualElement root, Func<VisualElement, bool> match)
    {
        var list = new List<VisualElement>();
        void Walk(VisualElement e, int depth)
        {
            if (e == null || depth > 40) return;
            if (match(e)) list.Add(e);
            for (var i = 0; i < e.hierarchy.childCount; i++)
                Walk(e.hierarchy[i], depth + 1);
        }
        Walk(root, 0);
        return list;
    }

    // Whether an ancestor of e below stop carries the name.
    private static bool Ancestor(VisualElement e, VisualElement stop, string name)
    {
        // When stop is not an ancestor of e, the walk goes on to the root.
        for (var p = e.hierarchy.parent; p != null && p.Pointer != stop.Pointer; p = p.hierarchy.parent)
            if (p.name == name) return true;
        return false;
    }

    /// <summary>
    /// True only for "true" in any letter case, after unwrapping and trimming.
    /// </summary>
    private static bool IsTrue(string v) =>
        string.Equals((Bind.Plain(v) ?? "").Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the heart icon, the minutes label, the fitness bar and the tooltip. Match sharpness
    /// and fatigue come from the player's table-row icons first and from the bound text second.
    /// Advised minutes come from three bound paths in turn, then from the condition comment.
    /// </summary>
    private static void Fitness(Card c, VisualElement E, string cond, string name)
    {
        var fr = new string((Value(c.Face, "position.Player.UniqueId") ?? "")
            .Where(char.IsDigit).ToArray());
        var level = ConditionLevel(cond);
        var injured = IsTrue(Value(c.Face, "position.Player.IsInjured"));
        var light = injured
                    && IsTrue(Value(c.Face, "position.Player.IsLightInjury"));

        var sharp = Bind.Plain(Value(c.Face, "position.Player.SharpnessStatusDescription"))?.Trim() ?? "";
        var match = 0;
        // The table's sharpness icon class carries the step as one digit, e.g. "...sharpness-5"
        // gives 5. Without the icon, the description text is parsed.
        var icon = TacticsPage.RowIcon(fr, "scaling-icons-sharpness-sharpness-");
        if (icon != null)
        {
            var mm = Regex.Match(icon, @"sharpness-sharpness-(\d)");
            if (mm.Success) match = int.Parse(mm.Groups[1].Value);
        }
        if (match == 0) match = SharpnessLevel(sharp);

        var fat = -1;
        var fatIcon = TacticsPage.RowIcon(fr, "game-concepts-fatigue-");
        // Each step's prefix, followed by "_", is tested, so the icon maps onto the index of its
        // step in FatigueSteps.
        if (fatIcon != null)
            for (var i = 0; i < FatigueSteps.Length; i++)
                if (fatIcon.StartsWith("game-concepts-fatigue-" + FatigueSteps[i] + "_", StringComparison.Ordinal)) fat = i;
        var fatWord = Bind.Plain(Value(c.Face, "position.Player.Fatigue"))?.Trim() ?? "";
        if (fat < 0) fat = FatigueLevel(fatWord);

        // FM's advice on how long the player should play at most in the next match.
        var advisedMinutes = 0;
        var advisedPath = "";
        // The first path holding a number of one to three digits between 1 and 89 wins. The number
        // is read from its digits only.
        foreach (var candidate in new[]
        {
            "position.Player.MinutesRecommendedForNextMatch",
            "position.Player.InjuryReturnMinutesRecommendedForNextMatch",
            "position.Player.currentinjury.MinutesRecommendedForNextMatch"
        })
        {
            var raw = new string((Bind.Plain(Value(c.Face, candidate)) ?? "")
                .Where(char.IsDigit).ToArray());
            if (raw.Length > 0 && raw.Length <= 3
                && int.TryParse(raw, out var m) && m > 0 && m < 90)
            {
                advisedMinutes = m;
                advisedPath = candidate;
                break;
            }
        }
        // And failing that, FM's own comment about the minutes:
        var comment = Bind.Plain(Value(c.Face,
            "position.Player.ConditionCommentTypeString"))?.Trim() ?? "";
        // Otherwise a two-digit minute count in the comment is taken, but only if the comment also
        // has a limiting word in English or German.
        if (advisedMinutes == 0)
        {
            var cm = Regex.Match(comment.ToLowerInvariant(),
                @"(\d{2})\s*(min|minutes|minuten)");
            if (cm.Success && Regex.IsMatch(comment.ToLowerInvariant(),
                "recommend|limit|max|no more|höchstens|empfohlen|maximal|begrenz")
                && int.TryParse(cm.Groups[1].Value, out var mm2) && mm2 > 0 && mm2 < 90)
            {
                advisedMinutes = mm2;
                advisedPath = "ConditionCommentTypeString";
            }
        }

        string icon2, tone;
        // Precedence: injury, then advised minutes, then a fatigue step of 2 or more, then plain
        // condition.
        if (injured)
        {
            icon2 = light
                ? "scaling-icons-condition-level-slightly-injured-size-small-16px"
                : "scaling-icons-condition-level-injured-size-small-16px";
            tone = light ? "mid" : "low";
        }
        else if (advisedMinutes > 0)
        {
            // With advised minutes the fatigue icon is at least step 2. An unknown fatigue (-1)
            // clamps to 2, "becoming-fatigued".
            icon2 = "game-concepts-fatigue-" + FatigueSteps[Math.Clamp(fat, 2, 4)] + "_small";
            tone = "mid";
        }
        else if (fat >= 2)
        {
            icon2 = "game-concepts-fatigue-" + FatigueSteps[fat] + "_small";
            tone = fat >= 3 ? "low" : "mid";
        }
        else
        {
            // The condition percentage picks an icon step, e.g. 88 gives step 4 and the good tone,
            // and 60 gives step 2 and the low tone.
            var step = level >= 95 ? 5 : level >= 85 ? 4 : level >= 70 ? 3 : level >= 55 ? 2 : 1;
            icon2 = $"scaling-icons-condition-level-{step}-size-small-16px";
            tone = level >= 85 ? "good" : level >= 70 ? "mid" : "low";
        }
        var heart = ByName(E, "jm-tcd-heart");
        if (!heart.ClassListContains(icon2))
        {
            foreach (var old in Classes(heart))
                if (old.StartsWith("scaling-icons-condition-level-")
                    || old.StartsWith("game-concepts-fatigue-")) heart.RemoveFromClassList(old);
            heart.AddToClassList(icon2);
        }
        foreach (var t in new[] { "good", "mid", "low" })
            heart.EnableInClassList("jm-tcd--" + t, t == tone);
        // The advised minutes beside the heart.
        var mins = ByName(heart, "jm-tcd-mins")?.TryCast<Label>();
        if (mins == null)
        {
            mins = new Label { name = "jm-tcd-mins", pickingMode = PickingMode.Ignore };
            mins.AddToClassList("jm-tcd__mins");
            heart.Add(mins);
        }
        // Minutes show as "60'" beside the heart, but not for an injured player.
        var show = advisedMinutes > 0 && !injured ? advisedMinutes + "'" : "";
        if (mins.text != show) mins.text = show;
        mins.style.display = show.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;

        // The fitness bar from the match sharpness, falling back to the condition.
        var value = match > 0
            ? (int)Math.Round(match * 100f / 7f)
            : level;
        // Sharpness 5 of 7 gives a bar of round(500 / 7) = 71 % in the mid band. Without
        // sharpness, the condition percentage and its 85/70 bands are used.
        var band = match > 0
            ? (match >= 6 ? "good" : match >= 4 ? "mid" : "low")
            : (level >= 85 ? "good" : level >= 70 ? "mid" : "low");
        var fill = ByName(E, "jm-tcd-barfill");
        // At least 4 % wide, so an empty bar still shows a sliver.
        fill.style.width = new Length(Math.Max(value, 4), LengthUnit.Percent);
        foreach (var t in new[] { "good", "mid", "low" })
            fill.EnableInClassList("jm-tcd__barfill--" + t, t == band);
        var block = ByName(E, "jm-tcd-fitw");
        // The whole block hides when neither condition nor sharpness is known.
        block.style.visibility = level > 0 || match > 0 ? Visibility.Visible : Visibility.Hidden;
        var parts = new List<string>();
        if (injured)
            parts.Add(light
                ? Loc.T("Leicht verletzt", "Slightly injured")
                : Loc.T("Verletzt", "Injured"));

        if (advisedMinutes > 0)
            parts.Add(Loc.T($"Empfehlung: höchstens {advisedMinutes} Minuten",
                $"Advice: at most {advisedMinutes} minutes"));
        if (cond.Length > 0) parts.Add(Loc.T("Kondition: ", "Condition: ") + Bind.Plain(cond));
        if (comment.Length > 0 && !string.Equals(comment, Bind.Plain(cond),
                StringComparison.OrdinalIgnoreCase))
            parts.Add(comment);
        if (fat >= 0) parts.Add(Loc.T("Ermüdung: ", "Fatigue: ") + FatigueWord(fat));
        if (match > 0)
            parts.Add(Loc.T("Spielpraxis: ",
                    "Match sharpness: ")
                + (sharp.Length > 0 ? sharp : match + "/7")
                + Loc.T(" (Balken)", " (bar)"));

        // The tooltip is rewritten only when its text changes.
        var tip = string.Join("\n", parts);
        if (block.tooltip != tip) block.tooltip = tip;

        // The fitness log repeats only when sharpness, fatigue, minutes or injury change, up to
        // 160 logged keys.
        var sig = $"{name}|{match}|{fat}|{advisedMinutes}|{injured}";
        if (Logged.Count < 160 && Logged.Add("fit:" + sig))
            Plugin.Logger.LogInfo(
                $"Tactics card {name}: fitness – condition '{cond}', match sharpness {match}/7 " +
                $"(table {icon ?? "–"}, text '{sharp}'), Fatigue {fat} (table {fatIcon ?? "–"}, text '{fatWord}'), minutes {advisedMinutes} ({(advisedPath.Length > 0 ? advisedPath : "not given")}), " +
                $"Comment '{comment}', load '{Bind.Plain(Value(c.Face, "position.Player.MatchLoadDescription"))}'" +
                $", minutes probes [{string.Join(", ", new[] { "MinutesRecommendedForNextMatch", "InjuryReturnMinutesRecommendedForNextMatch", "currentinjury.MinutesRecommendedForNextMatch" }.Select(x => x + "='" + Value(c.Face, "position.Player." + x) + "'"))}].");
    }

    // 0..7, from FM's match sharpness wording or a number.
    internal static int SharpnessLevel(string text)
    {
        var t = (text ?? "").ToLowerInvariant();
        if (t.Length == 0) return 0;
        var m = Regex.Match(t, @"\d+");
        // A number above 7 is read as a percentage: 80 gives round(5.6) = 6, and 5 % clamps up to
        // 1. Numbers up to 7 are taken as they are, with 0 raised to 1.
        if (m.Success && int.TryParse(m.Value, out var raw))
            return raw > 7 ? Math.Clamp((int)Math.Round(raw / 100f * 7f), 1, 7) : Math.Max(1, raw);
        if (t.Contains("peak") || t.Contains("match fit") || t.Contains("spielfit") || t.Contains("topform")) return 7;
        if (t.Contains("maintain") || t.Contains("halten") || t.Contains("erhalt")) return 6;
        if (t.Contains("gaining") || t.Contains("building") || t.Contains("improv") || t.Contains("aufbau") || t.Contains("steigend")) return 4;
        if (t.Contains("losing") || t.Contains("declin") || t.Contains("sinkend") || t.Contains("verliert")) return 3;
        if (t.Contains("lacking") || t.Contains("rusty") || t.Contains("mangel") || t.Contains("fehlt") || t.Contains("no ")) return 2;
        return 0;
    }

    // FM's fatigue as a step 0..4 (a raw number is 0..1000), or -1 when unknown.
    private static int FatigueLevel(string text)
    {
        var t = (text ?? "").ToLowerInvariant();
        if (t.Length == 0) return -1;
        // A raw number of 720 gives step 3, and 299 gives 0.
        if (int.TryParse(t.Trim(), out var raw))
            return raw >= 850 ? 4 : raw >= 700 ? 3 : raw >= 500 ? 2 : raw >= 300 ? 1 : 0;
        if (t.Contains("exhaust") || t.Contains("erschöpft")) return 4;
        if (t.Contains("becoming") || t.Contains("wird müde") || t.Contains("leicht ermüdet")) return 2;
        if (t.Contains("fatigued") || t.Contains("tired") || t.Contains("müde") || t.Contains("ermüdet")) return 3;
        if (t.Contains("little") || t.Contains("low") || t.Contains("wenig") || t.Contains("gering")) return 1;
        if (t.Contains("fresh") || t.Contains("frisch") || t.Contains("none") || t.Contains("keine")) return 0;
        return -1;
    }

    /// <summary>
    /// Any step from 4 up reads as exhausted. Callers only pass steps 0 and above.
    /// </summary>
    private static string FatigueWord(int step) => step switch
    {
        0 => Loc.T("frisch", "fresh"),
        1 => Loc.T("kaum müde", "very little"),
        2 => Loc.T("wird müde", "becoming fatigued"),
        3 => Loc.T("müde", "fatigued"),
        _ => Loc.T("erschöpft", "exhausted"),
    };

    /// <summary>
    /// Does nothing when the class is already present. Otherwise every class with the prefix is
    /// removed before the new one is added, so only one icon class remains.
    /// </summary>
    private static void SetIcon(VisualElement e, string prefix, string cls)
    {
        if (e == null || e.ClassListContains(cls)) return;
        foreach (var old in Classes(e))
            if (old.StartsWith(prefix)) e.RemoveFromClassList(old);
        e.AddToClassList(cls);
    }

    // Feet shaded by how strong they are, on FM's 0..20 value scale.
    private static void Foot(VisualElement e, string word, string value)
    {
        if (e == null) return;
        var v = FootValue(word, value);
        // The value class is built from at least 1, so a foot with value 0 still gets a class
        // while it is hidden.
        var cls = ProfileLayout.ValueClass(Math.Max(v, 1));
        foreach (var old in Classes(e))
            if (old.StartsWith("jm-v--") && old != cls) e.RemoveFromClassList(old);
        if (!e.ClassListContains(cls)) e.AddToClassList(cls);
        e.style.visibility = v > 0 ? Visibility.Visible : Visibility.Hidden;
    }

    // Words first (English and German), the bare number as a fallback.
    internal static int FootValue(string word, string value)
    {
        var w = (Bind.Plain(word) ?? "").ToLowerInvariant();
        // Checked in order, so "very strong" and "fairly strong" are caught before plain "strong",
        // and "very weak" before "weak".
        if (w.Contains("very strong") || w.Contains("sehr stark")) return 20;
        if (w.Contains("fairly strong") || w.Contains("ziemlich stark") || w.Contains("recht stark")) return 13;
        if (w.Contains("strong") || w.Contains("stark")) return 17;
        if (w.Contains("reasonable") || w.Contains("ordentlich") || w.Contains("passabel") || w.Contains("mittel")) return 10;
        if (w.Contains("very weak") || w.Contains("sehr schwach")) return 3;
        if (w.Contains("weak") || w.Contains("schwach")) return 7;
        var m = Regex.Match(value ?? "", @"\d+");
        // A bare number above 6 is taken on the 0..20 scale and capped at 20. Numbers 1..6 are
        // scaled up, e.g. 4 gives round(13.3) = 13 and 6 gives 20.
        if (m.Success && int.TryParse(m.Value, out var n) && n > 0)
            return n > 6 ? Math.Min(n, 20) : (int)Math.Round(n * 20f / 6f);
        return 0;
    }

    // The card's look when its player carries no profile card, from FM's career numbers.
    private static (int Tier, List<string> Foils) QuickLook(Card c)
    {
        string V(string u) => Bind.Plain(Value(c.Face, "position.Player." + u)) ?? "";
        int I(string s)
        {
            // Thousands separators are stripped before the first digits are taken, so "1,234" and
            // "1.234" both read as 1234.
            var m = Regex.Match(V(s).Replace(",", "").Replace(".", ""), @"\d+");
            return m.Success && int.TryParse(m.Value, out var v) ? v : 0;
        }

        var pos = V("BestPositionShortString");
        var kp = pos.Trim().ToUpperInvariant();
        // "TW" is also accepted as the keeper prefix.
        var isGk = kp.StartsWith("GK") || kp.StartsWith("TW");

        // The larger of the club and league counts is used.
        var apps = Math.Max(I("TotalCareerClubAppearances"),
            I("TotalCareerLeagueAppearances"));
        var goals = Math.Max(I("TotalCareerClubGoals"),
            I("TotalCareerLeagueGoals"));
        var sheets = I("TotalCareerLeagueCleanSheets");
        var assists = I("TotalCareerLeagueAssists");
        var potm = I("TotalCareerLeaguePlayerOfTheMatchAwards");
        var clubs = I("PlayerCareerClubCount");

        var fmMilestones = PageMemory.KeysOf(c.Name);
        var fmMilestonesList =
            PageMemory.MilestonesOf(fmMilestones)?.ToList();
        var fmBadge = V("CareerMilestonesSummary.MostSignificantMilestoneString").Trim();
        // Without remembered milestones, the game's most significant one stands in, with an empty
        // part after the "|".
        if (fmMilestonesList == null || fmMilestonesList.Count == 0)
        {
            // Without remembered milestones FM's most significant one stands in.
            if (fmBadge.Length > 0)
                fmMilestonesList = new List<string> { fmBadge + "|" };
        }
        // The memo key covers every input to Career.Quick, so a changed number gives a fresh
        // reading and an unchanged player is not worked out again.
        var sig = V("UniqueId") + "|" + pos + "|" + apps + "|" + goals + "|"
                  + sheets + "|" + assists + "|" + potm + "|" + clubs + "|"
                  + (fmMilestonesList?.Count ?? 0) + fmBadge;
        if (QuickLooks.TryGetValue(sig, out var memo)) return memo;
        var q = Career.Quick(apps, goals, sheets, isGk, assists, potm, clubs, pos,
                             Plugin.German, fmMilestonesList, fmMilestones);
        if (apps > 0 && Logged.Count < 90 && Logged.Add("quick" + c.Name))
            Plugin.Logger.LogInfo(
                $"Tactics card {c.Name} without profile: apps {apps} (league {I("TotalCareerLeagueAppearances")}), goals {goals}, assists {assists}, POTM {potm}, " +
                $"Clubs {clubs}, milestones {fmMilestonesList?.Count ?? 0} ('{fmBadge}') → tier {q.Tier}.");
        memo = (Math.Clamp(q.Tier, 0, 4), q.Foils.ToList());
        // The memo is emptied once it holds more than 400 entries.
        if (QuickLooks.Count > 400) QuickLooks.Clear();
        QuickLooks[sig] = memo;
        return memo;
    }

    /// <summary>
    /// Paints the tier's frame, shadow, stock, ornaments, ring borders and band, plus the foil
    /// effects, from CardParts and CardFoils. The tier decides the extras: the inner panel from 2,
    /// corners from 3, the crown at 4.
    /// </summary>
    private static void Look(Card c, int tier, string tone, List<string> foils, string strikeChoice)
    {
        var strike = CardFoils.StrikeColour(tier, strikeChoice);
        var key = tier + "|" + tone + "|" + string.Join(",", foils) + "|" + strike;
        // Tier, tone, foils and strike colour together are the look's key; an unchanged key skips
        // the whole repaint.
        if (c.LookKey == key) return;
        c.LookKey = key;
        c.Tier = tier;
        var name = CardParts.Tiers[tier];
        var metal = CardParts.Metal(name);
        var tones = CardParts.Tone(tone);
        var pad = CardParts.Pad(name);
        var e = c.El;
        e.style.paddingLeft = e.style.paddingRight = e.style.paddingTop = e.style.paddingBottom = (float)pad;
        PlayerCard.Background(ByName(e, "jm-tcd-frm"), CardFoils.Frame(foils, strike) ?? CardParts.Tex("frame-" + name), 34);
        var shadow = ByName(e, "jm-tcd-sh");
        PlayerCard.Background(shadow, CardFoils.Shadow(foils, strike) ?? CardParts.Tex("shadow-" + name), 108);
        PlayerCard.Background(ByName(e, "jm-tcd-in"), CardParts.Tex("stock-" + tone + "-" + name), 28);
        var guil = ByName(e, "jm-tcd-guil");
        // The inner panel piece exists only from tier 2 and is drawn at half its texture height.
        var guilTex = tier >= 2 ? CardParts.Tex("guil-" + tone + "-" + name) : null;
        PlayerCard.Background(guil, guilTex, 0);
        if (guilTex != null) guil.style.height = guilTex.height / 2f;
        Show(guil, guilTex != null);
        CardFoils.Fill(ByName(e, "jm-tcd-fx"), ByName(e, "jm-tcd-over"), shadow, tone, foils, strike);
        // Gloss is added when more than one foil is shown; "critical" adds the moving edge, and
        // "flash" the beam.
        PlayerCard.Background(ByName(e, "jm-tcd-gloss"), foils.Count > 1 ? CardParts.Tex("gloss") : null, 0);
        var edge = ByName(e, "jm-tcd-edge");
        PlayerCard.Background(edge, foils.Contains("critical") ? CardParts.Tex("edge-critical") : null, 116);
        if (foils.Contains("critical")) FoilMotion.AddEdge(edge);
        var beam = ByName(e, "jm-tcd-beam");
        PlayerCard.Background(beam, foils.Contains("flash") ? CardParts.Tex("beam") : null, 0);
        Show(beam, foils.Contains("flash"));
        var corners = tier >= 3;
        foreach (var corner in new[] { "tl", "tr", "bl", "br" })
        {
            var ce = ByName(e, "jm-tcd-corner-" + corner);
            PlayerCard.Background(ce, corners ? CardParts.Tex("corner-" + name + "-" + corner) : null, 0);
            Show(ce, corners);
        }
        var crown = ByName(e, "jm-tcd-crown");
        PlayerCard.Background(crown, tier == 4 ? CardParts.Tex("crown") : null, 0);
        Show(crown, tier == 4);
        foreach (var orn in new[] { "jm-tcd-orn-top", "jm-tcd-orn-bottom" })
            ByName(e, orn).style.backgroundColor = metal.Item1;
        Border(ByName(e, "jm-tcd-r1"), metal.Item1);
        // The middle ring takes the tone's colour for this tier, or black when the tone has none.
        Border(ByName(e, "jm-tcd-r2"), tones.Item4.TryGetValue(name, out var ring) ? ring : Color.black);
        Border(ByName(e, "jm-tcd-r3"), tones.Item3);
        ByName(e, "jm-tcd-st").style.borderBottomColor = tones.Item3;
        var band = ByName(e, "jm-tcd-band");
        PlayerCard.Background(band, CardFoils.Band(foils)?.Item1 ?? CardParts.Tex("band-" + name), 0);
        ByName(e, "jm-tcd-nr").style.color = tones.Item1;
        // Stored for the role pills painted afterwards in Fill.
        c.Metal = metal.Item1;
    }

    private static void Border(VisualElement e, Color c)
    {
        if (e == null) return;
        e.style.borderLeftColor = e.style.borderRightColor = e.style.borderBottomColor = e.style.borderTopColor = c;
    }

    /// <summary>
    /// Queries the whole panel for buttons named OOP, IP, both and overview, in that order. The
    /// first active one of SIButton type gives the phase; with none active, the result is "".
    /// </summary>
    private static string ActiveMode(VisualElement any)
    {
        var tree = any.panel?.visualTree;
        if (tree == null) return "";
        foreach (var mode in new[] { "OOP", "IP", "both", "overview" })
            foreach (var b in tree.Query(mode, (string)null).Build().ToList())
                if (b.ClassListContains("buttongroup__button--active") && TypeName(b) == "SIButton")
                    return mode;
        return "";
    }

    /// <summary>
    /// The static pitch is always "combined". An active OOP gives "oop", and any other value except
    /// "both" gives "ip".
    /// </summary>
    private static string ModeOf(VisualElement pitch, string active)
    {
        if (pitch.name == "static-pitch-expanded") return "combined";
        if (active == "OOP") return "oop";
        if (active != "both") return "ip";
        // With both phases shown, the pitches shown side by side are looked for under the
        // width-setter ancestor, or under the pitch's grandparent.
        VisualElement setter = null;
        for (var p = pitch.hierarchy.parent; p != null; p = p.hierarchy.parent)
            if (p.name == "PitchesWidthStyleSetter")
            {
                setter = p;
                break;
            }
        var scope = setter ?? pitch.hierarchy.parent?.hierarchy.parent;
        if (scope == null) return "ip";
        var shown = new List<VisualElement>();
        foreach (var p in scope.Query("interactable-pitch-expanded", (string)null).Build().ToList())
            if (p.resolvedStyle.display != DisplayStyle.None && p.layout.width > 1f)
                shown.Add(p);
        // With both phases shown, the right-hand pitch is out of possession.
        return shown.Count > 1 && shown.OrderBy(x => x.worldBound.x).Last().Pointer == pitch.Pointer
            ? "oop"
            : "ip";
    }

    internal static string ValueOf(VisualElement face, string path) => Value(face, path);

    /// <summary>
    /// Null when there is no face or no probe for the path; otherwise the probe's bound value.
    /// </summary>
    private static string Value(VisualElement face, string path)
    {
        if (face == null) return null;
        var probe = PitchFaces.ProbeIn(face, path);
        return probe != null ? Bind.Value(probe) : null;
    }

    /// <summary>
    /// Maps morale wording, English or German, onto "good", "mid" or "low". Empty text gives "",
    /// which hides the mood icon. Any other unrecognised text is "mid", and "okay" is tested before
    /// the low words.
    /// </summary>
    internal static string MoraleTone(string morale)
    {
        var t = (morale ?? "").ToLowerInvariant();
        if (t.Length == 0) return "";
        if (t.Contains("okay") || t == "ok" || t.Contains("mittel") || t.Contains("durchschnitt")) return "mid";
        if (t.Contains("poor") || t.Contains("abysmal") || t.Contains("low") || t.Contains("schlecht") || t.Contains("miserabel") || t.Contains("niedrig")) return "low";
        if (t.Contains("good") || t.Contains("superb") || t.Contains("exceptional") || t.Contains("excellent") || t.Contains("perfect") || t.Contains("gut") || t.Contains("hervorragend") || t.Contains("ausgezeichnet") || t.Contains("überragend") || t.Contains("perfekt")) return "good";
        return "mid";
    }

    /// <summary>
    /// A number wins and is clamped to 1..100, so "0%" reads as 1. Empty text gives 0, and
    /// unrecognised text 75. "very good" and "very low" are tested before the plain words they
    /// contain.
    /// </summary>
    internal static int ConditionLevel(string cond)
    {
        var t = (cond ?? "").ToLowerInvariant();
        var m = Regex.Match(t, @"\d+");
        if (m.Success && int.TryParse(m.Value, out var raw)) return Math.Clamp(raw, 1, 100);
        if (t.Length == 0) return 0;
        if (t.Contains("peak") || t.Contains("spitze") || t.Contains("topform")) return 100;
        if (t.Contains("excellent") || t.Contains("ausgezeichnet") || t.Contains("hervorragend")) return 93;
        if (t.Contains("very good") || t.Contains("sehr gut")) return 87;
        if (t.Contains("very low") || t.Contains("sehr niedrig") || t.Contains("very poor") || t.Contains("sehr schlecht")) return 35;
        if (t.Contains("good") || t.Contains("gut")) return 80;
        if (t.Contains("fair") || t.Contains("okay") || t.Contains("ok") || t.Contains("mittel")) return 70;
        if (t.Contains("low") || t.Contains("poor") || t.Contains("niedrig") || t.Contains("schlecht")) return 55;
        return 75;
    }

    /// <summary>
    /// Arranges one deck. It measures the pitch and the cards, and reuses the remembered layout
    /// when nothing relevant changed. Otherwise it solves a new one with CardArrange, then Try,
    /// then a last resort, and remembers it. Then it writes positions, scales and visible
    /// rectangles, and restacks and recuts the cards.
    /// </summary>
    private static void Place(Deck deck)
    {
        var pitch = deck.Pitch;
        var W = pitch.layout.width;
        var H = pitch.layout.height;
        // Nothing is laid out until the pitch has a real size, both sides at least 100, and the
        // deck has cards.
        if (float.IsNaN(W) || float.IsNaN(H) || W < 100f || H < 100f || deck.Cards.Count == 0) return;
        var world = pitch.worldBound;
        // k is world pixels per layout unit of the pitch, floored at 0.01 so that divisions by it
        // stay finite. A pitch 800 wide in layout and drawn 1200 px wide gives k = 1.5.
        var k = Math.Max(0.01f, world.width / W);
        var h0 = 0f;
        foreach (var c in deck.Cards)
        {
            // Every card is held at least DesignH high, so the measured heights below do not
            // shrink with content.
            if (c.El.style.minHeight.value.value != DesignH) c.El.style.minHeight = DesignH;
            var ch = c.El.layout.height;
            if (!float.IsNaN(ch)) h0 = Math.Max(h0, ch);
        }
        // Cards not yet measured leave the deck for a later pass.
        if (h0 < 100f) return;
        h0 = Math.Max(h0, DesignH);

        // How much of a card stays visible when fanned: down to its name band.
        var first = deck.Cards[0].El;
        var band = ByName(first, "jm-tcd-band");
        // vis is the share of the card's height from its top to the bottom of the name band, plus
        // 2 %. A band ending 200 units down a 336-high card gives 200 / 336 + 0.02 ≈ 0.615.
        // Without a usable measurement, or outside 0.3..1, it is 0.62.
        var vis = first.worldBound.height > 1f && band != null
            ? (band.worldBound.yMax - first.worldBound.y) / first.worldBound.height + 0.02f
            : 0.62f;
        if (float.IsNaN(vis) || vis < 0.3f || vis > 1f) vis = 0.62f;

        var slots = new List<Slot>();
        foreach (var c in deck.Cards)
        {
            // Tiles without a layout yet get no slot, but their cards are still positioned below
            // from their stored centre.
            if (float.IsNaN(c.Root.worldBound.x) || c.Root.layout.width < 1f) continue;
            var at = Anchor(c);
            // The anchor's centre is turned into pitch layout units and rounded to a 4-unit grid,
            // so small jitters do not count as moves. With k = 1.5, a centre 306 px right of the
            // pitch gives 204.
            slots.Add(new Slot
            {
                C = c,
                Tx = (float)Math.Round((at.center.x - world.x) / k / 4f) * 4f,
                Ty = (float)Math.Round((at.center.y - world.y) / k / 4f) * 4f
            });
        }
        if (slots.Count == 0) return;
        // Sorting by spot, then by name, gives the solver and the stored signature a stable card
        // order.
        slots = slots.OrderBy(q => q.Ty).ThenBy(q => q.Tx).ThenBy(q => q.C.Name, StringComparer.Ordinal).ToList();
        // h0 on an 8-unit grid, so 341 becomes 344.
        h0 = (float)Math.Round(h0 / 8f) * 8f;

        Last.TryGetValue(deck.Mode, out var last);
        // Within 12 units of the remembered height, the remembered one is kept, so small measuring
        // changes neither trigger nor alter a layout.
        if (last != null && Math.Abs(last.H0 - h0) <= 12f) h0 = last.H0;
        // A card not laid out yet (S of 0, fresh or reused) takes its player's remembered centre
        // and scale when its spot is within 24 units of the remembered one. The deck then takes
        // the remembered scale and fan as well.
        if (last != null)
            foreach (var q in slots)
                if (q.C.S <= 0f && last.At.TryGetValue(q.C.Name, out var p)
                    && Math.Abs(p.Tx - q.Tx) <= 24f && Math.Abs(p.Ty - q.Ty) <= 24f)
                {
                    q.C.X = p.X;
                    q.C.Y = p.Y;
                    q.C.S = last.S;
                    deck.S = last.S;
                    deck.Fan = last.Fan;
                }

        // No solve while any card lacks a name, since layouts are remembered by name. Nor while
        // the left button is held over an existing layout, so a drag does not reshuffle cards.
        // Otherwise Changed gives the reason for a solve, or null.
        var why = slots.Any(q => q.C.Name.Length == 0) || MouseInput.LeftHeld() && last != null
            ? null
            : Changed(deck, slots, W, H, h0);
        // A moved player on an unchanged pitch is laid out only once the move is seen twice.
        if (why != null && last != null && last.Mode == SizeMode + KeeperAside
            && Math.Abs(last.W - W) <= 4f && Math.Abs(last.H - H) <= 4f)
        {
            // With unchanged settings and pitch size, a change must produce the same spots on two
            // passes in a row. The first sighting only records this signature in Pending, and the
            // solve happens once the next pass gives the same one.
            var pending = string.Join(";", slots.Select(q => $"{q.C.Name}@{Math.Round(q.Tx / 8f)},{Math.Round(q.Ty / 8f)}"));
            if (last.Pending != pending)
            {
                last.Pending = pending;
                why = null;
            }
        }

        if (why != null)
        {
            // Counted per pitch, so repeated re-layouts get logged.
            Resolves(pitch, why);
            var start = SizeMode == "large" ? SLarge : SNormal;
            var n = slots.Count;
            var xs = slots.Select(q => q.Tx).ToArray();
            var ys = slots.Select(q => q.Ty).ToArray();
            var back = ys.Max();
            // A keeper is any card at the deepest spot (within 1 unit) that also lies in the
            // bottom quarter of the pitch. On a 600-high pitch a card at Ty 560 qualifies; one at
            // 440 does not.
            var keeper = slots.Select(q => q.Ty >= back - 1f && q.Ty > H * 0.75f).ToArray();
            var solved = CardArrange.Solve(xs, ys, keeper, W, H, DesignW, h0, Pad, TopRoom, start, SFloorNew, KeeperAside, GkSink, 10f);
            string moves;
            if (solved != null)
            {
                for (var i = 0; i < n; i++)
                {
                    slots[i].X = solved.X[i];
                    slots[i].Y = solved.Y[i];
                }
                deck.S = solved.S;
                // An overlap under 1 means the cards cover each other, which Fan marks. The log
                // then gives the share of each card still visible.
                deck.Fan = solved.Overlap < 1f;
                moves = solved.Moves + (solved.Overlap < 1f ? $", übereinander, {solved.Overlap * 100f:0} % je Karte zu sehen" : "");
            }
            else
            {
                // Without a result from the arranger, Try steps down from SFloorNew to SFloor with
                // fanned rows.
                var fit = Try(slots, W, H, h0, vis, true, SFloorNew, SFloor);
                if (fit == null)
                {
                    // Last resort: each card sits on the game's spot at floor scale and is only
                    // pulled in to stay Pad from the sides. Half a card is then 210 × 0.3 / 2 =
                    // 31.5, so x is kept within 37.5..W − 37.5.
                    foreach (var q in slots)
                    {
                        q.X = Math.Clamp(q.Tx, Pad + DesignW * SFloor / 2f, W - Pad - DesignW * SFloor / 2f);
                        q.Y = q.Ty;
                    }
                    fit = new Fit { S = SFloor, Fan = true, Shifts = "FMs Stellen" };
                }
                deck.S = fit.Value.S;
                deck.Fan = fit.Value.Fan;
                moves = "Fächer: " + fit.Value.Shifts;
            }
            // Every card of a solved deck shares the deck's scale.
            foreach (var q in slots)
            {
                q.C.X = q.X;
                q.C.Y = q.Y;
                q.C.S = deck.S;
            }
            // Stored under the deck's phase, so switching phases and back can reuse it.
            Remember(deck, slots, W, H, h0);
            var sig = $"{n}:{deck.S:0.00}:{deck.Fan}:{(int)W}x{(int)H}:{SizeMode}:{moves}";
            if (Logged.Count < 90 && Logged.Add(sig))
                Plugin.Logger.LogInfo(
                    $"Tactics: {n} cards {DesignW * deck.S:0}×{h0 * deck.S:0} px ({deck.S:0.00}×) on {W:0}×{H:0}"
                    + (deck.Fan ? " fanned" : "") + $"; moved: {moves} (reason: {why}).");
        }

        // Cards are positioned by their top-left corner, worked out from the centre with the
        // measured height (at least DesignH). Scale applies around the element's centre by
        // default, so the unscaled size centres the card; a centre at 300 gives left 195. Styles
        // are written only when they change beyond a small threshold.
        foreach (var c in deck.Cards)
        {
            var ch = c.El.layout.height;
            if (float.IsNaN(ch) || ch < DesignH) ch = DesignH;
            var left = (float)Math.Round(c.X - DesignW / 2f, 1);
            var top = (float)Math.Round(c.Y - ch / 2f, 1);
            if (Math.Abs(c.El.style.left.value.value - left) > 0.2f) c.El.style.left = left;
            if (Math.Abs(c.El.style.top.value.value - top) > 0.2f) c.El.style.top = top;
            if (Math.Abs(c.El.style.scale.value.value.x - c.S) > 0.001f)
                c.El.style.scale = new Scale(new Vector2(c.S, c.S));
            if (c.El.style.visibility.value != Visibility.Visible) c.El.style.visibility = Visibility.Visible;
            // Vis holds the scaled rectangle in world pixels. With X 300, S 0.5, k 1.5 and world.x
            // 10, its left edge is 10 + (300 − 52.5) × 1.5 = 381.25.
            c.Vis = new Rect(world.x + (c.X - DesignW * c.S / 2f) * k, world.y + (c.Y - ch * c.S / 2f) * k,
                DesignW * c.S * k, ch * c.S * k);
        }
        // Stacking comes before Hits, and Hits reads the Vis rectangles just set.
        Order(deck);
        Hits(deck);
        foreach (var c in deck.Cards)
        {
            NameOnBand(c);
            Moves(c);
        }
    }

    // The player's spot: FM's position dot, or the tile when the dot is implausibly big.
    private static Rect Anchor(Card c)
    {
        var tile = c.Root.worldBound;
        var dot = Indicator(c.Root);
        if (dot != null)
        {
            var r = dot.worldBound;
            // The dot is used only when it is over 4 units on each side and less than three times
            // the tile's size each way.
            var ok = r.width > 4f && r.height > 4f && r.width < tile.width * 3f && r.height < tile.height * 3f;
            if (Logged.Count < 120 && Logged.Add("anchor" + ok))
                Plugin.Logger.LogInfo(
                    $"Tactics: spot from FM's position dot #{dot.name} {r.width:0}×{r.height:0} (tile {tile.width:0}×{tile.height:0}) – {(ok ? "used" : "too big, tile used")}.");
            if (ok) return r;
        }
        return tile;
    }

    /// <summary>
    /// Searches up to 5 ancestors above the tile for the game's position indicator; ModeOf and
    /// SlotPosition also use its name.
    /// </summary>
    private static VisualElement Indicator(VisualElement root)
    {
        var e = root.hierarchy.parent;
        for (var i = 0; e != null && i < 5; i++, e = e.hierarchy.parent)
            if (TypeName(e) == "FMPitchIndicator") return e;
        return null;
    }

    // FM's name bar goes onto the card's name band, so FM's popup comes up on hover.
    private static void NameOnBand(Card c)
    {
        var bar = ByClass(c.Root, "tactics-visualiser-player-bottom");
        if (bar == null)
        {
            if (Logged.Add("nobar"))
                Plugin.Logger.LogInfo("Tactics: FM's name bar not found in the tile – no player popup over the card.");
            return;
        }
        // Lay reports true only when the bar actually moved, so this message appears once, on the
        // first real placement.
        if (Lay(c, bar, ByName(c.El, "jm-tcd-band")) && Logged.Add("bar"))
            Plugin.Logger.LogInfo(
                $"Tactics: FM's name bar ({bar.worldBound.width:0}×{bar.worldBound.height:0}) placed on the card's name band – FM's popup on hover.");
    }

    // FM's role movement arrows, copied onto the card.
    private static void Moves(Card c)
    {
        foreach (var side in new[] { "IP", "OOP" })
        {
            var mv = ByName(c.El, "jm-tcd-mv-" + side.ToLowerInvariant());
            if (mv == null) continue;
            var holder = ByName(c.Root, side + "RoleMovementIcon");
            var icon = holder == null
                ? null
                : Tree.Find(holder, x => x.ClassListContains("tactic_icons-player_role_movement"), 0);
            var on = icon != null && icon.layout.width > 1f && !HiddenUpTo(icon, c.Root);
            Show(mv, on);
            if (!on) continue;
            var rs = icon.resolvedStyle;
            var img = rs.backgroundImage;
            var had = mv.style.backgroundImage.value;
            // The arrow's image, tint, colour, rotation and scale are copied from the game's
            // resolved style, each only when it differs.
            if (had.texture != img.texture || had.sprite != img.sprite
                || had.vectorImage != img.vectorImage || had.renderTexture != img.renderTexture)
                mv.style.backgroundImage = new StyleBackground(img);
            if (mv.style.unityBackgroundImageTintColor.value != rs.unityBackgroundImageTintColor)
                mv.style.unityBackgroundImageTintColor = rs.unityBackgroundImageTintColor;
            if (mv.style.backgroundColor.value != rs.backgroundColor)
                mv.style.backgroundColor = rs.backgroundColor;
            var rot = rs.rotate;
            if (Math.Abs(mv.style.rotate.value.angle.value - rot.angle.value) > 0.1f)
                mv.style.rotate = rot;
            var sc = rs.scale.value;
            if (Math.Abs(mv.style.scale.value.value.x - sc.x) > 0.01f
                || Math.Abs(mv.style.scale.value.value.y - sc.y) > 0.01f)
                mv.style.scale = new Scale(sc);
            // The game's holder is also moved onto the card's arrow slot, and its original
            // translate is kept for Drop.
            Lay(c, holder, mv);
            if (Logged.Count < 140 && Logged.Add("mv" + side + c.Name))
                Plugin.Logger.LogInfo(
                    $"Tactics card {c.Name}: movement {side} – classes [{string.Join(" ", Classes(icon))}], image {(img.texture != null || img.sprite != null || img.vectorImage != null ? "yes" : "no")}, " +
                    $"Tint {rs.unityBackgroundImageTintColor}, background {rs.backgroundColor}, rotation {rot.angle.value:0}, size {sc.x:0.##}×{sc.y:0.##}.");
        }
    }

    // Hidden by display or visibility on the element or an ancestor up to root. FM's tile itself
    // only carries the card's opacity 0, which does not count.
    private static bool HiddenUpTo(VisualElement e, VisualElement root)
    {
        // The element's own hidden state counts as well, and so does root's, before the walk stops
        // there. The walk gives up after 40 steps.
        for (var i = 0; e != null && i < 40; i++, e = e.hierarchy.parent)
        {
            if (e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden) return true;
            if (e.Pointer == root.Pointer) return false;
        }
        return false;
    }

    // FM's element is shifted by translate so its centre sits on the card part's centre; it keeps
    // its size. Its own translate and every clipping ancestor up to the pitch are stored for Drop.
    // True when it was moved now.
    private static bool Lay(Card c, VisualElement fmEl, VisualElement target)
    {
        // Elements not on a panel, unmeasured rectangles and unusable scales leave everything
        // untouched and return false.
        if (fmEl == null || target == null || fmEl.panel == null) return false;
        var from = fmEl.worldBound;
        var to = target.worldBound;
        // k converts panel units to FM's layout units, as in Place.
        var k = fmEl.layout.width > 1f ? from.width / fmEl.layout.width : 1f;
        if (float.IsNaN(from.x) || float.IsNaN(to.x) || to.width < 1f || float.IsNaN(k) || k <= 0f) return false;
        // Only the first translate is stored, so Drop goes back to the game's value even after
        // many moves.
        if (!c.Moved.ContainsKey(fmEl.Pointer)) c.Moved[fmEl.Pointer] = (fmEl, fmEl.style.translate);
        // FM's tile was opened in Take; the ones between it and the pitch, and inside it, are
        // opened here, so the moved element is not cut off.
        for (var p = fmEl.hierarchy.parent; p != null && p.Pointer != c.Pitch.Pointer; p = p.hierarchy.parent)
        {
            // The tile itself is skipped; Take opened it and recorded its overflow already.
            if (p.Pointer == c.Root.Pointer) continue;
            var o = p.style.overflow;
            // Ancestors already visible by an inline value need no opening and are not recorded.
            if (o.keyword == StyleKeyword.Undefined && o.value == Overflow.Visible) continue;
            c.Clips.Add((p, o));
            p.style.overflow = Overflow.Visible;
        }
        // A translate that is not set inline counts as 0.
        var t = fmEl.style.translate.keyword == StyleKeyword.Undefined ? fmEl.style.translate.value : new Translate(0f, 0f);
        // The centre difference is turned into layout units and added to the current translate.
        // Centres 100 and 160 px apart with k = 2 and a translate of 5 give 5 + 30 = 35.
        var x = t.x.value + (to.center.x - from.center.x) / k;
        var y = t.y.value + (to.center.y - from.center.y) / k;
        // Under half a unit off counts as in place, so a laid element is not written again.
        if (Math.Abs(x - t.x.value) < 0.5f && Math.Abs(y - t.y.value) < 0.5f) return false;
        fmEl.style.translate = new Translate(x, y);
        return true;
    }

    /// <summary>
    /// True when root is e itself or one of its first 40 ancestors.
    /// </summary>
    private static bool Within(VisualElement e, VisualElement root)
    {
        for (var i = 0; e != null && i < 40; i++, e = e.hierarchy.parent)
            if (e.Pointer == root.Pointer) return true;
        return false;
    }

    // The position pill: the table's slot text, or FM's position code.
    private static void SlotPosition(Card c)
    {
        var table = TacticsPage.SlotText(new string((Value(c.Face, "position.Player.UniqueId") ?? "")
            .Where(char.IsDigit).ToArray()))?.Trim() ?? "";
        var code = Indicator(c.Root)?.name ?? "";
        // The table's text is used only if it looks like a slot; otherwise the indicator's code is
        // turned into text.
        var pos = table.Length > 0 && PosText.IsMatch(table) ? table : FromCode(code);
        // An empty reading keeps the previous position, so a momentary gap does not blank the
        // pill.
        if (pos.Length > 0) c.Pos = pos;
        var label = ByName(c.El, "jm-tcd-pos")?.TryCast<Label>();
        if (label == null) return;
        if (label.text != c.Pos) label.text = c.Pos;
        Show(label, c.Pos.Length > 0);
        if (Logged.Count < 140 && Logged.Add("pos" + c.Name + c.Pos))
            Plugin.Logger.LogInfo($"Tactics card {c.Name}: position '{c.Pos}' (table '{table}', FM's code '{code}').");
    }

    /// <summary>
    /// "DCL" gives "D (C)", "WBL" gives "WB (L)", a bare "S" gives "ST (C)", and "DMC" gives "DM".
    /// Any keeper code gives "GK", and a name that does not match gives "".
    /// </summary>
    private static string FromCode(string code)
    {
        var m = PosCode.Match((code ?? "").ToUpperInvariant());
        if (!m.Success) return "";
        var line = m.Groups[1].Value == "S" ? "ST" : m.Groups[1].Value;
        var side = m.Groups[2].Value;
        if (line == "GK") return "GK";
        if (side == "L" || side == "R") return line + " (" + side + ")";
        return line == "DM" ? "DM" : line + " (C)";
    }

    // Each card's clickable part ends where a card lying over it begins.
    private static void Hits(Deck deck)
    {
        // The same order as Order: the hovered card last, the rest by Y. Each card is cut only by
        // the cards after it, that is, the ones drawn in front, so the hovered card is never cut.
        var list = deck.Cards.OrderBy(x => x == _hover ? 1 : 0).ThenBy(x => x.Y).ToList();
        for (var i = 0; i < list.Count; i++)
        {
            var r = list[i].Vis;
            for (var j = i + 1; j < list.Count; j++)
            {
                var o = list[j].Vis;
                // A later card that overlaps by more than 1 px across and starts inside this
                // card's height moves its bottom up. A card spanning y 100..200 and covered from
                // 160 keeps 100..160.
                if (o.xMin < r.xMax - 1f && r.xMin < o.xMax - 1f && o.yMin > r.yMin && o.yMin < r.yMax)
                    r.yMax = o.yMin;
            }
            list[i].Cut = r.yMax;
            Reach(list[i], r);
        }
        Pills(deck);
    }

    // Lower cards lie in front of higher ones, the hovered card in front of all, as in Hits.
    private static void Order(Deck deck)
    {
        // Only cards whose element still sits in this layer take part.
        var want = deck.Cards.Where(x => x.El.hierarchy.parent?.Pointer == deck.El.Pointer)
            .OrderBy(x => x == _hover ? 1 : 0).ThenBy(x => x.Y).ToList();
        // Restacked only when the drawing order differs, so an unchanged deck is left alone.
        var at = want.Select(x => deck.El.hierarchy.IndexOf(x.El)).ToList();
        // Indices already ascending mean the drawing order is right. Otherwise each card is
        // brought to the front in order, leaving the last of the list on top.
        if (at.Zip(at.Skip(1), (a, b) => a < b).All(x => x)) return;
        foreach (var c in want) c.El.BringToFront();
    }

    // The card's clickable part: an invisible element inside FM's tile over the card's uncovered
    // part, so presses and drags there reach FM's tile. Rebuilt when FM's tile lost it.
    private static void Reach(Card c, Rect cut)
    {
        // A Hit the game's tile no longer holds, after a rebuild, is replaced by a fresh one
        // inside the current tile.
        if (c.Hit == null || c.Hit.hierarchy.parent?.Pointer != c.Root.Pointer)
        {
            c.Hit?.RemoveFromHierarchy();
            c.Hit = new VisualElement { name = "jm-tc-hit" };
            c.Hit.style.position = Position.Absolute;
            c.Root.hierarchy.Add(c.Hit);
        }
        var tile = c.Root.worldBound;
        var k = c.Root.layout.width > 1f ? tile.width / c.Root.layout.width : 1f;
        if (float.IsNaN(tile.x) || float.IsNaN(k) || k <= 0f) return;
        // Absolute children sit inside the tile's border.
        var rs = c.Root.resolvedStyle;
        var s = c.Hit.style;
        // The world rectangle is turned into the tile's layout units, less the border. With the
        // cut 30 px right of a tile drawn at k 1.5 with a 2-unit border, left is 30 / 1.5 − 2 =
        // 18.
        var left = (cut.x - tile.x) / k - rs.borderLeftWidth;
        var top = (cut.y - tile.y) / k - rs.borderTopWidth;
        var w = Math.Max(0f, cut.width / k);
        var h = Math.Max(0f, cut.height / k);
        if (Math.Abs(s.left.value.value - left) > 0.3f) s.left = left;
        if (Math.Abs(s.top.value.value - top) > 0.3f) s.top = top;
        if (Math.Abs(s.width.value.value - w) > 0.3f) s.width = w;
        if (Math.Abs(s.height.value.value - h) > 0.3f) s.height = h;
    }

    /// <summary>
    /// Role pills lower than the uncovered part are hidden, so they do not show through a card in
    /// front. The hovered card shows all of them.
    /// </summary>
    private static void Pills(Deck deck)
    {
        foreach (var card in deck.Cards)
        {
            var box = ByName(card.El, "jm-tcd-roles");
            if (box == null) continue;
            for (var i = 0; i < box.hierarchy.childCount; i++)
            {
                var pill = box.hierarchy[i];
                var want = card == _hover || pill.worldBound.yMax <= card.Cut + 0.5f
                    ? Visibility.Visible
                    : Visibility.Hidden;
                if (pill.style.visibility.value != want) pill.style.visibility = want;
            }
        }
    }

    /// <summary>
    /// Gives the reason a new layout is needed, or null. In order: no stored layout, other
    /// settings, pitch size changed by more than 4, card height changed by more than 12, another
    /// card count, a new card, another player, or a spot moved by more than 24 units.
    /// </summary>
    private static string Changed(Deck deck, List<Slot> slots, float W, float H, float H0)
    {
        if (!Last.TryGetValue(deck.Mode, out var last)) return "new";
        if (last.Mode != SizeMode + KeeperAside) return "setting";
        if (Math.Abs(last.W - W) > 4f || Math.Abs(last.H - H) > 4f)
            return $"pitch {last.W:0}×{last.H:0} → {W:0}×{H:0}";
        if (Math.Abs(last.H0 - H0) > 12f) return $"card height {last.H0:0} → {H0:0}";
        if (last.At.Count != slots.Count) return $"{last.At.Count} → {slots.Count} cards";
        foreach (var q in slots)
        {
            if (q.C.S <= 0f) return "new card " + q.C.Name;
            if (!last.At.TryGetValue(q.C.Name, out var p)) return "different player " + q.C.Name;
            if (Math.Abs(p.Tx - q.Tx) > 24f || Math.Abs(p.Ty - q.Ty) > 24f)
                return $"{q.C.Name} {p.Tx:0},{p.Ty:0} → {q.Tx:0},{q.Ty:0}";
        }
        return null;
    }

    /// <summary>
    /// The stored layout is keyed by the player's name, together with the pitch size, card height,
    /// scale, fan flag and settings signature.
    /// </summary>
    private static void Remember(Deck deck, List<Slot> slots, float W, float H, float H0)
    {
        var solved = new Solved
        {
            W = W,
            H = H,
            H0 = H0,
            S = deck.S,
            Fan = deck.Fan,
            Mode = SizeMode + KeeperAside
        };
        foreach (var q in slots)
            solved.At[q.C.Name] = new Placed { Tx = q.Tx, Ty = q.Ty, X = q.X, Y = q.Y };
        Last[deck.Mode] = solved;
        // Once more than 20 phases are stored, all of them are forgotten.
        if (Last.Count > 20) Last.Clear();
    }

    /// <summary>
    /// Keeps the solve times of the last 3 s for each pitch. More than 4 of them log a warning, at
    /// most once every 30 s.
    /// </summary>
    private static void Resolves(VisualElement pitch, string why)
    {
        if (!SolveTimes.TryGetValue(pitch.Pointer, out var times))
            SolveTimes[pitch.Pointer] = times = new List<float>();
        var now = Time.unscaledTime;
        times.Add(now);
        times.RemoveAll(x => now - x > 3f);
        if (times.Count > 4 && now - _jumpLogged > 30f)
        {
            _jumpLogged = now;
            Plugin.Logger.LogInfo($"Tactics: cards laid out again {times.Count}× within 3 s (jumping?) – last reason: {why}.");
        }
    }

    // Five lanes across the pitch, scale stepped down until the rows fit.
    private static Fit? Try(List<Slot> slots, float W, float H, float H0, float vis, bool fan, float from, float to)
    {
        // Scales from `from` down to `to` in steps of 0.005. The small tolerance lets `to` itself
        // be tried despite float drift, and the first scale whose rows fit wins.
        for (var s = from; s >= to - 0.0001f; s -= 0.005f)
        {
            var w = DesignW * s;
            var h = H0 * s;
            // Five lanes with 6-unit margins. At W 800 and scale 0.36 a card is 75.6 wide and the
            // lane step is (800 − 12 − 75.6) / 4 = 178.1. A card at Tx 400 lands in lane 2 at X =
            // 6 + 37.8 + 356.2 = 400.
            var lane = (W - 12f - w) / 4f;
            // Fanned cards in one lane only need their visible share plus 6 between centres;
            // unfanned ones need the full height plus Gap.
            var need = fan ? h * vis + 6f : h + Gap;
            if (lane < w + Gap) continue;
            foreach (var q in slots)
            {
                // With the keeper aside, any card in the bottom 15 % goes to the left-hand lane 0.
                q.Lane = KeeperAside && q.Ty > H * 0.85f
                    ? 0
                    : (int)Math.Clamp(Math.Round((q.Tx - 6f - w / 2f) / lane), 0d, 4d);
                q.X = 6f + w / 2f + q.Lane * lane;
            }
            var rows = Solve(slots, H, need, h);
            if (rows == null) continue;
            foreach (var r in rows)
                foreach (var q in r.Cards)
                    q.Y = q.Ty + r.D;
            return new Fit
            {
                S = s,
                Fan = fan,
                Shifts = string.Join(", ", rows.Select(r => Math.Round(r.D).ToString("0")))
            };
        }
        return null;
    }

    /// <summary>
    /// Finds one vertical shift per row so that same-lane cards keep their spacing and every row
    /// stays inside the pitch. Null means no such shifts exist at this size.
    /// </summary>
    private static List<Row> Solve(List<Slot> slots, float H, float need, float h)
    {
        float After(Row a, Row b)
        {
            // The smallest allowed D_b − D_a. Rows keep at least 8 units between their references,
            // and same-lane cards need `need`. Refs 100 and 150 with need 120 give max(8 − 50, 120
            // − 50) = 70.
            var gap = 8f - (b.Ref - a.Ref);
            foreach (var p in a.Cards)
                foreach (var q in b.Cards)
                    if (p.Lane == q.Lane)
                        gap = Math.Max(gap, need - (q.Ty - p.Ty));
            return gap;
        }

        var rows = new List<Row>();
        foreach (var q in slots.OrderBy(x => x.Ty))
        {
            // A card joins the first row whose reference lies within 5 % of the pitch height, else
            // starts a new one. Since cards come sorted by Ty, rows are ordered top to bottom.
            var row = rows.FirstOrDefault(x => Math.Abs(x.Ref - q.Ty) < H * 0.05f);
            if (row == null)
            {
                row = new Row { Ref = q.Ty };
                rows.Add(row);
            }
            row.Cards.Add(q);
        }
        foreach (var r in rows)
        {
            // Lo keeps every card's top 6 units inside the pitch. With h 120, a card at Ty 40
            // needs D ≥ 6 + 60 − 40 = 26. Rows in the bottom 15 % may reach 20 units lower.
            r.Lo = r.Cards.Max(q => 6f + h / 2f - q.Ty);
            r.Hi = r.Cards.Min(q => H - 6f - h / 2f - q.Ty + (r.Ref > H * 0.85f ? 20f : 0f));
            r.D = Math.Max(0f, r.Lo);
        }
        var n = rows.Count;
        var sep = new float[n, n];
        for (var i = 0; i < n; i++)
            for (var j = i + 1; j < n; j++)
                sep[i, j] = After(rows[i], rows[j]);
        // Twenty alternating passes. Top-down, each row is pushed to its floor and below earlier
        // rows; bottom-up, each is pulled under its ceiling and above later rows.
        for (var pass = 0; pass < 20; pass++)
        {
            for (var i = 0; i < n; i++)
            {
                var d = Math.Max(rows[i].D, rows[i].Lo);
                for (var j = 0; j < i; j++) d = Math.Max(d, rows[j].D + sep[j, i]);
                rows[i].D = d;
            }
            for (var i = n - 1; i >= 0; i--)
            {
                var d = Math.Min(rows[i].D, rows[i].Hi);
                for (var j = i + 1; j < n; j++) d = Math.Min(d, rows[j].D - sep[i, j]);
                rows[i].D = d;
            }
        }
        // The result must meet every bound and separation within 0.5. No row may move more than a
        // fifth of the pitch height; otherwise Try goes on to the next smaller scale.
        for (var i = 0; i < n; i++)
        {
            var r = rows[i];
            if (r.D < r.Lo - 0.5f || r.D > r.Hi + 0.5f || Math.Abs(r.D) > H * 0.2f) return null;
            for (var j = i + 1; j < n; j++)
                if (rows[j].D - r.D < sep[i, j] - 0.5f) return null;
        }
        return rows;
    }

    /// <summary>
    /// Marks the card hovered and shows its swap button and highlight, or hides them again.
    /// </summary>
    private static void Hovered(Card c, bool on)
    {
        c.El.EnableInClassList("jm-tcd--hov", on);
        Show(ByName(c.El, "jm-tcd-swap"), on);
        Show(ByName(c.El, "jm-tcd-hl"), on);
    }

    /// <summary>
    /// Handles hover, stacking, input areas, deferred swaps, the dropdown check and the
    /// floating-layer log. Face preloading runs first, even when there are no cards.
    /// </summary>
    public static void Frame()
    {
        Preload();

        if (Cards.Count == 0)
        {
            _hover = null;
            return;
        }

        // The zoomed card on top wins; otherwise the front-most card under the mouse.
        Card under = null;
        Vector2 mouse = default;
        var held = false;
        foreach (var d in Decks.Values)
        {
            if (d.El.panel == null || !MouseInput.InPanel(d.El, out mouse)) continue;
            held = true;
            // The current hover keeps priority while the mouse is over its card or over its
            // visible swap button.
            if (_hover != null && _hover.El.panel != null)
            {
                var swap = ByName(_hover.El, "jm-tcd-swap");
                if (_hover.Vis.Contains(mouse)
                    || swap != null && swap.resolvedStyle.display != DisplayStyle.None
                    && swap.worldBound.Contains(mouse))
                {
                    under = _hover;
                    break;
                }
            }
            // Otherwise the front-most card wins: the one with the highest Y, matching Order. The
            // mouse must be inside both the card and its uncovered input area.
            foreach (var c in d.Cards.OrderByDescending(x => x.Y))
                if (c.Vis.Contains(mouse) && c.Hit != null && c.Hit.worldBound.Contains(mouse))
                {
                    under = c;
                    break;
                }
            if (under != null) break;
        }
        // No new hover starts while the left button is held over a pitch, so a drag keeps its card
        // steady.
        if (held && MouseInput.LeftHeld() && _hover == null) under = null;

        // On a hover change, every deck is restacked and recut, so the hovered card comes in front
        // and is not cut.
        if (under != _hover)
        {
            if (_hover != null && _hover.El.panel != null) Hovered(_hover, false);
            _hover = under;
            if (_hover != null) Hovered(_hover, true);
            foreach (var d in Decks.Values)
                if (d.El.panel != null)
                {
                    Order(d);
                    Hits(d);
                }
        }

        // The swap runs only after the button is released and at least 0.05 s after the click.
        if (_swapFor != null && !MouseInput.LeftHeld() && Time.unscaledTime - _swapAt > 0.05f)
        {
            var card = _swapFor;
            _swapFor = null;
            Swap(card);
        }
        // The dropdown check and the floating-layer log each run once, at their scheduled time.
        if (_drop != null && Time.unscaledTime > _dropCheck) CheckDrop();
        if (_floatAt > 0 && Time.unscaledTime > _floatAt)
        {
            _floatAt = -1;
            try
            {
                LogFloating();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogInfo($"Tactics: after substitution – reading FM's list failed ({e.Message}).");
            }
        }
    }

    // After ShowDropdown, check once that FM's player list is open; if not, click its arrow.
    private static void CheckDrop()
    {
        // _drop is cleared first, so each swap gets a single check.
        var drop = _drop;
        _drop = null;
        if (drop.panel == null) return;
        var open = false;
        try
        {
            open = drop.IsOpen;
        }
        catch (Exception)
        {
        }
        if (open)
        {
            if (!_dropLogged)
            {
                _dropLogged = true;
                Plugin.Logger.LogInfo($"Tactics: substitution at {_dropName} – FM's player list is open.");
            }
            return;
        }
        // The click goes to the arrow, else to the selection field, else to the dropdown itself.
        // It is sent only when that element has a width.
        var point = ByName(drop, "DropdownArrow") ?? ByName(drop, "SelectionField") ?? (VisualElement)drop;
        if (point.worldBound.width > 1) FmNav.ClickAt(point, point.worldBound.center);
        Plugin.Logger.LogInfo(
            $"Tactics: substitution at {_dropName} – FM's list did not open via ShowDropdown, click on its arrow ({(point.worldBound.width > 1 ? "sent" : "arrow not visible")}).");
    }

    /// <summary>
    /// Opens the substitution list from the player's table row when it can. Otherwise it clicks the
    /// game's tile through the card's input area.
    /// </summary>
    private static void Swap(Card c)
    {
        var id = new string((Value(c.Face, "position.Player.UniqueId") ?? "").Where(char.IsDigit).ToArray());
        var drop = TacticsPage.PlayerDropdown(id);
        if (drop != null)
        {
            // The substitution list of the player's table row.
            drop.ShowDropdown();
            _drop = drop;
            _dropName = c.Name;
            _dropCheck = Time.unscaledTime + 0.3f;
            _floatRoot = c.El.panel.visualTree.Q("floating-element-root", (string)null);
            if (_swaps++ < 4)
            {
                Plugin.Logger.LogInfo($"Tactics: substitution at {c.Name} – FM's player list opened from the table row.");
                _floatAt = Time.unscaledTime + 0.6f;
            }
            return;
        }
        if (_swaps < 8)
            Plugin.Logger.LogInfo($"Tactics: substitution at {c.Name} – row not found in the table (ID '{id}'), FM's click on the tile.");
        if (c.Hit == null || c.Hit.panel == null)
        {
            Plugin.Logger.LogInfo("Tactics: substitution – FM's tile is gone.");
            return;
        }
        // The click lands on the photo's centre when that lies inside the input area, else on the
        // input area's centre.
        var spot = ByName(c.El, "jm-tcd-ph");
        var at = spot != null && spot.worldBound.width > 1 ? spot.worldBound.center : c.Hit.worldBound.center;
        if (!c.Hit.worldBound.Contains(at)) at = c.Hit.worldBound.center;
        FmNav.ClickAt(c.Hit, at);
        _floatRoot = c.Hit.panel.visualTree.Q("floating-element-root", (string)null);
        if (_swaps++ < 4)
        {
            Plugin.Logger.LogInfo($"Tactics: substitution at {c.Name} – FM's click on the tile sent.");
            _floatAt = Time.unscaledTime + 0.6f;
        }
    }

    /// <summary>
    /// Logs up to eight texts of the floating layer seen after a swap. On the first swap only, its
    /// subtree is also dumped.
    /// </summary>
    private static void LogFloating()
    {
        if (_floatRoot == null || _floatRoot.panel == null)
        {
            Plugin.Logger.LogInfo("Tactics: after substitution – FM's floating layer not found.");
            return;
        }
        var texts = Tree.Texts(_floatRoot, null, 0).Select(t => Bind.Plain(t))
            .Where(t => !string.IsNullOrWhiteSpace(t)).Take(8).ToList();
        Plugin.Logger.LogInfo(
            $"Tactics: after substitution FM shows {_floatRoot.hierarchy.childCount} floating elements: [{string.Join(" | ", texts)}].");
        if (_swaps == 1)
            try
            {
                TreeDump.WriteSubtree(_floatRoot, "taktik-auswechseln");
            }
            catch (Exception)
            {
            }
    }

    // Faces FM has not shown yet are fetched through its silent popup, one at a time,
    // only while the mouse rests and nothing else is going on.
    private static void Preload()
    {
        try
        {
            FmSilentPopup.Tick();
            // An aborted fetch frees its id for another attempt.
            var gone = FmSilentPopup.Aborted;
            if (gone != null)
            {
                PreTried.Remove(gone);
                FmSilentPopup.Aborted = null;
            }
            if (FmSilentPopup.Busy || Faceless.Count == 0 || Cards.Count == 0) return;

            var now = Time.unscaledTime;
            if (MouseInput.Position(out var mouse))
            {
                // Moves of up to 2 px (squared distance 4) do not restart the rest timer.
                if ((mouse - _mouseLast).sqrMagnitude > 4f)
                {
                    _mouseLast = mouse;
                    _mouseRestAt = now;
                }
            }
            // A fetch waits for a mouse at rest for 1.2 s, no hover, no button held, no other
            // navigation and no player popup card under the mouse (the fetch would close it). It
            // also waits 0.4 s after the last attempt.
            if (now < _preNext || now - _mouseRestAt < 1.2f || FmNav.Busy || _hover != null
                || MouseInput.LeftHeld() || HoverCard.OnBox(mouse))
                return;
            // At most one attempt every 0.4 s.
            _preNext = now + 0.4f;

            foreach (var pair in Faceless.ToList())
            {
                var id = pair.Key;
                var who = pair.Value;
                if (FaceCache.Get(id) != null)
                {
                    Faceless.Remove(id);
                    continue;
                }
                // Ids already tried are skipped until an abort frees them.
                if (PreTried.Contains(id)) continue;
                var row = TacticsPage.Row(id);
                var node = row == null ? null : Tree.Find(row, x => x.ClassListContains("object-preview-hover-hotspot"), 0);
                if (node == null) continue;
                // The id is marked before Start, so a failed start is not retried.
                PreTried.Add(id);
                // At most one fetch is started per call.
                if (FmSilentPopup.Start(node, id, who, "Taktikkarte")) return;
            }
        }
        catch (Exception e)
        {
            // A failure is logged once per message and the popup stopped, so a broken fetch does
            // not repeat.
            if (Logged.Add("preload" + e.Message)) Plugin.Logger.LogWarning("Tactics cards, preloading faces: " + e.Message);
            FmSilentPopup.Stop();
        }
    }

    /// <summary>
    /// Stops face fetching and clears every queue. Each card is returned through Keep, which also
    /// parks named cards in Spare for later reuse, and each deck hands back its pitch.
    /// </summary>
    public static void RemoveAll()
    {
        FmSilentPopup.Stop();
        Faceless.Clear();
        TacticsLists.Clear();
        foreach (var c in Cards.Values) Keep(c);
        Cards.Clear();
        foreach (var d in Decks.Values) GiveBack(d);
        Decks.Clear();
        _swapFor = null;
        _hover = null;
    }
}
