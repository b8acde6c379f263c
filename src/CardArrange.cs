// Verteilt die Spielerkarten eines Kaders auf dem Spielfeld. Jede Karte wird auf eine
// von fünf Bahnen gerastert und nach ihrer Höhe einer Reihe zugeordnet. Die Reihen
// werden vertikal so weit versetzt, dass sich überdeckende Karten genug sichtbar
// bleiben. Reicht das nicht, werden einzelne Karten um halbe oder ganze Bahnen
// seitlich verschoben. Gelingt auch das nicht, wird die Karte kleiner versucht.
using System;
using System.Collections.Generic;
using System.Linq;

internal static class CardArrange
{
    private const float GapX = 10f; // Luft zwischen Kartenrändern
    private const float GapY = 4f; // Minimaler Vertikalabstand
    private const float SideCost = 4f;

    /// <summary>
    /// The outcome of a successful arrangement. S is the scale that worked, X and Y are the card
    /// centres in input order, Moves lists sideways shifts and large row offsets, and Overlap is
    /// the visible share that was used.
    /// </summary>
    internal sealed class Result
    {
        public float S;
        public float[] X;
        public float[] Y;
        public string Moves;
        public float Overlap = 1f;
    }

    /// <summary>
    /// Tries scales from sFrom down to sTo in steps of 0.02. For each scale it tries first without
    /// and then with sideways moves, and for each of those every visible share in Overlaps. The
    /// first success wins, so a larger scale beats fewer moves, and fewer moves beat a larger
    /// visible share. The 0.0001 slack keeps sTo itself in the loop despite float rounding.
    /// Example: sFrom 1 and sTo 0.9 give six scales and at most 60 attempts.
    /// </summary>
    internal static Result Solve(float[] tx, float[] ty, bool[] keeper, float W, float H,
        float w0, float h0, float pad, float sink, float sFrom, float sTo,
        bool keeperAside = false, float top = 0f, float gapX = GapX)
    {
        for (float s = sFrom; s >= sTo - 0.0001f; s -= 0.02f)
        foreach (bool aside in new[] { false, true })
        foreach (float ov in Overlaps)
        {
            Result r = Try(tx, ty, keeper, W, H, w0 * s, h0 * s, pad, sink, keeperAside, top, ov, aside, gapX);
            if (r != null) { r.S = s; r.Overlap = ov; return r; }
        }
        return null;
    }

    private sealed class Row
    {
        public List<int> Idx = new List<int>();
        public float Ref, Lo, Hi;
    }

    private sealed class Pitch
    {
        public int N;
        public float W, H, Step, Pad, WCard, HCard;
        public float XMin, XMax; // Ankerbereich, 0.5pt Toleranz
        public float Gap = GapX;
        /// <summary>
        /// The vertical distance two rows need when their cards overlap sideways. At full
        /// visibility it is h plus GapY; otherwise it is the chosen share of h.
        /// </summary>
        public float Seen;
        public float[] Lx;
        public bool[] Keeper;
        public int[] RowOf;
        public List<Row> Rows;
    }

    // Sichtbarer Anteil der Kartenhöhe, der nacheinander versucht wird.
    private static readonly float[] Overlaps = { 1.00f, 0.9f, 0.8f, 0.72f, 0.64f };

    /// <summary>
    /// The penalty for moving cards off their lanes. It is quadratic in the shift measured in card
    /// widths, adds 0.15 for any real shift, and weighs keepers four times as heavily. Example: a
    /// half-card shift costs 4·0.25+0.15 = 1.15.
    /// </summary>
    private static float SideCostOf(Pitch p, float[] x)
    {
        float sum = 0;
        for (int i = 0; i < p.N; i++)
        {
            float f = (x[i] - p.Lx[i]) / p.WCard;
            sum += (p.Keeper[i] ? 4f : 1f) * (4 * f * f + (Math.Abs(f) > 0.01f ? 0.15f : 0));
        }
        return sum;
    }

    /// <summary>
    /// ov[a,b] is the least value that v[b]−v[a] must reach. Rows end at least 2·GapY apart, or
    /// Seen apart when any two of their cards are closer sideways than a card width plus the gap.
    /// The rows are then relaxed pairwise for up to 200 sweeps. The result is ok when the summed
    /// shortfall stays under 0.5. hoehen sums each card's squared offset, measured in card heights.
    /// </summary>
    private static (bool ok, float[] dy, float defizit, float hoehen) Vertical(Pitch p, float[] x)
    {
        int n = p.Rows.Count;
        float[,] ov = new float[n, n];
        for (int a = 0; a < n; a++)
        for (int b = a + 1; b < n; b++)
        {
            Row ra = p.Rows[a], rb = p.Rows[b];
            float dist = rb.Ref - ra.Ref;
            float req = 2 * GapY - dist;
            foreach (int u in ra.Idx)
            foreach (int l in rb.Idx)
                if (Math.Abs(x[u] - x[l]) < p.WCard + p.Gap - 0.5f) req = Math.Max(req, p.Seen - dist);
            ov[a, b] = req;
        }
        float[] v = new float[n];
        for (int i = 0; i < n; i++) v[i] = Math.Clamp(0f, p.Rows[i].Lo, p.Rows[i].Hi);
        for (int it = 0; it < 200; it++)
        {
            bool moved = false;
            for (int a = 0; a < n; a++)
            for (int b = a + 1; b < n; b++)
            {
                float viol = ov[a, b] - (v[b] - v[a]);
                if (viol <= 0.01f) continue;
                float wa = p.Rows[a].Idx.Count, wb = p.Rows[b].Idx.Count;
                // A violation is split inversely to row size, so fuller rows move less. Example:
                // with one card in the upper row, three in the lower and viol 8, the upper row
                // rises 6 and the lower sinks 2.
                v[a] -= viol * wb / (wa + wb);
                v[b] += viol * wa / (wa + wb);
                v[a] = Math.Clamp(v[a], p.Rows[a].Lo, p.Rows[a].Hi);
                v[b] = Math.Clamp(v[b], p.Rows[b].Lo, p.Rows[b].Hi);
                moved = true;
            }
            if (!moved) break;
        }
        float defizit = 0, hoehen = 0;
        for (int a = 0; a < n; a++)
        {
            for (int b = a + 1; b < n; b++) defizit += Math.Max(0, ov[a, b] - (v[b] - v[a]));
            float f = v[a] / p.HCard; hoehen += p.Rows[a].Idx.Count * f * f;
        }
        return (defizit < 0.5f, v, defizit, hoehen);
    }

    private static Result Try(float[] tx, float[] ty, bool[] keeper, float W, float H,
        float w, float h, float pad, float sink, bool keeperAside, float top, float ov = 1f,
        bool aside = true, float gapX = GapX)
    {
        int n = tx.Length;
        // Spacing of five lanes whose centres run from pad+w/2 to W−pad−w/2. The attempt fails
        // when there are no cards, or when half a lane is narrower than half a card plus the gap.
        float step = (W - 2 * pad - w) / 4f;
        if (step < 0.5f * (w + gapX) || n == 0) return null;
        var p = new Pitch { N = n, W = W, H = H, Step = step, Pad = pad, WCard = w, HCard = h,
            Gap = gapX, Seen = ov < 1f ? h * ov : h + GapY, Lx = new float[n], RowOf = new int[n], Keeper = keeper };

        // Seitliches Raster: jede Karte auf eine von fünf Bahnen.
        p.XMin = pad + w / 2 - 0.5f; p.XMax = W - pad - w / 2 + 0.5f;
        for (int i = 0; i < n; i++)
        {
            // Example: W 400, pad 10 and w 60 give a step of 80, so tx 200 rounds to lane 2,
            // centred at 200. With keeperAside, keepers always go to lane 0.
            int k = keeperAside && keeper[i] ? 0 : (int)Math.Clamp(Math.Round((tx[i] - pad - w / 2) / step), 0, 4);
            p.Lx[i] = pad + w / 2 + k * step;
        }
        // Karten mit annähernd gleicher Höhe bilden eine Reihe.
        float ty_eq = H * 0.035f;
        float refAbove = h / 2f + 2 - top;
        p.Rows = new List<Row>();
        foreach (int i in Enumerable.Range(0, n).OrderBy(i => ty[i]).ThenBy(i => tx[i]))
        {
            var row = p.Rows.Count > 0 ? p.Rows[^1] : null;
            // Each card is compared with the row's first card, so a chain of small steps cannot
            // stretch one row.
            if (row == null || ty[i] - ty[row.Idx[0]] > ty_eq) { row = new Row(); p.Rows.Add(row); }
            row.Idx.Add(i);
        }
        for (int r = 0; r < p.Rows.Count; r++)
        {
            var row = p.Rows[r];
            // A row's cards in tx order, which RowFits relies on (they arrived in ty order).
            row.Idx.Sort((a, b) => tx[a].CompareTo(tx[b]));
            row.Ref = row.Idx.Average(i => ty[i]);
            bool gk = row.Idx.All(i => keeper[i]);
            // A row's centre may not rise above h/2+2−top and may not sink past H−h/2. Rows made
            // only of keepers may go sink further down.
            row.Lo = refAbove - row.Ref;
            row.Hi = H - h / 2 + (gk ? sink : 0) - row.Ref;
            foreach (int i in row.Idx) p.RowOf[i] = r;
        }
        // If the plain lane positions already collide within a row, this scale and visible share
        // fail without any sideways search.
        for (int r = 0; r < p.Rows.Count; r++)
            if (!RowFits(p, p.Lx, r)) return null;

        float[] x = (float[])p.Lx.Clone();
        var v = Vertical(p, x);
        var moves = new List<string>();

        // Makes up to five greedy steps, each shifting one card by a half or whole lane from its
        // current position. Feasible candidates score hoehen plus side cost, and infeasible ones
        // score 1000 plus their shortfall, so any feasible layout beats every infeasible one.
        for (int it = 0; aside && it < 5 && !v.ok; it++)
        {
            float best = float.MaxValue; float[] bx = null; (bool ok, float[] dy, float defizit, float hoehen) bv = default;
            int bi = -1, bt = 0;
            for (int i = 0; i < n; i++)
            foreach (int d in new[] { -1, 1, -2, 2 }) // beide Richtungen, halbe und ganze Bahn
            {
                float[] t = (float[])x.Clone();
                t[i] += d * step / 2f;
                if (!RowFits(p, t, p.RowOf[i])) continue;
                var vv = Vertical(p, t);
                float sc = SideCostOf(p, t);
                float s = vv.ok ? vv.hoehen + sc : 1000 + vv.defizit + sc * 0.01f;
                if (s < best - 1e-4f) { best = s; bx = t; bv = vv; bi = i; bt = d; }
            }
            if (bx == null) break;
            x = bx; v = bv; moves.Add($"{bi}:{bt * 0.5f:+0.0;-0.0} Bahn");
        }
        if (!v.ok) return null;

        var res = new Result { X = x, Y = new float[n] };
        for (int i = 0; i < n; i++) res.Y[i] = p.Rows[p.RowOf[i]].Ref + v.dy[p.RowOf[i]];
        var notes = new List<string>(moves);
        for (int r = 0; r < p.Rows.Count; r++)
            if (Math.Abs(v.dy[r]) > 12) notes.Add($"Reihe {r}:{v.dy[r]:+0;-0}");
        res.Moves = notes.Count == 0 ? "keine" : string.Join(", ", notes);
        return res;
    }

    /// <summary>
    /// Checks each of the row's cards against the anchor range and every pair against the minimum
    /// gap. It relies on x being in tx order, so a shift that swaps two cards yields a negative
    /// difference and fails.
    /// </summary>
    private static bool RowFits(Pitch p, float[] x, int r)
    {
        var ids = p.Rows[r].Idx;
        foreach (int i in ids) if (x[i] < p.XMin || x[i] > p.XMax) return false;
        for (int a = 0; a < ids.Count; a++)
        for (int b = a + 1; b < ids.Count; b++)
        {
            int u = ids[a], l = ids[b];
            if (x[l] - x[u] < p.WCard + p.Gap - 0.5f) return false;
        }
        return true;
    }
}
