using System.Diagnostics;

namespace IxveVia;

/// <summary>
/// One scan a frame for the page changing - a profile header or a card frame coming up - and
/// for a visible FM list gaining rows, done with the game's own tree queries.
/// <para>
/// Seen holds every element seen this session, not only the ones on the page, so it is cleared
/// when it grows large. The scan's average cost is logged once; when it is too slow, the scan
/// runs every third frame from then on.
/// </para>
/// </summary>
internal static class PageWatch
{
    /// <summary>
    /// Native pointers of elements already reported.
    /// </summary>
    private static readonly HashSet<System.IntPtr> Seen = [];
    private static readonly Stopwatch Clock = new();
    private static double _total;
    private static int _runs, _every = 1, _frame;
    private static bool _logged;
    /// <summary>Rows per list at the last scan, keyed by the list's native pointer.</summary>
    private static Dictionary<System.IntPtr, int> _rows = new();

    /// <returns>whether a profile header or a card frame is on screen unseen (edge-triggered), and
    /// whether a visible list has more rows than at the last scan</returns>
    public static (bool Changed, bool ListGrew) Look()
    {
        // _every is 1, or 3 once the scan proved slow. A skipped frame reports nothing, but a new
        // element stays unseen and comes up on the next scan.
        if (++_frame % _every != 0)
        {
            return (false, false);
        }

        Clock.Restart();
        bool header = false, card = false;

        if (Seen.Count > 400)
        {
            Seen.Clear(); // grows with the session, rare - the next element is reported once more
        }

        foreach (UnityEngine.UIElements.VisualElement v in Panels.FindAll("report-player-full-header-max"))
        {
            // Only elements attached to a panel count; a detached one is not recorded, so it is
            // reported once it attaches.
            if (v.panel != null && Seen.Add(v.Pointer))
            {
                header = true;
            }
        }

        foreach (UnityEngine.UIElements.VisualElement v in Panels.FindAll("Card-frame"))
        {
            if (v.panel != null && Seen.Add(v.Pointer))
            {
                card = true;
            }
        }

        // FM's table rows and streamed list items, counted per list; a list not seen before
        // grew from none.
        bool grew = false;
        var rows = new Dictionary<System.IntPtr, int>();
        foreach (var row in Panels.FindAll("streamed-table__row", "streamed-object-list-item"))
        {
            var list = row.hierarchy.parent;
            if (list == null) continue;
            var n = rows[list.Pointer] = rows.GetValueOrDefault(list.Pointer) + 1;
            // Checked once per list, as its count passes the last one.
            if (!grew && n == _rows.GetValueOrDefault(list.Pointer) + 1 && Shown.Visible(list)) grew = true;
        }
        _rows = rows;

        Clock.Stop();
        _total += Clock.Elapsed.TotalMilliseconds;
        // Averaged over 600 scans: 420 ms in all gives 0.70 ms and the switch to every third
        // frame, which is never undone.
        if (++_runs == 600)
        {
            double average = _total / _runs;
            if (average > 0.6)
            {
                // too slow - every third frame from now on
                _every = 3;
            }

            if (!_logged)
            {
                _logged = true;
                Plugin.Logger.LogInfo($"Page-change watch: {average:0.00} ms per frame{(_every > 1 ? ", from now on every third frame" : "")}.");
            }

            _total = 0;
            _runs = 0;
        }

        return (header || card, grew);
    }
}
