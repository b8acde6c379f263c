/*
 * Builds two boxes of the club overview page and runs the background reading of player careers
 * behind its squad cards. CareerTick is meant to be called repeatedly: a job that is not ready is
 * skipped with continue and looked at again on a later call. Each job in CareerJobs first waits
 * for season rows, then takes its turn at the single milestone slot held in _stoneJob, and is
 * retired once its milestone count settles or a timeout passes. ArchiveSquad, throttled to one
 * pass every two seconds, starts quiet career jobs for players without stored rows and rebuilds
 * archive cards whose signature changed, while QuickLook gives a cached tier and foils from stat
 * lines alone. TableBox and StadiumBox lay out the league table, fixtures, capacity and facility
 * bars at fixed pixel positions.
 */
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>What FM is showing right now in the Club window – name, squad, table and fixtures are there for the taking.</summary>
internal static partial class ClubOverview
{
    private static void CareerTick()
    {
        var _now = Time.unscaledTime;
        // The values are copied with ToList because jobs are removed from CareerJobs inside the
        // loop, and removing while enumerating the live collection would throw.
        foreach (var _job in CareerJobs.Values.ToList()) {
            var _way = _job.Ways.FirstOrDefault();
            // A job whose first way is missing, or whose host is no longer attached to a panel, is
            // discarded with no log line.
            if (_way == null || _way.Host.panel == null) { if (_way != null) DropWay(_way); CareerJobs.Remove(_job.Name); continue; }
            if (_job.Rows == null) {   // season rows first – milestones follow once they are in
                try { _job.Rows = Career.SeasonRows(_host, _job.Name, _job.Pos, out _, _way.Lists); }
                catch (Exception _e) { Plugin.Logger.LogWarning($"Club page: career {_job.Name} – {_e.Message}"); }
                // On success both timers start when the rows arrive; once 20 s pass with Rows
                // still null, the code falls through and the job is closed below as not read.
                if (_job.Rows != null) { _job.By = _way; _job.RowsAt = _now; _job.StonesAt = _now; }
                else if (_now - _job.Started < 20f) continue;   // slower hardware delivers the rows late – keep waiting up to 20 s
            }
            bool _full = false;
            if (_job.Rows != null) {
                // milestones: only one job reads them at a time
                if (_stoneJob != null && _stoneJob != _job.Name && CareerJobs.ContainsKey(_stoneJob)) continue;
                // Taking the slot restarts both timers and sets Stones to -1, the value a failed
                // read yields. A job that waited behind another therefore gets its full 2.5 s and
                // 15 s windows counted from now, and its first count of zero or more registers as
                // a change.
                if (_stoneJob != _job.Name) { _stoneJob = _job.Name; _job.RowsAt = _now; _job.StonesAt = _now; _job.Stones = -1; }
                List<string> _stoneHit = null;
                try { _stoneHit = Career.BoundMilestones(_host, _job.Name, _way.Lists, out _full); }
                catch (Exception _e) { Plugin.Logger.LogWarning($"Club page: milestones {_job.Name} – {_e.Message}"); }
                // -1 marks a read that threw or returned null, kept apart from a genuine zero.
                var _count = _stoneHit?.Count ?? -1;
                if (_count != _job.Stones) { _job.Stones = _count; _job.StonesAt = _now; }
                bool _settled = _full && (_count > 0 || _now - _job.RowsAt > 2.5f);              // all years read and a milestone in, or 2.5 s after the rows
                bool _still = _count > 0 && _now - _job.StonesAt > 1.5f;                         // milestone count unchanged for 1.5 s
                // Without either condition the job waits, up to 15 s after RowsAt. Example: rows
                // at 10.0 s with all years read and no milestone are settled at 12.6 s; three
                // milestones unchanged since 11.0 s count as still at 12.6 s.
                if (!_settled && !_still && _now - _job.RowsAt < 15f) continue;
            }
            // The feed is taken before DropWay releases the way; its call and entry counts go into
            // the not-read message.
            var _feed = _way.Lists.SeasonFeed;
            // Freeing the slot lets the next job with rows take its turn on a later call.
            if (_stoneJob == _job.Name) _stoneJob = null;
            DropWay(_way);
            CareerJobs.Remove(_job.Name);
            CareerFailed.Add(_job.Name);
            if (_job.Rows == null) {   // a career that never arrived is not an empty one – nothing is stored
                CareerFailed.Add(_job.Name);
                Once("cfail" + _job.Name, $"Club page: career {_job.Name} not read (after {_now - _job.Started:0} s) – callbacks {_feed.Calls}, entries {_feed.Count}.");
            }
            else Once("cread" + _job.Name, $"Club page: career {_job.Name} read – {_job.Rows.Count} seasons, {Math.Max(_job.Stones, 0)} milestones ({(_full ? "all years" : "not all years")}) in {_now - _job.Started:0.0} s.");
            if (!_job.Quiet) _key = "";
        }
    }

    /// <summary>Why: what is on the page today is tomorrow's fallback – every ready career goes to disk, so a start with no menu yet still has the whole squad to hand.</summary>
    static void ArchiveSquad(Data _d)
    {
        var _now = Time.unscaledTime;
        // Runs at most once per two seconds of unscaled time, and not at all for an empty squad.
        if (_now < _archiveAt || _d.Squad.Count == 0) return;
        _archiveAt = _now + 2f;
        int _waiting = 0, _kept = 0, _opened = 0;
        foreach (var _p in _d.Squad) {
            if (string.IsNullOrWhiteSpace(_p.Name)) continue;
            var _keys = PageMemory.KeysOf(_p.Name);
            var _pref = PageMemory.CardPrefOf(_keys);
            // A position chosen in the card preferences overrides the one shown on the page.
            var _pos = _pref?.Position is { Length: > 0 } _pr ? _pr : _p.Pos;
            var _mem = PageMemory.CareerOf(_keys);
            // A player without stored rows counts as waiting. A quiet career job is started only
            // while fewer than two jobs run and no quiet job is active, and only if the name is
            // neither running nor in CareerFailed, so background reads go one at a time. Names in
            // CareerFailed are taken back out of the waiting count.
            if (_mem?.Rows == null || _mem.Rows.Count == 0) { _waiting++; if (CareerJobs.Count < 2 && !CareerJobs.Values.Any(_j => _j.Quiet) && !CareerJobs.ContainsKey(_p.Name) && !CareerFailed.Contains(_p.Name)) StartCareer(_p, _pos, true); if (CareerFailed.Contains(_p.Name)) _waiting--; continue; }
            var _stone = StonesOf(_keys, _p.Top);
            var _face = Face(_p.Id, _p.Name);
            // the signature covers everything the card is built from – any change redoes the card
            var _sig = $"{_pos}|{_mem.Rows.Count}|{string.Join("/", _mem.Rows.Take(2).Select(_r => string.Join(",", _r.Cells)))}|{_stone.Count}|{_face != null}|{Career.UnderKey}|{CardRules.Signature()}";
            // An unchanged signature means the stored card is current and counts as kept.
            if (ArchiveSigs.TryGetValue(_p.Name, out var _have) && _have == _sig) { _kept++; continue; }
            // _opened is compared before it is incremented, so values 0 to 3 pass and the fifth
            // changed card waits. Its signature is not stored, so a later pass picks it up, and
            // counting it as waiting keeps the squad from being declared complete.
            if (_opened++ >= 4) { _waiting++; continue; }   // at most four cards built per pass – a club page holds dozens of names
            ArchiveSigs[_p.Name] = _sig;
            var _c = Career.Full(_mem.Rows, _mem.Keeper, _pos, Plugin.German, _stone, _keys);
            var _fam = PlayerCard.ApplyPref(_c, _pref);
            var _look = PageMemory.LookOf(_keys);
            // Tone precedence: the preference's tone, then the second item of the stored look,
            // then the tone the career computed.
            var _tone = _pref?.Tone is { Length: > 0 } _pt ? _pt : _look?.Item2 ?? _c.Tone;
            // The face PNG is passed as a delegate, and only when a face exists, so encoding runs
            // only if the archive invokes it.
            CardArchive.Keep(_p.Name, _keys, _p.Id, _c, Math.Clamp(_c.Tier, 0, 4), _tone, _c.Foils, _fam, _c.Positions, "", _d.Name, true, _face == null ? (Func<string>)null : () => CardArchive.Png(_face), null, "verein", null, null);
            _kept++;
        }
        // every career read – the archive learns the current squad
        if (_waiting == 0 && _d.Squad.Count >= 11)
            CardArchive.SquadNow(_d.Name, _d.Squad.Select(_p2 => _p2.Id), _d.Squad.Select(_p2 => _p2.Name));
        // The key carries the club id and both counts, so each new tally gets its own key.
        Once("arch" + _d.Id + _kept + "/" + _waiting, $"Card archive: squad {_d.Name} – {_kept} cards kept, {_waiting} careers still being read.");
    }

    /// <summary>What the page shows on a player's card until their career is read: tier and foils from the player's own stat line.</summary>
    private static (int Tier, List<string> Foils) QuickLook(Person _p, List<string> _keys)
    {
        var _ms = PageMemory.MilestonesOf(_keys); var _mslist = _ms != null ? new List<string>(_ms) : null;
        // Without stored milestones, the player's Top value alone becomes a one-entry list with a
        // trailing '|'.
        if (_mslist is not { Count: > 0 } && _p.Top.Length > 0) _mslist = new() { _p.Top + "|" };
        // The key joins every input passed to Career.Quick plus PrefSig, so any change in stats,
        // position, preferences or milestone count misses the cache.
        var _key = $"{_p.Id}|{PrefSig(_keys)}|{_p.Pos}|{_p.CApps}|{_p.CGoals}|{_p.CClean}|{_p.CAst}|{_p.CPotm}|{_p.CClubs}|{_mslist?.Count ?? 0}{_p.Top}";
        if (QuickLooks.TryGetValue(_key, out var _done)) return _done;
        // This early result is returned without being cached.
        if (_p.CApps <= 0) return (Tier: 1, new());   // no league career yet (debut, youth) – lowest tier, no foils
        // A keeper is detected from the position prefix, GK or TW, after trimming and
        // upper-casing.
        var _ps = _p.Pos.Trim().ToUpperInvariant();
        var _c = Career.Quick(_p.CApps, _p.CGoals, _p.CClean, _ps.StartsWith("GK") || _ps.StartsWith("TW"), _p.CAst, _p.CPotm, _p.CClubs, _p.Pos, Plugin.German, _mslist, _keys);
        PlayerCard.ApplyPref(_c, PageMemory.CardPrefOf(_keys));
        // The tier is clamped to 0..4 and the foils are copied to a new list.
        _done = (Math.Clamp(_c.Tier, 0, 4), _c.Foils.ToList());
        // Past 300 entries the whole cache is dropped rather than trimmed.
        if (QuickLooks.Count > 300) QuickLooks.Clear();
        QuickLooks[_key] = _done;
        Once("ql" + _p.Id + _done.Item1, $"Club page: card {_p.Name} without profile – matches {_p.CApps}, goals {_p.CGoals}, assists {_p.CAst}, clubs {_p.CClubs} → tier {_done.Item1}.");
        return _done;
    }

    /// <summary>Last word of a long name – what a squad column has room for; short names stay whole.</summary>
    private static string LastName(string full) {
        var _parts = (full ?? "").Trim().Split(' ');
        // Names of 14 characters or fewer, single words and null come back unchanged; null splits
        // into one empty part. Example: 'Anna Maria Berger', 17 characters, becomes 'Berger'. The
        // length test uses the untrimmed name.
        return _parts.Length <= 1 || full.Length <= 14 ? full : _parts[^1];
    }

    private static void TableBox(Data _d, bool _de)
    {
        var _box = Box(836, 160, 440, 410, _de ? "Tabelle" : "Table");
        Link(T(_box, _de ? "<u>ganze Tabelle</u>" : "<u>full table</u>", 14, 11, 12, Mu, "r", 412, TextAnchor.UpperRight), _d.Division, () => P("Club.Division.Name"));
        float _y = 36;
        var _rows = _d.Table.OrderBy(_r => _r.Pos).ToList();
        if (_rows.Count == 0) { T(_box, _de ? "FM liefert die Tabelle noch …" : "FM is still sending the table …", 14, _y + 4, 13, Dim, "r"); _y += 30; }
        else {
            var _mine = _rows.FindIndex(_r => _r.ClubId == _d.Id);   // where our club stands – its surroundings stay on screen while the rest collapses
            // Kept rows are the top four, the bottom three and the club with its neighbours; the
            // SortedSet merges overlaps and keeps table order. Example: with 18 rows and the club
            // at index 9, the result is 0–3, ⋯, 8–10, ⋯, 15–17.
            var _keep = new SortedSet<int>();
            for (int _i = 0; _i < Math.Min(4, _rows.Count); _i++) _keep.Add(_i);
            for (int _i = Math.Max(0, _rows.Count - 3); _i < _rows.Count; _i++) _keep.Add(_i);
            if (_mine >= 0) for (int _i = Math.Max(0, _mine - 1); _i <= Math.Min(_rows.Count - 1, _mine + 1); _i++) _keep.Add(_i);
            int _prev = -1;
            foreach (var _idx in _keep.Take(11)) {
                // A ⋯ marker is drawn whenever the next kept index is not adjacent to the previous
                // one.
                if (_prev >= 0 && _idx > _prev + 1) { T(_box, "⋯", 14, _y - 3, 13, Dim, "r", 412, TextAnchor.UpperCenter); _y += 14; }
                _prev = _idx;
                var _r = _rows[_idx];
                var _line = El(_box, 14, _y, 412, 24);
                if (_r.ClubId == _d.Id) { _line.style.backgroundColor = new StyleColor(new Color(0.914f, 0.753f, 0.165f, 0.13f)); _line.style.borderLeftWidth = 2f; _line.style.borderLeftColor = new StyleColor(Gold); }
                var _tx = _r.ClubId == _d.Id ? Gold : Tx;
                T(_line, _r.Pos.ToString(CultureInfo.InvariantCulture), 6, 3, 13, _r.ClubId == _d.Id ? Gold : Mu, "r", 22);
                Crest(_line, _r.ClubId, 30, 3, 18);
                T(_line, _r.Name, 56, 3, 13, _tx, "r", 250);
                T(_line, _r.Points.ToString(CultureInfo.InvariantCulture), 300, 3, 13, _tx, "sb", 44, TextAnchor.UpperRight);
                T(_line, (_r.Gd > 0 ? "+" : "") + _r.Gd.ToString(CultureInfo.InvariantCulture), 350, 3, 12.5f, _r.ClubId == _d.Id ? Gold : Mu, "r", 54, TextAnchor.UpperRight);
                // The index is copied into a local so each row's link closure holds its own value.
                var _ti = _r.Index;
                Link(_line, _r.Name, () => RowProbe(Table, _ti, "Name"));
                _y += 24;
            }
        }
        _y += 10;
        var _sh = T(_box, (_de ? "Spiele" : "Matches").ToUpperInvariant(), 14, _y, 15, Gold, "bc");
        _sh.tooltip = _de ? "Spielplan" : "Fixtures";
        Hover.OnClick(_sh, () => FmNav.Item(_de ? "Spielplan" : "Fixtures", Schedule, FirstTeam));
        T(_box, _de ? "H heim · A auswärts" : "H home · A away", 14, _y + 2, 12, Mu, "r", 412, TextAnchor.UpperRight);
        _y += 24;
        // the last two results, then the next fixtures
        var _played = _d.Fixtures.Where(_m => _m.Played).TakeLast(2).ToList();
        // Open fixtures fill up to five lines together with the results, never fewer than three: 2
        // played gives 3 open, 1 gives 4, 0 gives 5.
        var _open = _d.Fixtures.Where(_m => !_m.Played).Take(System.Math.Max(3, 5 - _played.Count)).ToList();
        if (_played.Count + _open.Count == 0) T(_box, _de ? "FM liefert die Spiele noch …" : "FM is still sending the matches …", 14, _y + 4, 13, Dim, "r");
        // the first open fixture gets a gold tint
        var _marked = true;
        foreach (var _m in _played.Concat(_open)) {
            // Lines stop once _y passes 384, which keeps the list inside the 410-high box.
            if (_y > 360 + 24) break;
            var _line = El(_box, 14, _y, 412, 25);
            // _marked turns false after the first open fixture, so only that one is tinted.
            if (!_m.Played && _marked) { _line.style.backgroundColor = new StyleColor(new Color(0.914f, 0.753f, 0.165f, 0.08f)); _marked = false; }
            T(_line, _m.Home ? "H" : "A", 2, 4, 13, Mu, "r", 16);
            Crest(_line, _m.OppId, 22, 3, 18);
            T(_line, _m.Opp + " · " + _m.Date, 48, 4, 13, Tx, "r", 300);
            // Played matches show the result, coloured by For against Against; open ones show the
            // kick-off time or a dash.
            var _sc = T(_line, _m.Played ? _m.Result : _m.Time.Length > 0 ? _m.Time : "–", 352, 2, 15, _m.Played ? (_m.For > _m.Against ? Win : _m.For == _m.Against ? Even : Mu) : Mu, "bc", 56, TextAnchor.UpperCenter);
            Round(_sc, 3);
            _sc.style.backgroundColor = new StyleColor(_m.Played ? (_m.For > _m.Against ? new Color(0.32f, 0.745f, 0.43f, 0.28f) : _m.For == _m.Against ? new Color(0.89f, 0.796f, 0.416f, 0.20f) : new Color(0.227f, 0.212f, 0.192f)) : new Color(0.227f, 0.212f, 0.192f));   // green win, yellow draw, grey otherwise
            var _fi = _m.Index;
            MatchLink(_line, (_m.Played ? _de ? "Spielbericht: " : "Match report: " : _de ? "Vorschau: " : "Preview: ") + _m.Opp, _m.Opp, _m.Played ? _m.Result : null, () => RowCell(_fi), () => RowProbe(Fixtures, _fi, "ResultLinkable"), () => RowProbe(Fixtures, _fi, "ResultLinkableNoSpaces"));
            _y += 25;
        }
    }

    private static string PitchWord(int n, bool de)
    {
        // Thresholds on the condition number: 0 or less gives an empty word, below 70 Poor, below
        // 110 Fair, below 150 Good, below 190 Very good, above that Immaculate. Example: 120 gives
        // Good.
        return n <= 0 ? "" : n < 70 ? (de ? "Schlecht" : "Poor") : n < 110 ? (de ? "Mäßig" : "Fair") : n < 150 ? (de ? "Gut" : "Good") : n < 190 ? (de ? "Sehr gut" : "Very good") : (de ? "Makellos" : "Immaculate");
    }

    /// <summary>FM's rating word as a number of bars out of ten; 0 for a word that is not known.</summary>
    private static int Bars(string word)
    {
        var _w = (word ?? "").ToLowerInvariant();
        // Matching is case-insensitive and by substring, and the first row with a hit wins, so
        // order matters. 'sehr gut' reaches 7 before 'gut' could give 6, 'above average' and
        // 'überdurchschnittlich' are tested before plain 'average' and 'durchschnittlich', and
        // 'very good' comes before 'good'. The top row scores ClubEliteWins, the tick count
        // StadiumBox draws, so those words fill every tick.
        foreach (var (_words, _n) in new (string[], int)[] {
            (new[] { "state of the art", "spitzen", "hochmodern", "auf dem neuesten", "immaculate", "makellos", "tadellos", "top " }, ClubEliteWins),
            (new[] { "superb", "hervorragend", "erstklassig" }, 9),
            (new[] { "excellent", "exzellent", "ausgezeichnet" }, 8),
            (new[] { "great", "großartig", "sehr gut" }, 7),
            (new[] { "above average", "überdurchschnittlich" }, 5),
            (new[] { "below average", "unterdurchschnittlich" }, 3),
            (new[] { "very good" }, 7),
            (new[] { "good", "gut" }, 6),
            (new[] { "adequate", "ausreichend", "average", "durchschnittlich" }, 4),
            (new[] { "poor", "schlecht", "basic", "einfach", "minimal" }, 2) })
            if (_words.Any(_k => _w.Contains(_k))) return _n;
        // Words in none of the rows, such as PitchWord's Fair or Mäßig, give 0.
        return 0;
    }

    static void StadiumBox(Data _d, bool _de)
    {
        // The subtitle joins city and build year with ' · ', leaving out whichever is empty.
        var _box = Box(1286, 160, 598, 410, _d.StadiumName.Length > 0 ? _d.StadiumName : _de ? "Stadion" : "Stadium", string.Join(" · ", new[] { _d.City, _d.StadiumYear.Length > 0 ? (_de ? "gebaut " : "built ") + _d.StadiumYear : "" }.Where(_s => _s.Length > 0)));
        HeadLink(_box, _de ? "Einrichtungen" : "Facilities", () => FmNav.Item(_de ? "Einrichtungen" : "Facilities", new[] { "Facilities", "Club Facilities", "Stadium", "Einrichtungen", "Stadion", "Information", "Club Information" }, new[] { "Overview", "Übersicht" }, new[] { "History", "Historie", "Geschichte" }));
        var _pic = El(_box, 14, 36, 330, 196);
        Round(_pic, 5);
        Pic(_pic, StadiumPicture(_d.StadiumId, _d.Id), ScaleMode.ScaleAndCrop);
        float _lx = 358, _w = 226, _fs = 13.5f;
        T(_box, _de ? "Plätze" : "Capacity", _lx, 36, 13, Mu, "r", _w);
        T(_box, _d.Capacity > 0 ? Thousands(_d.Capacity) : "–", _lx, 52, 38, Tx, "bc", _w);
        if (_d.Capacity > 0 && _d.Tickets > 0) {
            // Season tickets as a share of capacity, clamped to 0..1: 12,000 of 40,000 gives 0.3,
            // a 67.8 px fill of the 226 px bar and the label '30 %'.
            var _frac = Math.Clamp((float)_d.Tickets / _d.Capacity, 0f, 1f);
            var _bar = El(_box, _lx, 98, _w, 6);
            Round(_bar, 3); _bar.style.backgroundColor = new StyleColor(new Color(0.227f, 0.212f, 0.192f));
            var _fill = El(_bar, 0, 0, _w * _frac, 6);
            Round(_fill, 3); _fill.style.backgroundColor = new StyleColor(Gold);
            T(_box, (_de ? "Dauerkarten " : "Season tickets ") + $"{_frac * 100f:0} %", _lx, 106, 12, Mu, "r", _w);
        }
        float _ry = 134;
        foreach (var (_k, _v) in new[] { (_de ? "Dauerkarten" : "Season tickets", _d.Tickets > 0 ? Thousands(_d.Tickets) : ""), (_de ? "Spielfeld" : "Pitch", _d.Pitch) }) {
            // Rows with an empty value are skipped, and the next one moves up into their place.
            if (_v.Length == 0) continue;
            T(_box, _k, _lx, _ry, _fs, Mu, "r", _w);
            T(_box, _v, _lx, _ry, _fs, Tx, "sb", _w, TextAnchor.UpperRight);
            El(_box, _lx, _ry + 22, _w, 1).style.backgroundColor = new StyleColor(new Color(0.92f, 0.90f, 0.85f, 0.06f));
            _ry += 28;
        }
        T(_box, (_de ? "Einrichtungen" : "Facilities").ToUpperInvariant(), 14, 246, 15, Gold, "bc");
        float _fy = 272;
        // FM's own facilities list is used when present. Otherwise a fallback of pitch, training,
        // youth and corporate is built, with the pitch word taken from Pitch2 or, failing that,
        // from the condition number.
        var _bars = _d.Facilities.Count > 0 ? _d.Facilities : new List<(string, string)> {
            (_de ? "Rasen" : "Pitch", _d.Pitch2.Length > 0 ? _d.Pitch2 : PitchWord(_d.PitchCond, _de)),
            (_de ? "Training" : "Training", _d.Training), (_de ? "Jugend" : "Youth", _d.Youth), ("Corporate", _d.Corporate) };
        foreach (var (_label, _word) in _bars) {
            if (_word.Length == 0) continue;
            T(_box, _label, 14, _fy, 13.5f, Tx, "r", 130);
            var _n = Bars(_word);   // bars from FM's rating word
            // Only a word Bars does not know gets this fallback. Condition 95 gives Fair, Bars
            // returns 0, and 95/20 = 4.75 rounds to 5 bars; Math.Round rounds halves to even, so
            // 90 gives 4.
            if (_n == 0 && _d.PitchCond > 0 && _word == PitchWord(_d.PitchCond, _de)) _n = (int)Math.Round(Math.Min(200, _d.PitchCond) / 20.0);   // pitch word made from the condition – bars from the number itself
            // Draws ClubEliteWins ticks 17 px apart, with the first _n in gold.
            for (int i = 0; i < ClubEliteWins; i++) { var tick = El(_box, 150 + i * 17, _fy + 5, 14, 8); Round(tick, 2); tick.style.backgroundColor = new StyleColor(i < _n ? Gold : new Color(0.227f, 0.212f, 0.192f)); }
            T(_box, _word, 330, _fy, 13, Mu, "r", 254, TextAnchor.UpperRight);
            _fy += 30;
        }
        // The waiting text shows only when FM sent no facility list and the training, youth,
        // corporate and Pitch2 words are all empty.
        if (_d.Facilities.Count == 0 && _d.Training.Length + _d.Youth.Length + _d.Corporate.Length + _d.Pitch2.Length == 0) T(_box, _de ? "FM liefert die Einrichtungen noch …" : "FM is still sending the facilities …", 14, _fy, 13, Dim, "r");
    }
}
