/*
 * Builds an index from the config.xml files of installed picture packs and serves Unity textures
 * from it: stadium, club, team, competition and kit keys map to files that exist, and person ids
 * map to face files. StartBuilding runs Build once on a background task, publishes the two maps,
 * then attaches file watchers to the roots. Watcher threads only record changed paths through
 * Touch. Tick, when called repeatedly, waits for a quiet period and re-runs Build in the
 * background; on a later call it swaps the maps in, drops cached textures and bands for changed
 * files and bumps Version. Picture, Window, Face and the fallbacks load textures lazily and cache
 * them by path.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using ImageConversion = UnityEngine.ImageConversion;

namespace IxveVia;

/// <summary>
/// Files and Activities > User > graphics: the picture packs the user already has installed
/// next to the game. Their config.xml routes game pictures to its own files:
/// &lt;record from="F-PIC-0000-0000-0000.fmf" to="graphics/pictures/stadium/2/stadium.png"/&gt;.
/// We ignore the packs' folder layout and read only that mapping; where two files claim the
/// same stadium/club/picture, the later folder (alphabetically) wins.
///
/// Folders named "Syralin Graphics" hold the pictures we draw ourselves.
/// </summary>
internal static class GraphicsIndex
{
    /// <summary>
    /// Maps keys such as "club/12/background", "comp/3/trophy", "comp/trophy/3" or "kit/7/home" to
    /// a picture file. A built dictionary is published whole and never changed afterwards, so
    /// readers copy the reference once and keep using that copy.
    /// </summary>
    private static volatile Dictionary<string, string> _map;
    /// <summary>
    /// Folders of packs that have portrait records. Build only appends to it, so a folder index
    /// held by an older faces dictionary still names the same folder after a re-read. Access is
    /// locked because Build runs on a background task.
    /// </summary>
    private static readonly List<string> FaceDirs = new();
    /// <summary>
    /// Person id to the index of its pack folder in FaceDirs and the file name as written in the
    /// record. Whether the file exists is checked only when Face is asked.
    /// </summary>
    private static volatile Dictionary<string, (int Folder, string File)> _faces;
    /// <summary>
    /// Loaded pictures keyed by full file path. It has no lock: only Tick and the lookup methods
    /// touch it, never the background build. Failed loads are not stored, so they are tried again
    /// on the next request.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new();
    /// <summary>
    /// Set on the first StartBuilding call; later calls return at once.
    /// </summary>
    private static Task _building;
    private static readonly List<FileSystemWatcher> Watchers = new();
    /// <summary>
    /// Full paths reported by the watchers since the last re-read started, compared
    /// case-insensitively like the cache keys in Tick. It also serves as the lock for _dirty, _all,
    /// _dirtyAt and _firstDirty, which watcher threads write and Tick reads.
    /// </summary>
    private static readonly HashSet<string> Changed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// _all means a watcher lost events, so the next re-read drops every loaded picture instead of
    /// only the changed ones.
    /// </summary>
    private static bool _dirty, _all;
    /// <summary>
    /// _dirtyAt is the latest change and _firstDirty the first of the current burst; Tick measures
    /// its quiet period and its upper limit from them.
    /// </summary>
    private static DateTime _dirtyAt, _firstDirty;
    /// <summary>
    /// The background re-read in flight. Only Tick starts it and collects it.
    /// </summary>
    private static Task<(Dictionary<string, string>, Dictionary<string, (int Folder, string File)>)> _rereading;
    /// <summary>
    /// The changed paths behind the re-read in flight, or null when everything is to be dropped.
    /// </summary>
    private static string[] _rereadFiles;

    /// <summary>
    /// Folder names that Configs skips at any depth, together with everything below them, matched
    /// whole and ignoring case.
    /// </summary>
    private static readonly string[] Skip = new[] { "Alternatives", "Retro", "Fantasy", "Media" };
    /// <summary>
    /// Groups: 1 the pack file, 2 the kind (stadium, club or team), 3 the id with any "r-" dropped,
    /// 4 the picture. The target must end right after the picture name, so
    /// "graphics/pictures/team/r-40/picture" matches and yields the key "team/40/picture".
    /// </summary>
    private static readonly Regex Mapping = new(
        @"from=""([^""]+)""\s+to=""graphics/pictures/(stadium|club|team)/(?:r-)?(\d+)/(stadium|picture|background)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Groups: 1 the pack file, 2 the competition id, 3 trophy or logo.
    /// </summary>
    private static readonly Regex CompMapping = new(
        @"from=""([^""]+)""\s+to=""graphics/pictures/comp/(?:r-)?(\d+)/(trophy|logo)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Catch-all trophy record, keyed "comp/trophy/{id}" so it never collides with the
    /// "comp/{id}/trophy" keys.
    /// </summary>
    private static readonly Regex CompDefaultMapping = new(
        @"from=""([^""]+)""\s+to=""graphics/pictures/comp/trophy/(\d+)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Groups: 1 the pack file, 2 the team id, 3 home, away or third.
    /// </summary>
    private static readonly Regex KitMapping = new(
        @"from=""([^""]+)""\s+to=""graphics/pictures/team/(?:r-)?(\d+)/kits/(home|away|third)""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Groups: 1 the file as named in the pack, 2 the person id.
    /// </summary>
    private static readonly Regex FaceMapping = new(
        @"from=""([^""]+)""\s+to=""graphics/pictures/person/(?:r-)?(\d+)/portrait""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>Bands by file and window shape (aspect to a tenth): hosts of another shape get their own band.</summary>
    private static readonly Dictionary<(string File, float Aspect), Texture2D> Windows = new();
    /// <summary>
    /// Lowercase, so callers lower an extension before looking it up here.
    /// </summary>
    private static readonly string[] PictureExtensions = { ".png", ".jpg", ".jpeg" };
    // Records that don't follow the one-record-per-line, from-before-to, double-quoted form are
    // rewritten into that form: attributes in either quote style and any order, entities decoded.
    private static readonly Regex RecordTag = new(
        @"<record\b([^>]*)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 holds a double-quoted value and group 2 a single-quoted one; exactly one of them
    /// succeeds on a match.
    /// </summary>
    private static readonly Regex FromAttr = new(
        @"\bfrom\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ToAttr = new(
        @"\bto\s*=\s*(?:""([^""]*)""|'([^']*)')", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The folders to read, in priority order: the dedicated Fm26 folder (if enabled), the
    /// current one, then any configured extras.
    /// </summary>
    public static IEnumerable<string> Roots()
    {
        // Only an explicit true enables the 26 folder; a missing setting counts as off.
        if (Plugin.Fm26Graphics?.Value == true)
        {
            yield return Path.Combine(Platform.FmUser(26), "graphics");
        }
        // Build reads the roots in this order and a later mapping overwrites an earlier one, so
        // for the same key the extras beat the 27 folder, which beats the 26 folder.
        yield return Path.Combine(Platform.FmUser(27), "graphics");
        // Extras are separated by semicolons, trimmed, and empty entries are dropped, so "a; ;b"
        // gives "a" and "b".
        foreach (var extra in (Plugin.ExtraGraphics?.Value ?? "")
                     .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            yield return extra;
        }
    }

    /// <summary>Read the pack folders in the background, then watch them for changes.</summary>
    public static void StartBuilding()
    {
        // Only the first call builds, and the watchers are set up once, by that task.
        if (_building != null)
        {
            return;
        }
        _building = Task.Run(() =>
        {
            try
            {
                // Ready looks only at _map, which is published before _faces, so Face and
                // IsDrawnFace check _faces for null themselves.
                var map = Build(out var faces);
                _map = map;
                _faces = faces;
                // The log lists the roots with the user's profile path shortened to "~".
                Plugin.Logger.LogInfo($"Graphics folder: {map.Count} stadium/background pictures, {Trophies(map)} trophies, {faces.Count} faces mapped ({string.Join("; ", Roots().Select(r => r.Replace(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "~")))}).");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning($"Graphics folder not readable: {e.Message}");
                // Empty maps still make Ready true, so callers stop waiting and get null pictures
                // instead.
                _map = new Dictionary<string, string>();
                _faces = new Dictionary<string, (int, string)>();
            }
            // Watching starts even after a failed read, so a change made later still triggers a
            // re-read.
            Watch();
        });
    }

    /// <summary>Bumped whenever pictures loaded from the folder everywhere are superseded.</summary>
    public static int Version { get; private set; }

    /// <summary>
    /// Sets up one watcher per root that exists now, covering subfolders; a root created later is
    /// not watched. Events arrive on other threads and only record paths through Touch.
    /// </summary>
    private static void Watch()
    {
        foreach (var dir in Roots())
        {
            if (!Directory.Exists(dir))
            {
                continue;
            }
            try
            {
                // The 64 KB buffer holds more events before the watcher overflows and raises
                // Error.
                var watcher = new FileSystemWatcher(dir)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
                    InternalBufferSize = 64 * 1024
                };
                watcher.Changed += (_, e) => Touch(e.FullPath);
                watcher.Created += (_, e) => Touch(e.FullPath);
                watcher.Deleted += (_, e) => Touch(e.FullPath);
                // A rename counts for both names, so pictures cached under the old or the new path
                // are both dropped.
                watcher.Renamed += (_, e) => { Touch(e.OldFullPath); Touch(e.FullPath); };
                // Error is raised when events are lost, for instance on buffer overflow. The exact
                // changes are then unknown, so _all asks for a full re-read and a cleared cache.
                watcher.Error += (_, _) =>
                {
                    lock (Changed)
                    {
                        if (!_dirty)
                        {
                            _firstDirty = DateTime.UtcNow;
                        }
                        _all = true;
                        _dirty = true;
                        _dirtyAt = DateTime.UtcNow;
                    }
                };
                // Events start only after all handlers are attached.
                watcher.EnableRaisingEvents = true;
                lock (Watchers)
                {
                    Watchers.Add(watcher);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogInfo($"Graphics folder {dir}: changes are not tracked ({e.Message}).");
            }
        }
    }

    private static void Touch(string path)
    {
        // Paths without an extension, such as folders, pass the filter, so renaming or deleting a
        // pack folder still marks a change. Files other than pictures and XML are ignored.
        var extension = (Path.GetExtension(path) ?? "").ToLowerInvariant();
        if (extension.Length > 0 && extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".xml")
        {
            return;
        }
        lock (Changed)
        {
            Changed.Add(path);
            // Only the first change of a burst sets _firstDirty, which caps how long Tick waits.
            if (!_dirty)
            {
                _firstDirty = DateTime.UtcNow;
            }
            _dirty = true;
            _dirtyAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Once there were changes and it has been quiet for a few seconds (or half a minute since
    /// the first of a burst), the folders are read again off the thread and what they replaced
    /// is dropped.
    /// </summary>
    public static void Tick()
    {
        // Collecting a finished re-read takes the whole Tick, and pending changes are looked at on
        // the next call. While a re-read runs, new changes only accumulate.
        if (_rereading != null)
        {
            if (!_rereading.IsCompleted)
            {
                return;
            }
            var built = _rereading;
            _rereading = null;
            // On failure the old maps stay in use. The changes behind this re-read are already
            // cleared, so only a later change triggers another attempt.
            if (built.IsFaulted)
            {
                Plugin.Logger.LogWarning($"Graphics folder re-read: {built.Exception?.GetBaseException().Message}");
                return;
            }
            var (map, faces) = built.Result;
            var before = _faces?.Count ?? 0;
            _map = map;
            _faces = faces;
            var removed = 0;
            // Cached textures are keyed by full path, the same form the watcher reports. A changed
            // picture file drops its own texture, while unchanged files keep theirs even if a
            // config now maps them elsewhere.
            var replaced = new HashSet<string>(_rereadFiles ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var key in Textures.Keys.Where(replaced.Contains).ToList())
            {
                if (Textures.Remove(key))
                {
                    removed++;
                }
            }
            // Null means a watcher lost events: every texture is dropped and counted as replaced.
            if (_rereadFiles == null)
            {
                removed = Textures.Count;
                Textures.Clear();
            }
            // Window bands made from a changed file (or from any, when everything is dropped) are made again.
            foreach (var key in Windows.Keys.Where(k => _rereadFiles == null || replaced.Contains(k.File)).ToList())
            {
                Windows.Remove(key);
            }
            // Version tells callers that pictures they hold may now be stale.
            Version++;
            Plugin.Logger.LogInfo($"Graphics folder re-read: {faces.Count} faces (before {before}), {map.Count} stadium/background pictures, {Trophies(map)} trophies, {removed} loaded pictures replaced.");
            return;
        }
        lock (Changed)
        {
            if (!_dirty)
            {
                return;
            }
            var now = DateTime.UtcNow;
            // Waits for 3 quiet seconds, but no more than 30 seconds from the first change. With a
            // change every second, the re-read starts 30 seconds after the first one.
            if (now - _dirtyAt < TimeSpan.FromSeconds(3) && now - _firstDirty < TimeSpan.FromSeconds(30))
            {
                return;
            }
            // Taken and cleared under the lock, so a change arriving after this point lands in the
            // next batch.
            _rereadFiles = _all ? null : Changed.ToArray();
            _all = false;
            Changed.Clear();
            _dirty = false;
        }
        // Build runs off the calling thread; a later Tick swaps its result in.
        _rereading = Task.Run(() => (Build(out var faces), faces));
    }

    /// <summary>
    /// True once the first build has published a map, even an empty one after a failure.
    /// </summary>
    public static bool Ready => _map != null;

    /// <summary>
    /// The pack's own face photo ("person" record in a graphics pack's config.xml): the mapped
    /// file as named, then with .png, then with .jpg appended.
    /// </summary>
    public static Texture2D Face(string id)
    {
        // Copied once, so a re-read swapped in meanwhile doesn't change the index mid-lookup.
        var index = _faces;
        if (index == null || string.IsNullOrEmpty(id) || !index.TryGetValue(id, out var found))
        {
            return null;
        }
        string folder;
        lock (FaceDirs)
        {
            // Locked because a re-read may be appending to FaceDirs on the background task.
            folder = FaceDirs[found.Folder];
        }
        // A name that already has a picture extension is tried as is, then with .png and .jpg
        // appended. Any other name tries only the two appended forms, so "p123" tries "p123.png"
        // then "p123.jpg", and ".jpeg" is never tried here.
        foreach (var extension in Array.IndexOf(PictureExtensions, Path.GetExtension(found.File).ToLowerInvariant()) >= 0
                     ? new[] { "", ".png", ".jpg" }
                     : new[] { ".png", ".jpg" })
        {
            var path = Path.Combine(folder, found.File + extension);
            // The cache is checked before the disk, so a loaded face costs no file check. Unity's
            // null check also skips a destroyed texture.
            if (Textures.TryGetValue(path, out var cached) && cached != null)
            {
                return cached;
            }
            if (File.Exists(path))
            {
                // A file that exists but fails to decode returns null without trying the next
                // extension.
                return Load(path);
            }
        }
        return null;
    }

    /// <summary>
    /// True when the person's mapped face comes from a folder whose path contains the
    /// drawn-pictures folder name, whether or not the file exists.
    /// </summary>
    public static bool IsDrawnFace(string id)
    {
        var index = _faces;
        if (index == null || string.IsNullOrEmpty(id) || !index.TryGetValue(id, out var found))
        {
            return false;
        }
        string folder;
        lock (FaceDirs)
        {
            folder = FaceDirs[found.Folder];
        }
        // Matches "Syralin Graphics" anywhere in the folder path, ignoring case.
        return folder.IndexOf("Syralin Graphics", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Decodes into a small placeholder that LoadImage resizes. Passing true for markNonReadable
    /// frees the CPU copy, so these textures can't be read back, which is why Band decodes its own
    /// readable copy. Only successful loads are cached, under the full path.
    /// </summary>
    private static Texture2D Load(string file)
    {
        try
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(file), true))
            {
                return null;
            }
            // HideAndDontSave keeps the texture out of the hierarchy and out of unused-asset
            // unloading. Clamp stops edge pixels from wrapping in from the opposite side.
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.name = Path.GetFileName(file);
            Textures[file] = texture;
            return texture;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Picture not readable: {file} ({e.Message})");
            return null;
        }
    }

    /// <summary>Counts the "comp/{id}/trophy" keys in Build's map.</summary>
    private static int Trophies(Dictionary<string, string> map) => map.Keys.Count(k => k.StartsWith("comp/", StringComparison.Ordinal) && k.EndsWith("/trophy", StringComparison.Ordinal));

    /// <summary>
    /// First one of these keys that has a picture wins.
    /// </summary>
    public static Texture2D Picture(IEnumerable<string> keys)
    {
        // Copied once, so every key is looked up in the same map even if Tick swaps it meanwhile.
        var map = _map;
        if (map == null)
        {
            return null;
        }
        foreach (var key in keys)
        {
            if (!map.TryGetValue(key, out var file))
            {
                continue;
            }
            if (Textures.TryGetValue(file, out var cached) && cached != null)
            {
                return cached;
            }
            // A mapped file that fails to load falls through to the next key rather than ending
            // the search.
            var loaded = Load(file);
            if (loaded != null)
            {
                return loaded;
            }
        }
        return null;
    }

    /// <summary>The same, cropped and faded into a band fit for a window's hero image.</summary>
    public static Texture2D Window(IEnumerable<string> keys, float aspect)
    {
        var map = _map;
        if (map == null)
        {
            return null;
        }
        foreach (var key in keys)
        {
            // Band caches failures as null, so a broken file is not decoded again for that shape
            // and the search moves on to the next key.
            if (map.TryGetValue(key, out var file) && Band(file, aspect) is { } band)
            {
                return band;
            }
        }
        return null;
    }

    /// <summary>The shipped fallback: the stadium picture used where no pack provides one.</summary>
    public static string FallbackFile => Path.Combine(
        Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "data", "stadium-fallback.jpg");

    /// <summary>
    /// Loaded once and cached under its full path like any pack picture; returns null when the file
    /// is missing or unreadable.
    /// </summary>
    public static Texture2D Fallback()
    {
        var file = FallbackFile;
        if (Textures.TryGetValue(file, out var cached) && cached != null)
        {
            return cached;
        }
        return File.Exists(file) ? Load(file) : null;
    }

    /// <summary>The fallback, cropped and faded into the window's hero-image band; null if it isn't shipped.</summary>
    public static Texture2D FallbackWindow(float aspect)
    {
        // The existence check runs on each call, while Band caches the band itself.
        return File.Exists(FallbackFile) ? Band(FallbackFile, aspect) : null;
    }

    /// <summary>
    /// Crop from the lower centre, fade in at the sides, darken towards the edges and in an
    /// oval around the middle, so the page's text stays readable over the picture.
    /// </summary>
    private static Texture2D Band(string file, float aspect)
    {
        // Aspects are rounded to a tenth, so 2.34 and 2.26 share the 2.3 band while 2.36 gets its
        // own 2.4 band.
        var key = (file, (float)Math.Round(aspect, 1));
        if (Windows.TryGetValue(key, out var cached))
        {
            return cached;
        }
        Texture2D source = null;
        try
        {
            // This copy is decoded readable (false) because its pixels are read below. The finally
            // block destroys it on every path.
            source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(source, File.ReadAllBytes(file), false))
            {
                // A failed decode is cached as null, so the file isn't read again for this shape.
                Windows[key] = null;
                return null;
            }
            var width = source.width;
            var height = source.height;
            // The band is at most 1200 wide, its height comes from the aspect with at least 16
            // rows, and aspects below 1 count as 1. For a 1920×1080 picture at aspect 3: w = 1200,
            // h = 400, visibleHeight = 640.
            var w = Math.Min(width, 1200);
            var h = Math.Max(16, (int)(w / Math.Max(1f, aspect)));
            var visibleHeight = Math.Min(height, (float)width / Math.Max(1f, aspect));
            // The visible strip is centred at 55% of the height, a little below the middle, and
            // clamped inside the picture. In the example, top = 594 − 320 = 274, so rows 274 to
            // 914 from the top are shown.
            var top = Math.Clamp(height * 0.55f - visibleHeight / 2, 0, height - visibleHeight);
            // GetPixels32 lists rows from the bottom up, hence the flip into sourceY below.
            var pixels = source.GetPixels32();
            var band = new Il2CppStructArray<Color32>(w * h);
            for (var y = 0; y < h; y++)
            {
                // v runs up from the band's bottom row, and from = 1 − v is the depth below the
                // strip's top, from 0 to 1.
                var v = (y + 0.5f) / h;
                var from = 1 - v;
                // Counted from the top, then flipped into the bottom-up pixel array and clamped to
                // a valid row.
                var sourceY = Math.Clamp((int)(height - 1 - (top + from * visibleHeight)), 0, height - 1);
                // Vertical shading is 0.85 in the middle. It fades to 0.85 × 0.55 ≈ 0.47 across
                // the top 30%, and from 55% down it falls to 0.85 × 0.4 = 0.34 at the bottom.
                var darken = 0.85f * Mathf.Lerp(1, 0.4f, Mathf.Clamp01((from - 0.55f) / 0.45f)) * Mathf.Lerp(0.55f, 1, Mathf.Clamp01(from / 0.3f));
                for (var x = 0; x < w; x++)
                {
                    var u = (x + 0.5f) / w;
                    // Columns are scaled from the full width, so the band shows the picture's
                    // whole width, only shrunk.
                    var sourceX = Math.Clamp((int)(u * width), 0, width - 1);
                    var column = pixels[sourceY * width + sourceX];
                    var cu = (u - 0.5f) / 0.3f;
                    var cf = (from - 0.5f) / 0.55f;
                    // Inside an ellipse centred on the band, with radii of 0.3 of the width and
                    // 0.55 of the height, the brightness is multiplied by 1 − 0.55(1 − r²). That
                    // factor is 0.45 at the centre and rises to 1 at the rim.
                    var dim = darken * (cu * cu + cf * cf < 1 ? 1 - 0.55f * (1 - (cu * cu + cf * cf)) : 1);
                    // Alpha rises smoothly from 0 at either side to 1 at 28% in, so the band is
                    // fully opaque only between 28% and 72% of the width.
                    var alpha = Mathf.SmoothStep(0, 1, Mathf.Clamp01(u / 0.28f)) * Mathf.SmoothStep(0, 1, Mathf.Clamp01((1 - u) / 0.28f));
                    // dim never exceeds 0.85, so the channel bytes cannot overflow.
                    band[y * w + x] = new Color32(
                        (byte)(column.r * dim),
                        (byte)(column.g * dim),
                        (byte)(column.b * dim),
                        (byte)(255f * alpha));
                }
            }
            var texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(band);
            // No mipmaps, and true releases the CPU copy, making the band unreadable afterwards.
            texture.Apply(false, true);
            Windows[key] = texture;
            return texture;
        }
        catch (Exception e)
        {
            Plugin.Logger.LogWarning($"Stadium window not possible: {file} ({e.Message})");
            // Failures are cached as null too, so a broken file isn't retried for this shape until
            // Tick drops its bands.
            Windows[key] = null;
            return null;
        }
        finally
        {
            // finally runs after the return value above is chosen, so the decoded source is
            // released whether the band succeeded or not.
            if (source != null)
            {
                UnityEngine.Object.Destroy(source);
            }
        }
    }

    /// <summary>
    /// Runs on a background task and touches only its own dictionaries and FaceDirs. Configs are
    /// read in root order, each root in Configs' order, and a key assigned again is overwritten, so
    /// the last config claiming a stadium, club, kit or trophy wins.
    /// </summary>
    private static Dictionary<string, string> Build(out Dictionary<string, (int Folder, string File)> faces)
    {
        // Map keys compare case-insensitively; faces use the default comparer, and their ids are
        // digits.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        faces = new Dictionary<string, (int, string)>();
        var configs = new List<string>(); // in the order the roots were given, each sorted
        foreach (var root in Roots())
        {
            // pack folders may be nested: Configs walks the whole tree
            if (Directory.Exists(root))
            {
                configs.AddRange(Configs(root));
            }
        }
        foreach (var config in configs)
        {
            var folder = Path.GetDirectoryName(config);
            var dir = -1; // this pack's folder is in FaceDirs only if it has a portrait record
            // Reading a config stops at an IOException and moves on to the next config; records
            // already taken from it stay in the map.
            try
            {
                foreach (var record in Records(config))
                {
                    // The branches are checked in this order and each of the first three ends with
                    // continue, so each record is read by one branch only. A portrait, kit or
                    // competition target never reaches the stadium/club/team scan.
                    if (record.IndexOf("/portrait", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // A line may hold several records after Canonical, hence Matches.
                        foreach (Match match in FaceMapping.Matches(record))
                        {
                            // The folder joins FaceDirs on its first matching portrait, once per
                            // config.
                            if (dir < 0)
                            {
                                lock (FaceDirs)
                                {
                                    FaceDirs.Add(folder);
                                    dir = FaceDirs.Count - 1;
                                }
                            }
                            // Face files aren't checked here; Face resolves their extensions at
                            // lookup time.
                            faces[match.Groups[2].Value] = (dir, match.Groups[1].Value);
                        }
                        continue;
                    }
                    if (record.IndexOf("/kits/", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foreach (Match match in KitMapping.Matches(record))
                        {
                            // FileFor keeps only mappings whose file exists. A missing file leaves
                            // any earlier mapping for that key in place.
                            var file = FileFor(folder, match.Groups[1].Value);
                            if (file != null)
                            {
                                map["kit/" + match.Groups[2].Value + "/" + match.Groups[3].Value.ToLowerInvariant()] = file;
                            }
                        }
                        continue;
                    }
                    if (record.IndexOf("/comp/", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foreach (Match match in CompMapping.Matches(record))
                        {
                            var file = FileFor(folder, match.Groups[1].Value);
                            if (file != null)
                            {
                                map["comp/" + match.Groups[2].Value + "/" + match.Groups[3].Value.ToLowerInvariant()] = file;
                            }
                        }
                        // the catch-all trophy records: graphics/pictures/comp/trophy/{id}
                        foreach (Match match in CompDefaultMapping.Matches(record))
                        {
                            var file = FileFor(folder, match.Groups[1].Value);
                            if (file != null)
                            {
                                map["comp/trophy/" + match.Groups[2].Value] = file;
                            }
                        }
                        continue;
                    }
                    // stadium, club and team pictures
                    if (record.IndexOf("/stadium", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        record.IndexOf("/background", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        record.IndexOf("/picture", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foreach (Match match in Mapping.Matches(record))
                        {
                            var file = FileFor(folder, match.Groups[1].Value);
                            if (file != null)
                            {
                                // For example, to="graphics/pictures/Club/r-12/Background" gives
                                // the key "club/12/background".
                                map[match.Groups[2].Value.ToLowerInvariant() + "/" + match.Groups[3].Value + "/" + match.Groups[4].Value.ToLowerInvariant()] = file;
                            }
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
        }
        return map;
    }

    /// <summary>
    /// The records of a config.xml, one per line. A record tag spread over several lines is
    /// joined first (up to 8192 characters); a line the plain from="..." to="..." scan can't
    /// read is rewritten into canonical records, every other line is copied as it is.
    /// </summary>
    private static IEnumerable<string> Records(string config)
    {
        // Holds an unfinished record tag being joined across lines.
        string pending = null;
        foreach (var line in File.ReadLines(config))
        {
            var record = pending == null ? line : pending + " " + line;
            // Only the last "<record" is checked for a closing '>'. Lines `<record from="a.png"`
            // and `to="graphics/pictures/club/7/picture"/>` are joined with one space, which
            // satisfies the \s+ in the mapping regexes.
            var open = record.LastIndexOf("<record", StringComparison.OrdinalIgnoreCase);
            // The 8192 limit stops a tag that never closes from swallowing the rest of the file;
            // the text gathered so far then goes on as one line.
            if (open >= 0 && record.IndexOf('>', open) < 0 && record.Length < 8192)
            {
                pending = record;
                continue;
            }
            pending = null;
            // Usual lines go to the mapping regexes unchanged; all others are rebuilt by
            // Canonical.
            yield return Usual(record) ? record : Canonical(record);
        }
        // a config that ends inside a tag: nothing more comes, so its finished attributes are read as one record
        if (pending != null)
        {
            yield return Canonical(pending);
        }
    }

    /// <summary>
    /// A line without from=" is usual only if it has no record tag, so plain XML lines pass
    /// unchanged. A line with from=" also needs a ` to="` after it and no '&amp;' or single quote.
    /// `&lt;record to="x" from="y"/&gt;` is therefore not usual, and Canonical rewrites it to
    /// `&lt;record from="y" to="x"/&gt; `.
    /// </summary>
    private static bool Usual(string line)
    {
        var from = line.IndexOf("from=\"", StringComparison.OrdinalIgnoreCase);
        if (from < 0)
        {
            return line.IndexOf("<record", StringComparison.OrdinalIgnoreCase) < 0;
        }
        return line.IndexOf(" to=\"", from, StringComparison.OrdinalIgnoreCase) > from &&
               line.IndexOf('&') < 0 && line.IndexOf('\'') < 0;
    }

    /// <summary>
    /// Reads every closed record tag in the text and takes from and to in either quote style. It
    /// decodes entities such as &amp;amp; and turns backslashes in the target into slashes, so
    /// graphics\pictures\club\7\picture still matches. Tags lacking either attribute or with an
    /// empty from are dropped. The result is one line of canonical records, possibly empty.
    /// </summary>
    private static string Canonical(string part)
    {
        var rebuilt = new StringBuilder();
        foreach (Match tag in RecordTag.Matches(part))
        {
            var from = FromAttr.Match(tag.Groups[1].Value);
            var to = ToAttr.Match(tag.Groups[1].Value);
            if (!from.Success || !to.Success)
            {
                continue;
            }
            var path = WebUtility.HtmlDecode(from.Groups[1].Success ? from.Groups[1].Value : from.Groups[2].Value);
            var target = WebUtility.HtmlDecode(to.Groups[1].Success ? to.Groups[1].Value : to.Groups[2].Value).Trim().Replace('\\', '/');
            // A double quote would end the rebuilt attribute early, so such records are left out.
            if (path.Length == 0 || path.Contains('"') || target.Contains('"'))
            {
                continue;
            }
            rebuilt.Append("<record from=\"").Append(path).Append("\" to=\"").Append(target).Append("\"/> ");
        }
        return rebuilt.ToString();
    }

    /// <summary>config.xml anywhere under a graphics folder, the top-level config first, then the rest sorted.</summary>
    private static List<string> Configs(string root)
    {
        // Walks depth-first: a folder's own config.xml comes before those of its subfolders, and
        // subfolders follow in case-insensitive name order, skipping the names in Skip. Later
        // entries win in Build, so nested and alphabetically later packs override earlier ones.
        var configs = new List<string>();
        void Visit(string dir)
        {
            var config = Path.Combine(dir, "config.xml");
            if (File.Exists(config))
            {
                configs.Add(config);
            }
            string[] subdirs;
            try
            {
                // A folder that can't be listed still contributes its own config; only its
                // subfolders are lost.
                subdirs = Directory.GetDirectories(dir);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
                return;
            }
            Array.Sort(subdirs, StringComparer.OrdinalIgnoreCase);
            foreach (var sub in subdirs)
            {
                if (Array.FindIndex(Skip, s => string.Equals(s, Path.GetFileName(sub), StringComparison.OrdinalIgnoreCase)) < 0)
                {
                    Visit(sub);
                }
            }
        }
        Visit(root);
        return configs;
    }

    /// <summary>The mapped file as named if it has a picture extension and exists, else with .png, .jpg or .jpeg appended.</summary>
    private static string FileFor(string dir, string from)
    {
        try
        {
            // From "stadium", the candidates are "stadium.png", "stadium.jpg" and "stadium.jpeg",
            // in that order. A named "a.png" that doesn't exist falls through to "a.png.png" and
            // so on. An ArgumentException from the path calls yields null.
            var own = Path.GetExtension(from);
            if (own.Length > 0 && Array.IndexOf(PictureExtensions, own.ToLowerInvariant()) >= 0)
            {
                var file = Path.Combine(dir, from);
                if (File.Exists(file))
                {
                    return file;
                }
            }
            foreach (var extension in PictureExtensions)
            {
                var file = Path.Combine(dir, from + extension);
                if (File.Exists(file))
                {
                    return file;
                }
            }
        }
        catch (ArgumentException)
        {
        }
        return null;
    }
}
