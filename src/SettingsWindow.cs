/*
 * Builds and runs a modal settings window in UI Toolkit. Open attaches a full-screen veil holding
 * the window to a given root, and Draw then rebuilds the whole window from scratch: a header, a
 * nav for the current section, a scrolling body that Options fills, and a footer. Every control
 * writes its config entry and then calls Applied, which refreshes the player card and redraws. The
 * window therefore never updates elements in place; what it shows is always read back from the
 * config values. Rebinding a key works as a small state machine: Listen stores the entry being
 * bound, Frame must run once per frame to catch the next key, and KeysBusy reports when a key
 * press was consumed here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SI.Bindable;
using SI.Bindable.Reference;
using SI.Core;
using SI.UI;
using Object = UnityEngine.Object;
using VisualElement = UnityEngine.UIElements.VisualElement;

namespace IxveVia;

/// <summary>Settings window of the skin: cards, player profile, tactics,
/// stadium and start screens, keys and general options.</summary>
internal static class SettingsWindow
{
    /// <summary>
    /// _veil is the backdrop, _win is the window inside it, and _body is the scroll content that
    /// Head and Row append to. All three are null while the window is closed, so Options may only
    /// run after Draw has set _body.
    /// </summary>
    static VisualElement _veil, _win, _body;
    /// <summary>
    /// The key entry that is waiting for a key press, or null when nothing is listening. While it
    /// is set, _hint can replace the default prompt after an unusable key.
    /// </summary>
    static ConfigEntry<KeyCode> _listen;
    static string _hint;
    /// <summary>
    /// Close does not reset this, so reopening the window shows the section that was open last.
    /// </summary>
    static string _section = "cards";

    /// <summary>
    /// The array order is the nav order. Each key is matched in the switch in Options, and
    /// "general" falls to its default branch.
    /// </summary>
    static readonly (string key, string de, string en)[] Sections =
    {
        ("cards",   "KARTEN",        "CARDS"),
        ("profile", "SPIELERPROFIL", "PLAYER PROFILE"),
        ("tactics", "TAKTIK",        "TACTICS"),
        ("start",   "STADION & START","STADIUM & START"),
        ("keys",    "TASTEN",         "KEYS"),
        ("general", "ALLGEMEIN",     "GENERAL"),
    };

    /// <summary>
    /// Checks panel too, so a veil that has been detached from its panel counts as closed even
    /// while the field is still set.
    /// </summary>
    public static bool IsOpen => _veil != null && _veil.panel != null;

    public static IEnumerable<VisualElement> HoverRoots
    {
        get
        {
            // Yields nothing while closed, and only the veil while it is attached.
            if (_veil?.panel != null) yield return _veil;
        }
    }

    public static void Open(VisualElement root)
    {
        if (root == null) return;
        // Closing first makes a second Open replace the current window instead of stacking a
        // second veil.
        Close();
        _veil = new VisualElement { name = "jm-set-veil", pickingMode = PickingMode.Position };
        _veil.AddToClassList("jm-set-veil");
        // A click on the backdrop outside the window closes the settings.
        Hover.OnClick(_veil, Close);
        _win = new VisualElement { name = "jm-set" };
        _win.AddToClassList("jm-set");
        Hover.OnClick(_win, () => { });       // clicks inside the window do not close it
        _veil.Add(_win);
        root.Add(_veil);
        // The veil is registered here and unregistered in Close; the two calls must stay paired.
        Hover.Modal.Add(_veil);
        // Draw returns early unless _win is set, so it must come after the window is created.
        Draw();
        Plugin.Logger.LogInfo("Settings opened.");
    }

    /// <summary>
    /// Does nothing when already closed, so it can be called freely, for example from the Done
    /// button, the × label and the backdrop.
    /// </summary>
    public static void Close()
    {
        if (_veil == null) return;
        // Removal is wrapped so that a failure still unregisters the modal and clears the fields
        // below.
        try { _veil.RemoveFromHierarchy(); } catch { }
        Hover.Modal.Remove(_veil);
        _body = null;
        _win = null;
        _veil = null;
    }

    /// <summary>
    /// Rebuilds every element of the window. It is called after each change and each section
    /// switch, so no element keeps state between draws.
    /// </summary>
    static void Draw()
    {
        if (_win == null) return;
        _win.Clear();
        var head = Mk.El("jm-set__head");
        head.Add(Mk.Lbl(Loc.T("EINSTELLUNGEN · ", "SETTINGS · "), "jm-set__title"));
        head.Add(Mk.Lbl("JOURNEYMAN SKIN", "jm-set__title2"));
        head.Add(Mk.El("jm-set__grow"));
        var x = Mk.Lbl("×", "jm-set__x");
        Hover.OnClick(x, Close);
        head.Add(x);
        _win.Add(head);

        var main = Mk.El("jm-set__main");
        var nav = Mk.El("jm-set__nav");
        foreach (var (key, de, en) in Sections)
        {
            var item = Mk.Lbl(Loc.T(de, en), "jm-set__nav-item");
            // Only the nav item whose key equals _section gets the highlight class.
            if (key == _section) item.AddToClassList("jm-set__nav-item--on");
            string s = key;
            // Clicking a nav item switches the section and redraws, which replaces this nav with a
            // new one.
            Hover.OnClick(item, () => { _section = s; Draw(); });
            nav.Add(item);
        }
        main.Add(nav);
        var scroll = new UnityEngine.UIElements.ScrollView(ScrollViewMode.Vertical) { pickingMode = PickingMode.Position };
        scroll.AddToClassList("jm-set__scroll");
        // _body must point at the scroll's content before Options runs, because Head and Row add
        // their elements to it.
        _body = scroll.contentContainer;
        main.Add(scroll);
        _win.Add(main);

        // A section that throws is logged as a warning. The footer with its Done button is still
        // drawn, so the window can always be closed.
        try { Options(); }
        catch (Exception e) { Plugin.Logger.LogWarning("Settings: " + e); }

        var foot = Mk.El("jm-set__foot");
        foot.Add(Mk.Lbl(Loc.T("Änderungen gelten sofort. Sie stehen auch in BepInEx\\config\\com.syralin.journeyman.cfg.",
                              "Changes apply at once. They are also kept in BepInEx\\config\\com.syralin.journeyman.cfg."), "jm-set__foot-text"));
        foot.Add(Mk.El("jm-set__grow"));
        foot.Add(Mk.Button(Loc.T("Fertig", "Done"), true, Close));
        _win.Add(foot);
    }

    static void Options()
    {
        // Read once per draw. Without the full version, the embossed and original trophy looks are
        // shown locked.
        bool paid = CardLicense.Paid;
        // Any section key without its own case, including "general", shows the language and log
        // options.
        switch (_section)
        {
            case "cards":
                Head(Loc.T("WER EINE KARTE BEKOMMT", "WHO GETS A CARD"));
                Choice(Plugin.CardsFor, Loc.T("Karten zeigen bei", "Show cards for"),
                    Loc.T("Die anderen Spieler behalten FMs eigenes Profil mit Foto.",
                          "Other players keep FM's own profile with the photo."),
                    ("all",    Loc.T("Allen Spielern", "All players"), false),
                    ("mineex", Loc.T("Eigenen + Ex-Spielern", "Yours + ex-players"), false),
                    ("mine",   Loc.T("Nur eigenen", "Only yours"), false));
                Head(Loc.T("WAS ZÄHLT", "WHAT COUNTS"));
                Choice(Plugin.CardScope, Loc.T("Zahlen, Münzen und Stufe aus", "Numbers, coins and tier from"),
                    Loc.T("Nur Zeit bei dir: Spiele, Tore, Titel und Auszeichnungen nur aus den Saisons bei deinem Verein – wie im Journeybook. Wer nie bei dir gespielt hat, bekommt keine Stufe.",
                          "Only time with you: games, goals, titles and awards only from the seasons at your club – like the Journeybook. Players who never played for you get no tier."),
                    ("career", Loc.T("Ganzer Karriere", "Whole career"), false),
                    ("mine",   Loc.T("Nur Zeit bei dir", "Only time with you"), false));
                Head(Loc.T("AUSSEHEN", "LOOK"));
                Choice(Plugin.CardTone, Loc.T("Grundton der Karten", "Base tone of the cards"),
                    Loc.T("Für jede Karte ohne eigene Kartenfarbe. Einzelne Karten änderst du im Karten-Editor unter Aussehen › Papier.",
                          "For every card without its own card colour. Single cards change in the card editor under Look › Paper."),
                    ("slate", Loc.T("Schiefer (dunkel)", "Slate (dark)"), false),
                    ("sand",  Loc.T("Sand (hell)", "Sand (light)"), false));
                Choice(Plugin.TrophyLook, Loc.T("Pokale auf den Titel-Münzen", "Trophies on the title coins"),
                    Loc.T("Geprägt und Original mit der Vollversion.", "Embossed and original with the full version."),
                    ("flat", Loc.T("Flach", "Flat"), false),
                    ("embossed", Loc.T("Geprägt", "Embossed"), !paid),
                    ("original", "Original", !paid));
                Toggle(Plugin.ShowUpgrades, Loc.T("Aufwertungen zeigen", "Show upgrades"),
                    Loc.T("Neue Kartenstufe, neuer Foil oder neues Abzeichen deiner Spieler einmal groß, wenn du ihr Profil öffnest. Aus: nur über den Knopf im Karten-Editor.",
                          "A new card tier, foil or badge of your players once, big, when you open their profile. Off: only on the button in the card editor."));
                Toggle(Plugin.CardsEnabled, Loc.T("Journeybook-Karten im Spiel", "Journeybook cards in the game"),
                    Loc.T("Aus: Profil, Taktik und Listen ganz ohne Karten.", "Off: profile, tactics and lists without any cards."));
                // Each of the three limit kinds adds its own heading and rows via Limits.
                Limits(CardLimits.Foils,  Loc.T("FOILS (ALLE KARTEN)", "FOILS (EVERY CARD)"));
                Limits(CardLimits.Coins,  Loc.T("MÜNZEN (ALLE KARTEN)", "COINS (EVERY CARD)"));
                Limits(CardLimits.Badges, Loc.T("ABZEICHEN AM BILD (ALLE KARTEN)", "BADGES BESIDE THE PHOTO (EVERY CARD)"));
                break;
            case "profile":
                Toggle(Plugin.ProfileTiles, Loc.T("Profil in drei Spalten", "Profile in three columns"),
                    Loc.T("Karte und Positionen, Attribute mit Kacheln und Karriere, Info und Saison auf einem Bildschirm.",
                          "Card and positions, attributes with tiles and career, info and season on one screen."));
                Toggle(Plugin.OwnTiles, Loc.T("Eigene Kacheln", "Own tiles"),
                    Loc.T("Laune und Fitness als „Zustand“, Form und Training als Grafik. Aus: FMs Kacheln.",
                          "Morale and fitness as “Condition”, form and training as graphics. Off: FM's tiles."));
                Toggle(Plugin.HideWhileBuilding, Loc.T("Profil erst fertig zeigen", "Show the profile when it is ready"),
                    Loc.T("Ein neues Profil erscheint erst, wenn es umgebaut ist.", "A new profile shows once it has been rebuilt."));
                Toggle(Plugin.SubPagesBesideCard, Loc.T("Karte auf den Unterseiten", "Card on the sub-pages"),
                    Loc.T("Persönliches, Vertrag …: die große Karte neben FMs Seite. Aus: FMs eigener Kopf mit Foto.",
                          "Personal, Contract …: the big card beside FM's page. Off: FM's own header with the photo."));
                break;
            case "tactics":
                Toggle(Plugin.TacticsCardsEnabled, Loc.T("Spielerkarten auf dem Taktikfeld", "Player cards on the tactics pitch"),
                    Loc.T("Aus: runde Gesichter auf FMs Feld.", "Off: round faces on FM's pitch."));
                Choice(Plugin.TacticsSize, Loc.T("Größe der Karten", "Size of the cards"), null,
                    ("auto",  "Normal", false), ("large", Loc.T("Groß", "Large"), false), ("off", Loc.T("Aus", "Off"), false));
                Toggle(Plugin.TacticsStatus, Loc.T("Zustand, Füße und Laune", "Condition, feet and morale"), null);
                Toggle(Plugin.TacticsStars, Loc.T("Sterne", "Stars"), null);
                Toggle(Plugin.TacticsRoles, Loc.T("Rollen", "Roles"), null);
                Choice(Plugin.TacticsKeeper, Loc.T("Karte des Torwarts", "Keeper's card"), null,
                    ("middle", Loc.T("Mitte", "Middle"), false), ("left", Loc.T("Links neben dem Tor", "Left of the goal"), false));
                Toggle(Plugin.PitchFacesEnabled, Loc.T("Gesichter statt Trikots", "Faces instead of shirts"),
                    Loc.T("Aus dem Facepack, auf dem Feld und in den Listen.", "From the facepack, on the pitch and in the lists."));
                break;
            case "start":
                Toggle(Plugin.StadiumsEnabled, Loc.T("Stadionbilder", "Stadium pictures"),
                    Loc.T("Aus dem Grafikordner bei Spielen und auf Vereinsseiten; ohne Bild das gezeichnete Stadion.",
                          "From the graphics folder for matches and on club pages; without one the drawn stadium."));
                Toggle(Plugin.StartBackground, Loc.T("Start- und Ladebildschirme", "Start and loading screens"),
                    Loc.T("Stadionfoto, Syralin-Spalte, Karten und die Einblendung beim Spielstart.",
                          "Stadium photo, Syralin column, cards and the intro when the game starts."));
                Toggle(Plugin.ClubAccent, Loc.T("Vereinsfarbe nur als Linie", "Club colour only as a line"),
                    Loc.T("Leisten und Profilköpfe in Anthrazit, die Vereinsfarbe als Linie am unteren Rand.",
                          "Bars and profile headers in anthracite, the club colour as a line at the bottom."));
                break;
            case "keys":
                Head(Loc.T("TASTEN IM SPIEL", "KEYS IN THE GAME"));
                KeyRow(Plugin.ToggleKey, Loc.T("Skin an und aus", "Skin on and off"),
                    Loc.T("Schaltet alles aus, was das Plugin einsetzt, und wieder an.",
                          "Switches everything the plugin adds off and on again."));
                KeyRow(Plugin.ArchiveKey, Loc.T("Kartenarchiv", "Card archive"),
                    Loc.T("Jeder Spieler, der für dich gespielt hat, und deine markierten.",
                          "Every player who played for you, and the ones you marked."));
                KeyRow(Plugin.DumpKey, Loc.T("Bildschirm-Aufbau speichern", "Save the screen's layout"),
                    Loc.T("Für Fehlermeldungen: schreibt den Aufbau nach BepInEx\\IxveVia\\dumps.",
                          "For bug reports: writes the layout to BepInEx\\IxveVia\\dumps."));
                break;
            default:
                Choice(Plugin.Language, Loc.T("Sprache des Skins", "Language of the skin"), null,
                    ("auto", Loc.T("Wie FM", "Like FM"), false), ("de", "Deutsch", false), ("en", "English", false));
                Toggle(Plugin.VerboseLog, Loc.T("Ausführliches Protokoll", "Detailed log"),
                    Loc.T("Mehr Zeilen in BepInEx\\LogOutput.log, für Fehlermeldungen.",
                          "More lines in BepInEx\\LogOutput.log, for bug reports."));
                break;
        }
    }
    /// <summary>
    /// Adds a section heading to the current body; requires _body to be set.
    /// </summary>
    static void Head(string text) => _body.Add(Mk.Lbl(text, "jm-set__h"));

    // --- keys ---------------------------------------------------------------
    static int _takenFrame = -1;            // a pressed-and-taken key presses nothing else
    /// <summary>
    /// True while a key is being listened for, and for the whole frame in which Frame took a key or
    /// Escape. Other key handling can check this to skip that press.
    /// </summary>
    public static bool KeysBusy => _listen != null || _takenFrame == Time.frameCount;

    /// <summary>
    /// Builds a new array on each access. SetKey walks it to find a binding that clashes with the
    /// new key.
    /// </summary>
    static ConfigEntry<KeyCode>[] KeyEntries => new[] { Plugin.ToggleKey, Plugin.ArchiveKey, Plugin.DumpKey };

    /// <summary>One frame of key listening.</summary>
    public static void Frame()
    {
        // Nothing to do unless a row is listening.
        if (_listen == null) return;
        // If the window closed while listening, the listening state is dropped silently.
        if (!IsOpen) { _listen = null; _hint = null; return; }
        // Escape is checked first. It cancels listening, and the frame is marked as taken so
        // KeysBusy covers this press too.
        if (Keys.Pressed(KeyCode.Escape)) { _takenFrame = Time.frameCount; _listen = null; _hint = null; Draw(); return; }
        foreach (var k in KeyCheck.Allowed)
            if (Keys.Pressed(k))
            {
                // Marked before SetKey, so the frame counts as taken even though SetKey redraws
                // and logs.
                _takenFrame = Time.frameCount;
                // The entry is copied before _listen is cleared, because SetKey ends in Draw and
                // KeyRow renders a row as listening while _listen still points at it.
                var entry = _listen;
                _listen = null; _hint = null;
                SetKey(entry, k);
                return;
            }
        bool any = false;
        // If Keyboard.current is null, the null-conditional comparison yields false; any exception
        // also leaves any false.
        try { any = Keyboard.current?.anyKey.wasPressedThisFrame == true; }
        catch { }
        // Allowed keys already returned above, so this branch catches only keys that cannot be
        // bound. It shows the hint and keeps listening.
        if (any)
        {
            _hint = Loc.T("Diese Taste geht nicht – Buchstaben und Zahlen braucht FM selbst." +
                " Nimm F1–F12, Einfg, Pos1, Ende, Bild auf/ab, Pause oder Rollen. Esc bricht ab.",
                "That key does not work – FM needs letters and numbers itself." +
                " Use F1–F12, Insert, Home, End, Page Up/Down, Pause or Scroll Lock. Esc cancels.");
            Draw();
        }
    }

    /// <summary>
    /// One row per bindable key, with the current key, a Change or Cancel item, and an Off item
    /// when a key is set.
    /// </summary>
    static void KeyRow(ConfigEntry<KeyCode> entry, string label, string what)
    {
        bool listening = _listen == entry;
        var users = KeyCheck.Users(entry.Value);
        // Precedence of the info text: while listening, the hint or the default prompt; otherwise
        // a list of other users of the key before the description; otherwise just the description.
        string info = listening
            ? _hint ?? Loc.T("Drück jetzt die Taste: F1–F12, Einfg, Pos1, Ende, Bild auf/ab, Pause oder Rollen. Esc bricht ab.",
                             "Press the key now: F1–F12, Insert, Home, End, Page Up/Down, Pause or Scroll Lock. Esc cancels.")
            : users.Count > 0 ? Loc.T("Auch belegt von ", "Also used by ") + string.Join(", ", users) + ". " + what : what;
        var row = Row(label, info);
        var seg = Mk.El("jm-set__seg");
        // The first item always carries the on class and shows the key name, or a placeholder
        // while listening. Clicking it starts listening too.
        var on = Mk.Lbl(listening ? Loc.T("Taste …", "Key …") : KeyCheck.Name(entry.Value), "jm-set__seg-item");
        on.AddToClassList("jm-set__seg-item--on");
        Hover.OnClick(on, () => Listen(entry));
        seg.Add(on);
        var change = Mk.Lbl(listening ? Loc.T("Abbrechen", "Cancel") : Loc.T("Ändern", "Change"), "jm-set__seg-item");
        // Acts as Cancel for the row that is listening and as Change for any other row, which
        // moves listening over to this one.
        Hover.OnClick(change, () => { if (_listen == entry) { _listen = null; _hint = null; Draw(); } else Listen(entry); });
        seg.Add(change);
        // KeyCode.None is 0, so Off is shown only when a key is actually bound.
        if (entry.Value != 0)
        {
            var off = Mk.Lbl(Loc.T("Aus", "Off"), "jm-set__seg-item");
            Hover.OnClick(off, () => { _listen = null; _hint = null; SetKey(entry, KeyCode.None); });
            seg.Add(off);
        }
        row.Add(seg);
    }

    static void Listen(ConfigEntry<KeyCode> entry) { _listen = entry; _hint = null; Draw(); }

    /// <summary>
    /// Binding a key that another entry already holds swaps the two. For example, with ToggleKey F5
    /// and ArchiveKey F6, setting ArchiveKey to F5 moves ToggleKey to F6. If the entry had no key,
    /// the other one ends up unbound.
    /// </summary>
    static void SetKey(ConfigEntry<KeyCode> entry, KeyCode k)
    {
        var old = entry.Value;
        // Clearing a key with None never touches the other entries.
        if (k != KeyCode.None)
            foreach (var other in KeyEntries)
                if (other != entry && other.Value == k)
                {
                    other.Value = old;
                    Plugin.Logger.LogInfo($"Setting {other.Definition.Key} = {old} (swapped)");
                }
        entry.Value = k;
        Plugin.Logger.LogInfo($"Setting {entry.Definition.Key} = {k}");
        // Clashes with key users outside these entries are only logged, not resolved.
        foreach (var name in KeyCheck.Users(k))
            Plugin.Logger.LogInfo($"Keys: {k} is also used by {name}.");
        Applied();
    }

    /// <summary>
    /// Appends a label column to the body and returns the row, so the caller can add its control
    /// beside it. The sub line is left out when it is null or empty.
    /// </summary>
    static VisualElement Row(string label, string sub)
    {
        var r = Mk.El("jm-set__opt");
        var l = Mk.El("jm-set__opt-l");
        l.Add(Mk.Lbl(label, "jm-set__opt-label"));
        if (!string.IsNullOrEmpty(sub)) l.Add(Mk.Lbl(sub, "jm-set__opt-sub"));
        r.Add(l);
        _body.Add(r);
        return r;
    }
    /// <summary>
    /// Segmented choice for a string entry, where each value tuple gives the stored value, its
    /// shown name and whether it is locked.
    /// </summary>
    static void Choice(ConfigEntry<string> entry, string label, string sub, params (string value, string name, bool locked)[] values)
    {
        var row = Row(label, sub);
        var seg = Mk.El("jm-set__seg");
        // The stored value is trimmed and lowercased before comparing, so " Sand" still highlights
        // "sand". A null or unknown value highlights no segment.
        string cur = (entry.Value ?? "").Trim().ToLowerInvariant();
        foreach (var (value, name, locked) in values)
        {
            var a = Mk.Lbl(name, "jm-set__seg-item");
            if (cur == value) a.AddToClassList("jm-set__seg-item--on");
            // Locked items stay visible with a tooltip, but their click handler returns without
            // writing anything.
            if (locked) { a.AddToClassList("jm-set__seg-item--locked"); a.tooltip = Loc.T("Mit der Vollversion", "With the full version"); }
            string val = value;
            Hover.OnClick(a, () =>
            {
                if (locked) return;
                // The click writes the option's own value, which also normalizes the stored text.
                entry.Value = val;
                Plugin.Logger.LogInfo($"Setting {entry.Definition.Key} = {val}");
                Applied();
            });
            seg.Add(a);
        }
        row.Add(seg);
    }

    /// <summary>
    /// Adds the rows for one limit kind: how many at once, which win when there are more, whether
    /// earned ones appear by themselves, and the order where the kind has one.
    /// </summary>
    static void Limits(CardLimits.Kind kind, string head)
    {
        Head(head);
        // If Most is above 5, the choices are 1 to 5 plus 0 shown as "all"; otherwise they run
        // from 1 to Most with no "all". For example, Most 3 gives 1, 2, 3, and Most 8 gives 1, 2,
        // 3, 4, 5, all.
        var counts = kind.Most > 5 ? new[] { 1, 2, 3, 4, 5, 0 } : Enumerable.Range(1, kind.Most).ToArray();
        Pick(Loc.T("Höchstens gleichzeitig", "At most at once"), null,
            counts.Select(n => (n == 0 ? Loc.T("alle", "all") : n.ToString(),
                n == 0 ? kind.Max.Value <= 0 : kind.Max.Value > 0 && kind.Limit == n, (Action)(() => kind.Max.Value = n))).ToArray());
        Pick(Loc.T("Bei mehr gelten", "With more, these apply"),
            Loc.T("Die zuletzt angeschalteten verdrängen die ältesten.", "The ones switched on last push out the oldest."),
            (Loc.T("die zuletzt angeschalteten", "switched on last"), kind.Latest.Value, (Action)(() => kind.Latest.Value = true)),
            (Loc.T("die ersten", "the first ones"), !kind.Latest.Value, (Action)(() => kind.Latest.Value = false)));
        Pick(Loc.T("Verdiente kommen", "Earned ones come"),
            Loc.T("Nur von Hand: die Karte zeigt nur, was du im Karten-Editor anschaltest.",
                  "Only by hand: the card shows only what you switch on in the card editor."),
            (Loc.T("von selbst", "by themselves"), !kind.Manual.Value, (Action)(() => kind.Manual.Value = false)),
            (Loc.T("nur von Hand", "only by hand"), kind.Manual.Value, (Action)(() => kind.Manual.Value = true)));
        // The order row is added only for kinds that have a ByTier entry.
        if (kind.ByTier != null)
            Pick(Loc.T("Reihenfolge", "Order"),
                Loc.T("Höchste Stufe zuerst, gleiche Stufe in deiner Reihenfolge; bei mehr als erlaubt bleiben die höchsten.",
                      "Highest tier first, the same tier in your order; with more than allowed the highest stay."),
                (CardEditor.TierFirst(kind), kind.ByTier.Value, (Action)(() => kind.ByTier.Value = true)),
                (Loc.T("wie gewählt", "as chosen"), !kind.ByTier.Value, (Action)(() => kind.ByTier.Value = false)));
    }

    /// <summary>
    /// Like Choice, but each option carries its own on flag, computed at draw time, and a setter.
    /// The log line names the shown label, not a config key.
    /// </summary>
    static void Pick(string label, string sub, params (string name, bool on, Action set)[] values)
    {
        var row = Row(label, sub);
        var seg = Mk.El("jm-set__seg");
        foreach (var (name, on, set) in values)
        {
            var a = Mk.Lbl(name, "jm-set__seg-item");
            if (on) a.AddToClassList("jm-set__seg-item--on");
            // The setter runs before Applied, so the redraw already reads the new value.
            Hover.OnClick(a, () => { set(); Plugin.Logger.LogInfo($"Setting {label} = {name}"); Applied(); });
            seg.Add(a);
        }
        row.Add(seg);
    }

    /// <summary>
    /// On/off switch for a bool entry; the on class reflects the value read at draw time.
    /// </summary>
    static void Toggle(ConfigEntry<bool> entry, string label, string sub)
    {
        var row = Row(label, sub);
        var tg = Mk.El("jm-set__tg", entry.Value ? "jm-set__tg--on" : null);
        tg.Add(Mk.El("jm-set__tg-knob"));
        Hover.OnClick(tg, () =>
        {
            // Flips the value that is current at click time, not the one captured when the switch
            // was drawn.
            entry.Value = !entry.Value;
            Plugin.Logger.LogInfo($"Setting {entry.Definition.Key} = {entry.Value}");
            Applied();
        });
        row.Add(tg);
    }

    /// <summary>
    /// Called after every setting change. A failing card refresh is swallowed so the window still
    /// redraws to show the new value.
    /// </summary>
    static void Applied()
    {
        try { PlayerCard.Refresh(); } catch { }
        Draw();
    }
}
