/*
 * Checks what data paths resolve to on a given screen by binding each path twice into an
 * invisible, zero-sized box added under that screen's element: once plainly, and once with
 * BindToData forced. Tick must be called regularly; three unscaled seconds after a check starts,
 * it logs each path's value and binder state, then removes the box. Each check label runs at most
 * once. Tick also polls the first title bar it finds every two seconds and logs its text parts
 * whenever they change.
 */
using System.Text;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>Bindungsprobe: bindet Datenpfade eines Bildschirms unsichtbar und meldet nach kurzer Zeit,
/// was jeder Pfad liefert. Je Bildschirm nur einmal.</summary>
static class Diagnose
{
    public static void Profile(VisualElement scope)
    {
        Start("Profil", scope,
            "person.Name", "person.PositionCombinedString", "objectID", "person.UniqueId", "Person.UniqueId",
            "person.Goals", "team.Name", "localteam.Name");
    }

    public static void Pitch(VisualElement scope) => Start("Taktikfeld-alt", scope,
        "position.Player.Name", "position.Player.UniqueId", "position.PlayerIndex",
        "position.Player.InitialSurname");

    public static void Stadium(VisualElement scope, string stadiumPath)
    {
        // Parent path for the home-team lookups: "a.b.Stadium" gives "a.b"; a path without a dot
        // gives "", so those paths begin with ".HomeTeam".
        string root = stadiumPath.Contains('.') ? stadiumPath[..stadiumPath.LastIndexOf('.')] : "";
        Start("Stadion", scope,
            stadiumPath + ".UniqueID", stadiumPath + ".ID", stadiumPath + ".Id", stadiumPath + ".StadiumID",
            stadiumPath + ".DatabaseID", stadiumPath + ".ObjectID", stadiumPath + ".City.Name",
            root + ".HomeTeam.ClubForObjectLookupData.UniqueId", root + ".HomeTeam.Stadium.Name",
            root + ".HomeTeam.UniqueId");
    }

    /// <summary>
    /// Checks waiting for Tick to report them and remove their boxes.
    /// </summary>
    static readonly List<Test> Pending = [];
    static readonly HashSet<string> Done = [];

    sealed class Test
    {
        public string Where;
        public VisualElement Box;
        public float Due;
        public readonly List<(string Path, SIText Item)> Items = [];
    }

    static void Start(string where, VisualElement scope, params string[] paths)
    {
        // The label is recorded before setup runs, so a label whose setup threw is not tried
        // again.
        if (scope == null || !Done.Add(where)) return;
        try
        {
            // Unsichtbar und ohne Platzbedarf.
            var box = new VisualElement { name = "jm-diag", pickingMode = PickingMode.Ignore };
            box.style.position = Position.Absolute;
            box.style.width = 0;
            box.style.height = 0;
            box.style.overflow = Overflow.Hidden;
            box.style.opacity = 0;

            // Unscaled time, so a paused or slowed game clock does not delay the report.
            var test = new Test { Where = where, Box = box, Due = Time.unscaledTime + 3f };
            // Jeder Pfad zweimal: einmal nur gebunden, einmal zusätzlich mit BindToData.
            foreach (var p in paths)
            {
                var item = Bind.Text(p);
                box.Add(item);
                test.Items.Add((p, item));
                var forced = Bind.Text(p);
                box.Add(forced);
                // The suffix tells the loop below which copy to force, and it also labels that
                // copy in the report.
                test.Items.Add((p + " +BindToData", forced));
            }
            scope.Add(box);
            // Runs after the box has joined scope, so each forced item is already in the screen's
            // hierarchy when BindToData is called. An exception on one path is logged and the
            // other paths still run.
            int count = test.Items.Count;
            for (int i = 0; i < count; i++)
            {
                var (p, item) = test.Items[i];
                if (!p.EndsWith("+BindToData")) continue;
                try { item.BindToData(); }
                catch (Exception e) { Plugin.Logger.LogInfo($"Binding test {where}: BindToData threw {e.GetType().Name}"); }
            }
            Pending.Add(test);
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Binding test {where} not possible: {e.Message}");
        }
    }

    // Wann die Titelleiste das nächste Mal nachgesehen wird.
    static float _titleAt;
    static string _titleLogged = "";

    static void TitleBar()
    {
        // Without a title bar nothing is logged, and the scan repeats every two seconds.
        if (Time.unscaledTime < _titleAt) return;
        // Alle zwei Sekunden reicht – der Vergleich mit dem letzten stellt sicher, dass nichts
        // doppelt gemeldet wird.
        _titleAt = Time.unscaledTime + 2f;
        foreach (var scope in Panels.Roots())
        {
            // Only the first root that contains a title bar is examined; both exits below return.
            var t = Tree.ByName(scope, "OverviewTitleBar");
            if (t == null) continue;
            // Die Teile einzeln, mit ihrem Namen.
            var found = new StringBuilder();
            foreach (var e in t.Query().Build().ToList())
            {
                var x = e.TryCast<TextElement>();
                var s = x?.text;
                if (string.IsNullOrWhiteSpace(s)) continue;
                var plain = Bind.Plain(s) ?? s;
                // Caps each text at 60 characters so one long label cannot flood the log.
                if (plain.Length > 60) plain = plain[..60];
                var st = e.resolvedStyle;
                found.Append($" | #{e.name} '{plain}' {(int)e.layout.width}x{(int)e.layout.height} " +
                             $"op {st.opacity:0.##} vis {st.visibility} col #{ColorUtility.ToHtmlStringRGBA(st.color)}");
            }
            string log = found.ToString();
            // Unchanged output is not logged again.
            if (log == _titleLogged) return;
            _titleLogged = log;
            Plugin.Logger.LogInfo("Title bar:" + log);
            return;
        }
    }

    public static void Tick()
    {
        // A title-bar error is swallowed so the pending reports below still run.
        try { TitleBar(); } catch (Exception) { }

        // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int i = Pending.Count - 1; i >= 0; i--)
        {
            var test = Pending[i];
            if (Time.unscaledTime < test.Due) continue;
            Pending.RemoveAt(i);
            var log = new StringBuilder("Binding test " + test.Where + ":");
            foreach (var (path, item) in test.Items)
            {
                string alive = "";
                try
                {
                    var b = item.m_binder;
                    // If reading the binder throws, alive stays empty and the value is still
                    // logged.
                    alive = b == null ? " binder=null" : $" bound={b.IsBound} ready={b.IsReady}";
                }
                catch (Exception) { }
                log.Append($"\n   {path} = '{Bind.Value(item)}'{alive}");
            }
            Plugin.Logger.LogInfo(log.ToString());
            test.Box.RemoveFromHierarchy();
        }
    }
}
