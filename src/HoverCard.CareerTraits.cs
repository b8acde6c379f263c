using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Hovering a player name/portrait in the FM UI — the squad list, a dossier,
/// the club staff, a couple of hundred widgets, all one generic
/// "SmallFramePersonWidget" we can't tell apart — opens FM's own player
/// profile card, and this fills the blank spaces with the widget's other half
/// (a second ScreenOverlay, same style, same presence/fade machinery):
/// career + per-season line count + every milestone named, a record-log badge
/// line when there is one, the crown, the fine print — captaincy, squad number
/// and — when there's room — the transfer status (free agent / offer / on
/// loan; a normal contract needs none) — plus the player's traits when the
/// decoded profile section lists some. All of it from the bound record FM
/// shows — never pub guesses.
/// </summary>
internal static partial class HoverCard
{
    // Timer-driven lists job: while the popup is up and our element is attached,
    // re-pump the bound lists and re-parse once they've settled; bounded wait,
    // then retire so a non-player widget leaves nothing running. Built on the
    // shared Career source — not an inline copy of its parse (session 7c).
    sealed class ListJob
    {
        public VisualElement Host;
        public Career.ListSet Lists;        // the player popup family: seasons, milestones, crown
        public string Who, Position;
        public List<string> Keys;           // the widget's binding keys — the record-log needs them
        public float Started, StonesAt;     // the stone count's last change
        /// <summary>
        /// Starts at -2 so the first read, even a count of 0, counts as a change and stamps
        /// StonesAt. The log clamps it with Math.Max.
        /// </summary>
        public int StoneCount = -2;
        public bool Seasons;                // parsed already (timer or card)
    }

    static void Lists(VisualElement parent, string who, string position, List<string> keys)
    {
        if (parent == null || string.IsNullOrWhiteSpace(who) || ListsDone.Contains(who)) return;
        // The same player with our host still attached keeps its running job rather than
        // rebuilding it.
        if (_job != null && _job.Who == who && _job.Host.panel != null) return;
        if (Career.MilestonesComplete.Contains(who)
            || (keys != null && keys.Any(k => Career.MilestonesComplete.Contains(k)))
            || PlayerCard.ProfileCardOf(keys) != null)
        { ListsDone.Add(who); return; }   // the inline career is on the card already
        // Only one list job lives at a time. A replaced job ends with a null reason, so its player
        // is not marked done and can be tried again.
        EndLists(null);
        // Parseable data only: same hidden shape as the trait harvest — no
        // helper mounted means the popup's labels keep FM's own numbers.
        var host = new VisualElement { name = "jm-hc-lists", pickingMode = PickingMode.Ignore };
        host.style.position = Position.Absolute;
        host.style.width = 0; host.style.height = 0; host.style.overflow = Overflow.Hidden;
        host.style.visibility = Visibility.Hidden;
        host.Add(BindList.Build(career: true));
        parent.Add(host);
        Bind.Now(host);
        _job = new ListJob { Host = host, Lists = new Career.ListSet("player", "") { Honours = false }, Who = who,
            Position = position, Keys = keys, Started = Time.unscaledTime };
    }

    /// <summary>Off the per-frame path (session 7c2): a FIRST pump waits one
    /// paced tick — without that, a profile building inside a scenegraph commit
    /// pumped the bound lists synchronously, re-entering the very pass that was
    /// running and re-deriving the profile it had just opened. Once pumped, the
    /// lists re-read only when BindList has changed something, at most ~4×/s.</summary>
    static void TickLists()
    {
        // Re-reads at most every 0.25 s, but a change in BindList's call counter lets a tick
        // through at once. Paced ticks keep pumping even when nothing changed.
        if (_job == null || (Time.unscaledTime < _nextListTick && BindList.Calls == _listCalls)) return;
        _listCalls = BindList.Calls;
        _nextListTick = Time.unscaledTime + 0.25f;
        var j = _job;
        if (j.Host.panel == null) { EndLists("popup closed"); return; }
        float el = Time.unscaledTime - j.Started;
        bool synced;
        int n;
        try
        {
            // Seasons: bound rows read straight off the bridge (instant) — and a
            // TIMER-driven read on paced ticks survives the paint cadence gating
            // that stalled the card's own in-traversal one.
            if (!j.Seasons && Career.SeasonRows(j.Host, j.Who, j.Position, out _, j.Lists) != null)
                j.Seasons = true;
            var bound = Career.BoundMilestones(j.Host, j.Who, j.Lists, out synced);
            n = bound?.Count ?? 0;
            // Settled = the count hasn't changed for a second (and nothing still
            // syncing): from there the card's reconcile pass reads the bridge
            // directly too — this timer is the belt if that ever stalls.
            if (n != j.StoneCount) { j.StoneCount = n; j.StonesAt = Time.unscaledTime; }
            // Settled means the bridge reports synced and the milestone count has held for over a
            // second.
            bool settled = synced && Time.unscaledTime - j.StonesAt > 1f;
            // Seasons must be parsed before finishing. A player with no milestones ends after 12 s
            // instead of waiting for a settle that may never come.
            if (j.Seasons && (settled || (n == 0 && el > 12f))) { EndLists(null, done: true); return; }
        }
        catch (Exception e)
        { Plugin.Logger.LogWarning($"Popup {j.Who}: lists – {e.Message}"); EndLists("Error"); return; }
        // Checked outside the try, so a job that never settles or never gets seasons still ends
        // after 20 s.
        if (el > 20f) EndLists("timeout");  // popup left or stats unset: FM keeps its own numbers
    }

    static void EndLists(string why, bool done = false)
    {
        var j = _job;
        if (j == null) return;
        // Cleared before releasing, so anything re-entered during Release or removal sees no job.
        _job = null;
        foreach (var f in j.Lists.All()) BindList.Release(f);
        try { j.Host.RemoveFromHierarchy(); } catch (Exception) { }
        // "popup closed" and replaced jobs stay out of ListsDone, so the next hover retries. Done,
        // timeout and error are final for that player.
        if (done || why == "timeout" || why == "Error") ListsDone.Add(j.Who);
        // The reason is part of the key, so each outcome logs once per player. The log is capped
        // overall.
        if (Logged.Count < 60 && Logged.Add("lists" + j.Who + (why ?? "ok")))
            Plugin.Logger.LogInfo($"Player popup {j.Who}: career via FM's lists {(done ? "read" : "not finished (" + why + ")")} – "
              + $"Seasons {(j.Seasons ? "yes" : "no")}, milestones {Math.Max(j.StoneCount, 0)}, "
              + $"after {Time.unscaledTime - j.Started:0.0} s.");
    }

    // The player's traits from the SAME bound record the profile write-through
    // reads — the popup's own helper, read once while it's up (parseable data
    // over the artifact: the spoken labels stay away). Strings persist per
    // player; popups that never expose the profile yield null, never invented.
    sealed class TraitJob
    {
        public VisualElement Host;
        public string Who;
        public float Started;
        public BindList.Feed Feed;   // the popup's Traits stack — the shared reader, persistent across ticks
    }

    /// <summary>Off the per-frame path (session 7c2): the profile section's
    /// traits stack read once per popup, gated by BindList's change counter —
    /// the list's rows (when present) are already parsed, so reading them in
    /// the same widget build was re-entry; a properly paced tick reads them.</summary>
    static List<string> TraitNames(VisualElement parent, string who)
    {
        if (string.IsNullOrWhiteSpace(who)) return null;
        // A cached null means an earlier error or timeout. It is returned as is, so that player is
        // not retried.
        if (TraitCache.TryGetValue(who, out var hit)) return hit;
        if (parent == null) return null;
        // A new helper is built only for a different player or a detached host. Otherwise the same
        // feed keeps pumping across calls.
        if (_traits == null || _traits.Who != who || _traits.Host.panel == null)
        {
            EndTraits();
            var host = new VisualElement { name = "jm-hc-traits", pickingMode = PickingMode.Ignore };
            host.style.position = Position.Absolute;
            host.style.width = 0; host.style.height = 0; host.style.overflow = Overflow.Hidden;
            host.style.visibility = Visibility.Hidden;
            host.Add(BindList.Build(career: false));
            parent.Add(host);
            Bind.Now(host);
            _traits = new TraitJob { Host = host, Who = who, Started = Time.unscaledTime,
                // The popup's profile section, its Traits stack. No Where: a
                // no-trait record comes back EMPTY — let it cache as "none" well
                // before the settle window runs out (7c2's stuck 6 s).
                Feed = new BindList.Feed { ListPath = "player.PlayerTraits", Prefix = "jmtr",
                    Props = ["Text", "Name"] } };
        }
        var j = _traits;
        try
        {
            BindList.Pump(j.Host, j.Feed, who);   // reuse-keyed by DataContext: the popup's own row is live
            var rows = BindList.Values(j.Host, j.Feed);
            // Null rows mean the list has not bound yet. An empty list is a real "no traits"
            // answer and is cached.
            if (rows != null)
            {
                // Uses Text when it is non-empty, else Name, else an empty string, which the
                // filter below drops.
                var traits = rows.Select(v => v.TryGetValue("Text", out var t) && t.Length > 0 ? t
                        : (v.TryGetValue("Name", out var n) ? n : "") ?? "")
                    .Select(x => Bind.Plain(x).Trim())
                    // FM's own resource keys mean the value briefly holds the KEY
                    // instead of the text (session 7b4) — not a trait.
                    .Where(x => x.Length > 0 && !x.StartsWith("SI.")).Distinct().ToList();
                TraitCache[who] = traits;
                if (Logged.Count < 80 && Logged.Add("traits" + who))
                    Plugin.Logger.LogInfo($"Player popup {who}: traits from FM's list – "
                        + $"{(traits.Count > 0 ? string.Join(", ", traits) : "none")} after {Time.unscaledTime - j.Started:0.0} s.");
                EndTraits();
                return traits;   // may be empty — FM genuinely has no traits for them
            }
        }
        catch (Exception e)
        {
            if (Logged.Add("traitsx" + e.Message)) Plugin.Logger.LogInfo($"Player popup: traits not read – {e.Message}");
            TraitCache[who] = null;
            EndTraits();
            return null;
        }
        // Only reached while rows are still null. After 6 s the player is cached as null and the
        // helper removed.
        if (Time.unscaledTime - j.Started > 6f)
        {
            if (Logged.Count < 80 && Logged.Add("traitst" + who))
                Plugin.Logger.LogInfo($"Player popup {who}: FM sent no traits list in 6 s – FM's count stays.");
            TraitCache[who] = null;
            EndTraits();
        }
        return null;
    }

    static void EndTraits()
    {
        var j = _traits;
        _traits = null;
        if (j == null) return;
        // Each step is guarded on its own, so a failed Release still detaches the host.
        try { BindList.Release(j.Feed); } catch (Exception) { }
        try { j.Host.RemoveFromHierarchy(); } catch (Exception) { }
    }
}
