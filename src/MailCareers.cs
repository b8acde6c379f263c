using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Liest die Karriere von Bewerbern aus Mail-Vorschauen: je Person wird ein unsichtbarer Host mit FM's Listen
/// an die Vorschau gehängt – über den Namens-Link der Mail, sonst über FM's Spieler –, bis Spielzeiten und
/// Meilensteine gebunden sind oder die Zeit abläuft. Höchstens <see cref="MaxJobs"/> Abrufe laufen gleichzeitig.
/// </summary>
internal sealed class MailCareers
{
    private const int MaxJobs = 3;
    private const string Alias = "jmmp";
    internal const string HostName = "jm-mail-lists";

    private sealed class Job
    {
        public VisualElement Host = null!;
        public Career.ListSet Lists = null!;
        public string Who = null!, Position = null!;
        public float Started;
        public float StonesAt;              // seit wann die Zahl der Meilensteine unverändert ist
        public bool Seasons;
        public int StoneCount = -1;
        public string Way = "";             // Weg der Bindung (für den Bericht)
    }
    private readonly Dictionary<string, Job> _jobs = new();
    private readonly HashSet<string> _done = new(System.StringComparer.OrdinalIgnoreCase);   // abgeschlossene Personen
    private readonly string _what;                       // Vorsatz im Bericht
    private readonly HashSet<string> _logged = new();
    private static int _tag;

    /// <summary>
    /// Personen, deren Karriere über die Listen fertig gelesen wurde; jeder Neuzugang meldet sich bei PageMemory.
    /// </summary>
    internal static readonly HashSet<string> Finished = new(System.StringComparer.OrdinalIgnoreCase);

    public MailCareers(string what) => _what = what;

    public void Tick(IEnumerable<(string who, VisualElement preview, string? position)> players)
    {
        Tick(players.Select(p => (p.who, p.preview, p.position, (SIText?)null)));
    }

    /// <summary>
    /// Führt die laufenden Abrufe weiter und startet neue für Personen, deren Karriere weder bekannt noch
    /// schon abgeschlossen ist.
    /// </summary>
    public void Tick(IEnumerable<(string who, VisualElement preview, string? position, SIText? link)> players)
    {
        // Running jobs advance first, so those ending now free slots for this same tick.
        foreach (Job j in _jobs.Values.ToList()) TickJob(j);

        // At the cap, no new people are examined until a job ends.
        if (_jobs.Count >= MaxJobs) return;
        foreach ((string who, VisualElement preview, string? position, SIText? link) in players)
        {
            if (string.IsNullOrWhiteSpace(who) || preview == null || _done.Contains(who) || _jobs.ContainsKey(who)) continue;
            List<string> keys = PageMemory.KeysOf(who);
            // Schon bekannt: nichts mehr holen.
            if (PlayerCard.FieldLookOf(keys) != null ||
                (Career.MilestonesKnown(who, keys) && PageMemory.CareerOf(keys) is { Rows.Count: > 0 }))
            {
                // Known people are marked done and never fetched again by this instance.
                _done.Add(who);
                continue;
            }
            VisualElement? host = Host(preview, link, out string way);
            // Without a host the person is marked done, so there is no retry.
            if (host == null) { _done.Add(who); continue; }
            // Tags cycle ma, mb … mz; the 27th job started reuses "ma".
            _jobs[who] = new Job
            {
                Host = host, Lists = new Career.ListSet(Alias, $"m{(char)('a' + _tag++ % 26)}") { Honours = false },
                Who = who, Position = position ?? "", Started = Time.unscaledTime, Way = way,
            };
            if (_jobs.Count >= MaxJobs) return;
        }
    }

    /// <summary>
    /// Hängt einen unsichtbaren Host an die Vorschau: liefert der Namens-Link einen Wert, wird er in einen eigenen
    /// Remapper gesetzt und die Listen daran gebunden; sonst binden die Listen an FM's Spieler.
    /// </summary>
    private static VisualElement? Host(VisualElement pv, SIText? link, out string way)
    {
        way = "FM's player";
        TypedValue? value = null;
        if (link != null)
        {
            // A failing link read falls back to FM's player, like a link with only null values.
            try { value = MailPopups.LinkValues(link).FirstOrDefault(v => v is { IsNull: false }); }
            catch (System.Exception) { value = null; }
        }
        if (value != null)
        {
            BindingRemapper overlay = Bind.Remap("jmnone", "game", 0u, System.Array.Empty<(string, string)>());
            overlay.name = HostName; overlay.pickingMode = PickingMode.Ignore;
            overlay.style.position = Position.Absolute; overlay.style.width = 0f; overlay.style.height = 0f;
            overlay.style.overflow = Overflow.Hidden; overlay.style.visibility = Visibility.Hidden;
            pv.Add(overlay); Bind.Now(overlay);
            // If the value is refused, the overlay is removed and the player host below is used
            // instead.
            if (BindList.SetValue(link!, overlay, "binding", value!))
            {
                overlay.Add(BindList.Build(true, "binding", Alias));
                Bind.Now(overlay);
                way = "FM's name link";
                return overlay;
            }
            try { overlay.RemoveFromHierarchy(); } catch (System.Exception) { }
        }
        // Absolute, zero-sized, hidden and unpickable, so the lists bind without taking room or
        // clicks.
        var host = new VisualElement { name = HostName, pickingMode = PickingMode.Ignore };
        host.style.position = Position.Absolute;
        host.style.width = 0f;
        host.style.height = 0f;
        host.style.overflow = Overflow.Hidden;
        host.style.visibility = Visibility.Hidden;
        host.Add(BindList.Build(true, "player", Alias));
        pv.Add(host);
        Bind.Now(host);
        return host;
    }

    /// <summary>Beendet alle laufenden Abrufe.</summary>
    public void EndAll()
    {
        foreach (Job j in _jobs.Values.ToList()) End(j, "mail closed");
    }

    private void TickJob(Job job)
    {
        // No panel means the preview is gone; this end leaves the person open for a later try.
        if (job.Host.panel == null) { End(job, "mail closed"); return; }
        float age = Time.unscaledTime - job.Started;
        try
        {
            if (!job.Seasons && Career.SeasonRows(job.Host, job.Who, job.Position, out bool _, job.Lists) != null) job.Seasons = true;

            int stones = Career.BoundMilestones(job.Host, job.Who, job.Lists, out bool bound)?.Count ?? 0;
            if (stones != job.StoneCount) { job.StoneCount = stones; job.StonesAt = Time.unscaledTime; }
            // Settled means bound and unchanged for over a second: 5 milestones first seen at 3.2
            // s and still 5 at 4.3 s count as settled.
            bool stonesSettled = bound && Time.unscaledTime - job.StonesAt > 1f;

            // Success needs seasons plus settled milestones, or no milestones at all after 12 s.
            if (job.Seasons && (stonesSettled || (stones == 0 && age > 12f)))
            {
                End(job, null, true);
                return;
            }
            if (!job.Seasons && age > 8f) { End(job, "no seasons"); return; }
        }
        catch (System.Exception ex) { End(job, ex.Message); return; }
        // Only jobs with seasons get this far past 8 s; this caps those whose milestones never
        // settle.
        if (age > 20f) End(job, "timeout");
    }

    private void End(Job job, string? why, bool done = false)
    {
        _jobs.Remove(job.Who);
        foreach (BindList.Feed f in job.Lists.All()) BindList.Release(f);
        try { job.Host.RemoveFromHierarchy(); } catch (System.Exception) { }
        if (why != "mail closed") _done.Add(job.Who);
        // Finished is shared by all instances; PageMemory hears only of a person's first finish.
        if (done && Finished.Add(job.Who)) PageMemory.Changed();
        // One log line per person and outcome, even when a closed mail makes the job run again.
        if (_logged.Add(job.Who + (why ?? "ok")))
            Plugin.Logger.LogInfo($"{_what} {job.Who}: career via FM's lists {(done ? "read" : $"not finished ({why})")} – " +
                                  $"seasons {(job.Seasons ? "yes" : "no")}, milestones {System.Math.Max(job.StoneCount, 0)}, after {Time.unscaledTime - job.Started:0.0} s" +
                                  $" (via {job.Way}).");
    }
}
