/*
 * Binds the plugin's settings, creates one hidden, persistent Unity object with a MonoBehaviour,
 * and drives every feature from that object's Update. Load stores each config entry in a static
 * field that the rest of the code reads through .Value, hands the card-limit entries to
 * CardLimits, and registers Ticker with the IL2CPP class injector before adding it as a component.
 * Each frame, Ticker.Update runs the settings window and global ticks, then the hotkeys, then the
 * per-frame card work, and finally a slower throttled pass. Features.Run wraps most passes in a
 * numbered slot that counts errors, pauses a feature that keeps failing, and reports timings about
 * once a minute.
 */
using System;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
namespace IxveVia;

[BepInPlugin(Id, "IxveVia", Version)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Passed to the BepInPlugin attribute, so it must stay a compile-time constant; BepInEx
    /// identifies the plugin by this id.
    /// </summary>
    public const string Id = "com.syralin.journeyman";
    /// <summary>
    /// Also used in the attribute, and repeated in the startup log line.
    /// </summary>
    public const string Version = "1.31.0";

    /// <summary>
    /// Assigned at the start of Load; before that it is null, so code that runs earlier cannot log
    /// through it.
    /// </summary>
    internal static ManualLogSource Logger;
    /// <summary>
    /// These static entries are filled only in Load and read through .Value at the point of use, so
    /// a value set on an entry later is seen on the next frame.
    /// </summary>
    internal static ConfigEntry<bool> CardsEnabled, ShowUpgrades, ClubAccent, PitchFacesEnabled;
    internal static ConfigEntry<bool> TacticsCardsEnabled;
    internal static ConfigEntry<string> TacticsSize;
    internal static ConfigEntry<string> TacticsKeeper;
    internal static ConfigEntry<bool> TacticsStatus, TacticsStars, TacticsRoles;
    internal static ConfigEntry<bool> ProfileTiles, OwnTiles, HideWhileBuilding, SubPagesBesideCard;
    internal static ConfigEntry<string> CardTone, TrophyLook, EditorFolded, CardsFor, CardScope;
    internal static ConfigEntry<int> FoilLimit;
    internal static ConfigEntry<bool> FoilLatest;
    internal static ConfigEntry<bool> StadiumsEnabled;
    internal static ConfigEntry<bool> StartBackground;
    internal static ConfigEntry<string> Language;
    internal static ConfigEntry<bool> VerboseLog;
    internal static ConfigEntry<string> ExtraGraphics;
    internal static ConfigEntry<bool> Fm26Graphics;
    internal static ConfigEntry<KeyCode> DumpKey, ToggleKey, ArchiveKey;

    /// <summary>Own log switch for when something needs the details; customers only see the slow summary lines.</summary>
    internal static bool Verbose => VerboseLog?.Value ?? false;

    /// <summary>
    /// true: German texts; false: English.
    /// </summary>
    internal static bool German => Loc.German;

    /// <summary>
    /// BepInEx calls this once at startup. Every entry is bound before the Ticker exists, because
    /// Update reads Plugin.DumpKey and the other entries without null checks.
    /// </summary>
    public override void Load()
    {
        // Log is the source BasePlugin gives this plugin; a static copy lets the other classes
        // write to the same log.
        Logger = Log;
        // Config.Bind reads the stored value for this section and key from the plugin's config
        // file, or creates it with the default. Renaming a section or key therefore drops the
        // value a user had saved.
        CardsEnabled = Config.Bind("Karten", "Aktiv", true,
            "Journeybook card instead of FM's portrait in the player profile. · Journeybook-Karte statt des FM-Porträts im Spielerprofil.");
        ProfileTiles = Config.Bind("Karten", "KachelnImProfilkopf", true,
            "Player profile on one screen in three columns: card and positions, attributes with tiles and career, info and season. · Spielerprofil auf einen Bildschirm in drei Spalten: Karte und Positionen, Attribute mit Kacheln und Karriere, Info und Saison.");
        OwnTiles = Config.Bind("Karten", "EigeneKacheln", true,
            "Player profile: morale and fitness as one tile \"Condition\", form and training as graphics (read from FM's tiles). Off: FM's tiles. · Im Spielerprofil: Laune und Fitness als eine Kachel \"Zustand\", Form und Training als Grafik (aus FMs Kacheln gelesen). Aus: FMs Kacheln.");
        HideWhileBuilding = Config.Bind("Karten", "ProfilErstFertigZeigen", true,
            "Show a newly opened player profile only once the plugin has rebuilt it (a few frames). · Ein neu geöffnetes Spielerprofil erst zeigen, wenn das Plugin es umgebaut hat (wenige Bilder), statt den Umbau sichtbar zu machen.");
        SubPagesBesideCard = Config.Bind("Karten", "KarteAufUnterseiten", false,
            "Other pages of the player profile (Personal, Contract …): false = no card, FM's own header with photo; true = the big card beside FM's page. · Andere Unterseiten des Spielerprofils (Personal, Contract …): false = keine Karte, FMs eigener Kopf mit Foto; true = die große Karte neben FMs Seite.");
        CardTone = Config.Bind("Karten", "Kartenton", "slate",
            "Card tone: slate (dark) or sand (light). · Ton der Karte: slate (Schiefer, dunkel) oder sand (hell).");
        TrophyLook = Config.Bind("Karten", "Pokalstil", "flat",
            "Trophies on the title coins: flat (free), embossed or original (with the Trading Card Album licence). · Pokale auf den Titel-Münzen: flat (flach, frei), embossed (geprägt) oder original (Originalbild, mit der Lizenz des Sammelkartenhefts).");
        FoilLimit = Config.Bind("Karten", "FoilsHoechstens", 3,
            "How many foils a card shows at once (0 = all). · Wie viele Foils eine Karte gleichzeitig zeigt (0 = alle).");
        FoilLatest = Config.Bind("Karten", "FoilsLetzteGelten", true,
            "With more foils than allowed: true = the last ones apply (the newest switched on), false = the first ones. · Bei mehr Foils als erlaubt: true = die letzten gelten (die zuletzt angeschalteten), false = die ersten.");
        // Max gets the entry itself, not its current number, so CardLimits reads the live setting
        // each time instead of a copy taken at startup.
        CardLimits.Foils.Max = FoilLimit;
        CardLimits.Foils.Latest = FoilLatest;
        // The coin and badge entries below are bound straight into CardLimits with no field on
        // Plugin, so CardLimits is the only way to reach them.
        CardLimits.Foils.Manual = Config.Bind("Karten", "FoilsNurVonHand", false,
            "true = earned foils do not come on by themselves, only the ones you switch on in the card editor. · true = verdiente Foils kommen nicht von selbst, nur die im Karten-Editor angeschalteten.");
        CardLimits.Coins.Max = Config.Bind("Karten", "MuenzenHoechstens", 5,
            "How many coins a card shows (1–5). · Wie viele Münzen eine Karte zeigt (1–5).");
        CardLimits.Coins.Latest = Config.Bind("Karten", "MuenzenLetzteGelten", true,
            "With more coins than allowed: true = the ones put on last apply, false = the first ones stay. · Bei mehr Münzen als erlaubt: true = die zuletzt gewählten gelten, false = die ersten bleiben.");
        CardLimits.Coins.Manual = Config.Bind("Karten", "MuenzenNurVonHand", false,
            "true = no coins until you pick them in the card editor. · true = keine Münzen, bis du sie im Karten-Editor wählst.");
        CardLimits.Coins.ByTier = Config.Bind("Karten", "MuenzenNachStufe", true,
            "true = the highest tier on the left (same tier: your order), false = your order only. · true = höchste Stufe links (gleiche Stufe: deine Reihenfolge), false = nur deine Reihenfolge.");
        CardLimits.Badges.Max = Config.Bind("Karten", "AbzeichenHoechstens", 4,
            "How many badges beside the photo (1–4). · Wie viele Abzeichen am Bild (1–4).");
        CardLimits.Badges.Latest = Config.Bind("Karten", "AbzeichenLetzteGelten", true,
            "With more badges than allowed: true = the ones switched on last apply, false = the first ones stay. · Bei mehr Abzeichen als erlaubt: true = die zuletzt angeschalteten gelten, false = die ersten bleiben.");
        CardLimits.Badges.Manual = Config.Bind("Karten", "AbzeichenNurVonHand", false,
            "true = badges beside the photo only when you switch them on in the card editor. · true = Abzeichen am Bild nur, wenn du sie im Karten-Editor anschaltest.");
        CardLimits.Badges.ByTier = Config.Bind("Karten", "AbzeichenNachStufe", true,
            "true = the highest tier on top (same tier: the usual order), false = the usual order only. · true = höchste Stufe oben (gleiche Stufe: gewohnte Reihenfolge), false = nur die gewohnte Reihenfolge.");
        EditorFolded = Config.Bind("Karten", "EditorEingeklappt", "",
            "Folded panels of the card editor (set by the editor). · Eingeklappte Kästen des Karten-Editors (setzt der Editor).");
        ShowUpgrades = Config.Bind("Karten", "Aufwertungen", true,
            "Shows a new card tier, foil or badge of your own players once, big, when you open their profile. · Zeigt eine neue Kartenstufe, einen neuen Foil oder ein neues Abzeichen deiner eigenen Spieler einmal groß, wenn du ihr Profil öffnest.");
        CardsFor = Config.Bind("Karten", "KartenBei", "all",
            "Who gets a card on his profile: all, mineex (your players and ex-players) or mine (only your players); the others keep FM's profile. · Wer eine Karte im Profil bekommt: all (alle), mineex (eigene und Ex-Spieler) oder mine (nur eigene); die anderen behalten FMs Profil.");
        CardScope = Config.Bind("Karten", "WasZaehlt", "career",
            "What the card counts: career (the whole career) or mine (only the seasons at your club, like the Journeybook). · Was die Karte zählt: career (ganze Karriere) oder mine (nur die Saisons bei deinem Verein, wie im Journeybook).");
        PitchFacesEnabled = Config.Bind("Karten", "GesichterAufDemFeld", true,
            "Faces (facepack) instead of shirts on the tactics pitch. · Gesichter (Facepack) statt Trikots auf dem Taktikfeld.");
        TacticsCardsEnabled = Config.Bind("Karten", "TaktikKarten", true,
            "Tactics screen: player cards on a wider pitch (FM's player list beside it with all columns, faces in its rows). Off: round faces on FM's pitch. · Taktik-Bildschirm: Spielerkarten auf breiterem Feld (FMs Spielerliste daneben mit allen Spalten, Gesichter in den Zeilen). Aus: runde Gesichter auf FMs Feld.");
        TacticsSize = Config.Bind("Taktik", "KartenGroesse", "auto",
            "Cards on the tactics pitch: auto (normal size), large or off (FM's tiles). When a formation does not fit, cards step aside, then get smaller. Also in the Cards menu on the pitch. · Karten auf dem Taktikfeld: auto (normale Größe), large (groß) oder off (FMs Kacheln). Passt eine Formation nicht, weichen Karten seitlich aus, dann werden sie kleiner. Auch im Menü Karten auf dem Feld.");
        TacticsStatus = Config.Bind("Taktik", "KarteZustand", true,
            "Condition, feet and morale on the tactics cards. · Zustand, Füße und Laune auf den Taktikkarten.");
        TacticsStars = Config.Bind("Taktik", "KarteSterne", true,
            "Stars on the tactics cards. · Sterne auf den Taktikkarten.");
        TacticsRoles = Config.Bind("Taktik", "KarteRollen", true,
            "Roles on the tactics cards. · Rollen auf den Taktikkarten.");
        TacticsKeeper = Config.Bind("Taktik", "Torwart", "middle",
            "Keeper's card: middle or left (beside the goal). · Karte des Torwarts: middle (Mitte) oder left (links neben dem Tor).");
        StadiumsEnabled = Config.Bind("Stadion", "Bilder", true,
            "Stadium picture from the graphics folder for matches and on club pages. · Stadionbild aus dem Grafikordner bei Spielen und auf Vereinsseiten.");
        StartBackground = Config.Bind("Stadion", "Startbild", true,
            "Start and loading screen in the skin's look (stadium photo, Syralin column, cards). · Start- und Ladebildschirm im Skin-Look (Stadionfoto, Syralin-Spalte, Karten).");
        // "auto" follows FM's own language; "de" or "en" fixes the plugin's language regardless of FM's.
        Language = Config.Bind("Allgemein", "Sprache", "auto",
            "Language of the plugin's texts: auto (FM's language), de or en. · Sprache der Texte des Plugins: auto (wie FM), de oder en.");
        ExtraGraphics = Config.Bind("Grafik", "WeitereOrdner", "",
            "More graphics folders with stadium or face packs (separated by ;). The FM27 graphics folder is always read. · Weitere Grafikordner mit Stadion- oder Gesichtspaketen (getrennt durch ;). Der FM27-Grafikordner wird immer gelesen.");
        Fm26Graphics = Config.Bind("Grafik", "AuchFM26Ordner", false,
            "Also read the FM26 graphics folder (off: only FM27's, the standard; on: FM26's first, FM27 wins). · Auch den FM26-Grafikordner lesen (aus: nur der von FM27, Standard; an: FM26 zuerst, FM27 gewinnt).");
        VerboseLog = Config.Bind("Allgemein", "AusfuehrlichesProtokoll", false,
            "Writes more to the BepInEx log (for troubleshooting). · Schreibt mehr ins BepInEx-Protokoll (für die Fehlersuche).");
        ClubAccent = Config.Bind("Vereinsfarben", "NurAkzent", true,
            "Bars and profile headers in anthracite, the club colour only as a line at the bottom. · Leisten und Profilköpfe in Anthrazit, die Vereinsfarbe nur als Linie am unteren Rand.");
        // The key flips Ticker._off, which is only a field, so the on/off state is not saved and
        // the plugin starts switched on again.
        ToggleKey = Config.Bind("Tasten", "KartenUmschalten", KeyCode.F10,
            "Switches everything the plugin adds (card, faces, stadium pictures) on and off. · Schaltet alles, was das Plugin einsetzt (Karte, Gesichter, Stadionbilder), an und aus.");
        ArchiveKey = Config.Bind("Tasten", "Kartenarchiv", KeyCode.F3,
            "Opens the card archive: every player who played for you, and the ones you marked. · Öffnet das Kartenarchiv: jeder Spieler, der für dich gespielt hat, und deine markierten.");

        DumpKey = Config.Bind("Tasten", "OberflaecheSpeichern", KeyCode.F9,
            "Writes the layout of the current screen to BepInEx/IxveVia/dumps (for development). · Schreibt den Aufbau des aktuellen Bildschirms nach BepInEx/IxveVia/dumps (für die Weiterentwicklung).");
        KeyCheck.Run();

        // Il2CppInterop must know a managed MonoBehaviour type before AddComponent can create it
        // inside the IL2CPP runtime.
        ClassInjector.RegisterTypeInIl2Cpp<Ticker>();
        var go = new GameObject("IxveVia");
        // DontDestroyOnLoad keeps the ticker alive across scene loads, and HideAndDontSave keeps
        // it out of the hierarchy and out of asset unloading.
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        Ticker.Instance = go.AddComponent<Ticker>();

        Log.LogInfo($"IxveVia {Version} loaded (language {(German ? "German" : "English")}, setting {Language.Value}, FM {Loc.FmLanguage()}).");
        // Wrapped on its own, so a failure while describing the system only logs a warning; Load
        // has already set everything up by this point.
        try { Log.LogInfo(Platform.Describe()); }
        catch (Exception e) { Log.LogWarning($"System: not readable ({e.Message})."); }
    }
}

/// <summary>
/// The single per-frame driver. Unity calls Update on the object created in Load, and every plugin
/// feature is reached from here.
/// </summary>
public class Ticker : MonoBehaviour
{
    internal static Ticker Instance;
    /// <summary>
    /// _next gates the slow pass and _cardNext gates PlayerCard.Tick. Both are compared with
    /// Time.unscaledTime, so they keep running while the game's timeScale is zero.
    /// </summary>
    private float _next, _cardNext;
    /// <summary>
    /// _listCalls is the last BindList.Calls seen. _errors counts exceptions caught in Update, and
    /// only the first five are logged.
    /// </summary>
    private int _listCalls, _errors;
    /// <summary>
    /// Starts false, so every feature is active from the first frame.
    /// </summary>
    private bool _off;

    /// <summary>
    /// Il2CppInterop creates the managed wrapper through this pointer constructor, so the type
    /// needs it even though no code here calls it.
    /// </summary>
    public Ticker(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Runs inside Features slot 6, every frame that cards are on. Any exception from the unwrapped
    /// calls here ends the rest of the method for that frame and counts as an error of slot 6.
    /// </summary>
    private static void HoverFrame()
    {
        CardEditor.Frame();
        CardUpgrade.Frame();
        CardArchiveView.Frame();
        // While the archive is open, only its roots take part in hovering. Otherwise every
        // feature's roots are joined lazily and enumerated inside Hover.Frame.
        if (CardArchiveView.IsOpen) Hover.Frame(CardArchiveView.HoverRoots);
        else Hover.Frame(ProfileLayout.HoverRoots()
            .Concat(PlayerCard.AllCards).Concat(TacticsCards.HoverRoots).Concat(TacticsPage.HoverRoots)
            .Concat(HoverCard.HoverRoots).Concat(StartScreen.HoverRoots).Concat(LoadScreen.HoverRoots)
            .Concat(SettingsWindow.HoverRoots).Concat(CardEditor.StartRoots)
            .Concat(ClubOverview.HoverRoots).Concat(PortalPage.HoverRoots)
            .Concat(TrainingMail.HoverRoots).Concat(ScoutingMail.HoverRoots)
            .Concat(FitnessMail.HoverRoots).Concat(InjuryMail.HoverRoots)
            .Concat(CardArchiveView.HoverRoots));
        // The tactics frames are gated by PitchFacesEnabled, not by TacticsCardsEnabled.
        if (Plugin.PitchFacesEnabled.Value) { TacticsPage.Frame(); TacticsCards.Frame(); }
        HoverCard.Frame();
        ClubOverview.StaffPopups();
        // With ProfileTiles off, RemoveAll runs every frame, so the teardown repeats for as long
        // as the setting stays off.
        if (Plugin.ProfileTiles.Value) Features.Run(TrainingPage.Frame, true, 7);
        else TrainingPage.RemoveAll();
        if (Plugin.ProfileTiles.Value) Features.Run(ClubOverview.Frame, true, 15);
        else ClubOverview.RemoveAll();
        if (Plugin.ProfileTiles.Value) Features.Run(PortalPage.Frame, true, 16);
        else PortalPage.RemoveAll();
        if (Plugin.ProfileTiles.Value) Features.Run(NewsPaper.Frame, true, 17);
        else NewsPaper.RemoveAll();
        if (Plugin.ProfileTiles.Value) Features.Run(MessagePaper.Frame, true, 20);
        else MessagePaper.RemoveAll();
        // InkText and CardSeal run whatever the settings, in their own slots 21 and 22.
        Features.Run(InkText.Tick, true, 21);
        Features.Run(CardSeal.Tick, true, 22);
        FmNav.Tick();
    }

    /// <summary>
    /// The order matters. Global ticks come first, then hotkeys, then the per-frame card work, and
    /// last the throttled pass, which may return early.
    /// </summary>
    private void Update()
    {
        try
        {
            // Runs first so that KeysBusy already reflects this frame when the hotkeys below are
            // checked.
            SettingsWindow.Frame();
            // While KeysBusy is set, no hotkey in this method fires.
            if (!SettingsWindow.KeysBusy && Keys.Pressed(Plugin.DumpKey.Value)) TreeDump.Write();
            // These ticks run even while the plugin is switched off, and they are not wrapped in
            // Features. An exception here skips the rest of this frame's Update.
            BootVideo.Tick();
            GraphicsIndex.Tick();
            NewgenFaces.Tick();
            Graveyard.Sweep();
            SkinRoot.Tick();
            // One Escape press closes one overlay, in this order: the settings window, then the
            // editor opened from the archive, then the archive view, then the editor opened from
            // the start.
            if (SettingsWindow.IsOpen || CardEditor.IsStart || CardArchiveView.IsOpen)
            {
                if (!SettingsWindow.KeysBusy && Keys.Pressed(KeyCode.Escape))
                {
                    if (SettingsWindow.IsOpen) SettingsWindow.Close();
                    else if (CardEditor.IsArchive) CardEditor.Close();
                    else if (CardArchiveView.IsOpen) CardArchiveView.Close();
                    else CardEditor.Close();
                }
            }
            // Switching on does nothing right away; the features rebuild on their next ticks.
            if (!SettingsWindow.KeysBusy && Keys.Pressed(Plugin.ToggleKey.Value))
            {
                _off = !_off;
                Plugin.Logger.LogInfo("Journeyman elements " + (_off ? "off" : "on"));
                // Switching off tears down every element the plugin added. ClubColours below still
                // runs while off.
                if (_off)
                {
                    Hover.RemoveAll();
                    CardEditor.Close();
                    CardArchiveView.Close();
                    ProfileLayout.RemoveAll();
                    TrainingPage.RemoveAll();
                    ClubOverview.RemoveAll();
                    PortalPage.RemoveAll();
                    NewsPaper.RemoveAll();
                    MessagePaper.RemoveAll();
                    HoverCard.RemoveAll();
                    PlayerCard.RemoveAll();
                    PitchFaces.RemoveAll();
                    ListFaces.RemoveAll();
                    RowLists.Clear();
                    Stadiums.RemoveAll();
                    StartScreen.RemoveAll();
                    LoadScreen.RemoveAll();
                    BootScreen.RemoveAll();
                }
            }
            // Mouse back button: its own light pass, ahead of the card ticks, so a press is taken before they rebuild.
            if (!_off) MouseBack.Frame();
            // The archive key works only while the plugin is on and cards are enabled.
            if (!_off && Plugin.CardsEnabled.Value && !SettingsWindow.KeysBusy && Keys.Pressed(Plugin.ArchiveKey.Value))
                CardArchiveView.Toggle();
            if (!_off && Plugin.CardsEnabled.Value)
            {
                PlayerCard.Animate();                 // every frame: only card textures, no layout
                if (Plugin.ProfileTiles.Value) Features.Run(ProfileLayout.Frame, true, 4); // every frame: no FM re-layout can survive
                Features.Run(HoverFrame, true, 6);              // every frame: hover and the pitch path bar
                // A grown list sets _next to zero, which forces the slow pass to run in this same
                // frame.
                var page = PageWatch.Look();
                bool pageChanged = page.Changed;
                if (page.ListGrew) _next = 0;
                // Fires once per change, because _listCalls is updated every frame. It is ignored
                // while no card exists.
                bool binds = BindList.Calls != _listCalls && PlayerCard.AllCards.Any();
                _listCalls = BindList.Calls;
                // Example: PlayerCard.Tick runs at t = 10.00 s, so the next timed run is due at
                // 10.15 s. A page change at 10.05 s runs it at once and moves the next timed run
                // to 10.20 s.
                if (Time.unscaledTime >= _cardNext || pageChanged || binds)
                {
                    _cardNext = Time.unscaledTime + 0.15f;
                    Features.Run(PlayerCard.Tick, true, 0);
                }
            }
            else if (PageWatch.Look().ListGrew) _next = 0;   // switched off: do not linger behind FM
            // Everything below runs only on the slow cadence.
            if (Time.unscaledTime < _next) return;
            // Example: while unscaledTime is still below TacticsCards.FastUntil, the pass repeats
            // every 0.1 s; after that, every 0.4 s.
            _next = Time.unscaledTime + (Time.unscaledTime < TacticsCards.FastUntil ? 0.1f : 0.4f);

            if (Plugin.ClubAccent.Value) ClubColours.Tick(); // with the plugin off, the club colours apply
            // The remaining slow ticks stop here while the plugin is switched off.
            if (_off) return;

            // Each slot index from 0 to 22 is used by exactly one call in this file. A new feature
            // needs an unused index below 24, because the per-slot arrays hold 24 entries.
            Features.Run(PitchFaces.Tick, Plugin.PitchFacesEnabled.Value, 1);
            Features.Run(Stadiums.Tick, Plugin.StadiumsEnabled.Value, 2);
            Features.Run(Diagnose.Tick, true, 3);
            // PageMemory needs both cards and profile tiles to be on.
            Features.Run(PageMemory.Tick, Plugin.CardsEnabled.Value && Plugin.ProfileTiles.Value, 5);
            Features.Run(ListFaces.Tick, Plugin.PitchFacesEnabled.Value, 8);
            Features.Run(ProfileLayout.LearnRoleDetails, Plugin.CardsEnabled.Value, 9);
            Features.Run(RowLists.Tick, Plugin.CardsEnabled.Value, 10);
            Features.Run(MatchColours.Tick, Plugin.ClubAccent.Value, 18);
            Features.Run(ColourWatch.Tick, true, 19);
            // With StartBackground off, the start, load and boot screens are removed on the slow
            // cadence instead of ticked.
            if (Plugin.StartBackground.Value) Features.Run(StartScreen.Tick, true, 11);
            else StartScreen.RemoveAll();
            if (Plugin.StartBackground.Value) Features.Run(LoadScreen.Tick, true, 12);
            else LoadScreen.RemoveAll();
            Features.Run(Showcase.Tick, Plugin.CardsEnabled.Value, 13);
            if (Plugin.StartBackground.Value) Features.Run(BootScreen.Tick, true, 14);
            else BootScreen.RemoveAll();
        }
        catch (Exception e) // validate exceptions may not cross into the Unity delegate
        {
            // _errors is never reset, so after five warnings every later exception in Update
            // passes silently.
            if (_errors++ < 5) Plugin.Logger.LogWarning("Error (ignored): " + e);
        }
    }
}

/// <summary>
/// Runs a feature pass so that one broken feature never stops the others; ten errors in a row, spread
/// over at least three seconds, pause that feature for a while (rising up to two minutes) so a game
/// version that breaks it does not hammer the log again and again.
/// </summary>
internal static class Features
{
    /// <summary>
    /// These are per-slot arrays indexed by the slot number. A slot outside 0 to 23 throws in Run
    /// before the try block. Errors caps logging at five per slot, InRow counts consecutive
    /// failures, and Pauses counts the pauses so far and drives the backoff.
    /// </summary>
    private static readonly int[] Errors = new int[24], InRow = new int[24], Pauses = new int[24];
    /// <summary>
    /// Timings in milliseconds, collected since the last report; Report clears them.
    /// </summary>
    private static readonly double[] Total = new double[24], Worst = new double[24];
    private static readonly int[] Runs = new int[24];
    /// <summary>
    /// A zero in PausedUntil means the slot has not been paused. FirstInRow holds the time of the
    /// first failure in the current streak.
    /// </summary>
    private static readonly float[] PausedUntil = new float[24], FirstInRow = new float[24];
    private static readonly string[] Names = new string[24];
    private static readonly System.Diagnostics.Stopwatch Clock = new();
    /// <summary>
    /// The first report is due once unscaledTime reaches 60 s.
    /// </summary>
    private static float _report = 60;

    /// <summary>
    /// Returns without running or recording anything when the slot is disabled or paused. Otherwise
    /// it runs the tick, handles any exception, and records the elapsed time.
    /// </summary>
    public static void Run(Action tick, bool enabled, int slot)
    {
        if (!enabled) return;
        if (PausedUntil[slot] > 0 && Time.unscaledTime < PausedUntil[slot]) return;
        Clock.Restart();
        // A success resets only the streak. Pauses keeps its count, so the next pause of this slot
        // lasts longer.
        try { tick(); InRow[slot] = 0; }
        catch (Exception e)
        {
            // At most five warnings per slot for the whole session, counted across all streaks.
            if (Errors[slot]++ < 5) Plugin.Logger.LogWarning($"Error in {tick.Method.DeclaringType?.Name} (ignored): {e}");
            // The pause only counts errors spread over time; a burst that heals itself pauses nothing.
            if (InRow[slot]++ == 0) FirstInRow[slot] = Time.unscaledTime;
            // Example: a feature that fails on every 0.4 s slow pass reaches ten failures after
            // 3.6 s and pauses at the tenth. One that fails every frame goes past ten and pauses
            // at its first failure at least 3 s into the streak.
            if (InRow[slot] >= 10 && Time.unscaledTime - FirstInRow[slot] >= 3f)
            {
                InRow[slot] = 0;
                // The pause doubles from 5 s: 5, 10, 20, 40, 80, then 120. From the sixth pause on
                // it stays at the 120 s cap, because the exponent stops at 5 and 160 s is clipped.
                float pause = Math.Min(120f, 5f * (1 << Math.Min(Pauses[slot], 5)));
                Pauses[slot]++;
                PausedUntil[slot] = Time.unscaledTime + pause;
                // The warning is logged only for the first ten pauses of a slot; later pauses
                // still happen, silently.
                if (Pauses[slot] <= 10)
                    Plugin.Logger.LogWarning($"{tick.Method.DeclaringType?.Name}: 10 errors in a row – paused for {pause:0} s (pause {Pauses[slot]}). Last: {e.GetType().Name}: {e.Message}");
            }
        }
        // Failed runs are timed and counted as well.
        var ms = Clock.Elapsed.TotalMilliseconds;
        // The slot keeps the name of the first tick that used it.
        Names[slot] ??= tick.Method.DeclaringType?.Name;
        Total[slot] += ms; Runs[slot]++; if (ms > Worst[slot]) Worst[slot] = ms;
        // The report is checked only from here, so it comes at most once per 60 s and only while
        // some feature runs.
        if (Time.unscaledTime >= _report) Report();
    }

    /// <summary>
    /// Lists a slot only if its longest run reached 8 ms, or for every slot that ran when verbose
    /// logging is on. Example: 120 runs totalling 60 ms show as 0.5 ms. Every slot that ran is
    /// reset whether it was listed or not.
    /// </summary>
    private static void Report()
    {
        // Rescheduled before building the text, so the next report is due 60 s from now.
        _report = Time.unscaledTime + 60f;
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < Runs.Length; i++)
        {
            if (Runs[i] == 0) continue;
            if (Worst[i] >= 8 || Plugin.Verbose) sb.Append($" {Names[i]} {Total[i] / Runs[i]:0.0} ms (longest {Worst[i]:0} ms);");
            Total[i] = Worst[i] = 0; Runs[i] = 0;
        }
        // Nothing is logged when no slot qualified.
        if (sb.Length > 0) Plugin.Logger.LogInfo("Time per pass:" + sb);
    }
}
