using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes;
using FM.GamePlugin;
using FM.UI;
using SI.Core;
using UnityEngine;

namespace IxveVia;

/// <summary>
/// Faces the game has generated for its newgen players, read from the NewGen portrait
/// manager, whose cache holds every finished portrait keyed by a string that contains
/// the player id.<br/>
/// Requested faces are generated through the manager itself (GetNewgenFromResourceIDAsync
/// with the player's appearance description and a game date taken from a finished
/// portrait in the store). The cache is polled every two seconds while someone waits;
/// whoever is still missing after GiveUp seconds is dropped.
/// </summary>
internal static class NewgenFaces
{
    private const float Every = 2f;
    private const float GiveUp = 120f;
    private static float _next;
    private static bool _failed;
    private static bool _keyLogged;
    /// <summary>Picture id form FM itself uses for persons – null until one is verified.</summary>
    private static string _ridForm;
    private const int MaxInFlight = 2;
    private const float FlightTimeout = 30f;               // a request not answered after this long no longer counts as in flight
    private const bool AskFm = false;
    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
    private static readonly Dictionary<string, Texture> Found = new Dictionary<string, Texture>();
    private static readonly Dictionary<string, float> Wanted = new Dictionary<string, float>();
    private static readonly Queue<(string, string, Func<TypedValue>)> Asks = new Queue<(string, string, Func<TypedValue>)>();
    private static readonly HashSet<string> Asked = new HashSet<string>();
    private static readonly Dictionary<string, float> InFlight = new Dictionary<string, float>();
    private static readonly HashSet<string> Logged = new HashSet<string>();
    private static readonly Dictionary<string, string> IdOfKey = new Dictionary<string, string>();
    private static readonly Regex Digits = new Regex("\\d{4,}", RegexOptions.Compiled);

    /// <summary>The stored name for the id, otherwise the given name.</summary>
    private static string NameOf(string id, string name)
        => Names.TryGetValue(id, out string n) && !string.IsNullOrEmpty(n) ? n : name;

    /// <summary>Log lines once per key.</summary>
    private static void LogOnce(string key, string line)
    {
        // After 200 distinct keys, nothing more is logged, even for new keys.
        if (Logged.Count < 200 && Logged.Add(key)) Plugin.Logger.LogInfo(line);
    }

    /// <summary>
    /// A player without a face: while AskFm is on, his name is kept and, once per id, a request is
    /// queued for FM's portrait manager; get reads his record when the request is made.
    /// </summary>
    public static void Offer(string id, string name, Func<TypedValue> get)
    {
        if (!AskFm || string.IsNullOrEmpty(id)) return;
        if (!string.IsNullOrEmpty(name)) Names[id] = name;
        // Nothing is queued once no picture id form was found (Ask logged that once).
        if (_noRid || !Asked.Add(id)) return;
        Asks.Enqueue((id, name, get));
    }

    private static void Ask(NewGenPortraitManager m)
    {
        float now = Time.unscaledTime;
        if (InFlight.Count > 0)
        {
            List<string> late = null;
            foreach (KeyValuePair<string, float> f in InFlight)
                if (now - f.Value > FlightTimeout) (late ?? (late = new List<string>())).Add(f.Key);
            if (late != null)
                foreach (string k in late)
                {
                    InFlight.Remove(k);
                    LogOnce("late" + k, $"FM newgen face for player {k}: not delivered after {FlightTimeout:0} s.");
                }
        }
        // Timed-out slots are freed above, before this check, so they are released even while FM
        // generates nothing.
        if (!m.m_systemIsActive)
        {
            if (Asks.Count > 0) LogOnce("inactive", "FM newgen faces: FM is not generating any right now (system off) – later.");
            return;
        }
        // At most MaxInFlight (2) requests are outstanding at once. Ids skipped with continue do
        // not use a slot.
        while (InFlight.Count < MaxInFlight && Asks.Count > 0)
        {
            (string id, string name, Func<TypedValue> get) = Asks.Dequeue();
            // Already has a face: nothing to ask for.
            if (GraphicsIndex.Face(id) != null || FaceCache.Get(id) != null) continue;
            TypedValue av = get();
            Record player = av == null || av.IsNull ? null : ((Il2CppObjectBase)av.Get())?.TryCast<Record>();
            if (player == null) { Asked.Remove(id); continue; }
            // The appearance description FM generates the portrait from.
            string strip = DatabaseObjectImageHelpers.EncodeNewgenAppearanceDescription(player);
            // Unlike a missing player, the id stays in Asked here.
            if (string.IsNullOrEmpty(strip)) { LogOnce("nogen" + id, $"FM newgen face {name}: FM has no appearance for him."); continue; }
            // The game date: taken from the newest finished portrait in FM's store.
            if (!GameDay(m, out Il2CppSystem.DateTime gameDay, out string gameDayKey, out NewGenPortraitCacheEntry sampleEntry))
            {
                // The dequeued request is dropped here and the loop stops for this tick. The id
                // leaves Asked, so it no longer counts as asked.
                Asked.Remove(id);
                LogOnce("nodate", "FM newgen faces: no finished portrait in FM's store as a sample yet – later.");
                return;
            }
            // The picture id form – the one that verifiably leads back to the player;
            // without one nothing is asked.
            string rid = Rid(m, id);
            // Without a verified form, every queued request is discarded, not just this one.
            if (rid == null) { Asks.Clear(); _noRid = true; return; }
            string sampleDesc = sampleEntry._NewgenAppearanceDescription_k__BackingField ?? "";
            LogOnce("form", $"FM newgen faces: request as '{rid}', appearance '{strip}' (FM sample '{sampleDesc}'), day {gameDay.Year}-{gameDay.Month}-{gameDay.Day}, FM allows: setting {m.m_configAllows}, game state {m.m_gameStateAllows}.");
            var data = new NewgenResourceGenerationData(strip, new GameDate(gameDay));
            string cid = id, cname = name;
            // The time is stamped before the call, so a callback that runs synchronously still
            // finds and removes its entry.
            InFlight[cid] = now;                     // counts from the ask
            Action<Texture> done = (Texture tex) =>
            {
                InFlight.Remove(cid);
                // The name is looked up again at delivery, in case a better one was stored in the
                // meantime.
                cname = NameOf(cid, cname);
                if (tex == null)
                {
                    string how = "no entry";
                    try
                    {
                        // Any exception from this status query is swallowed, because the status
                        // only feeds the log line.
                        var pm = ManualSingleton<NewGenPortraitManager>.s_instance;
                        if (pm?.m_entries != null && pm.m_entries.ContainsKey(cid))
                            how = pm.m_entries[cid]._GenerationPhase_k__BackingField.ToString();
                    } catch { /* status is only for the log */ }
                    LogOnce("fail" + cid, $"FM newgen face {cname} ({cid}): FM delivered none (entry: {how}).");
                    return;
                }
                Found[cid] = tex;
                // The face goes both to Found, for Lookup, and to FaceCache.
                FaceCache.Store(cid, cname, new Pic { Texture = tex }, "FM generated"); FaceCache.Touch();
                LogOnce("ok" + cid, $"FM newgen face {cname} ({cid}) generated and kept.");
            };
            m.GetNewgenFromResourceIDAsync(rid, data, (Il2CppSystem.Action<Texture>)done);
        }
    }
    private static bool _noRid;                        // warning written out once

    /// <summary>
    /// The picture id form for persons. Verified once against the round trip
    /// GetIDFromResourceID(form) == player id; if no form leads back, nobody is asked.
    /// </summary>
    private static string Rid(NewGenPortraitManager m, string id)
    {
        // Once a form has been verified for one player, it is reused for every id without another
        // round trip.
        if (_ridForm != null) return string.Format(_ridForm, id);
        var forms = new List<string> { "graphics/pictures/person/r-{0}/portrait", "graphics/pictures/person/r-{0}", "r-{0}" };
        // …and the form FM itself builds for the id
        List<string> all;
        try
        {
            if (int.TryParse(id, out int pid))
            {
                var fm = DatabaseObjectImageHelpers.ConvertObjectIDToAddressableID(pid, DatabaseTableType.Person) ?? "";
                // Derived forms are added only when FM's own address contains the id as text, so
                // that Replace has something to substitute.
                if (fm.Contains(id)) { forms.Add(fm.Replace(id, "r-{0}")); forms.Add(fm.Replace(id, "{0}")); }
            }
        }
        catch (Exception e) { Plugin.Logger.LogInfo("FM picture ID for persons not readable: " + e.Message); }
        // Everything tried appears in the log line when no form fits – otherwise it is not diagnosable.
        all = new List<string>();
        try { all.Add($"'{id}' (FM key) → '{m.GetIDFromResourceID(id)}'"); }
        catch (Exception) { }
        foreach (var f in forms)
        {
            var rid = string.Format(f, id);
            string back;
            try { back = m.GetIDFromResourceID(rid); } catch (Exception e) { back = "Fehler " + e.Message; }
            all.Add($"'{rid}' → '{back}'");
            // The first form whose round trip returns exactly the id wins, so the order of the
            // list decides between forms that all fit.
            if (back == id) { _ridForm = f; Plugin.Logger.LogInfo($"FM newgen faces: picture ID form '{f}' (checked: {string.Join(", ", all)})."); return rid; }
        }
        Plugin.Logger.LogInfo($"FM newgen faces: no picture ID form leads back to the player ID – no requests ({string.Join(", ", all)}).");
        return null;
    }

    /// <summary>
    /// The game date of the newest finished portrait in FM's own store.
    /// Without such a sample nobody is asked.
    /// </summary>
    private static bool GameDay(NewGenPortraitManager m, out Il2CppSystem.DateTime best, out string key, out NewGenPortraitCacheEntry entry)
    {
        best = default; key = null; entry = null;
        if (m.m_entries == null) return false;
        foreach (var kv in m.m_entries)
        {
            var e = kv.Value;
            if (e == null || e._GenerationPhase_k__BackingField != NewGenPortraitCacheEntry.Phase.MediaAvailable) continue;
            var d = e._GenerationDate_k__BackingField;
            // The first ready entry seeds the search, and after that only a strictly later date
            // replaces it.
            if (entry == null || d.Ticks > best.Ticks) { best = d; key = kv.Key; entry = e; }
        }
        return entry != null;
    }

    /// <summary>
    /// Published portraits in the game's own cache, keyed by player id; the player id
    /// embedded in the cache key is the lookup key.
    /// </summary>
    public static Texture Lookup(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        // Unity's == treats a destroyed texture as null, so such an entry is removed and looked
        // for again.
        if (Found.TryGetValue(id, out Texture tex) && tex != null) return tex;
        Found.Remove(id);
        if (!Wanted.ContainsKey(id))                 // never looked for → let the poller know
        {
            // A later Lookup does not refresh this time, so GiveUp counts from the first request.
            // An id that expires is added again by its next Lookup.
            Wanted[id] = Time.unscaledTime;          // starts the give-up clock
            // The store count is never negative, so -1 can never equal it and the next poll
            // rescans the whole store.
            _lastCount = -1;                         // force a rescan next poll cycle
        }
        return null;
    }

    /// <summary>Called once per frame; checks the game's cache every two seconds while someone waits.</summary>
    public static void Tick()
    {
        // After one exception, _failed stops all polling for the rest of the session. With nothing
        // wanted, asked or in flight, a frame costs only this check.
        if (_failed || ((Wanted.Count == 0 && Asks.Count == 0 && InFlight.Count == 0) || Time.unscaledTime < _next)) return;
        // The next time is set before the try, so a missing manager or an exception still keeps
        // the interval.
        _next = Time.unscaledTime + (Asks.Count > 0 ? 0.5f : Every);   // new request waiting: then ask fast
        try
        {
            var m = ManualSingleton<NewGenPortraitManager>.s_instance;
            if (m == null) return;
            // Ask also runs when only requests in flight remain, so their timeouts get swept.
            if (Asks.Count > 0 || InFlight.Count > 0) Ask(m);

            if (Wanted.Count == 0) return;   // nothing asked: nothing to read

            var entries = m.m_entries;
            if (entries == null) return;

            int count = entries.Count, ready = 0;
            foreach (var kv in entries)
            {
                var e = kv.Value;
                if (e != null && e._GenerationPhase_k__BackingField == NewGenPortraitCacheEntry.Phase.MediaAvailable) ready++;
            }
            // Change detection looks only at the total and ready counts, so a store that changes
            // without changing either count is not re-read until a new Lookup resets _lastCount.
            // Expiry still runs on an unchanged store.
            if (count == _lastCount && ready == _lastReady)
            {
                Expire();       // unchanged store: nothing new to read
                return;
            }
            _lastCount = count; _lastReady = ready;

            int found = 0;
            foreach (var kv in entries)
            {
                var e = kv.Value;
                if (e == null || e._GenerationPhase_k__BackingField != NewGenPortraitCacheEntry.Phase.MediaAvailable) continue;
                string key = kv.Key ?? "";
                // Each key is parsed once and cached for as long as the program runs. A key
                // without a digit run is cached as null, so it is not parsed again either.
                if (!IdOfKey.TryGetValue(key, out string id)) IdOfKey[key] = id = IdOf(key);
                if (!_keyLogged && id != null)
                {
                    _keyLogged = true;
                    Plugin.Logger.LogInfo($"FM newgen store: key form e.g. '{key}' → player {id}.");
                }
                if (id != null && Wanted.ContainsKey(id))
                {
                    Texture tex = e._PortraitTexture_k__BackingField;
                    // A ready entry without a texture stays wanted until it is found or GiveUp
                    // expires.
                    if (tex == null) continue;
                    Found[id] = tex;
                    Wanted.Remove(id);
                    found++;
                }
            }
            if (found > 0)
            {
                Plugin.Logger.LogInfo($"FM newgen store: {found} face(s) found for cards ({count} portraits at FM, {Wanted.Count} still waiting).");
                FaceCache.Touch();
            }
            Expire();
        }
        catch (Exception e)
        {
            _failed = true;                      // quiet down once
            Plugin.Logger.LogWarning("FM newgen store not readable: " + e.Message);
        }
    }

    private static int _lastCount = -1, _lastReady = -1;

    /// <summary>
    /// Whoever has been waiting longer than GiveUp seconds is no longer looked for.
    /// </summary>
    private static void Expire()
    {
        if (Wanted.Count == 0) return;
        float now = Time.unscaledTime;
        List<string> gone = null;
        foreach (var kv in Wanted)
            if (now - kv.Value > GiveUp) (gone ?? (gone = new List<string>())).Add(kv.Key);
        if (gone != null)
            foreach (var k in gone) Wanted.Remove(k);
    }

    /// <summary>Cache key → embedded id (the longest run of digits).</summary>
    private static string IdOf(string key)
    {
        // Among the runs of four or more digits, the longest one wins, and on a tie the first one
        // stays. For example, "p-12345-6789" gives "12345".
        string best = null;
        foreach (Match m in Digits.Matches(key ?? ""))
            if (best == null || m.Value.Length > best.Length) best = m.Value;
        return best;
    }
}
