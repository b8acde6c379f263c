/*
 * Runs background career-list reads as hidden elements under FM person pictures, and tears them
 * down. Start hangs a zero-size hidden host holding a bound list under a picture and records a
 * Job. End removes the job, releases its lists, detaches the host and logs at most 30 outcomes.
 * Tick ends every remaining job through Clear whenever any exist. At most once per second it also
 * runs Sweep, which strips the named probe and host elements from every on-screen PersonPicture.
 * Jobs, Done, Tries and Restarts are static state shared across these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Core.Logging.Interpolation;
using FM.GamePlugin;
using FM.UI;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Career lists read in the background for the people in FM's person rows.
/// Switched off: every tick ends what is still running and sweeps the leftovers.
/// </summary>
internal static class RowLists
{
    private const bool Enabled = false; // false - no read-out: not reading - not asking - no wait

    private sealed class Job
    {
        public VisualElement Pic;
        public VisualElement Host;
        public Career.ListSet Lists;
        public string Who;
        public string Position;
        public float Started;
        public float StonesAt;
        /// <summary>-1: not yet read.</summary>
        public int StoneCount = -1;
        public bool Seasons;
        /// <summary>True when all years are milestoned.</summary>
        public bool Complete;
    }

    /// <summary>Remembered list hosts per person.</summary>
    private static readonly List<Job> Jobs = new();
    private static readonly HashSet<string> Done = new();
    private static readonly Dictionary<string, int> Tries = new();
    private static readonly Dictionary<string, int> Restarts = new();
    private static int _told;
    private static int _read;

    const int MaxActive = 2;
    private const int MaxTries = 3;
    private const float MaxSize = 72f;

    public static void Tick()
    {
        // Leftover jobs end with reason "off". That is neither a row-loss reason nor null, so it
        // neither refunds a try nor counts as read.
        if (Jobs.Count > 0) Clear();
        // _nextSweep starts at 0, so the first Tick sweeps at once; later sweeps come at least one
        // second of unscaled time apart.
        if (UnityEngine.Time.unscaledTime >= _nextSweep)
        { _nextSweep = UnityEngine.Time.unscaledTime + 1f; Sweep(); }
    }

    private static string PosOf(VisualElement pic)
    {
        var host = Tree.ByName(pic, "jm-rl-pos");
        // A null plain value becomes an empty string before trimming.
        return (Bind.Plain(Bind.Value(host)) ?? "").Trim();
    }

    private static void AddProbes(VisualElement pic)
    {
        var name = Bind.Probe("person.Name");
        name.name = "jm-rl-name";
        var pos = Bind.Probe("person.BestPositionShortString");
        pos.name = "jm-rl-pos";
        // The probes go into the picture's hierarchy, bypassing its content container; their names
        // are what PosOf and Sweep look up.
        pic.hierarchy.Add(name);
        pic.hierarchy.Add(pos);
        Bind.Now(name, 0);
        Bind.Now(pos, 0);
    }

    private static void Start(VisualElement pic, string who, string position)
    {
        // Each start costs the person one try; End refunds it when the row is lost.
        Tries[who] = Tries.GetValueOrDefault(who) + 1;

        var host = new VisualElement { name = "jm-rl-lists", pickingMode = PickingMode.Ignore };
        host.style.position = Position.Absolute;
        // Zero size, hidden overflow and hidden visibility keep the list out of sight while it is
        // still bound.
        host.style.width = 0f;
        host.style.height = 0f;
        host.style.overflow = Overflow.Hidden;
        host.style.visibility = Visibility.Hidden;
        host.Add(BindList.Build(true, "person", "player"));
        pic.hierarchy.Add(host);
        Bind.Now(host, 0);
        Jobs.Add(new Job
        {
            Pic = pic, Host = host,
            Lists = new Career.ListSet("player", "") { Honours = false },
            Who = who, Position = position, Started = UnityEngine.Time.unscaledTime
        });
    }

    /// <summary>Ends a job and releases its lists. <paramref name="final"/> settles the person for keeps.</summary>
    private static void End(Job job, string why, bool final = false)
    {
        Jobs.Remove(job);
        // A lost or reassigned row refunds the try at most six times per person. Once Restarts
        // reaches 6, further losses keep their try.
        if (why == "row gone" || why == "row reassigned")
            if (Restarts.GetValueOrDefault(job.Who) < 6)
            {
                Restarts[job.Who] = Restarts.GetValueOrDefault(job.Who) + 1;
                Tries[job.Who] = Math.Max(0, Tries.GetValueOrDefault(job.Who) - 1);
            }
        foreach (var list in job.Lists.All()) BindList.Release(list);
        // Removal errors are swallowed so the rest of End still runs.
        try { job.Host.RemoveFromHierarchy(); }
        catch (Exception) { }
        if (final) Done.Add(job.Who);
        // A null reason marks a finished read and raises the count shown in the log line.
        if (why == null) _read++;
        if (_told < 30)
        {
            _told++;
            Plugin.Logger.LogInfo($"List {job.Who}: career in the background {(why == null ? "read" : "not finished (" + why + ")")} - seasons {(job.Seasons ? "yes" : "no")}, "
                + $"milestones {Math.Max(job.StoneCount, 0)}{(job.Complete ? " (all years)" : job.StoneCount > 0 ? " (not all years yet)" : "")}, after {UnityEngine.Time.unscaledTime - job.Started:0.0} s ({_read} players so far).");
        }
    }

    public static void Clear()
    {
        // ToList copies Jobs, because End removes from it during the loop.
        foreach (var job in Jobs.ToList()) End(job, "off");
        Sweep();
    }

    private static float _nextSweep;
    private static int _swept;

    /// <summary>Removes our hidden elements from every person picture on screen.</summary>
    private static void Sweep()
    {
        int removed = 0;
        foreach (var picture in Panels.FindAll("PersonPicture"))
        {
            // Pictures not attached to a panel are skipped.
            if (picture == null || picture.panel == null) continue;
            foreach (var name in new[] { "jm-rl-name", "jm-rl-pos", "jm-rl-lists" })
                for (int i = 0; i < 5; i++)
                {
                    var stray = Tree.ByName(picture, name);
                    if (stray == null) break;
                    try { stray.RemoveFromHierarchy(); removed++; }
                    catch (Exception) { break; }
                }
        }
        // Only the first five sweeps that remove something are logged.
        if (removed > 0)
            if (_swept++ < 5)
                Plugin.Logger.LogInfo($"Lists: removed {removed} hidden texts from FM's rows (name links would stay blocked otherwise).");
    }
}
