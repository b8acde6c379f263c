// Stand-in for the host: it does BepInEx's part (finds the [BepInPlugin] class in IxveVia.dll, points Paths at a
// game folder, calls Load) and the game's part (builds FM's screen from a screen folder, runs Unity's frame loop
// and a short script of key presses, mouse moves and clicks). Nothing is drawn.
//
// A screen folder holds:
//   screen.xml    <Screen width=".." height=".."><Panel name=".." order=".."> elements </Panel></Screen>
//                 Each element's tag is its type (VisualElement, Label, SIText, SIButton ...; a game type with no
//                 stand-in, e.g. FixedAspectGridLayoutElement, becomes a VisualElement of that class name).
//                 Attributes: name, class, text, tooltip, bind (a text's binding path), map (a BindingRemapper's
//                 "alias=path;..."), template (a TemplateContainer's template), picking="ignore", and the inline
//                 style: width, height, left, top, position, display, flex, background="#rrggbb", picture="W H" (a
//                 background picture of that size, blank; an Image's own picture); colours="#start #end" of an SIGradient.
//   values.json   the values FM's bindings serve (optional); its "$newgen" is FM's newgen portrait store:
//                 {"store": {cache key: picture}} (finished portraits; pictures beside values.json)
//   templates/    one .xml per template: <Template> elements </Template>, registered by the file's name
//   script.txt    one step a line: frames N | wait SECONDS | key KEY | move X Y | click X Y | click #NAME |
//                 wheel X Y DELTA | screen FOLDER | clip TEXT | scene NAME...   (a line starting with '#' is a comment)
// The maker's web services are the stand-in of stubs/Web, started here on 127.0.0.1 and serving <game folder>/web.
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FM.GamePlugin;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game;

public sealed class Host
{
    public const float Frame = 1f / 60f;
    public string GameDir { get; }
    public BasePlugin Plugin { get; private set; }
    readonly List<UIDocument> _docs = new();
    static readonly Dictionary<string, Type> GameTypes = new();
    static ModuleBuilder _module;

    public Host(string gameDir)
    {
        GameDir = Path.GetFullPath(gameDir);
        var home = Path.Combine(GameDir, "home");
        Directory.CreateDirectory(home);
        // The user's documents and settings folders the plug-in looks into lie in the game folder.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(home, "Documents"));
        foreach (var d in new[] { "Documents", ".config" }) Directory.CreateDirectory(Path.Combine(home, d)); // .NET gives "" for a missing one
        Paths.SetExecutablePath(Path.Combine(GameDir, "fm.exe"));
        // The maker's web services are the stand-in in stubs/Web, serving the files of <game>/web, unless a run
        // points the plug-in elsewhere itself.
        if (Environment.GetEnvironmentVariable("SELRATEC_LICENSE_URL") == null)
        {
            var url = new Web.Site().Start(0, Directory.CreateDirectory(Path.Combine(GameDir, "web")).FullName);
            foreach (var v in new[] { "SELRATEC_LICENSE_URL", "SELRATEC_FEED_URL", "SELRATEC_UPDATE_URL" }) Environment.SetEnvironmentVariable(v, url);
        }
    }

    // BepInEx's part: the plug-in class is the one with [BepInPlugin] in the DLL.
    public void Load(string dll = null)
    {
        var asm = Assembly.LoadFrom(dll ?? Path.Combine(AppContext.BaseDirectory, "IxveVia.dll"));
        var type = asm.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null && typeof(BasePlugin).IsAssignableFrom(t));
        Plugin = (BasePlugin)Activator.CreateInstance(type);
        Plugin.Load();
    }

    // The game's part: the screen folder's panels replace the ones shown before.
    public void Show(string folder)
    {
        foreach (var d in _docs) d.rootVisualElement.parent?.Clear();
        _docs.Clear();
        var templates = Path.Combine(folder, "templates");
        if (Directory.Exists(templates))
            foreach (var f in Directory.GetFiles(templates, "*.xml"))
            {
                var root = new TemplateContainer(Path.GetFileNameWithoutExtension(f));
                foreach (var x in XDocument.Load(f).Root.Elements()) root.Add(Build(x));
                _ = new VisualTreeAsset(Path.GetFileNameWithoutExtension(f), root);
            }
        var values = Path.Combine(folder, "values.json");
        if (File.Exists(values)) ScreenValues.Load(values);
        if (File.Exists(values) && (ScreenValues.Root as JsonObject)?["$newgen"] is JsonObject newgen)
            ManualSingleton<NewGenPortraitManager>.s_instance = Newgens(newgen, folder);
        var screen = XDocument.Load(Path.Combine(folder, "screen.xml")).Root;
        float w = Num(screen, "width", 1920), h = Num(screen, "height", 1080);
        Screen.SetResolution((int)w, (int)h, true);
        foreach (var p in screen.Elements("Panel"))
        {
            var doc = RuntimePanel.Create((string)p.Attribute("name") ?? "Panel", w, h, Num(p, "order", 0));
            foreach (var x in p.Elements()) doc.rootVisualElement.Add(Build(x));
            ScreenValues.BindAll(doc.rootVisualElement.panel.visualTree);
            _docs.Add(doc);
        }
        Console.WriteLine($"Screen shown: {folder} ({_docs.Count} panels)");
    }

    static NewGenPortraitManager Newgens(JsonObject json, string folder)
    {
        var m = new NewGenPortraitManager();
        foreach (var (key, file) in json["store"]?.AsObject() ?? new JsonObject())
        {
            var t = new Texture2D(2, 2) { name = (string)file };
            ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(folder, (string)file)));
            m.m_entries[key] = new NewGenPortraitCacheEntry { _GenerationPhase_k__BackingField = NewGenPortraitCacheEntry.Phase.MediaAvailable, _PortraitTexture_k__BackingField = t };
        }
        return m;
    }

    static float Num(XElement x, string a, float fallback) =>
        float.TryParse((string)x.Attribute(a), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;

    static VisualElement Build(XElement x)
    {
        var tag = x.Name.LocalName;
        var type = TypeOf(tag);
        var e = (VisualElement)(tag == "TemplateContainer" ? new TemplateContainer((string)x.Attribute("template")) : Activator.CreateInstance(type));
        foreach (var a in x.Attributes())
        {
            var v = a.Value;
            switch (a.Name.LocalName)
            {
                case "name": e.name = v; break;
                case "class": foreach (var c in v.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c); break;
                case "text": if (e is TextElement t) t.text = v; break;
                case "tooltip": e.tooltip = v; break;
                case "picking": e.pickingMode = v == "ignore" ? PickingMode.Ignore : PickingMode.Position; break;
                case "bind":
                    if (e is SIText s) s.TextBinding = new BindingMethod<SIText> { m_kind = BindingMethodKind.Direct, m_direct = new DirectBinding { Path = new BindingPath(v) } };
                    break;
                case "map":
                    if (e is BindingRemapper r)
                        foreach (var m in v.Split(';', StringSplitOptions.RemoveEmptyEntries))
                            r.Mappings.Add(new RemapInfo { from = m.Split('=')[0].Trim(), to = new BindingPath(m.Split('=')[1].Trim()) });
                    break;
                case "width": e.style.width = Len(v); break;
                case "height": e.style.height = Len(v); break;
                case "left": e.style.left = Len(v); break;
                case "top": e.style.top = Len(v); break;
                case "position": e.style.position = v == "absolute" ? Position.Absolute : Position.Relative; break;
                case "display": e.style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                case "flex": e.style.flexDirection = v == "row" ? FlexDirection.Row : FlexDirection.Column; break;
                case "background" when ColorUtility.TryParseHtmlString(v, out var bg): e.style.backgroundColor = bg; break;
                case "picture" when v.Split(' ') is [var pw, var ph]:
                    var pic = new Texture2D(int.Parse(pw), int.Parse(ph));
                    if (e is Image im) im.image = pic; else e.style.backgroundImage = new StyleBackground(pic);
                    break;
                case "colours" when e is SIGradient g && v.Split(' ') is [var c1, var c2]:
                    ColorUtility.TryParseHtmlString(c1, out g.m_startColour); ColorUtility.TryParseHtmlString(c2, out g.m_endColour); break;
            }
        }
        foreach (var c in x.Elements()) e.Add(Build(c));
        return e;
    }

    static Length Len(string v) => v.EndsWith('%')
        ? Length.Percent(float.Parse(v.TrimEnd('%'), System.Globalization.CultureInfo.InvariantCulture))
        : new Length(float.Parse(v.Replace("px", ""), System.Globalization.CultureInfo.InvariantCulture));

    // A tag is a stand-in type by its name (UI Toolkit's first, then the game's); an unknown game class is made here
    // as a VisualElement subclass of that name, so its type name reads as in the game.
    static Type TypeOf(string tag)
    {
        if (GameTypes.TryGetValue(tag, out var known)) return known;
        var all = typeof(VisualElement).Assembly.GetTypes().Where(t => typeof(VisualElement).IsAssignableFrom(t) && !t.IsAbstract);
        var type = all.FirstOrDefault(t => t.FullName == tag)
            ?? all.Where(t => t.Name == tag).OrderBy(t => t.Namespace == "UnityEngine.UIElements" ? 0 : 1).FirstOrDefault();
        if (type == null)
        {
            _module ??= AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("GameTypes"), AssemblyBuilderAccess.Run).DefineDynamicModule("GameTypes");
            var b = _module.DefineType(tag, TypeAttributes.Public, typeof(VisualElement));
            b.DefineDefaultConstructor(MethodAttributes.Public);
            type = b.CreateType();
        }
        return GameTypes[tag] = type;
    }

    public void Frames(int n) { for (int i = 0; i < n; i++) HostLoop.Step(Frame); }

    public void Wait(float seconds) => Frames(Math.Max(1, (int)Math.Round(seconds / Frame)));

    public void Key(KeyCode k) { HostLoop.KeyDown(k); Frames(1); HostLoop.KeyUp(k); Frames(1); }

    // Panel positions: top left 0,0, y down; Unity's screen space has y up.
    public void Move(float x, float y)
    {
        HostLoop.MouseMove(x, Screen.height - y);
        RuntimePanel.Pointer(EventType.MouseMove, new Vector2(x, y));
        Frames(1);
    }

    public void Click(float x, float y)
    {
        Move(x, y);
        HostLoop.MouseDown(0);
        RuntimePanel.Pointer(EventType.MouseDown, new Vector2(x, y));
        Frames(1);
        HostLoop.MouseUp(0);
        RuntimePanel.Pointer(EventType.MouseUp, new Vector2(x, y));
        Frames(1);
    }

    public VisualElement Find(string name) =>
        _docs.Select(d => Find(d.rootVisualElement.panel.visualTree, name)).FirstOrDefault(e => e != null);

    static VisualElement Find(VisualElement e, string name)
    {
        if (e.name == name) return e;
        for (int i = 0; i < e.hierarchy.childCount; i++)
            if (Find(e.hierarchy[i], name) is { } hit) return hit;
        return null;
    }

    public void Run(string scriptFile)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(scriptFile));
        foreach (var raw in File.ReadAllLines(scriptFile))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float F(int i) => float.Parse(w[i], System.Globalization.CultureInfo.InvariantCulture);
            Console.WriteLine("> " + line);
            switch (w[0])
            {
                case "frames": Frames((int)F(1)); break;
                case "wait": Wait(F(1)); break;
                case "key": Key(Enum.Parse<KeyCode>(w[1])); break;
                case "move": Move(F(1), F(2)); break;
                case "click" when w[1].StartsWith('#'):
                    var e = Find(w[1].Substring(1)) ?? throw new InvalidOperationException("No element " + w[1]);
                    var c = e.worldBound.center;
                    Click(c.x, c.y);
                    break;
                case "click": Click(F(1), F(2)); break;
                case "wheel": RuntimePanel.Wheel(new Vector2(F(1), F(2)), F(3)); HostLoop.Scroll(0, -F(3)); Frames(1); break;
                case "screen": Show(Path.Combine(dir, w[1])); Frames(1); break;
                case "clip": GUIUtility.systemCopyBuffer = line.Substring(5); break;
                case "scene": UnityEngine.SceneManagement.SceneManager.SetScenes(w[1..]); Frames(1); break;
                default: throw new InvalidOperationException("Unknown script step: " + line);
            }
        }
    }
}

public static class Program
{
    // Game SCREEN_FOLDER [GAME_FOLDER]: shows the screen, loads the plug-in, runs the folder's script.txt.
    public static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Game SCREEN_FOLDER [GAME_FOLDER]"); return 2; }
        var host = new Host(args.Length > 1 ? args[1] : "run/game");
        host.Show(args[0]);
        host.Load();
        var script = Path.Combine(args[0], "script.txt");
        if (File.Exists(script)) host.Run(script); else host.Wait(2);
        Console.WriteLine("Game folder: " + host.GameDir);
        return 0;
    }
}
