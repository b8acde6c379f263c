// The game as the tests see it: one host for the whole run (the plug-in's state is static, as in the game, where
// BepInEx loads it once), screens from the screens/ folder beside the tests, and the files the plug-in wrote.
using Game;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxveVia.Tests;

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<GameFixture> { }

public sealed class GameFixture
{
    public Host Host { get; }
    public string Dir { get; }

    public GameFixture()
    {
        Dir = Path.Combine(Path.GetTempPath(), "ixvevia-tests-" + Environment.ProcessId);
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        Host = new Host(Dir);
        // screens/<area>/graphics: packs in the user's FM graphics folder, which the plug-in reads once at start.
        foreach (var pack in Directory.GetDirectories(Screen(""), "graphics", SearchOption.AllDirectories))
            foreach (var f in Directory.GetFiles(pack, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(Dir, "home", "Documents", "Sports Interactive", "Football Manager 27", "graphics", Path.GetRelativePath(pack, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
        // screens/<area>/web: files the web stand-in serves (the feed, the update info), asked for at the first frame.
        foreach (var web in Directory.GetDirectories(Screen(""), "web", SearchOption.AllDirectories))
            foreach (var f in Directory.GetFiles(web, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(Dir, "web", Path.GetRelativePath(web, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to, true);
            }
        Host.Load();
        Host.Frames(2);
    }

    public static string Screen(string name) => Path.Combine(AppContext.BaseDirectory, "screens", name);

    // Shows a screen folder and lets the plug-in's ticks (slow pass every 0.4 s) run over it.
    public void Show(string name, float seconds = 1.5f) { Host.Show(Screen(name)); Host.Wait(seconds); }

    public string Log => File.ReadAllText(Path.Combine(Dir, "BepInEx", "LogOutput.log"));

    public string Cfg => File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "com.syralin.journeyman.cfg"));

    public VisualElement Find(string name) => Host.Find(name);

    // F9: the plug-in's dump of the current screen; returns the newest dump's text.
    public string Dump()
    {
        Host.Key(KeyCode.F9);
        var dir = Path.Combine(Dir, "BepInEx", "IxveVia", "dumps");
        return File.ReadAllText(new DirectoryInfo(dir).GetFiles().OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
    }
}

public static class Elements
{
    // An element and everything under it, in tree order.
    public static IEnumerable<VisualElement> All(VisualElement e)
    {
        yield return e;
        for (int i = 0; i < e.hierarchy.childCount; i++)
            foreach (var c in All(e.hierarchy[i])) yield return c;
    }

    // The first of them that passes the test, or null.
    public static VisualElement Find(VisualElement e, Func<VisualElement, bool> test) => All(e).FirstOrDefault(test);

    // FM's side of a step: the buttons pressed and the links run, as the game prints them.
    public static List<string> Fm(Action step)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { step(); }
        finally { Console.SetOut(console); }
        return output.ToString().Split('\n').Where(l => l.StartsWith("FM ")).Select(l => l.Trim()).ToList();
    }
}
