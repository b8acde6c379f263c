/*
 * Lays its own card over the training-report tile of an open training message and keeps it in step
 * with the game's data. Frame runs every frame. It calls Attach at most every 0.5 s, which finds
 * the tile and the game's bound player name, reads the player's values into a Data snapshot
 * through hidden probe elements, and rebuilds the card only when Data.Key changes. Each of the
 * card's four training fields gets a nearly invisible copy of the game's dropdown template.
 * Dropdowns builds these copies, Race picks one, PlaceDropdowns lays it over its field, Pending
 * opens it on a click, and WatchSelection follows the choice. All static state, including the
 * card, hosts, candidates, probes, map, preview box and changed picking modes, is torn down by
 * RemoveAll when the mail closes or the tile changes.
 */
using BepInEx.Core.Logging.Interpolation;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UIElements;
using SI.Bindable;

namespace IxveVia
{
    internal static partial class TrainingMail
    {
        /// <summary>
        /// Serves both as the card element's name and as its USS class, so the jm-tm style rules
        /// apply to it.
        /// </summary>
        private const string CardName = "jm-tm";

        /// <summary>
        /// Probes looks a box up by this name under the name's parent, so a box that is already
        /// there is reused instead of being added a second time.
        /// </summary>
        private const string ProbesName = "jm-tm-probes";

        /// <summary>
        /// Snapshot of everything the card shows for one player. Each string stays empty when the
        /// game gave nothing, and Key folds the whole snapshot into one string for change
        /// detection.
        /// </summary>
        private sealed class Data
        {
            public string Name = "";
            public string Id = "";
            public string Age = "";
            public string Pos = "";
            public string Rating = "";
            public string Condition = "";
            public string Sharpness = "";
            public string Fatigue = "";
            public string Morale = "";
            public string Happy = "";
            public string Ip = "";
            public string Oop = "";
            public string Focus = "";
            public string Intensity = "";

            /// <summary>
            /// Key of the field the message body complains about ("ip", "oop", "focus" or
            /// "intensity"), or empty. Build highlights that field and adds the warning line.
            /// </summary>
            public string Hot = "";

            /// <summary>
            /// Number of attribute rows whose mark is above zero. It appears only in the log line
            /// written after a build.
            /// </summary>
            public int Marks;

            /// <summary>
            /// Holds "1" when the tile shows a no-data or no-progression text and is empty
            /// otherwise. It is a string so that it can take part in Key.
            /// </summary>
            public string NoProgress = "";

            public float Stars = -1f;

            /// <summary>
            /// The ability-* classes of the game's star icons. Build copies them unchanged onto its
            /// own boxes, so the game's star styles draw them.
            /// </summary>
            public List<string> StarClasses = new List<string>();

            /// <summary>
            /// Up to ten weekly ratings from the page memory, oldest first. When the memory has
            /// none, this holds the current rating alone, if that is above zero.
            /// </summary>
            public List<double> Weeks = new List<double>();

            /// <summary>
            /// Attribute groups. Each row holds the name, the displayed value and a mark: 2 for a
            /// key attribute, 1 for a helpful one, 0 for neither (see RowMark).
            /// </summary>
            public List<(string Group, List<(string Name, string Value, int Mark)> Rows)> Attrs =
                new List<(string, List<(string, string, int)>)>();

            /// <summary>
            /// Face texture from the graphics index or the face cache. FacePic from the game's own
            /// image stands in only while this is null.
            /// </summary>
            public Texture Face;

            public Pic FacePic;

            /// <summary>
            /// The combined position text. The pitch is drawn from it only when no spots were read
            /// from the positional map.
            /// </summary>
            public string Positions = "";

            /// <summary>
            /// One entry per pitch spot read from the game's map, holding a level word (which may
            /// be empty) and the color found there.
            /// </summary>
            public List<(string Spot, string Level, Color Color)> Spots =
                new List<(string, string, Color)>();

            /// <summary>
            /// Holds only feet whose mark is above zero. The foot is stored as "left" or "right" so
            /// the icon class can be built from it.
            /// </summary>
            public List<(string Foot, string Value, int Mark)> Feet =
                new List<(string, string, int)>();

            // The card is only rebuilt when what it shows has changed.
            public string Key()
            {
                // Key counts a texture by its instance id but a FacePic only as 1, so swapping one
                // picture for another without a texture does not change the key. Plugin.German is
                // part of the key, so switching the language rebuilds all labels. Attribute rows
                // contribute name, value and mark, so a changed mark alone also triggers a
                // rebuild.
                return string.Join("|", Name, Id, Age, Pos, Rating, Condition, Sharpness, Fatigue, Morale, Happy,
                    Ip, Oop, Focus, Intensity, Hot, NoProgress, string.Join(",", StarClasses),
                    string.Join(",", Weeks), Positions,
                    string.Join(",", Spots.Select((s) => s.Spot + s.Level + ColorUtility.ToHtmlStringRGB(s.Color))),
                    string.Join(",", Feet.Select((f) => f.Foot + f.Mark)),
                    Face != null ? Face.GetInstanceID() : (FacePic != null ? 1 : 0), Plugin.German,
                    string.Join(";", Attrs.Select((g) => g.Group + ":" + string.Join(",", g.Rows.Select((r) => r.Name + "=" + r.Value + "/" + r.Mark)))));
            }
        }

        /// <summary>
        /// The card laid over the tile. When it is null or has no panel there is no card, and
        /// Frame, HoverRoots and the hover hook all check for that.
        /// </summary>
        private static VisualElement _card;

        /// <summary>
        /// The game's tile that the card covers. Attach compares it by native pointer to tell a new
        /// tile from the same one.
        /// </summary>
        private static VisualElement _tile;

        /// <summary>
        /// The card's own name label. PlacePreview and Frame test whether the mouse is over it, and
        /// Build resets it on every rebuild.
        /// </summary>
        private static VisualElement _nameEl;

        /// <summary>
        /// The game's bound player-name text carrying a link, found in another tile of the message.
        /// Its parent hosts the probe box, the positional map and the preview box, and its binding
        /// path sets _root.
        /// </summary>
        private static VisualElement _fmName;

        /// <summary>
        /// The probe box in use, so that CanEdit and RemoveAll can reach it outside Attach.
        /// </summary>
        private static VisualElement _probes;

        /// <summary>
        /// Key of the data last built. Setting it to empty forces the next Attach to rebuild.
        /// </summary>
        private static string _key = "";

        // Elements whose overflow was changed, with FM's value (to restore them).
        private static readonly List<(VisualElement Row, StyleEnum<Overflow> Was)> Clips =
            new List<(VisualElement, StyleEnum<Overflow>)>();

        /// <summary>
        /// Keys of one-time log lines. Add returns false for a repeat, which keeps each such
        /// message to a single line. Nothing here clears the set, so the limit holds across mails.
        /// </summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Relative binding paths, each put under _root + "." to make one probe. Probe and CanEdit
        /// later look values up by these same relative paths, so any path read there must also
        /// appear in this list.
        /// </summary>
        private static readonly string[] Paths = new string[35]
        {
            "UniqueId", "Age", "BestPositionShortString", "PositionCombinedString", "ConditionString", "Footedness.LeftFootedness",
            "Footedness.LeftFootednessString", "Footedness.RightFootedness", "Footedness.RightFootednessString", "SharpnessStatusDescription", "MoraleString", "Fatigue", "PlayerTraining.TrainingRating",
            "PlayerTraining.Workload", "HappinessTraining.Description", "HappinessTraining", "PlayerTraining.HappinessTraining", "PlayerTraining.HappinessString", "PlayerTraining.AdditionalFocus.IndividualTrainingType.Name", "PlayerTraining.AdditionalFocus.IndividualTrainingTypeRow.DisplayValue",
            "PlayerTraining.AdditionalFocus.DisplayValue", "PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensityRow.DisplayValue", "PlayerTraining.TrainingIntensityOrRest.DisplayValue", "PlayerTraining.TrainingPosition.NewPositionAndRoleRow.DisplayValue", "PlayerTraining.TrainingPosition.NewPositionAndRoleRow.Name",
            "PlayerTraining.OOPTraining.IndividualOOPTrainingRoleRow.DisplayValue", "PlayerTraining.OOPTraining.IndividualOOPTrainingRole.Name", "PlayerTraining.OOPTraining.IndividualOOPTrainingRole.DisplayValue", "PlayerTraining.OOPTraining.IndividualOOPTrainingRoleRow.Name", "PlayerTraining.AdditionalFocus.IndividualTrainingType.DisplayValue", "PlayerTraining.TrainingPosition.TargetRole.Name",
            "PlayerTraining.TrainingPosition.CanEdit", "PlayerTraining.OOPTraining.CanEdit", "PlayerTraining.AdditionalFocus.CanEdit", "PlayerTraining.TrainingIntensityOrRest.CanEdit"
        };

        /// <summary>
        /// Tile holding the game's name element. The hover hook treats the mouse inside it as being
        /// over the card.
        /// </summary>
        private static VisualElement _nameTile;

        /// <summary>
        /// Yields the card as the single root while it is on a panel, and nothing otherwise.
        /// </summary>
        public static IEnumerable<VisualElement> HoverRoots
        {
            get
            {
                if (_card == null || _card.panel == null)
                {
                    return Array.Empty<VisualElement>();
                }

                return new VisualElement[1] { _card };
            }
        }

        private static VisualElement _capEl;

        /// <summary>
        /// Max height applied to the capped element. UnCap restores the old value only while the
        /// element still has this one, within 0.5 px; -1 means no cap.
        /// </summary>
        private static float _capVal = -1f;

        private static float _capTileW;

        private static bool _capFailed;

        /// <summary>
        /// First segment of the name's binding path, such as person or player. Every probe path and
        /// every rig alias starts with it; it defaults to person until PersonName finds the name.
        /// </summary>
        private static string _root = "person";

        /// <summary>
        /// Scroll views whose wheel step was set to zero, each stored with its earlier step so
        /// UnCap can give it back.
        /// </summary>
        private static readonly List<(ScrollView Sv, float Was)> Locked = new List<(ScrollView, float)>();

        /// <summary>
        /// Registers a hover owner once for the whole type. While the card is on a panel, a pick
        /// inside the covered tile or the name tile is reported as belonging to the card; in every
        /// other case the hook answers null.
        /// </summary>
        static TrainingMail()
        {
            Hover.Owners.Add(delegate (VisualElement picked) {
                if (_card == null || _card.panel == null)
                {
                    return null;
                }

                if (Inside(picked, _tile) || Inside(picked, _nameTile))
                {
                    return _card;
                }

                return null;
            });
        }

        /// <summary>
        /// A tile counts as the training report when it contains the development-expectation
        /// element, or when it holds at least 20 attribute rows in total under the three row names.
        /// </summary>
        public static bool Is(VisualElement tile)
        {
            if (Tree.ByName(tile, "PlayerReportDevExpect") != null)
            {
                return true;
            }

            int seen = 0;
            string[] array = new string[3] { "clickable-attributes_row", "non-clickable-attributes_row", "attributes_row" };
            foreach (string q in array)
            {
                // Query's second argument is the element name, so rows are counted by their exact
                // name, not by class.
                seen += UQueryExtensions.Query(tile, q, (string)null).Build().ToList().Count;
            }

            // Example: 14 rows named clickable-attributes_row plus 6 named attributes_row add up
            // to 20, which is enough.
            return seen >= 20;
        }

        /// <summary>
        /// Checks for the word on the plain, lower-cased message title, so English and German
        /// titles both match. A missing title becomes an empty string and matches nothing.
        /// </summary>
        public static bool IsTrainingMail(VisualElement top)
        {
            string title = (Bind.Plain(Tree.Text(Tree.ByName(top, "MessageTitle"))) ?? "").ToLowerInvariant();
            return title.Contains("training") || title.Contains("trainings");
        }

        /// <summary>
        /// Last measured content height of the card in layout pixels. It is 0 until Fit stores a
        /// value, and HeightFor uses it only when it is above 40.
        /// </summary>
        private static float _need;

        /// <summary>
        /// Measures how tall the card's content is. For each non-empty column it takes the bottom
        /// of the column's last child plus the offsets of the column and the columns box, plus 14
        /// px of margin. If the content overflows the card, the tight class is added once and the
        /// next pass measures again. Otherwise a change of more than 1 px is stored in _need and
        /// logged once per whole-pixel value.
        /// </summary>
        private static void Fit()
        {
            if (_card == null)
            {
                return;
            }

            // A card under 10 px high, or one not laid out yet (NaN), gives no meaningful
            // comparison, so nothing is measured.
            float fm = _card.layout.height;
            VisualElement cols = Tree.ByClass(_card, "jm-tm__cols");
            if (cols == null || float.IsNaN(fm) || fm < 10f)
            {
                return;
            }

            float need = 0f;
            for (int c = 0; c < cols.hierarchy.childCount; c++)
            {
                VisualElement column = cols.hierarchy[c];
                if (column.hierarchy.childCount == 0)
                {
                    continue;
                }

                VisualElement last = column.hierarchy[column.hierarchy.childCount - 1];
                if (float.IsNaN(last.layout.yMax))
                {
                    // A NaN bottom means the column has no layout yet. The whole measurement is
                    // dropped rather than kept as a partial maximum.
                    return;
                }

                // Example: columns box at y 40, column at 0, last child ending at 300 gives 40 + 0
                // + 300 + 14 = 354.
                need = Math.Max(need, cols.layout.y + column.layout.y + last.layout.yMax + 14f);
            }

            if (need < 40f)
            {
                return;
            }

            // Returns right after adding the class, so _need is never updated from a layout
            // measured before the tight style applied.
            if (need > fm + 1f && !_card.ClassListContains("jm-tm--tight"))
            {
                _card.AddToClassList("jm-tm--tight");
                return;
            }

            // Changes of 1 px or less are ignored, which stops HeightFor from reacting to rounding
            // jitter.
            if (Math.Abs(need - _need) > 1f)
            {
                _need = need;
                if (Logged.Add("need" + (int)need))
                {
                    Plugin.Logger.LogInfo($"Training mail: card needs {(int)need} px of FM's {(int)fm} px tile" + (need > fm + 1f ? " – the lower part runs over." : "."));
                }
            }
        }

        /// <summary>Height the mail tile needs for the card; -1 keeps FM's height.</summary>
        public static float HeightFor(VisualElement tile)
        {
            // Answers only for the tile the card lies on, compared by native pointer, and only
            // once a need above 40 has been measured. In every other case it returns -1.
            if (_tile == null || tile == null || !_tile.Pointer.Equals(tile.Pointer) || !(_need > 40f))
            {
                return -1f;
            }

            // Adds 50 px and 14 px of room to the measured need; for a need of 354 the tile asks
            // for 418.
            return _need + 50f + 14f;
        }

        /// <summary>
        /// Gives back the capped element's max height and overflow, and the wheel steps of the
        /// locked scroll views. Each is restored only while it still holds the value set here, so
        /// any later change by the game is kept. Errors from detached elements are swallowed, and
        /// the bookkeeping is reset in every case.
        /// </summary>
        private static void UnCap()
        {
            try
            {
                if (_capEl != null)
                {
                    // Style lengths are floats, so the check allows a 0.5 px difference from the
                    // stored cap.
                    if (_capVal > 0f && Math.Abs(_capEl.style.maxHeight.value.value - _capVal) < 0.5f)
                    {
                        _capEl.style.maxHeight = _capOldMax;
                    }

                    if (_capEl.style.overflow.value == Overflow.Hidden)
                    {
                        _capEl.style.overflow = _capOldOverflow;
                    }
                }

                // A step that is no longer zero was changed by someone else and stays as it is.
                foreach ((ScrollView sv, float old) in Locked)
                {
                    if (sv != null && sv.mouseWheelScrollSize == 0f)
                    {
                        sv.mouseWheelScrollSize = old;
                    }
                }
            }
            catch (Exception)
            {
            }

            // The reset sits outside the try block, so a failed restore still empties the lists.
            Locked.Clear();
            _capEl = null;
            _capVal = -1f;
            _capTileW = 0f;
        }

        private static StyleLength _capOldMax;

        private static StyleEnum<Overflow> _capOldOverflow;

        /// <summary>
        /// Restores the overflow of the elements recorded in Clips that are still Visible, then
        /// forgets all of them. An element whose overflow the game has changed since then keeps its
        /// new value.
        /// </summary>
        private static void CloseChain()
        {
            try
            {
                foreach ((VisualElement e, StyleEnum<Overflow> old) in Clips)
                {
                    // Only Visible counts as the state set here; any other value is left alone.
                    if (e.style.overflow.value == Overflow.Visible)
                    {
                        e.style.overflow = old;
                    }
                }
            }
            catch (Exception)
            {
            }

            Clips.Clear();
        }

        // FM's own dropdown templates per field; the flag lets a field take FM's template before
        // it is complete.
        private static readonly (string Key, string Template, bool Scroll)[] DropTemplates = new (string, string, bool)[4]
        {
            ("ip", "PlayerTrainingPositionDropdownTemplate", false),
            ("oop", "PlayerOOPTrainingPositionDropdownWithBackgroundTemplate", true),
            ("focus", "PlayerTrainingFocusDropdownTemplate", false),
            ("intensity", "PlayerTrainingIntensityDropdownTemplate", true)
        };

        /// <summary>
        /// The card's field boxes by field key, emptied and refilled by each Build. PlaceDropdowns
        /// lays the host of the same key over each box.
        /// </summary>
        private static readonly Dictionary<string, VisualElement> FieldEls = new Dictionary<string, VisualElement>();

        /// <summary>
        /// The current dropdown host per field key. During a race it is the first candidate; after
        /// Race it is the winning level's host.
        /// </summary>
        private static readonly Dictionary<string, VisualElement> Hosts = new Dictionary<string, VisualElement>();

        /// <summary>
        /// Keys whose template could not be built. Dropdowns does not try them again, and nothing
        /// here empties the set.
        /// </summary>
        private static readonly HashSet<string> DropFailed = new HashSet<string>();

        // Extra binds for hosts whose FM copy still shows no words.
        private static readonly Dictionary<string, int> Rebinds = new Dictionary<string, int>();

        /// <summary>
        /// Dropdowns does its work at most once every 1.5 s of unscaled time.
        /// </summary>
        private static float _nextDrop;

        // Levels above FM's name row at which the hosts are tried.
        private static readonly int[] Levels = new int[1] { 0 };

        /// <summary>
        /// One label per level. These are used in log lines, and their count sets the index range
        /// of a race.
        /// </summary>
        private static readonly string[] VariantNames = Levels.Select((l) => "level " + l).ToArray();

        /// <summary>
        /// For each key, the hosts built at each level that are still in play. Race narrows each
        /// list down to the chosen level.
        /// </summary>
        private static readonly Dictionary<string, List<(int Index, VisualElement Host)>> Candidates =
            new Dictionary<string, List<(int, VisualElement)>>();

        // The level that was chosen; -1 while all are tried at once.
        private static int _variant = -1;

        /// <summary>
        /// Time when the latest set of candidates was added. Race stops waiting for words 6 s after
        /// it.
        /// </summary>
        private static float _raceSince;

        /// <summary>
        /// Each host together with its key and the rig built for it. FeedAliases removes entries
        /// whose host has left the panel.
        /// </summary>
        private static readonly Dictionary<VisualElement, (string Key, Rig R)> Rigs =
            new Dictionary<VisualElement, (string, Rig)>();

        // Fields whose copy reported a live alias, as "key:path".
        private static readonly HashSet<string> Aliased = new HashSet<string>();

        /// <summary>
        /// Field whose list was seen open. WatchSelection follows it using _selBefore, the value
        /// shown when the list opened, and _selSince, the last time the list was seen open.
        /// </summary>
        private static string _selKey;

        private static string _selBefore;

        private static float _selSince;

        /// <summary>
        /// Original picking modes of elements that NoPick set to Ignore, keyed by native pointer so
        /// the same element can be found again. The first mode stored for an element is the one
        /// kept.
        /// </summary>
        private static readonly Dictionary<IntPtr, PickingMode> Unpicked = new Dictionary<IntPtr, PickingMode>();

        private const string PosMapName = "jm-tm-posmap";

        /// <summary>
        /// The fourteen spot names looked up by element name in the positional map. This list also
        /// sets the order in which faint dots are added for spots the map did not report.
        /// </summary>
        private static readonly string[] Spots = new string[14]
        {
            "GK", "DL", "DC", "DR", "WBL", "DMC", "WBR", "ML", "MC", "MR", "AML", "AMC", "AMR", "ST"
        };

        /// <summary>
        /// The hidden instance of the game's positional pitch. PosSpots reads the spot styles from
        /// it.
        /// </summary>
        private static VisualElement _posMap;

        /// <summary>
        /// Set when the pitch template could not be instantiated, which stops further attempts.
        /// RemoveAll does not reset it.
        /// </summary>
        private static bool _posMapFailed;

        /// <summary>
        /// Time the map was added. PosSpots waits 4 s after it before treating an empty map as a
        /// failure.
        /// </summary>
        private static float _posMapAt;

        private static readonly string[] GroupNames = new string[8]
        {
            "Technical", "SetPieces", "Mental", "Physical", "Goalkeeping", "GKTechnical", "GKMental", "GKPhysical"
        };

        /// <summary>
        /// English and German attribute names per group, compared case-insensitively by Listed.
        /// Technical also holds the set-piece names, and Groups takes those out again.
        /// </summary>
        private static readonly string[] Technical = new string[28]
        {
            "Corners", "Crossing", "Dribbling", "Finishing", "First Touch", "Free Kick Taking", "Heading", "Long Shots", "Long Throws", "Marking",
            "Passing", "Penalty Taking", "Tackling", "Technique", "Ecken", "Flanken", "Dribbling", "Abschluss", "Ballannahme", "Freistöße",
            "Kopfball", "Weitschüsse", "Weite Einwürfe", "Manndeckung", "Passspiel", "Elfmeter", "Tackling", "Technik"
        };

        /// <summary>
        /// These names are a subset of Technical; Groups gives them their own group.
        /// </summary>
        private static readonly string[] SetPieces = new string[8]
        {
            "Corners", "Free Kick Taking", "Long Throws", "Penalty Taking", "Ecken", "Freistöße", "Weite Einwürfe", "Elfmeter"
        };

        /// <summary>
        /// Mental names in both languages. A name in no list at all ends up in the goalkeeping
        /// group.
        /// </summary>
        private static readonly string[] Mental = new string[28]
        {
            "Aggression", "Anticipation", "Bravery", "Composure", "Concentration", "Decisions", "Determination", "Flair", "Leadership", "Off The Ball",
            "Positioning", "Teamwork", "Vision", "Work Rate", "Aggressivität", "Antizipation", "Mut", "Nervenstärke", "Konzentration", "Entscheidungen",
            "Entschlossenheit", "Kreativität", "Führungsqualitäten", "Ohne Ball", "Stellungsspiel", "Teamwork", "Übersicht", "Einsatzfreude"
        };

        /// <summary>
        /// Physical names in both languages; Balance appears in both halves because the two
        /// languages share the word.
        /// </summary>
        private static readonly string[] Physical = new string[16]
        {
            "Acceleration", "Agility", "Balance", "Jumping Reach", "Natural Fitness", "Pace", "Stamina", "Strength",
            "Antritt", "Beweglichkeit", "Balance", "Sprungkraft", "Grundfitness", "Schnelligkeit", "Ausdauer", "Kraft"
        };

        /// <summary>
        /// A pressed field waiting to be opened: its key, the player to fall back to (_pendPlayer),
        /// and the earliest time Pending may act (_pendAt).
        /// </summary>
        private static string _pendKey;

        private static string _pendPlayer;

        private static float _pendAt;

        /// <summary>
        /// Stays 0 until the list has been asked to open, then holds the time at which Pending
        /// checks whether it opened.
        /// </summary>
        private static float _verifyAt;

        /// <summary>
        /// Time the current tile got its card; it is used only in the build log.
        /// </summary>
        private static float _openedAt;

        /// <summary>
        /// Clicks sent to a dropdown that did not open; Pending sends two at most.
        /// </summary>
        private static int _retries;

        /// <summary>
        /// Call counts per message key for Tell. Nothing here clears it, so each limit holds for
        /// the whole session.
        /// </summary>
        private static readonly Dictionary<string, int> Told = new Dictionary<string, int>();

        private const string PreviewName = "jm-tm-preview";

        /// <summary>
        /// The hidden box bound to the name link's value. While the mouse is not over the card's
        /// name, it is parked at left -5000.
        /// </summary>
        private static VisualElement _preview;

        /// <summary>
        /// Set when the name link yields no player, so no further attempt is made for this mail.
        /// RemoveAll clears it, so the next mail tries again.
        /// </summary>
        private static bool _previewFailed;

        /// <summary>
        /// The name-cell template inside the preview box. It stays null until the game can
        /// instantiate the template.
        /// </summary>
        private static VisualElement _previewTpl;

        /// <summary>
        /// Pointer of the name element the box was made for. A different name element gets a fresh
        /// box.
        /// </summary>
        private static IntPtr _previewPreloaded;

        /// <summary>
        /// Time the mouse entered the card's name; 0 while the mouse is outside.
        /// </summary>
        private static float _previewOverSince;

        /// <summary>
        /// Card elements set to Ignore so the mouse reaches the box underneath, each with its
        /// earlier mode.
        /// </summary>
        private static readonly List<(VisualElement El, PickingMode Was)> PreviewPassed =
            new List<(VisualElement, PickingMode)>();

        /// <summary>
        /// Time the mouse left the card's name; 0 while the mouse is over it or has not left yet.
        /// </summary>
        private static float _previewLeftAt;

        /// <summary>
        /// Keeps one dropdown copy per field key next to the game's name, with at most one pass
        /// every 1.5 s. A host that is still attached where it was put is kept; if it shows no
        /// words and its rig is not attached, it gets up to six extra binds. If the host is gone or
        /// misplaced, it is removed. Unless the key failed before, or its template is incomplete
        /// and the key may not use it early, a candidate is then built for each level still in
        /// play. The pass ends with Race.
        /// </summary>
        private static void Dropdowns()
        {
            // The parent of the game's name text anchors every host, so nothing happens until
            // PersonName has found the name.
            VisualElement chrome = _fmName?.hierarchy.parent;
            if (chrome == null || Time.unscaledTime < _nextDrop)
            {
                return;
            }
            // The next pass is scheduled before any work starts, so a pass that returns early
            // still waits the full interval.
            _nextDrop = Time.unscaledTime + 1.5f;

            foreach ((string key, string template, bool scroll) in DropTemplates)
            {
                // Inside(_fmName, cur.parent) holds when the host's parent is the name itself or
                // one of its ancestors, which means the host still sits where Up put it.
                if (Hosts.TryGetValue(key, out VisualElement cur) && cur.panel != null && cur.hierarchy.parent != null && Inside(_fmName, cur.hierarchy.parent))
                {
                    // A copy that still shows no words is bound again a few times.
                    if (!Words(cur, 0).Any())
                    {
                        // A rig that reports Attached is left alone even while it shows no words;
                        // only unattached rigs are bound again.
                        if (!Rigs.TryGetValue(cur, out (string, Rig) rg) || !rg.Item2.Attached)
                        {
                            Rebinds.TryGetValue(key, out int rb);
                            if (rb < 6)
                            {
                                Rebinds[key] = rb + 1;
                                Bind.Now(cur);
                                NoPick(cur);
                                continue;
                            }

                            // Once six binds are used up, the copy is left as it is and only
                            // logged once per key.
                            if (Tell("stillempty" + key, 1))
                            {
                                Plugin.Logger.LogInfo($"Training mail: FM's copy for '{key}' still without FM's values after {rb} binds.");
                            }

                            continue;
                        }
                    }

                    // -1 marks a key whose words have already been reported, so this log line
                    // appears only once until a new host set resets the counter to 0.
                    if (Rebinds.TryGetValue(key, out int done) && done >= 0)
                    {
                        Plugin.Logger.LogInfo($"Training mail: FM's copy for '{key}' shows '{string.Join(" | ", Words(cur, 0).Take(2))}' after {done} extra binds.");
                        Rebinds[key] = -1;
                    }

                    continue;
                }

                if (DropFailed.Contains(key))
                {
                    continue;
                }

                try
                {
                    // cur is null when there was no host. Otherwise it is a host that left the
                    // panel or moved away, and it must go before a new one is built.
                    cur?.RemoveFromHierarchy();
                }
                catch (Exception)
                {
                }
                Hosts.Remove(key);

                // An incomplete template is waited for, unless the key's Scroll flag allows it
                // now; in the table that is oop and intensity.
                bool whole = Templates.Complete(template);
                if (!whole && !scroll)
                {
                    if (Logged.Add("ddwait" + key))
                    {
                        Plugin.Logger.LogInfo($"Training mail: FM's {template} not complete yet – field '{key}' waits until FM has loaded its parts.");
                    }

                    continue;
                }

                // Before a level is chosen, every level gets a candidate; after that, only the
                // chosen level does.
                var variants = _variant >= 0 ? new int[1] { _variant } : Enumerable.Range(0, VariantNames.Length).ToArray();
                var list = new List<(int, VisualElement)>();
                foreach (int v in variants)
                {
                    VisualElement cand = Host(key, v, template);
                    // A null result ends the loop for this key. If no candidate was built at all,
                    // the key is marked as failed below.
                    if (cand == null)
                    {
                        break;
                    }

                    // Each candidate is added Levels[v] steps above the name's parent, stopping at
                    // the si-tile. With the single level 0, that is the parent itself.
                    Up(chrome, Levels[v]).Add(cand);
                    Bind.Now(cand);
                    NoPick(cand);
                    list.Add((v, cand));
                }

                if (list.Count == 0)
                {
                    DropFailed.Add(key);
                    Plugin.Logger.LogInfo($"Training mail: FM's {template} not found – field '{key}' cannot open FM's list.");
                    continue;
                }

                // The first candidate serves as host until Race chooses. The rebind counter starts
                // again at 0, and the race clock restarts for every new set.
                Candidates[key] = list;
                Hosts[key] = list[0].Item2;
                Rebinds[key] = 0;
                _raceSince = Time.unscaledTime;
                // The dropdown search is only for the log line, which reports whether the copy
                // contains a dropdown at all.
                VisualElement dd = Tree.Find(list[0].Item2, (x) => x.TryCast<SIDropdown>() != null);
                Plugin.Logger.LogInfo($"Training mail: FM's {template} laid over the field '{key}' ({(whole ? "whole" : "FM's label part missing")}, dropdown {(dd != null ? "found" : "MISSING")}, {(list.Count > 1 ? list.Count + " ways tried at once" : "way '" + VariantNames[list[0].Item1] + "'")}).");
            }

            Race();
        }

        // Up to n levels up, never past FM's tile.
        private static VisualElement Up(VisualElement e, int n)
        {
            // Stops early at the root, so a chain shorter than n returns its topmost element.
            for (int i = 0; i < n && e.hierarchy.parent != null; i++)
            {
                // The si-tile test comes before each step, so e never climbs past an si-tile, even
                // when n is larger than the distance.
                if (e.ClassListContains("si-tile"))
                {
                    break;
                }
                e = e.hierarchy.parent;
            }

            return e;
        }

        /// <summary>
        /// Builds one candidate: a 200×34 absolute host that ignores the mouse, holding a rig root
        /// stretched to fill it. Returns null when the rig produced no template. The oop copy is
        /// retargeted before use.
        /// </summary>
        private static VisualElement Host(string key, int v, string template)
        {
            // A nearly invisible host that does not take the player's clicks.
            var host = new VisualElement { name = "jm-tm-dd-" + key, pickingMode = PickingMode.Ignore };
            host.style.position = Position.Absolute;
            host.style.left = 0f;
            host.style.top = 0f;
            host.style.width = 200f;
            host.style.height = 34f;
            host.style.opacity = 0.01f;

            // The rig line from RigLine describes the copy's aliases, its template and the probes
            // read back from it.
            Rig rig = Rig.Build(RigLine(key, template), 0, "Training mail " + key);
            if (rig.Template == null)
            {
                return null;
            }

            // Only the out-of-possession copy has its selection binding rewritten.
            if (key == "oop")
            {
                Retarget(rig.Template);
            }

            rig.Root.style.width = Length.Percent(100f);
            rig.Root.style.height = Length.Percent(100f);
            host.Add(rig.Root);
            // Registering the host in Rigs lets FeedAliases tick this rig on every Attach.
            Rigs[host] = ((key, rig));
            return host;
        }

        /// <summary>
        /// Points the OOP copy's dropdown selection binding at
        /// trainingposition.IndividualOOPTrainingRoleRow, which the oop scope in RigLine maps to
        /// the player's OOPTraining row. The old binding is logged once. If the template has no
        /// dropdown or the setter throws, the binding stays as it was.
        /// </summary>
        private static void Retarget(VisualElement template)
        {
            SIDropdown dd = Tree.Find(template, (x) => x.TryCast<SIDropdown>() != null)?.TryCast<SIDropdown>();
            if (dd == null)
            {
                Plugin.Logger.LogInfo("Training mail: OOP copy without a dropdown – its choice target stays.");
                return;
            }

            string was = "?";
            try
            {
                was = dd.SelectionValueBinding?.ToString() ?? "null";
            }
            catch (Exception)
            {
            }

            try
            {
                // The path is relative to the copy's scope aliases, not to _root.
                dd.SelectionValueBinding = new BindingPath("trainingposition.IndividualOOPTrainingRoleRow");
                if (Tell("retarget", 1))
                {
                    Plugin.Logger.LogInfo($"Training mail: OOP copy writes its choice into trainingposition.IndividualOOPTrainingRoleRow (was {was}).");
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogInfo("Training mail: OOP choice target not changed – " + e.Message);
            }
        }

        /// <summary>
        /// Composes the rig description of one field, with sections separated by "|". In order they
        /// hold: an R section with the human root, an S section with the shared and field-specific
        /// aliases, the field's alias probe plus the TrainingPosition CanEdit path, an UNWRAP
        /// marker, a T section naming the template, and finally the choices path followed by
        /// ShownPaths.
        /// </summary>
        private static string RigLine(string key, string template)
        {
            string person = _root;
            string training = _root + ".PlayerTraining";
            string common = $"team={person}.Team, training={training}, judge={person}.Team.AssistantManagerOrBestCoach, ";
            // Example for ip with root person:
            // trainingposition=person.PlayerTraining.TrainingPosition, with the selected-row and
            // value aliases below it. Any key that is not ip, oop or focus gets the intensity
            // aliases.
            string own = key switch
            {
                "ip" => $"trainingposition={training}.TrainingPosition, @selectedpositionandrole={training}.TrainingPosition.NewPositionAndRoleRow, @positionandrole={training}.TrainingPosition.NewPositionAndRole",
                "oop" => $"trainingposition={training}.OOPTraining, selectedpositionandrole={training}.OOPTraining.IndividualOOPTrainingRoleRow, positionandrole={training}.OOPTraining.IndividualOOPTrainingRole",
                "focus" => "additionalfocus=" + training + ".AdditionalFocus",
                _ => $"intensityorrest={training}.TrainingIntensityOrRest, intensity={training}.TrainingIntensityOrRest.IndividualTrainingIntensityRow, @row={training}.TrainingIntensityOrRest.IndividualTrainingIntensityRow"
            };
            string scope = common + own;
            // All paths derive from _root, so a name bound under player instead of person changes
            // the whole line.
            return $"R human=game.GameCurrentManager:1145176065 | S {scope} | {AliasProbe(key)}, {training}.TrainingPosition.CanEdit | UNWRAP | T {template} | {ChoicesPath(key)}, {string.Join(", ", ShownPaths(key))}";
        }

        /// <summary>
        /// Lifts the children of every scope element (a remapper or expectation, recognised by type
        /// or by component) into that element's place in its parent, keeping their order, and
        /// counts the scopes lifted. Recursion stops below depth 40, and the top-level call logs
        /// the total once per key.
        /// </summary>
        internal static int Unwrap(VisualElement e, string key, int depth = 0)
        {
            if (e == null || depth > 40)
            {
                return 0;
            }

            int lifted = 0;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                VisualElement child = e.hierarchy[i];
                if (IsScope(child))
                {
                    var kids = new List<VisualElement>();
                    for (int k = 0; k < child.hierarchy.childCount; k++)
                    {
                        kids.Add(child.hierarchy[k]);
                    }

                    child.RemoveFromHierarchy();
                    for (int k = 0; k < kids.Count; k++)
                    {
                        e.hierarchy.Insert(i + k, kids[k]);
                    }

                    lifted++;
                    // i-- makes the loop visit the first lifted child next, so a scope that was
                    // directly inside a lifted scope is lifted too.
                    i--;
                }
                else
                {
                    lifted += Unwrap(child, key, depth + 1);
                }
            }

            if (depth == 0 && Tell("unwrapped" + key, 1))
            {
                Plugin.Logger.LogInfo($"Training mail: {lifted} of FM's scopes lifted out of the copy for '{key}'.");
            }

            return lifted;
        }

        /// <summary>
        /// Decides whether an element is one of the game's binding scopes.
        /// </summary>
        private static bool IsScope(VisualElement c)
        {
            // Elements named jm-* are this code's own and never count as scopes.
            if ((c.name ?? "").StartsWith("jm-", StringComparison.Ordinal))
            {
                return false;
            }

            if (c.TryCast<BindingRemapper>() != null || c.TryCast<BindingExpect>() != null)
            {
                return true;
            }

            SI.UI.ComponentElement ce = c.TryCast<SI.UI.ComponentElement>();
            if (ce == null)
            {
                return false;
            }

            try
            {
                for (int i = 0; i < ce.ComponentCount; i++)
                {
                    SI.UI.UIComponent comp = ce.m_components[i];
                    if (comp?.TryCast<BindingRemapperComponent>() != null || comp?.TryCast<BindingExpectComponent>() != null)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Replaces the mappings of every remapper component, and of every remapper element not
        /// named jm-*, below e with empty lists, and counts them. It recurses to depth 40 and logs
        /// the total once per key. Component errors are logged once per key; element errors are
        /// ignored.
        /// </summary>
        internal static int Strip(VisualElement e, string key, int depth = 0)
        {
            if (e == null || depth > 40)
            {
                return 0;
            }

            int emptied = 0;
            SI.UI.ComponentElement ce = e.TryCast<SI.UI.ComponentElement>();
            if (ce != null)
            {
                try
                {
                    for (int i = 0; i < ce.ComponentCount; i++)
                    {
                        BindingRemapperComponent rc = ce.m_components[i]?.TryCast<BindingRemapperComponent>();
                        if (rc != null)
                        {
                            // A fresh empty list is assigned rather than clearing the old one.
                            rc.Mappings = new Il2CppSystem.Collections.Generic.List<RemapInfo>();
                            emptied++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (Tell("strip" + key, 1))
                    {
                        Plugin.Logger.LogInfo($"Training mail: FM's component remapper in the copy for '{key}' not emptied – {ex.Message}");
                    }
                }
            }

            BindingRemapper remapper = e.TryCast<BindingRemapper>();
            if (remapper != null && !(e.name ?? "").StartsWith("jm-", StringComparison.Ordinal))
            {
                try
                {
                    remapper.Mappings = new Il2CppSystem.Collections.Generic.List<RemapInfo>();
                    emptied++;
                }
                catch (Exception)
                {
                }
            }

            for (int j = 0; j < e.hierarchy.childCount; j++)
            {
                emptied += Strip(e.hierarchy[j], key, depth + 1);
            }

            if (depth == 0 && Tell("stripped" + key, 1))
            {
                Plugin.Logger.LogInfo($"Training mail: {emptied} of FM's remappers emptied in the copy for '{key}'.");
            }

            return emptied;
        }

        /// <summary>
        /// Logs one line about a copy: the dropdown's choice count with its pending and enabled
        /// state, the probe bound to the choices path, the first three words shown, the value
        /// FmShown picks, and the copy's world rectangle.
        /// </summary>
        private static void Diagnose(VisualElement host, string key, string when)
        {
            SIDropdown dd = Tree.Find(host, (x) => x.TryCast<SIDropdown>() != null)?.TryCast<SIDropdown>();
            VisualElement list = Tree.Find(host, (x) => x.name == "jm-probe" && string.Equals(Bind.PathOf(x), ChoicesPath(key), StringComparison.OrdinalIgnoreCase));
            string choices = "–";
            try
            {
                if (dd != null)
                {
                    choices = $"{dd.ChoicesCount} (pending {dd.ChoicesPending}, enabled {dd.enabledInHierarchy})";
                }
            }
            catch (Exception)
            {
            }

            Rect at = host.worldBound;
            Plugin.Logger.LogInfo($"Training mail: copy '{key}' after {when} – choices {choices}, list probe '{(list == null ? "missing" : Bind.Value(list))}', label '{string.Join(" | ", Words(host, 0).Take(3))}', FM's value '{FmShown(key)}', at {at.x:0},{at.y:0} {at.width:0}×{at.height:0}.");
        }

        /// <summary>
        /// Ticks each live rig with its host. Rig messages are logged once per key and first word.
        /// A message containing "aliased to" adds key:first word to Aliased. When Tick returns
        /// true, picking is switched off again on the host's whole subtree. Otherwise an attached
        /// rig gets diagnostics at 2.5 s and 8 s of age, and an unattached one logs what is missing
        /// after 6 s.
        /// </summary>
        private static void FeedAliases()
        {
            // The keys are copied first, so a host can be removed from Rigs inside the loop.
            foreach (VisualElement host in Rigs.Keys.ToList())
            {
                (string key, Rig rig) = Rigs[host];
                if (host.panel == null)
                {
                    Rigs.Remove(host);
                    continue;
                }

                bool fed = rig.Tick(host, (string m) =>
                {
                    int space = m.IndexOf(' ');
                    if (m.Contains("aliased to", StringComparison.Ordinal) && space > 0)
                    {
                        Aliased.Add(key + ":" + m.Substring(0, space));
                    }

                    // A message without a space is keyed by its whole text.
                    if (Tell("rig" + key + (space > 0 ? m.Substring(0, space) : m), 1))
                    {
                        Plugin.Logger.LogInfo($"Training mail '{key}': {m}");
                    }
                });
                if (fed)
                {
                    NoPick(host);
                    continue;
                }

                // Age is counted from the rig's BuiltAt, not from when the race started.
                float age = Time.unscaledTime - rig.BuiltAt;
                if (rig.Attached)
                {
                    if (age > 2.5f && Tell("diagA" + key, 1))
                    {
                        Diagnose(host, key, "2.5 s");
                    }

                    if (age > 8f && Tell("diagB" + key, 1))
                    {
                        Diagnose(host, key, "8 s");
                    }
                }
                else if (age > 6f && Tell("feedmiss" + key, 1))
                {
                    Plugin.Logger.LogInfo($"Training mail: copy '{key}' – FM sent nothing for {rig.Missing()}.");
                }
            }
        }

        /// <summary>
        /// Returns the value of the i-th jm-probe below host, in the order Tree.Find visits them,
        /// or a dash when there are fewer probes. The predicate never matches, so Find serves only
        /// to collect the probes.
        /// </summary>
        private static string ProbeIn(VisualElement host, int i)
        {
            var probes = new List<VisualElement>();
            Tree.Find(host, (x) =>
            {
                if (x.name == "jm-probe")
                {
                    probes.Add(x);
                }

                return false;
            });
            if (i >= probes.Count)
            {
                return "–";
            }

            return Bind.Value(probes[i]);
        }

        /// <summary>
        /// Probe paths whose values show the field's current choice, in order of preference: the
        /// copy's own alias paths first, then absolute paths under _root.PlayerTraining. Example
        /// for intensity with root person: intensity.DisplayValue,
        /// intensityorrest.IndividualTrainingIntensityRow.DisplayValue, then
        /// person.PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensityRow.DisplayValue
        /// and person.PlayerTraining.TrainingIntensityOrRest.DisplayValue.
        /// </summary>
        private static IEnumerable<string> ShownPaths(string key)
        {
            string[] own = key switch
            {
                "ip" => new string[] { "selectedpositionandrole.DisplayValue", "positionandrole.DisplayValue" },
                "oop" => new string[] { "trainingposition.IndividualOOPTrainingRoleRow.DisplayValue", "positionandrole.Name", "selectedpositionandrole.DisplayValue" },
                "focus" => new string[] { "additionalfocus.IndividualTrainingTypeRow.DisplayValue", "additionalfocus.IndividualTrainingType.Name" },
                _ => new string[] { "intensity.DisplayValue", "intensityorrest.IndividualTrainingIntensityRow.DisplayValue" }
            };
            string[] fm = key switch
            {
                "ip" => new string[] { "TrainingPosition.NewPositionAndRole.DisplayValue", "TrainingPosition.NewPositionAndRoleRow.DisplayValue" },
                "oop" => Array.Empty<string>(),
                "focus" => Array.Empty<string>(),
                _ => new string[] { "TrainingIntensityOrRest.IndividualTrainingIntensityRow.DisplayValue", "TrainingIntensityOrRest.DisplayValue" }
            };
            // oop and focus have no absolute fallbacks, so their shown value comes from the copy's
            // aliases alone.
            return own.Concat(fm.Select((p) => _root + ".PlayerTraining." + p));
        }

        /// <summary>
        /// Alias path of each field's list of choices. RigLine appends it to the rig line, and
        /// Diagnose looks for its probe; any unknown key gets the intensity list.
        /// </summary>
        private static string ChoicesPath(string key)
        {
            return key switch
            {
                "ip" => "training.IndividualTrainingPositionList",
                "oop" => "trainingposition.PossibleIndividualOOPTrainingRoles",
                "focus" => "training.IndividualTrainingAdditionalFocusList",
                _ => "training.IndividualTrainingIntensityList"
            };
        }

        /// <summary>
        /// Reads the value the copy currently shows. It keeps the first usable value per probe path
        /// listed in ShownPaths, then returns the one whose path comes first in that order. Values
        /// that are empty or start with SI. or FM. are skipped. The result is empty when there is
        /// no live host or no path has a usable value.
        /// </summary>
        private static string FmShown(string key)
        {
            if (!Hosts.TryGetValue(key, out VisualElement host) || host?.panel == null)
            {
                return "";
            }

            List<string> order = ShownPaths(key).ToList();
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Tree.Find(host, (x) =>
            {
                if (x.name != "jm-probe")
                {
                    return false;
                }

                string path = Bind.PathOf(x) ?? "";
                // Only the first probe per path counts, and paths are compared ignoring case.
                if (values.ContainsKey(path) || !order.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }

                string value = Bind.Value(x).Trim();
                if (value.Length > 0 && !value.StartsWith("SI.", StringComparison.Ordinal) && !value.StartsWith("FM.", StringComparison.Ordinal))
                {
                    values[path] = value;
                }

                return false;
            });
            foreach (string path in order)
            {
                if (values.TryGetValue(path, out string value))
                {
                    return value;
                }
            }

            return "";
        }

        /// <summary>
        /// ip and oop share the trainingposition alias, because each of their scopes maps it to its
        /// own training part.
        /// </summary>
        private static string AliasProbe(string key)
        {
            return key switch
            {
                "ip" or "oop" => "trainingposition.CanEdit",
                "focus" => "additionalfocus.CanEdit",
                _ => "intensityorrest.CanEdit"
            };
        }

        /// <summary>
        /// Text of the first SIText below host whose binding path ends in .CanEdit; empty without a
        /// host.
        /// </summary>
        private static string AliasValue(VisualElement host)
        {
            if (host == null)
            {
                return "";
            }

            return Bind.Value(Tree.Find(host, (x) => (Bind.PathOf(x) ?? "").EndsWith(".CanEdit", StringComparison.Ordinal) && x.TryCast<SIText>() != null));
        }

        /// <summary>
        /// Lists the mapping counts of remapper elements below host (jm-* excluded) as "n/n/…",
        /// with -1 where a count could not be read, or "none" when there are no such elements. Only
        /// the press log uses it.
        /// </summary>
        private static string FmRemaps(VisualElement host)
        {
            var counts = new List<string>();

            void Walk(VisualElement e, int depth)
            {
                if (e == null || depth > 30)
                {
                    return;
                }

                BindingRemapper remapper = e.TryCast<BindingRemapper>();
                if (remapper != null && !(e.name ?? "").StartsWith("jm-", StringComparison.Ordinal))
                {
                    // -1 stands for both a null mapping list and a read that threw.
                    int n = -1;
                    try
                    {
                        n = remapper.Mappings?.Count ?? -1;
                    }
                    catch (Exception)
                    {
                    }

                    counts.Add(n.ToString());
                }

                for (int i = 0; i < e.hierarchy.childCount; i++)
                {
                    Walk(e.hierarchy[i], depth + 1);
                }
            }

            Walk(host, 0);
            if (counts.Count != 0)
            {
                return string.Join("/", counts);
            }

            return "none";
        }

        /// <summary>
        /// Sets e and its whole subtree to Ignore. Each element's earlier mode is recorded the
        /// first time, so GivePickBack can restore it. An element that is already Ignore is not
        /// recorded.
        /// </summary>
        private static void NoPick(VisualElement e)
        {
            if (e.pickingMode != PickingMode.Ignore && !Unpicked.ContainsKey(e.Pointer))
            {
                Unpicked[e.Pointer] = e.pickingMode;
            }

            e.pickingMode = PickingMode.Ignore;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                NoPick(e.hierarchy[i]);
            }
        }

        /// <summary>
        /// Restores and forgets the recorded modes within e's subtree down to depth 60, and returns
        /// how many it restored.
        /// </summary>
        private static int GivePickBack(VisualElement e, int depth = 0)
        {
            if (e == null || depth > 60)
            {
                return 0;
            }

            int given = 0;
            if (Unpicked.TryGetValue(e.Pointer, out PickingMode was))
            {
                e.pickingMode = was;
                Unpicked.Remove(e.Pointer);
                given++;
            }

            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                given += GivePickBack(e.hierarchy[i], depth + 1);
            }

            return given;
        }

        /// <summary>
        /// Lays each live host exactly over its field box, every frame. A host without a field box
        /// on a panel is hidden, and shown again once the box is back. Size is the field's world
        /// size divided by the parent's scale. Position is corrected by adding the world offset
        /// between field and host, converted to parent units, to the current translate. Changes
        /// under 0.5 units are not written, so the style is not rewritten every frame.
        /// </summary>
        private static void PlaceDropdowns()
        {
            foreach ((string key, VisualElement host) in Hosts)
            {
                if (host == null || host.panel == null)
                {
                    continue;
                }

                if (!FieldEls.TryGetValue(key, out VisualElement field) || field == null || field.panel == null)
                {
                    if (host.style.display.value != DisplayStyle.None)
                    {
                        host.style.display = DisplayStyle.None;
                    }

                    continue;
                }

                if (host.style.display.value == DisplayStyle.None)
                {
                    host.style.display = DisplayStyle.Flex;
                }

                Rect target = field.worldBound;
                VisualElement parent = host.hierarchy.parent;
                if (parent == null || target.width < 1f || float.IsNaN(target.width))
                {
                    continue;
                }

                Rect parentRect = parent.worldBound;
                // Scale is the parent's world width over its layout width. Example: a parent 400
                // wide in layout and 600 in world gives 1.5, so a 300×45 field becomes a 200×30
                // host.
                float scale = parent.layout.width > 1f && !float.IsNaN(parentRect.width) ? parentRect.width / parent.layout.width : 1f;
                if (scale <= 0f || float.IsNaN(scale))
                {
                    scale = 1f;
                }

                // Rounded to one decimal so that small float noise does not count as a change.
                float w = (float)Math.Round(target.width / scale, 1);
                float h = (float)Math.Round(target.height / scale, 1);
                if (Math.Abs(host.style.width.value.value - w) > 0.5f)
                {
                    host.style.width = w;
                }

                if (Math.Abs(host.style.height.value.value - h) > 0.5f)
                {
                    host.style.height = h;
                }

                Rect now = host.worldBound;
                if (float.IsNaN(now.x))
                {
                    continue;
                }

                // The keyword Undefined means an inline translate is set and its value applies;
                // any other keyword means starting from zero.
                bool set = host.style.translate.keyword == StyleKeyword.Undefined;
                float oldX = set ? host.style.translate.value.x.value : 0f;
                float oldY = set ? host.style.translate.value.y.value : 0f;
                // Example: host at world x 100, field at 130, scale 1.5 and an old translate of 10
                // give 10 + 30 / 1.5 = 30.
                float newX = (float)Math.Round(oldX + (target.x - now.x) / scale, 1);
                float newY = (float)Math.Round(oldY + (target.y - now.y) / scale, 1);
                if (Math.Abs(newX - oldX) > 0.5f || Math.Abs(newY - oldY) > 0.5f)
                {
                    host.style.translate = new Translate(newX, newY);
                }
            }
        }

        /// <summary>
        /// Searches every tile except the report tile for an element bound to person/player .Name,
        /// .CommonName or .FullName whose text contains a link. The first one found sets _root from
        /// its path. When none is found it logs once and returns null.
        /// </summary>
        private static VisualElement PersonName(List<VisualElement> tiles, VisualElement skip)
        {
            foreach (VisualElement tile in tiles)
            {
                if (tile.Pointer == skip.Pointer)
                {
                    continue;
                }

                VisualElement name = Tree.Find(tile, (x) =>
                {
                    if (!Regex.IsMatch(Bind.PathOf(x) ?? "", "^(person|player|Person|Player)\\.(Name|CommonName|FullName)$"))
                    {
                        return false;
                    }

                    return (x.TryCast<TextElement>()?.text ?? "").Contains("<link", StringComparison.Ordinal);
                });
                if (name != null)
                {
                    // Example: a path of player.CommonName makes _root "player".
                    _root = (Bind.PathOf(name) ?? "person.Name").Split('.')[0];
                    return name;
                }
            }

            if (Logged.Add("noname"))
            {
                Plugin.Logger.LogInfo("Training mail: FM's bound player name not found in the mail's tiles – card without FM's values and popup.");
            }

            return null;
        }

        /// <summary>
        /// Reuses or creates, next to the name, a zero-size hidden box with one probe for each
        /// entry of Paths under _root, and binds it at once. Returns null, without touching
        /// _probes, when there is no name.
        /// </summary>
        private static VisualElement Probes(VisualElement name)
        {
            VisualElement parent = name?.hierarchy.parent;
            if (parent == null)
            {
                return null;
            }

            // An existing box keeps the probes it was built with, even if _root has changed since.
            VisualElement box = Tree.ByName(parent, ProbesName);
            if (box == null)
            {
                box = new VisualElement { name = ProbesName, pickingMode = PickingMode.Ignore };
                box.style.position = Position.Absolute;
                box.style.width = 0f;
                box.style.height = 0f;
                box.style.overflow = Overflow.Hidden;
                foreach (string path in Paths)
                {
                    box.Add(Bind.Probe(_root + "." + path));
                }

                parent.Add(box);
                Bind.Now(box);
            }

            _probes = box;
            return box;
        }

        /// <summary>
        /// Instantiates the game's positional-abilities pitch into an invisible 140×90 box beside
        /// the name, so its spot elements get bound and styled and PosSpots can read them. Does
        /// nothing while the map already sits under the same parent, and nothing at all after a
        /// failed instantiation.
        /// </summary>
        private static void PosMap(VisualElement name)
        {
            VisualElement parent = name?.hierarchy.parent;
            if (parent == null || _posMapFailed)
            {
                return;
            }

            // The map is moved only when the name's parent has changed or the map has left the
            // panel.
            if (_posMap != null && _posMap.panel != null && _posMap.hierarchy.parent != null && _posMap.hierarchy.parent.Pointer == parent.Pointer)
            {
                return;
            }

            try
            {
                _posMap?.RemoveFromHierarchy();
            }
            catch (Exception)
            {
            }

            TemplateContainer pitch = Templates.Instantiate("FMPitchWithPlayerPositionalAbilities");
            if (pitch == null)
            {
                _posMapFailed = true;
                Plugin.Logger.LogInfo("Training mail: FM's template FMPitchWithPlayerPositionalAbilities not loaded – positions from FM's position text only.");
                return;
            }

            var map = new VisualElement { name = PosMapName, pickingMode = PickingMode.Ignore };
            map.style.position = Position.Absolute;
            map.style.left = 0f;
            map.style.top = 0f;
            map.style.width = 140f;
            map.style.height = 90f;
            map.style.opacity = 0f;
            map.style.overflow = Overflow.Hidden;
            map.Add(pitch);
            pitch.style.width = new Length(100f, LengthUnit.Percent);
            pitch.style.height = new Length(100f, LengthUnit.Percent);
            parent.Add(map);
            Bind.Now(map);
            NoPick(map);
            _posMap = map;
            _posMapAt = Time.unscaledTime;
        }

        /// <summary>
        /// Reads each spot element of the map. The level comes from a rating-* class anywhere in
        /// the spot's subtree; failing that, a color is taken from the first background, or tinted
        /// background image, with alpha at least 0.03. A spot with neither is left out, and a spot
        /// with only a color gets its level from LevelOf(alpha × 20). Logs the map once per player,
        /// or once in all, if the map is still empty after 4 s, logs the GK chain and dumps the
        /// map.
        /// </summary>
        private static List<(string, string, Color)> PosSpots(string who)
        {
            var spots = new List<(string, string, Color)>();
            if (_posMap == null || _posMap.panel == null)
            {
                return spots;
            }

            var seen = new List<string>();
            foreach (string spot in Spots)
            {
                VisualElement el = Tree.ByName(_posMap, spot);
                if (el == null)
                {
                    continue;
                }

                string level = "";
                Color color = default;
                var cls = new List<string>();
                Tree.Find(el, (x) =>
                {
                    foreach (string n in Tree.Classes(x))
                    {
                        cls.Add(n);
                        Match m = Regex.Match(n, "rating-(natural|accomplished|competent|unconvincing|awkward|ineffectual)$");
                        if (m.Success && level.Length == 0)
                        {
                            level = m.Groups[1].Value;
                        }
                    }

                    IResolvedStyle rs = x.resolvedStyle;
                    // The first element with a visible background wins; later elements cannot
                    // replace it.
                    if (color.a < 0.03f && rs.backgroundColor.a >= 0.03f)
                    {
                        color = rs.backgroundColor;
                    }

                    if (color.a < 0.03f && rs.backgroundImage.texture != null && rs.unityBackgroundImageTintColor.a >= 0.03f)
                    {
                        color = rs.unityBackgroundImageTintColor;
                    }

                    return false;
                });
                if (level.Length == 0 && color.a < 0.03f)
                {
                    continue;
                }

                if (level.Length == 0)
                {
                    // Example: alpha 0.8 gives 16, which LevelOf calls accomplished.
                    level = LevelOf(color.a * 20f);
                }

                spots.Add((spot, level, color));
                seen.Add($"{spot} {level} (#{ColorUtility.ToHtmlStringRGBA(color)}) [{string.Join(" ", cls.Distinct().Take(6))}]");
            }

            // who is the player's name, so each player's map is logged once.
            if (spots.Count > 0 && who.Length > 0 && Logged.Add("posmap" + who))
            {
                Plugin.Logger.LogInfo($"Training mail: FM's positional map for '{who}': {string.Join(", ", seen)}.");
            }
            else if (spots.Count == 0 && Time.unscaledTime - _posMapAt > 4f && Logged.Add("posmapempty"))
            {
                Plugin.Logger.LogInfo($"Training mail: FM's positional map shows nothing after 4 s – positions from FM's position text only. Map: {Chain(Tree.ByName(_posMap, "GK"))}.");
                TreeDump.WriteSubtree(_posMap, "mail-posmap");
            }

            return spots;
        }

        /// <summary>
        /// Maps a number on a 0–20 scale to a level word, with thresholds at 17.5, 14.5, 11.5, 8.5
        /// and 4.5. Example: 12 is competent and 4 is ineffectual.
        /// </summary>
        private static string LevelOf(float r)
        {
            if (r >= 17.5f)
            {
                return "natural";
            }

            if (r >= 14.5f)
            {
                return "accomplished";
            }

            if (r >= 11.5f)
            {
                return "competent";
            }

            if (r >= 8.5f)
            {
                return "unconvincing";
            }

            if (r >= 4.5f)
            {
                return "awkward";
            }

            return "ineffectual";
        }

        /// <summary>
        /// German and English label of a level; an unknown level gives an empty string.
        /// </summary>
        private static string LevelWord(string level)
        {
            return level switch
            {
                "natural" => Loc.T("Natürlich", "Natural"),
                "accomplished" => Loc.T("Erfahren", "Accomplished"),
                "competent" => Loc.T("Kompetent", "Competent"),
                "unconvincing" => Loc.T("Nicht überzeugend", "Unconvincing"),
                "awkward" => Loc.T("Unbeholfen", "Awkward"),
                "ineffectual" => Loc.T("Ungeeignet", "Ineffectual"),
                _ => ""
            };
        }

        /// <summary>
        /// Any spot not listed here, ST included, is named striker.
        /// </summary>
        private static string SpotName(string spot)
        {
            return spot switch
            {
                "GK" => Loc.T("Torwart", "Goalkeeper"),
                "DL" => Loc.T("Verteidiger links", "Defender left"),
                "DC" => Loc.T("Innenverteidiger", "Centre-back"),
                "DR" => Loc.T("Verteidiger rechts", "Defender right"),
                "WBL" => Loc.T("Flügelverteidiger links", "Wing-back left"),
                "WBR" => Loc.T("Flügelverteidiger rechts", "Wing-back right"),
                "DMC" => Loc.T("Defensives Mittelfeld", "Defensive midfield"),
                "ML" => Loc.T("Mittelfeld links", "Midfield left"),
                "MC" => Loc.T("Zentrales Mittelfeld", "Centre midfield"),
                "MR" => Loc.T("Mittelfeld rechts", "Midfield right"),
                "AML" => Loc.T("Offensiv links", "Attacking left"),
                "AMC" => Loc.T("Offensives Mittelfeld", "Attacking midfield"),
                "AMR" => Loc.T("Offensiv rechts", "Attacking right"),
                _ => Loc.T("Sturm", "Striker")
            };
        }

        /// <summary>
        /// Adds the positions-and-feet section to the left column, or nothing when there are no
        /// feet, no positions and no spots. With spots, a blank pitch gets one dot per spot sized
        /// by level, followed by faint dots for the other spots. Without spots, the pitch is drawn
        /// from the position text. Beside the pitch come the position text, the foot icons and a
        /// legend of the levels present.
        /// </summary>
        private static void FeetAndPositions(VisualElement left, Data d)
        {
            if (d.Feet.Count == 0 && d.Positions.Length == 0 && d.Spots.Count == 0)
            {
                return;
            }

            Box(left, "jm-tm__sep");
            Text(left, Up(Loc.T("Positionen & Füße", "Positions & feet")), "jm-tm__lbl");
            VisualElement row = Box(left, "jm-tm__posrow");
            VisualElement pitch;
            if (d.Spots.Count > 0)
            {
                pitch = ProfileExtras.Pitch("");
                pitch.AddToClassList("jm-tm__pitch");
                pitch.style.width = 150f;
                pitch.style.height = 94f;
                foreach ((string spot, string level, Color color) in d.Spots)
                {
                    // HoverCard.Place gives the spot's place as factors of the pitch size; spots
                    // without a place are skipped.
                    var at = HoverCard.Place(spot);
                    if (!at.HasValue)
                    {
                        continue;
                    }

                    // A spot counts as none when it is ineffectual or, lacking a level, nearly
                    // black (every channel below 0.25). Such dots ignore the mouse and carry no
                    // tooltip.
                    bool none = level == "ineffectual" || (level.Length == 0 && color.r < 0.25f && color.g < 0.25f && color.b < 0.25f);
                    // Sizes: 12 px for natural and accomplished, 10 px for other levels and for
                    // bare colors, 6 px for none.
                    float size = none ? 6f : (level == "natural" || level == "accomplished" ? 12f : 10f);
                    var dot = new VisualElement { pickingMode = none ? PickingMode.Ignore : PickingMode.Position };
                    dot.AddToClassList("jm-tm__pdot");
                    if (none)
                    {
                        dot.AddToClassList("jm-tm__pdot--none");
                    }
                    else if (level.Length > 0)
                    {
                        dot.AddToClassList("jm-tm__pdot--" + level);
                    }
                    else
                    {
                        dot.style.backgroundColor = new Color(color.r, color.g, color.b, 1f);
                    }

                    dot.style.position = Position.Absolute;
                    // The dot's center is clamped 7 px inside the 150×94 pitch and then shifted
                    // back by half the size. Example: an x factor of 0 gives 7 − 6 = 1 for a 12 px
                    // dot.
                    dot.style.left = Mathf.Clamp(at.Value.Item1 * 150f, 7f, 143f) - size / 2f;
                    dot.style.top = Mathf.Clamp(at.Value.Item2 * 94f, 7f, 87f) - size / 2f;
                    dot.style.width = size;
                    dot.style.height = size;
                    if (!none)
                    {
                        dot.tooltip = SpotName(spot) + (level.Length > 0 ? ": " + LevelWord(level) : "");
                    }

                    pitch.Add(dot);
                }

                // Every spot with a place that the map did not report gets a faint 6 px dot, so
                // the pitch shows the full set of spots.
                foreach (string spot in Spots)
                {
                    if (d.Spots.Any((x) => x.Spot == spot))
                    {
                        continue;
                    }

                    var at = HoverCard.Place(spot);
                    if (!at.HasValue)
                    {
                        continue;
                    }

                    var place = at.GetValueOrDefault();
                    var dot = new VisualElement { pickingMode = PickingMode.Ignore };
                    dot.AddToClassList("jm-tm__pdot");
                    dot.AddToClassList("jm-tm__pdot--none");
                    dot.style.position = Position.Absolute;
                    dot.style.left = Mathf.Clamp(place.Item1 * 150f, 7f, 143f) - 3f;
                    dot.style.top = Mathf.Clamp(place.Item2 * 94f, 7f, 87f) - 3f;
                    dot.style.width = 6f;
                    dot.style.height = 6f;
                    pitch.Add(dot);
                }
            }
            else
            {
                pitch = ProfileExtras.Pitch(d.Positions);
                pitch.AddToClassList("jm-tm__pitch");
                pitch.style.width = 150f;
                pitch.style.height = 94f;
            }

            row.Add(pitch);
            VisualElement side = Box(row, "jm-tm__posside");
            if (d.Positions.Length > 0)
            {
                Text(side, d.Positions, "jm-tm__poss");
            }

            if (d.Feet.Count > 0)
            {
                VisualElement feet = Box(side, "jm-tm__feet");
                foreach ((string foot, string value, int mark) in d.Feet)
                {
                    VisualElement box = Box(feet, "jm-tm__footbox");
                    var icon = new VisualElement { pickingMode = PickingMode.Position };
                    // The foot name forms the icon class, for example
                    // special-icons-left-foot-size-xxl--128px--strength-strong; the class from
                    // ValueClass(mark) sets its shade.
                    icon.AddToClassList("special-icons-" + foot + "-foot-size-xxl--128px--strength-strong");
                    icon.AddToClassList("jm-foot");
                    icon.AddToClassList("jm-tm__foot");
                    icon.AddToClassList(ProfileLayout.ValueClass(mark));
                    icon.tooltip = (foot == "left" ? Loc.T("Linker Fuß", "Left foot") : Loc.T("Rechter Fuß", "Right foot")) + ": " + Bind.Plain(value);
                    box.Add(icon);
                    Text(box, Bind.Plain(value), "jm-tm__footw");
                }
            }

            if (d.Spots.Any((x) => x.Level.Length > 0))
            {
                VisualElement legend = Box(side, "jm-tm__poslegend");
                // The legend lists only levels that some spot has, from natural to awkward;
                // ineffectual gets no entry.
                foreach (string lv in new string[] { "natural", "accomplished", "competent", "unconvincing", "awkward" })
                {
                    if (!d.Spots.Any((x) => x.Level == lv))
                    {
                        continue;
                    }

                    VisualElement item = Box(legend, "jm-tm__poslg");
                    Box(item, "jm-tm__pdot", "jm-tm__pdot--" + lv, "jm-tm__pdot--key");
                    Text(item, LevelWord(lv), "jm-tm__lt");
                }
            }
        }

        /// <summary>
        /// Returns the first usable value among the given relative paths, looked up
        /// case-insensitively under _root in the probe box. Empty values and those starting with
        /// SI. or FM. are skipped. The result is empty when the box is null or no path gives a
        /// value.
        /// </summary>
        private static string Probe(VisualElement box, params string[] paths)
        {
            if (box == null)
            {
                return "";
            }

            foreach (string p in paths)
            {
                string value = Bind.Value(Tree.Find(box, (x) => string.Equals(Bind.PathOf(x), _root + "." + p, StringComparison.OrdinalIgnoreCase))).Trim();
                if (value.Length > 0 && !value.StartsWith("SI.", StringComparison.Ordinal) && !value.StartsWith("FM.", StringComparison.Ordinal))
                {
                    return value;
                }
            }

            return "";
        }

        /// <summary>
        /// Builds a Data snapshot in layers. First the name (from the name element, or the first
        /// link in the body), then probe values for id, age, positions, feet, rating and state.
        /// Next the values shown by the dropdown copies, which override the probes, then the page
        /// memory's plan for fields still empty, and the complained-about field from the body text.
        /// Last come stars, the no-progress flag, weekly ratings, attributes and a face.
        /// </summary>
        private static Data Read(VisualElement top, VisualElement tile, VisualElement person, VisualElement probes)
        {
            var d = new Data();
            d.Name = Bind.Plain(Tree.Text(person)) ?? "";
            if (d.Name.Length == 0)
            {
                // Without a bound name, the text of the body's first link stands in.
                Match link = Regex.Match(Tree.ByName(top, "MessageBodyText")?.TryCast<TextElement>()?.text ?? "", "<link[^>]*>(.*?)</link>");
                if (link.Success)
                {
                    d.Name = Bind.Plain(link.Groups[1].Value) ?? "";
                }
            }

            d.Id = Probe(probes, "UniqueId");
            d.Age = Probe(probes, "Age");
            d.Pos = Probe(probes, "BestPositionShortString");
            d.Positions = Probe(probes, "PositionCombinedString");
            foreach (string side in new string[] { "Left", "Right" })
            {
                string word = Probe(probes, "Footedness." + side + "FootednessString");
                string raw = Probe(probes, "Footedness." + side + "Footedness");
                // FootValue turns the word and the raw value into a mark. Only marks above 0 are
                // kept, and the word is shown when there is one.
                int mark = TacticsCards.FootValue(word, raw);
                if (mark > 0)
                {
                    d.Feet.Add((side.ToLowerInvariant(), word.Length > 0 ? word : raw, mark));
                }
            }

            d.Spots = PosSpots(d.Name);
            d.Rating = Rating(Probe(probes, "PlayerTraining.TrainingRating"));
            d.Condition = Probe(probes, "ConditionString");
            d.Sharpness = Probe(probes, "SharpnessStatusDescription");
            d.Fatigue = FatigueWord(Probe(probes, "Fatigue"));
            d.Morale = Probe(probes, "MoraleString");
            // Several paths are tried for happiness with training; the first usable one wins.
            d.Happy = Probe(probes, "HappinessTraining.Description", "PlayerTraining.HappinessTraining", "HappinessTraining", "PlayerTraining.HappinessString");
            d.Ip = Probe(probes, "PlayerTraining.TrainingPosition.NewPositionAndRoleRow.DisplayValue", "PlayerTraining.TrainingPosition.NewPositionAndRoleRow.Name", "PlayerTraining.TrainingPosition.TargetRole.Name");
            d.Oop = Probe(probes, "PlayerTraining.OOPTraining.IndividualOOPTrainingRoleRow.DisplayValue", "PlayerTraining.OOPTraining.IndividualOOPTrainingRole.Name", "PlayerTraining.OOPTraining.IndividualOOPTrainingRole.DisplayValue", "PlayerTraining.OOPTraining.IndividualOOPTrainingRoleRow.Name");
            d.Focus = Probe(probes, "PlayerTraining.AdditionalFocus.IndividualTrainingType.Name", "PlayerTraining.AdditionalFocus.IndividualTrainingTypeRow.DisplayValue", "PlayerTraining.AdditionalFocus.IndividualTrainingType.DisplayValue", "PlayerTraining.AdditionalFocus.DisplayValue");
            string shown;
            // A copy overrides the probe value only when it shows something; an empty result keeps
            // the probe value.
            if ((shown = FmShown("ip")).Length > 0)
            {
                d.Ip = shown;
            }

            if ((shown = FmShown("oop")).Length > 0)
            {
                d.Oop = shown;
            }

            if ((shown = FmShown("focus")).Length > 0)
            {
                d.Focus = shown;
            }

            // The plan is looked up by full and short name, and its values fill only fields that
            // are still empty after the probes and the copies.
            PageMemory.TrainingPlan plan = d.Name.Length > 0 ? PageMemory.TrainingOf(new string[] { d.Name, PageMemory.Short(d.Name) }) : null;
            if (plan != null)
            {
                if (d.Ip.Length == 0)
                {
                    d.Ip = plan.IpRole ?? "";
                }

                if (d.Oop.Length == 0)
                {
                    d.Oop = plan.OopRole ?? "";
                }

                if (d.Focus.Length == 0)
                {
                    d.Focus = plan.Focus ?? "";
                }
            }

            string intensity = Probe(probes, "PlayerTraining.TrainingIntensityOrRest.IndividualTrainingIntensityRow.DisplayValue", "PlayerTraining.TrainingIntensityOrRest.DisplayValue");
            // Intensity is kept only when it contains a letter, so a bare number is dropped; the
            // copy's value likewise needs a letter to override it.
            d.Intensity = intensity.Any(char.IsLetter) ? intensity : "";
            if ((shown = FmShown("intensity")).Any(char.IsLetter))
            {
                d.Intensity = shown;
            }

            string body = (Bind.Plain(Tree.ByName(top, "MessageBodyText")?.TryCast<TextElement>()?.text) ?? "").ToLowerInvariant();
            // The hot field is chosen only when the body complains. Out of possession is tested
            // first, so a body naming both roles marks oop.
            if (body.Contains("not beneficial") || body.Contains("nicht sinnvoll") || body.Contains("nicht förderlich") || body.Contains("unhappy with"))
            {
                if (body.Contains("out of possession") || body.Contains("gegen den ball"))
                {
                    d.Hot = "oop";
                }
                else if (body.Contains("in possession") || body.Contains("mit dem ball") || body.Contains("mit ball"))
                {
                    d.Hot = "ip";
                }
                else if (body.Contains("focus") || body.Contains("schwerpunkt"))
                {
                    d.Hot = "focus";
                }
                else if (body.Contains("intensity") || body.Contains("intensität"))
                {
                    d.Hot = "intensity";
                }
            }

            // Stars are searched in the name's tile, or around the name itself when it has no
            // tile.
            VisualElement stars = person == null ? null : Tree.ByClass(TileOf(person) ?? person, "fm-star-rating-container");
            if (stars != null)
            {
                for (int i = 0; i < stars.hierarchy.childCount; i++)
                {
                    string cls = Tree.Classes(stars.hierarchy[i]).FirstOrDefault((c) => c.StartsWith("ability-", StringComparison.Ordinal));
                    if (cls != null)
                    {
                        d.StarClasses.Add(cls);
                    }
                }
            }

            VisualElement noData = Tree.Find(tile, (x) =>
            {
                TextElement t = x.TryCast<TextElement>();
                return t != null && Regex.IsMatch(Bind.Plain(t.text) ?? "", "no data|keine daten|no progression", RegexOptions.IgnoreCase);
            });
            d.NoProgress = noData != null ? "1" : "";
            if (PageMemory.TrainingForm.TryGetValue(PageMemory.Norm(d.Name), out var form))
            {
                // Takes the last ten entries of the stored form. Each entry is read as
                // text|rating, parsed with invariant culture; entries without a bar after the
                // first character, or without a number, are skipped.
                foreach (string entry in form.Skip(Math.Max(0, form.Count - 10)))
                {
                    int bar = entry.IndexOf('|');
                    if (bar > 0 && double.TryParse(entry.Substring(bar + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double week))
                    {
                        d.Weeks.Add(week);
                    }
                }
            }

            // Without history, the current rating alone makes one week. Example: "7,25" parses as
            // 7.25.
            if (d.Weeks.Count == 0 && double.TryParse(d.Rating.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double now) && now > 0d)
            {
                d.Weeks.Add(now);
            }

            var fmAttrs = ProfileLayout.AttributesOf(tile);
            // The game's grouped attributes are used when they hold at least 10 rows; otherwise
            // the rows are read straight from the table. Groups then settles the grouping.
            d.Attrs = Groups(fmAttrs.Sum((g) => g.Item2.Count) >= 10 ? fmAttrs : TableRows(tile));
            d.Marks = d.Attrs.Sum((g) => g.Rows.Count((r) => r.Mark > 0));
            // The class chain of the first attribute row, up to four levels, is logged once per
            // session.
            if (Logged.Add("rows"))
            {
                VisualElement first = Tree.Find(tile, (x) => (x.name ?? "").EndsWith("attributes_row", StringComparison.Ordinal));
                var chain = new List<string>();
                for (VisualElement at = first; at != null && chain.Count < 4; at = at.hierarchy.parent)
                {
                    chain.Add("[" + string.Join(" ", Tree.Classes(at)) + "]");
                }

                Plugin.Logger.LogInfo("Training mail: FM's attribute row classes " + string.Join(" < ", chain));
            }

            // The face is tried in order: graphics index (when ready), then face cache, then the
            // picture shown in the game's own tile.
            if (d.Id.Length > 0 && GraphicsIndex.Ready)
            {
                d.Face = GraphicsIndex.Face(d.Id);
            }

            if (d.Face == null && d.Id.Length > 0)
            {
                d.Face = FaceCache.Find(d.Id, d.Name);
            }

            if (d.Face == null && person != null)
            {
                VisualElement around = TileOf(person) ?? person.hierarchy.parent;
                VisualElement image = around != null ? (Tree.ByName(around, "PersonImage") ?? Tree.ByName(around, "PersonPicture")) : null;
                Pic pic = image == null ? null : Shown.Pic(image, 0);
                if (pic != null && pic.Alive)
                {
                    d.FacePic = pic;
                }
            }

            return d;
        }

        /// <summary>
        /// All text elements in root's subtree, in query order, skipping elements named jm-*.
        /// </summary>
        private static IEnumerable<TextElement> Texts(VisualElement root)
        {
            var all = UQueryExtensions.Query(root, (string)null, (string)null).Build().ToList();
            for (int i = 0; i < all.Count; i++)
            {
                VisualElement e = all[i];
                if ((e.name ?? "").StartsWith("jm-", StringComparison.Ordinal))
                {
                    continue;
                }

                TextElement t = e.TryCast<TextElement>();
                if (t != null)
                {
                    yield return t;
                }
            }
        }

        /// <summary>
        /// Decides a row's mark from classes first: a class containing -key or ending in key gives
        /// 2, and one containing prefer gives 1, taking the first match in query order. Failing
        /// that, elements at least half the row's width are checked: a clearly green background or
        /// left border gives 2, a clearly blue one gives 1. Colors below 0.08 alpha are ignored.
        /// </summary>
        private static int RowMark(VisualElement row)
        {
            float width = row.layout.width;
            var all = UQueryExtensions.Query(row, (string)null, (string)null).Build().ToList();
            for (int i = 0; i < all.Count; i++)
            {
                foreach (string c in Tree.Classes(all[i]))
                {
                    if (c.Contains("-key") || c.EndsWith("key", StringComparison.Ordinal))
                    {
                        return 2;
                    }

                    if (c.Contains("prefer"))
                    {
                        return 1;
                    }
                }
            }

            for (int i = 0; i < all.Count; i++)
            {
                VisualElement e = all[i];
                if (float.IsNaN(e.layout.width) || e.layout.width < width * 0.5f)
                {
                    continue;
                }

                IResolvedStyle rs = e.resolvedStyle;
                foreach (Color col in new Color[] { rs.backgroundColor, rs.borderLeftColor })
                {
                    if (col.a < 0.08f)
                    {
                        continue;
                    }

                    // Example: (0.2, 0.5, 0.3) is green, since 0.5 > 0.28 and 0.5 > 0.34, giving
                    // 2. (0.1, 0.3, 0.6) fails the green test and is blue, giving 1.
                    if (col.g > col.r + 0.08f && col.g > col.b + 0.04f)
                    {
                        return 2;
                    }

                    if (col.b > col.r + 0.08f && col.b >= col.g)
                    {
                        return 1;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Logs an indented dump of a row's tree: type, name, classes, visible background, left
        /// border, text, binding path and size. It stops below depth 14 or once about 3000
        /// characters are written.
        /// </summary>
        private static void LogRow(VisualElement row)
        {
            var sb = new StringBuilder();

            void Walk(VisualElement e, int depth)
            {
                if (e == null || depth > 14 || sb.Length > 3000)
                {
                    return;
                }

                IResolvedStyle rs = e.resolvedStyle;
                TextElement t = e.TryCast<TextElement>();
                sb.Append(' ', depth * 2).Append(Tree.TypeName(e)).Append(" #").Append(e.name).Append(" [").Append(string.Join(" ", Tree.Classes(e))).Append(']');
                if (rs.backgroundColor.a > 0.01f)
                {
                    sb.Append(" bg #").Append(ColorUtility.ToHtmlStringRGBA(rs.backgroundColor));
                }

                if (rs.borderLeftWidth > 0f)
                {
                    sb.Append(" bl ").Append(rs.borderLeftWidth).Append(" #").Append(ColorUtility.ToHtmlStringRGBA(rs.borderLeftColor));
                }

                if (t != null)
                {
                    sb.Append(" \"").Append(Bind.Plain(t.text)).Append('"');
                }

                string path = Bind.PathOf(e);
                if (!string.IsNullOrEmpty(path))
                {
                    sb.Append(" {").Append(path).Append('}');
                }

                sb.Append($" {(int)e.layout.width}x{(int)e.layout.height}\n");
                for (int i = 0; i < e.hierarchy.childCount; i++)
                {
                    Walk(e.hierarchy[i], depth + 1);
                }
            }

            Walk(row, 0);
            Plugin.Logger.LogInfo("Training mail: FM's attribute table row\n" + sb);
        }

        /// <summary>
        /// Nearest ancestor-or-self with the class si-tile, or null.
        /// </summary>
        private static VisualElement TileOf(VisualElement e)
        {
            for (VisualElement at = e; at != null; at = at.hierarchy.parent)
            {
                if (at.ClassListContains("si-tile"))
                {
                    return at;
                }
            }

            return null;
        }

        /// <summary>
        /// Parses the rating with either , or . as decimal point and formats it with two decimals,
        /// German or invariant. Zero, negative or unparseable input gives an empty string. Example:
        /// "7.3" becomes "7,30" in German.
        /// </summary>
        private static string Rating(string raw)
        {
            raw = (Bind.Plain(raw) ?? "").Trim();
            if (!float.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || value <= 0f)
            {
                return "";
            }

            return value.ToString("0.00", Plugin.German ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Text containing letters passes through unchanged. A number becomes a word, with bounds
        /// at 300, 500, 700 and 850: 620 is becoming tired, 850 is exhausted. Input that is not a
        /// number gives an empty string.
        /// </summary>
        private static string FatigueWord(string raw)
        {
            raw = (raw ?? "").Trim();
            if (raw.Length == 0 || raw.Any(char.IsLetter))
            {
                return raw;
            }

            if (!float.TryParse(raw.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return "";
            }

            if (value < 300f)
            {
                return Loc.T("Frisch", "Fresh");
            }

            if (value < 500f)
            {
                return Loc.T("Leicht müde", "Slightly tired");
            }

            if (value < 700f)
            {
                return Loc.T("Wird müde", "Becoming tired");
            }

            if (value < 850f)
            {
                return Loc.T("Müde", "Tired");
            }

            return Loc.T("Erschöpft", "Exhausted");
        }

        /// <summary>
        /// Keeps the game's groups when there are at least three and all have titles. Otherwise all
        /// rows are regrouped by the name lists: technical without set pieces, set pieces, mental
        /// and physical. Everything else goes to goalkeeping, and empty groups are dropped.
        /// </summary>
        private static List<(string, List<(string, string, int)>)> Groups(List<(string, List<(string, string, int)>)> fm)
        {
            if (fm.Count >= 3 && fm.All((g) => g.Item1.Length > 0))
            {
                return fm;
            }

            List<(string, string, int)> all = fm.SelectMany((g) => g.Item2).ToList();
            var groups = new List<(string, List<(string, string, int)>)>
            {
                (Loc.T("Technik", "Technical"), all.Where((r) => Listed(Technical, r.Item1) && !Listed(SetPieces, r.Item1)).ToList()),
                (Loc.T("Standards", "Set Pieces"), all.Where((r) => Listed(SetPieces, r.Item1)).ToList()),
                (Loc.T("Mental", "Mental"), all.Where((r) => Listed(Mental, r.Item1)).ToList()),
                (Loc.T("Physis", "Physical"), all.Where((r) => Listed(Physical, r.Item1)).ToList())
            };
            // Any name found in no list ends up in goalkeeping, including misspelt or unknown
            // names.
            List<(string, string, int)> keeper = all.Where((r) => !Listed(Technical, r.Item1) && !Listed(Mental, r.Item1) && !Listed(Physical, r.Item1)).ToList();
            if (keeper.Count > 0)
            {
                groups.Add((Loc.T("Torwart", "Goalkeeping"), keeper));
            }

            return groups.Where((g) => g.Item2.Count > 0).ToList();
        }

        /// <summary>
        /// Creates a label that ignores the mouse and carries the given classes. It is added to the
        /// parent only when one is given; null text becomes empty.
        /// </summary>
        private static Label Text(VisualElement parent, string text, params string[] classes)
        {
            var label = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
            foreach (string c in classes)
            {
                label.AddToClassList(c);
            }

            parent?.Add(label);
            return label;
        }

        /// <summary>
        /// Same as Text, but for a plain box.
        /// </summary>
        private static VisualElement Box(VisualElement parent, params string[] classes)
        {
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            foreach (string c in classes)
            {
                box.AddToClassList(c);
            }

            parent?.Add(box);
            return box;
        }

        /// <summary>
        /// Upper-cases headings with German or British culture rules; null gives an empty string.
        /// </summary>
        private static string Up(string s)
        {
            return (s ?? "").ToUpper(Plugin.German ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.GetCultureInfo("en-GB"));
        }

        /// <summary>
        /// Rebuilds the card from scratch. The header holds the warning and the training-page
        /// button. The left column holds the player, the rating with ten week bars, the state rows
        /// and the positions. The right column holds the four fields, three attribute columns and
        /// the legends. _nameEl and FieldEls are reset, so PlaceDropdowns and PlacePreview work on
        /// the new elements.
        /// </summary>
        private static void Build(Data d)
        {
            _card.Clear();
            _nameEl = null;
            FieldEls.Clear();
            VisualElement top = Box(_card, "jm-tm__top");
            Text(top, Up(Loc.T("Trainingsbericht", "Training report")), "jm-tm__h");
            string warn = d.Hot switch
            {
                "ip" => Loc.T("Rolle mit Ball", "In possession role"),
                "oop" => Loc.T("Rolle gegen den Ball", "Out of possession role"),
                "focus" => Loc.T("Zusatzschwerpunkt", "Additional focus"),
                "intensity" => Loc.T("Intensität", "Intensity"),
                _ => ""
            };
            if (warn.Length > 0)
            {
                Text(top, warn + Loc.T(": hält er nicht für sinnvoll", ": he feels it is not beneficial"), "jm-tm__warn");
            }
            else
            {
                Box(top, "jm-tm__gap");
            }

            VisualElement open = Text(top, Loc.T("Trainingsseite ›", "Training page ›"), "jm-tm__btn");
            open.tooltip = Loc.T("FMs Trainingsseite dieses Spielers öffnen.", "Open FM's training page of this player.");
            Hover.OnClick(open, () => OpenTraining(d.Name));
            VisualElement cols = Box(_card, "jm-tm__cols");
            VisualElement left = Box(cols, "jm-tm__left");
            VisualElement right = Box(cols, "jm-tm__right");
            VisualElement player = Box(left, "jm-tm__player");
            var face = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleAndCrop };
            face.AddToClassList("jm-tm__face");
            if (d.Face != null)
            {
                face.image = d.Face;
            }
            else
            {
                d.FacePic?.ShowIn(face);
            }

            player.Add(face);
            VisualElement who = Box(player, "jm-tm__who");
            _nameEl = Text(who, d.Name.Length > 0 ? d.Name : "–", "jm-tm__name");
            string sub = string.Join(" · ", new string[] { d.Pos, d.Age.Length > 0 ? d.Age + " " + Loc.T("Jahre", "years") : "" }.Where((x) => x.Length > 0));
            if (sub.Length > 0)
            {
                Text(who, sub, "jm-tm__sub");
            }

            if (d.StarClasses.Count > 0)
            {
                VisualElement stars = Box(who, "jm-tm__stars");
                foreach (string cls in d.StarClasses)
                {
                    Box(stars, cls, "jm-tm__star");
                }
            }

            Text(left, Up(Loc.T("Trainingsnote", "Training rating")), "jm-tm__lbl");
            VisualElement rating = Box(left, "jm-tm__rating");
            // A rating that does not parse counts as 0, which RatingClass maps to r0.
            double now = double.TryParse(d.Rating.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : 0d;
            Text(rating, d.Rating.Length > 0 ? d.Rating : "–", "jm-tm__big", RatingClass(now)).tooltip = Loc.T("FMs Trainingsnote dieser Woche", "FM's training rating this week");
            VisualElement weeks = Box(rating, "jm-tm__weeks");
            // There are always ten bars; positions past the recorded weeks are drawn empty at 5
            // px.
            for (int i = 0; i < 10; i++)
            {
                VisualElement bar = Box(weeks, "jm-tm__week");
                if (i < d.Weeks.Count)
                {
                    double week = d.Weeks[i];
                    bar.AddToClassList(RatingClass(week));
                    // Bar height is (rating − 5.5) × 14, clamped to 4–40 px. Example: 7.0 gives 21
                    // px and 5.0 gives 4 px.
                    bar.style.height = Mathf.Clamp((float)(week - 5.5) * 14f, 4f, 40f);
                    bar.tooltip = week.ToString("0.00", CultureInfo.InvariantCulture);
                }
                else
                {
                    bar.AddToClassList("jm-tm__week--empty");
                    bar.style.height = 5f;
                }
            }

            Text(left, Trend(d.Weeks), "jm-tm__note");
            Box(left, "jm-tm__sep");
            Text(left, Up(Loc.T("Fitness & Moral", "Fitness & morale")), "jm-tm__lbl");
            VisualElement state = Box(left, "jm-tm__state");
            StateRow(state, Loc.T("Kondition", "Condition"), d.Condition);
            StateRow(state, Loc.T("Spielpraxis", "Sharpness"), d.Sharpness);
            StateRow(state, Loc.T("Ermüdung", "Fatigue"), d.Fatigue);
            StateRow(state, Loc.T("Moral", "Morale"), d.Morale);
            StateRow(state, Loc.T("Mit Training", "With training"), d.Happy);
            FeetAndPositions(left, d);
            VisualElement fields = Box(right, "jm-tm__fields");
            Field(fields, "ip", Loc.T("Rolle mit Ball", "In possession role"), d.Ip, d.Hot == "ip", d.Name);
            Field(fields, "oop", Loc.T("Rolle gegen den Ball", "Out of possession role"), d.Oop, d.Hot == "oop", d.Name);
            Field(fields, "focus", Loc.T("Zusatzschwerpunkt", "Additional focus"), d.Focus, d.Hot == "focus", d.Name);
            Field(fields, "intensity", Loc.T("Intensität", "Intensity"), d.Intensity, d.Hot == "intensity", d.Name);
            Box(right, "jm-tm__sep");
            VisualElement attrs = Box(right, "jm-tm__attrs");
            VisualElement first = Box(attrs, "jm-tm__col");
            VisualElement second = Box(attrs, "jm-tm__col");
            VisualElement third = Box(attrs, "jm-tm__col");
            var used = new int[3];
            VisualElement[] columns = new VisualElement[] { first, second, third };
            // Set-piece groups are sorted last and the rest keep their order, so physical and
            // other groups are placed before them.
            var ordered = d.Attrs.OrderBy((g) =>
            {
                string lower = g.Group.ToLowerInvariant();
                return lower.Contains("set") || lower.Contains("standard") ? 1 : 0;
            });
            foreach ((string group, List<(string Name, string Value, int Mark)> rows) in ordered)
            {
                string title = group.ToLowerInvariant();
                // Groups go to columns by title: technical first, mental second, physical and set
                // pieces third. Any other group goes to the column with the fewest used lines, the
                // leftmost on a tie.
                int col = title.Contains("set") || title.Contains("standard") ? 2
                    : title.Contains("tech") ? 0
                    : title.Contains("ment") ? 1
                    : title.Contains("phys") ? 2
                    : Array.IndexOf(used, used.Min());
                VisualElement column = columns[col];
                Text(column, Up(group), "jm-tm__gt");
                foreach ((string name, string value, int mark) in rows)
                {
                    VisualElement attr = Box(column, "jm-tm__ar");
                    if (mark == 2)
                    {
                        attr.AddToClassList("jm-tm__ar--key");
                    }
                    else if (mark == 1)
                    {
                        attr.AddToClassList("jm-tm__ar--pref");
                    }

                    Text(attr, name, "jm-tm__an");
                    // The first run of digits sets the color step. A range like "12-14" uses 12; a
                    // value without digits counts as 0.
                    Match number = Regex.Match(value ?? "", "\\d+");
                    int v = number.Success ? int.Parse(number.Value) : 0;
                    Text(attr, value, "jm-tm__av", "jm-tm__av--" + Step(v));
                    attr.tooltip = AttributeInfo.Tip(name, value);
                    attr.pickingMode = PickingMode.Position;
                }

                // Each group counts its rows plus two lines for its heading.
                used[col] += rows.Count + 2;
            }

            if (d.Attrs.Any((g) => g.Rows.Any((r) => r.Mark > 0)))
            {
                VisualElement legend = Box(right, "jm-tm__legend");
                foreach ((string cls, string de, string en) in new (string, string, string)[]
                {
                    ("jm-tm__ar--key", "Schlüsselattribut der Rolle", "Key attribute of the role"),
                    ("jm-tm__ar--pref", "hilfreich", "helpful")
                })
                {
                    Box(legend, "jm-tm__swatch", cls);
                    Text(legend, Loc.T(de, en), "jm-tm__lt");
                }
            }

            if (d.NoProgress.Length > 0)
            {
                Text(right, Loc.T("Fortschritt: noch keine Daten – FM zeigt ihn nach ein paar Trainingswochen.", "Progress: no data yet – FM shows it after a few training weeks."), "jm-tm__note");
            }
        }

        /// <summary>
        /// Adds one state row, showing a dash for an empty value.
        /// </summary>
        private static void StateRow(VisualElement parent, string key, string value)
        {
            VisualElement row = Box(parent, "jm-tm__srow");
            Text(row, Up(key), "jm-tm__sk");
            string shown = value.Length > 0 ? value : "–";
            Label label = Text(row, shown, "jm-tm__sv");
            string lower = shown.ToLowerInvariant();
            // Bad is tested before good because "unhappy" and "unzufrieden" contain "happy" and
            // "zufrieden".
            if (Regex.IsMatch(lower, "unhappy|unzufrieden|poor|very low|niedrig|schlecht|lacking|mangel|exhaust|erschöpft|injur|verletz|abysmal|frustrat"))
            {
                label.AddToClassList("jm-tm__sv--bad");
                return;
            }

            if (Regex.IsMatch(lower, "happy|zufrieden|good|gut|superb|excellent|ausgezeichnet|peak|fresh|frisch|very high|sehr hoch|content"))
            {
                label.AddToClassList("jm-tm__sv--good");
            }
        }

        /// <summary>
        /// Draws a field box with label, value and chevron; a hot field gets the warning classes
        /// and a tooltip. The box is registered in FieldEls for PlaceDropdowns, and a click on it
        /// calls Press.
        /// </summary>
        private static void Field(VisualElement parent, string key, string label, string value, bool hot, string player)
        {
            VisualElement field = Box(parent, "jm-tm__field");
            Text(field, Up(label), "jm-tm__lbl");
            VisualElement box = Box(field, "jm-tm__fv");
            if (hot)
            {
                box.AddToClassList("jm-tm__fv--hot");
            }

            Text(box, value.Length > 0 ? value : "–", "jm-tm__fvt");
            Box(box, "jm-tm__chev", "ui-concepts-chevron-down_small");
            if (hot)
            {
                field.AddToClassList("jm-tm__field--hot");
                box.tooltip = Loc.T("Hält er nicht für sinnvoll.", "He feels it is not beneficial.");
            }

            FieldEls[key] = box;
            Hover.OnClick(box, () => Press(key, player));
        }

        /// <summary>
        /// Queues the field for Pending to open 0.05 s later, unless its list is already open. A
        /// new press replaces any earlier one and restarts the check.
        /// </summary>
        private static void Press(string key, string player)
        {
            SIDropdown dd = DropOf(key);
            if (dd != null && dd.IsOpen)
            {
                return;
            }

            _pendKey = key;
            _pendPlayer = player;
            _pendAt = Time.unscaledTime + 0.05f;
            _verifyAt = 0f;
            // The first two presses per key also log what lies under the mouse and the state of
            // the copy.
            if (Tell("press" + key, 2) && MouseInput.InPanel(_card, out Vector2 mouse))
            {
                VisualElement under = _card?.panel?.Pick(mouse);
                Hosts.TryGetValue(key, out VisualElement host);
                FieldEls.TryGetValue(key, out VisualElement field);
                string shows = host == null ? "" : string.Join(" | ", Words(host, 0).Take(3));
                Plugin.Logger.LogInfo($"Training mail: click on the field '{key}' – under the mouse {Chain(under)}; FM's dropdown {(dd == null ? "MISSING" : (dd.enabledInHierarchy ? "enabled" : "DISABLED") + (dd.IsOpen ? ", open" : ""))}, may edit: {CanEdit(key)}, FM's copy shows '{shows}'; field {R(field)}, copy {R(host)}, dropdown {R(dd)}; alias {AliasProbe(key)} = '{AliasValue(host)}', FM's remappers in the copy {FmRemaps(host)}.");
            }
        }

        /// <summary>
        /// First SIDropdown inside the key's live host, or null.
        /// </summary>
        private static SIDropdown DropOf(string key)
        {
            if (!Hosts.TryGetValue(key, out VisualElement host) || host?.panel == null)
            {
                return null;
            }

            return Tree.Find(host, (x) => x.TryCast<SIDropdown>() != null)?.TryCast<SIDropdown>();
        }

        /// <summary>
        /// Probe value of the field's CanEdit path, or "?" when it is empty.
        /// </summary>
        private static string CanEdit(string key)
        {
            string part = key switch
            {
                "ip" => "TrainingPosition",
                "oop" => "OOPTraining",
                "focus" => "AdditionalFocus",
                _ => "TrainingIntensityOrRest"
            };
            string value = Probe(_probes, "PlayerTraining." + part + ".CanEdit");
            if (value.Length <= 0)
            {
                return "?";
            }

            return value;
        }

        /// <summary>
        /// Counts calls per key and returns true for the first `times` calls. Example: Tell(x, 2)
        /// is true twice and false after that.
        /// </summary>
        private static bool Tell(string what, int times)
        {
            Told.TryGetValue(what, out int n);
            Told[what] = n + 1;
            return n < times;
        }

        /// <summary>
        /// Lazily yields the plain texts in e's subtree, depth first, stopping at depth 30. Probe
        /// subtrees below the root, blank texts and texts starting with "Unknown Template" are
        /// skipped. Callers use Any() on it to tell whether a copy shows content.
        /// </summary>
        private static IEnumerable<string> Words(VisualElement e, int depth = 0)
        {
            if (e == null || depth > 30)
            {
                yield break;
            }

            if (depth > 0 && e.name == "jm-probe")
            {
                yield break;
            }

            TextElement t = e.TryCast<TextElement>();
            if (t != null)
            {
                string word = Bind.Plain(t.text ?? "");
                // A template placeholder counts as no word, so a copy showing only that is still
                // treated as empty.
                if (word.StartsWith("Unknown Template", StringComparison.Ordinal))
                {
                    word = "";
                }

                if (!string.IsNullOrWhiteSpace(word))
                {
                    yield return word;
                }
            }

            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                foreach (string w in Words(e.hierarchy[i], depth + 1))
                {
                    yield return w;
                }
            }
        }

        /// <summary>
        /// World rectangle as "x,y w×h" in whole pixels, or a dash for a missing or detached
        /// element.
        /// </summary>
        private static string R(VisualElement e)
        {
            if (e == null || e.panel == null)
            {
                return "–";
            }

            Rect r = e.worldBound;
            return $"{(int)r.x},{(int)r.y} {(int)r.width}×{(int)r.height}";
        }

        /// <summary>
        /// Type and name of e and up to three ancestors, joined with " &lt; ".
        /// </summary>
        private static string Chain(VisualElement e)
        {
            if (e == null)
            {
                return "nothing";
            }

            var parts = new List<string>();
            for (int i = 0; e != null && i < 4; i++, e = e.hierarchy.parent)
            {
                parts.Add(Tree.TypeName(e) + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name));
            }

            return string.Join(" < ", parts);
        }

        /// <summary>
        /// Opens the player's training page through the game's name link, passing FmNav.Development
        /// and the tab names in English and German. When the name link is gone, it logs and
        /// returns.
        /// </summary>
        private static void OpenTraining(string player)
        {
            if (Tell("opentraining", 2))
            {
                Plugin.Logger.LogInfo($"Training mail: FM's training page of '{player}' through FM's name link.");
            }

            if (_fmName == null || _fmName.panel == null)
            {
                Plugin.Logger.LogInfo("Training mail: FM's name link missing – cannot open the training page.");
                return;
            }

            FmNav.OpenLink(Loc.T("Training ", "Training ") + player, _fmName, null, FmNav.Development, new string[] { "Training", "Individual Training", "Individuelles Training" });
        }

        /// <summary>
        /// Color step for an attribute value: 0–2 grey, 3–5 red, 6–9 orange, 10–14 yellow, 15–18
        /// green, anything higher top.
        /// </summary>
        private static string Step(int v)
        {
            if (v <= 2)
            {
                return "grey";
            }

            if (v <= 5)
            {
                return "red";
            }

            if (v <= 9)
            {
                return "orange";
            }

            if (v <= 14)
            {
                return "yellow";
            }

            if (v <= 18)
            {
                return "green";
            }

            return "top";
        }

        /// <summary>
        /// Bands start at 6, 6.5, 7 and 7.5, with r1 for anything above 0 and r0 for zero or no
        /// rating. Example: 6.8 gives r3.
        /// </summary>
        private static string RatingClass(double r)
        {
            if (r >= 7.5)
            {
                return "jm-tm--r5";
            }

            if (r >= 7d)
            {
                return "jm-tm--r4";
            }

            if (r >= 6.5)
            {
                return "jm-tm--r3";
            }

            if (r >= 6d)
            {
                return "jm-tm--r2";
            }

            if (r > 0d)
            {
                return "jm-tm--r1";
            }

            return "jm-tm--r0";
        }

        /// <summary>
        /// Compares the average of the last three weeks with the average of the weeks before them.
        /// A difference above 0.15 counts as rising or falling.
        /// </summary>
        private static string Trend(List<double> w)
        {
            if (w.Count < 2)
            {
                return Loc.T("Bisher nur diese Woche erfasst.", "Only this week recorded so far.");
            }

            // Example: 6.5, 6.6, 7.0, 7.1, 7.2 gives a recent average of 7.1 against 6.55 before,
            // so rising. With two weeks, recent covers both and before only the first.
            double recent = w.Skip(Math.Max(0, w.Count - 3)).Average();
            double before = w.Take(Math.Max(1, w.Count - 3)).Average();
            if (recent - before > 0.15)
            {
                return Loc.T("Die letzten Wochen, steigend", "The last weeks, rising");
            }

            if (before - recent > 0.15)
            {
                return Loc.T("Die letzten Wochen, fallend", "The last weeks, falling");
            }

            return Loc.T("Die letzten Wochen, gleichbleibend", "The last weeks, steady");
        }

        /// <summary>
        /// Types treated as pure layout when climbing from a row to its group: grid layout
        /// elements, remappers, switch elements and unnamed plain elements.
        /// </summary>
        private static bool LayoutBox(VisualElement e)
        {
            string type = Tree.TypeName(e);
            return type.Contains("GridLayoutElement") || type == "BindingRemapper" || type == "BindableSwitchElement" || (type == "VisualElement" && string.IsNullOrEmpty(e.name));
        }

        /// <summary>
        /// Gives the mouse back to card elements passed for the preview, if they are still Ignore,
        /// then forgets them.
        /// </summary>
        private static void UnpassPreview()
        {
            if (PreviewPassed.Count == 0)
            {
                return;
            }

            try
            {
                foreach ((VisualElement e, PickingMode was) in PreviewPassed)
                {
                    if (e.pickingMode == PickingMode.Ignore)
                    {
                        e.pickingMode = was;
                    }
                }
            }
            catch (Exception)
            {
            }

            PreviewPassed.Clear();
        }

        /// <summary>
        /// Attach reads the mail at most every 0.5 s. WatchSelection sets this to 0 to force an
        /// immediate read.
        /// </summary>
        private static float _nextRead;

        /// <summary>
        /// The tiles (class si-tile) of the open message, in the tree's order; empty without a
        /// message.
        /// </summary>
        internal static List<VisualElement> Tiles()
        {
            // With no message open, the empty list makes Attach remove the card.
            var tiles = new List<VisualElement>();
            VisualElement top = MessagePaper.Root;
            if (top == null)
            {
                return tiles;
            }

            // Matches by class si-tile; the order follows the tree.
            var all = UQueryExtensions.Query(top, (string)null, "si-tile").Build().ToList();
            for (int i = 0; i < all.Count; i++)
            {
                tiles.Add(all[i]);
            }

            return tiles;
        }

        /// <summary>
        /// Lays the card over the training report of the open message and keeps it current, at
        /// most every 0.5 s. A new tile starts from scratch; FM's name, the probes and the map are
        /// looked for again while they are missing, and the card is rebuilt only when its data key
        /// changes. Without a training mail everything is taken away.
        /// </summary>
        private static void Attach()
        {
            if (Time.unscaledTime < _nextRead)
            {
                return;
            }

            _nextRead = Time.unscaledTime + 0.5f;
            VisualElement top = MessagePaper.Root;
            List<VisualElement> tiles = Tiles();
            // Only the first tile that passes Is counts, and only in a mail whose title names
            // training.
            VisualElement tile = top != null && IsTrainingMail(top) ? tiles.FirstOrDefault(Is) : null;
            if (tile == null)
            {
                if (_card != null)
                {
                    RemoveAll();
                }

                return;
            }

            // A new tile or a lost card clears everything first, including hosts and probes, then
            // lays a fresh card stretched over the tile.
            if (_tile == null || _tile.Pointer != tile.Pointer || _card == null || _card.panel == null)
            {
                RemoveAll();
                _tile = tile;
                _openedAt = Time.unscaledTime;
                _card = new VisualElement { name = CardName, pickingMode = PickingMode.Position };
                _card.AddToClassList(CardName);
                _card.style.position = Position.Absolute;
                _card.style.left = 0f;
                _card.style.top = 0f;
                _card.style.right = 0f;
                _card.style.bottom = 0f;
                tile.Add(_card);
            }

            // The game's name is searched again only while it is missing or detached.
            if (_fmName == null || _fmName.panel == null)
            {
                _fmName = PersonName(tiles, tile);
                _nameTile = _fmName == null ? null : TileOf(_fmName);
            }

            // Probes and PosMap reuse what already exists, so calling them on every read is cheap.
            VisualElement probes = Probes(_fmName);
            PosMap(_fmName);
            Data d = Read(top, tile, _fmName, probes);
            string key = d.Key();
            // The card is rebuilt only when the data key has changed; otherwise the existing
            // elements stay.
            if (key != _key)
            {
                _key = key;
                Build(d);
                if (Tell("built" + d.Name, 1))
                {
                    Plugin.Logger.LogInfo($"Training mail: card for '{d.Name}' – rating {d.Rating}, {d.Attrs.Sum((g) => g.Rows.Count)} attributes ({d.Marks} marked), {d.Weeks.Count} weeks, {d.Spots.Count} spots, after {Time.unscaledTime - _openedAt:0.0} s.");
                }
            }

            // Fit, Dropdowns and FeedAliases run after every read, even when nothing was rebuilt.
            Fit();
            Dropdowns();
            FeedAliases();
        }

        /// <summary>
        /// Picks the level whose copies work: the first candidate that shows FM's words wins, and
        /// after 6 s without one the first level is kept. The other candidates are taken away and
        /// the winner becomes the host of every field.
        /// </summary>
        private static void Race()
        {
            if (_variant >= 0 || Candidates.Count == 0)
            {
                return;
            }

            int win = -1;
            foreach (List<(int Index, VisualElement Host)> list in Candidates.Values)
            {
                foreach ((int index, VisualElement host) in list)
                {
                    // The winner is the first candidate met that is on a panel and shows words;
                    // later matches do not replace it.
                    if (win < 0 && host.panel != null && Words(host, 0).Any())
                    {
                        win = index;
                    }
                }
            }

            bool late = Time.unscaledTime - _raceSince > 6f;
            if (win < 0 && !late)
            {
                return;
            }

            // After 6 s without words, the level of the first candidate of the first key met is
            // kept.
            _variant = win < 0 ? Candidates.Values.First()[0].Index : win;
            foreach ((string key, List<(int Index, VisualElement Host)> list) in Candidates.ToList())
            {
                foreach ((int index, VisualElement host) in list)
                {
                    if (index == _variant)
                    {
                        Hosts[key] = host;
                        continue;
                    }

                    try
                    {
                        host.RemoveFromHierarchy();
                    }
                    catch (Exception)
                    {
                    }
                }

                // Each key's list keeps only the chosen level, which also stops later races
                // because _variant is now set.
                Candidates[key] = list.Where((c) => c.Index == _variant).ToList();
            }

            Plugin.Logger.LogInfo($"Training mail: FM's copies keep the way '{VariantNames[_variant]}'" + (win < 0 ? " (none showed FM's words in 6 s)." : "."));
        }

        /// <summary>
        /// Runs a pressed field once its time has come: FM's dropdown copy is opened, and 0.4 s
        /// later it is checked. A list that did not open gets a click on the copy, twice at most;
        /// after that, or without a copy, FM's training page of the player is opened instead.
        /// </summary>
        private static void Pending()
        {
            if (_pendKey == null || Time.unscaledTime < _pendAt)
            {
                return;
            }

            SIDropdown dd = DropOf(_pendKey);
            if (_verifyAt <= 0f)
            {
                if (dd == null)
                {
                    Plugin.Logger.LogInfo($"Training mail: no FM dropdown for '{_pendKey}' – FM's training page instead.");
                    OpenTraining(_pendPlayer);
                    _pendKey = null;
                    return;
                }

                _retries = 0;
                // _retries starts again from 0 each time a list is asked to open.
                dd.ShowDropdown();
                _verifyAt = Time.unscaledTime + 0.4f;
                return;
            }

            if (Time.unscaledTime < _verifyAt)
            {
                return;
            }

            // An open list hands over to WatchSelection together with the value shown at this
            // moment.
            if (dd != null && dd.IsOpen)
            {
                _selKey = _pendKey;
                _selBefore = FmShown(_pendKey);
                _selSince = Time.unscaledTime;
                _pendKey = null;
                return;
            }

            // The click is sent to the dropdown's world center.
            if (dd != null && _retries < 2)
            {
                _retries++;
                FmNav.ClickAt(dd, dd.worldBound.center);
                _verifyAt = Time.unscaledTime + 0.4f;
                return;
            }

            Plugin.Logger.LogInfo($"Training mail: FM's list for '{_pendKey}' did not open after {_retries} clicks – FM's training page instead.");
            OpenTraining(_pendPlayer);
            _pendKey = null;
        }

        /// <summary>
        /// Follows a field whose FM list is open. Once the list is closed, the value FM's copy
        /// shows is watched for up to 3 s; a changed value rebuilds the card at once.
        /// </summary>
        private static void WatchSelection()
        {
            if (_selKey == null)
            {
                return;
            }

            SIDropdown dd = DropOf(_selKey);
            if (dd != null && dd.IsOpen)
            {
                // While the list stays open, the 3 s window keeps restarting.
                _selSince = Time.unscaledTime;
                return;
            }

            string now = FmShown(_selKey);
            if (now != _selBefore)
            {
                Plugin.Logger.LogInfo($"Training mail: '{_selKey}' changed in FM's list from '{_selBefore}' to '{now}'.");
                // Clearing _key and _nextRead makes the next Attach read and rebuild at once.
                _key = "";
                _nextRead = 0f;
                _selKey = null;
            }
            else if (Time.unscaledTime - _selSince > 3f)
            {
                _selKey = null;
            }
        }

        /// <summary>
        /// FM's popup for the card's name: a nearly invisible box bound to FM's name link is made
        /// once per FM name beside FM's name and laid over the card's name while the mouse is
        /// there, so FM's hover detector shows its player popup. Meanwhile the card's elements
        /// above it let the mouse through; 0.3 s after the mouse left they take it again and the
        /// box is parked.
        /// </summary>
        private static void PlacePreview()
        {
            if (_previewFailed || _nameEl == null || _nameEl.panel == null || _fmName == null || _fmName.panel == null)
            {
                return;
            }

            if (_previewPreloaded != _fmName.Pointer)
            {
                UnpassPreview();
                try
                {
                    _preview?.RemoveFromHierarchy();
                }
                catch (Exception)
                {
                }

                _preview = null;
                _previewTpl = null;
                _previewPreloaded = _fmName.Pointer;
                SIText link = _fmName.TryCast<SIText>();
                // The first non-null value behind the link is used, and BindList.SetValue writes
                // it into the box's binding.
                SI.Core.TypedValue value = link == null ? null : MailPopups.LinkValues(link).FirstOrDefault((v) => v is { IsNull: false });
                BindingRemapper box = Bind.Remap("jmnone", "game");
                box.name = PreviewName;
                box.pickingMode = PickingMode.Ignore;
                box.style.position = Position.Absolute;
                // Parked far to the left until the mouse is over the card's name.
                box.style.left = -5000f;
                box.style.opacity = 0.01f;
                _fmName.hierarchy.parent.Add(box);
                Bind.Now(box, 0);
                if (value == null || !BindList.SetValue(link, box, "binding", value))
                {
                    box.RemoveFromHierarchy();
                    _previewFailed = true;
                    Plugin.Logger.LogInfo("Training mail: FM's name link gives no player – no FM popup on the card's name.");
                    return;
                }

                _preview = box;
            }

            if (_preview == null || _preview.panel == null)
            {
                return;
            }

            // FM's name cell fills the box: its tooltip is FM's player popup. Asked for again
            // while FM has not loaded the template.
            if (_previewTpl == null && (_previewTpl = Templates.Instantiate("PlayerPortraitNameCell-no-border")) != null)
            {
                _previewTpl.style.width = Length.Percent(100f);
                _previewTpl.style.height = Length.Percent(100f);
                _preview.Add(_previewTpl);
                Bind.Now(_previewTpl);
            }

            bool over = MouseInput.InPanel(_nameEl, out Vector2 mouse) && _nameEl.worldBound.Contains(mouse);
            if (!over)
            {
                // The first frame outside records when the mouse left. From 0.3 s after that, the
                // card's elements get their modes back and the box is parked.
                if (_previewOverSince > 0f && _previewLeftAt <= 0f)
                {
                    _previewLeftAt = Time.unscaledTime;
                }
                else if (_previewOverSince > 0f && Time.unscaledTime - _previewLeftAt > 0.3f)
                {
                    UnpassPreview();
                    _preview.style.left = -5000f;
                    _previewOverSince = 0f;
                }

                return;
            }

            _previewLeftAt = 0f;
            if (_previewOverSince <= 0f)
            {
                _previewOverSince = Time.unscaledTime;
                // From the name label up to the card, each element still taking the mouse is set
                // to Ignore and recorded; the walk stops at the card.
                for (VisualElement at = _nameEl; at != null && _card != null; at = at.hierarchy.parent)
                {
                    if (at.pickingMode != PickingMode.Ignore)
                    {
                        PreviewPassed.Add((at, at.pickingMode));
                        at.pickingMode = PickingMode.Ignore;
                    }

                    if (at.Pointer == _card.Pointer)
                    {
                        break;
                    }
                }
            }

            // The box takes the name's place in its parent's units, as PlaceDropdowns does.
            VisualElement parent = _preview.hierarchy.parent;
            // Example: a parent scale of 1.5 with the name 90 px right of the parent's left edge
            // in world space gives left = 60.
            Rect pb = parent.worldBound, nb = _nameEl.worldBound;
            float scale = parent.layout.width > 1f && pb.width > 1f ? pb.width / parent.layout.width : 1f;
            _preview.style.left = (nb.x - pb.x) / scale;
            _preview.style.top = (nb.y - pb.y) / scale;
            _preview.style.width = nb.width / scale;
            _preview.style.height = nb.height / scale;
        }

        /// <summary>
        /// FM's attribute rows read straight from the tile when FM's grouping gives too little.
        /// A row's name is its first text with letters and its value the last text with a digit;
        /// rows are grouped by the nearest ancestor that is not a mere layout box, titled by its
        /// first text outside the rows. The first row's tree is logged once.
        /// </summary>
        private static List<(string, List<(string, string, int)>)> TableRows(VisualElement tile)
        {
            var groups = new List<(string, List<(string, string, int)>)>();
            var owners = new List<IntPtr>();
            var rows = new List<VisualElement>();
            foreach (string q in new string[] { "clickable-attributes_row", "non-clickable-attributes_row", "attributes_row" })
            {
                var found = UQueryExtensions.Query(tile, q, (string)null).Build().ToList();
                for (int i = 0; i < found.Count; i++)
                {
                    rows.Add(found[i]);
                }
            }

            if (rows.Count > 0 && Logged.Add("tablerow"))
            {
                LogRow(rows[0]);
            }

            // Rows are read top to bottom, then left to right, in world space.
            foreach (VisualElement row in rows.OrderBy((r) => r.worldBound.y).ThenBy((r) => r.worldBound.x))
            {
                List<string> texts = Texts(row).Select((t) => Bind.Plain(t.text) ?? "").Where((t) => t.Trim().Length > 0).ToList();
                string name = texts.FirstOrDefault((t) => t.Any(char.IsLetter));
                string value = texts.LastOrDefault((t) => t.Any(char.IsDigit));
                if (name == null || value == null)
                {
                    continue;
                }

                VisualElement owner = row.hierarchy.parent;
                // Climbs past layout-only parents to the element that groups the rows; reaching
                // the tile stops the climb.
                while (owner != null && owner.Pointer != tile.Pointer && LayoutBox(owner))
                {
                    owner = owner.hierarchy.parent;
                }

                IntPtr key = owner?.Pointer ?? IntPtr.Zero;
                int at = owners.IndexOf(key);
                if (at < 0)
                {
                    // The group title is the first non-blank text under the owner that lies inside
                    // none of the rows.
                    VisualElement head = owner == null ? null : Tree.Find(owner, (x) => x.TryCast<TextElement>() != null && !rows.Any((r) => Inside(x, r)) && !string.IsNullOrWhiteSpace(Bind.Plain(Tree.Text(x))));
                    owners.Add(key);
                    groups.Add((Bind.Plain(Tree.Text(head)) ?? "", new List<(string, string, int)>()));
                    at = groups.Count - 1;
                }

                groups[at].Item2.Add((name.Trim(), value.Trim(), RowMark(row)));
            }

            return groups;
        }

        /// <summary>
        /// Called every frame. The card is laid on and kept current first; placement and selection
        /// work runs only while the card is attached.
        /// </summary>
        public static void Frame()
        {
            Attach();
            if (_card != null && _card.panel != null)
            {
                PlaceDropdowns();
                Pending();
                WatchSelection();
                PlacePreview();
            }

            if (_nameEl == null || _nameEl.panel == null || _fmName == null || _fmName.panel == null)
            {
                return;
            }

            // A left press on the card's name opens the game's profile through the name link,
            // unless another page lies above the card at that point.
            if (MouseInput.LeftPressed() && MouseInput.InPanel(_nameEl, out Vector2 mouse) && _nameEl.worldBound.Contains(mouse) && Hover.PageAbove(_card, mouse) == null)
            {
                Plugin.Logger.LogInfo($"Training mail: click on the card's name – FM's name link (profile of '{Bind.Plain(Tree.Text(_fmName))}').");
                FmNav.OpenLink(Loc.T("Profil", "Profile"), _fmName, null, null, null);
            }
        }

        /// <summary>
        /// True when anc is e itself or one of e's ancestors, compared by native pointer; false for
        /// a null anc.
        /// </summary>
        private static bool Inside(VisualElement e, VisualElement anc)
        {
            if (anc == null)
            {
                return false;
            }

            for (VisualElement at = e; at != null; at = at.hierarchy.parent)
            {
                if (at.Pointer == anc.Pointer)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Undoes what this type added or changed. It restores overflow, caps and scroll steps,
        /// closes open lists, removes hosts and candidates, removes the card, probes, map and
        /// preview box, gives back the passed picking modes, and resets the per-mail state. Logged,
        /// Told, DropFailed, _variant and _posMapFailed keep their values.
        /// </summary>
        public static void RemoveAll()
        {
            CloseChain();
            UnCap();
            foreach (string key in Hosts.Keys.ToList())
            {
                try
                {
                    SIDropdown dd = DropOf(key);
                    if (dd != null && dd.IsOpen)
                    {
                        dd.HideDropdown();
                    }
                }
                catch (Exception)
                {
                }
            }

            foreach (VisualElement host in Hosts.Values)
            {
                try
                {
                    host?.RemoveFromHierarchy();
                }
                catch (Exception)
                {
                }
            }

            Hosts.Clear();
            foreach (List<(int Index, VisualElement Host)> list in Candidates.Values)
            {
                foreach ((int _, VisualElement host) in list)
                {
                    try
                    {
                        host?.RemoveFromHierarchy();
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            Candidates.Clear();
            FieldEls.Clear();
            _need = 0f;
            try
            {
                _card?.RemoveFromHierarchy();
            }
            catch (Exception)
            {
            }

            try
            {
                _probes?.RemoveFromHierarchy();
            }
            catch (Exception)
            {
            }

            try
            {
                _posMap?.RemoveFromHierarchy();
            }
            catch (Exception)
            {
            }

            _posMap = null;
            UnpassPreview();
            try
            {
                _preview?.RemoveFromHierarchy();
            }
            catch (Exception)
            {
            }

            _preview = null;
            _previewPreloaded = IntPtr.Zero;
            _previewFailed = false;
            _previewOverSince = 0f;
            // A pending press or watched selection would refer to hosts that no longer exist, so
            // both are dropped.
            _pendKey = _selKey = null;
            _previewTpl = null;
            _probes = null;
            _fmName = null;
            _nameEl = null;
            _tile = null;
            _card = null;
            _key = "";
        }

        /// <summary>
        /// Case-insensitive test whether a name is in one of the name lists.
        /// </summary>
        internal static bool Listed(string[] list, string n)
        {
            return list.Any((x) => string.Equals(x, n, StringComparison.OrdinalIgnoreCase));
        }
    }
}
