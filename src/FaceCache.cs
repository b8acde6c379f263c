using BepInEx;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace IxveVia;

/// <summary>Vorrat an Spielergesichtern je Karrieresave: im Speicher, nach Spieler-ID und Namen
/// verschlüsselt, und als PNG auf dem Datenträger.</summary>
static class FaceCache
{
    static string _save = "";         // Karrieresave, zu dem der Vorrat gehört // the career save the cache belongs to
    static float _nextFlush;          // nächste Ausgabe auf den Datenträger // next disk write
    static readonly HashSet<string> NotOnDisk = [];

    /// <summary>Zählt, wie oft sich der Vorrat ändert.</summary>
    public static int Version { get; private set; }

    const int MaxFaces = 400;     // hält der Vorrat mehr, fallen die am wenigsten genutzten weg
    const int KeepFaces = 300;    // Ziel beim Zurückschneiden // target when shrinking back
    const int HardMax = 800;      // Obergrenze, ab der auch frisch genutzte Bilder weichen
    static int _trims;            // wie oft der Haushalt den Bestand zurückgeschnitten hat // how often housekeeping trimmed the cache

    sealed class Entry
    {
        /// <summary>Kopie, die wir verwahren und ausgeben // copy we keep and serve</summary>
        public Pic Copy;
        /// <summary>Seite, auf der das Bild entstanden ist // page the picture came from</summary>
        public nint Source;
        public float At, First, Used;
        public bool Saved;            // steht auf dem Datenträger // saved
    }

    static readonly Dictionary<string, Entry> Faces = [];
    static readonly HashSet<string> Logged = [];     // Meldung je Spieler oder Grund nur einmal // report each player or reason once

    /// <summary>Merkt sich ein Bild unter der Spieler-ID.</summary>
    public static void Store(string id, Pic pic, string where) => Keep(id, pic, where);
    static Pic Keep(string id, Pic pic, string where, Pic copy = null)
    {
        // Dead pictures, sprites and vector images are refused; the passed copy comes back
        // unchanged so a chain of name keys keeps it.
        if (string.IsNullOrEmpty(id) || pic == null || !pic.Alive || pic.Sprite != null || pic.Vector != null) return copy;
        SaveCheck();  // vor dem ersten Verwahren: sonst landet der Kopf im Vorrat eines anderen Karrieresaves // before first store
        float now = Time.unscaledTime;

        // Same key from the same page keeps its copy. Example: first stored at 10 s, last copied
        // at 12.4 s, a call at 13 s copies again; from 16 s on it never does.
        if (Faces.TryGetValue(id, out var prev) && prev.Source == pic.SourceOf)
        {
            if (prev.Copy?.Alive == true)
            {
                // dieselbe Seite zeigt den Kopf kurz nach dem Aufbau noch neu; die eigene Kopie nachziehen // refresh own copy
                if (now - prev.First < 6f && now - prev.At > .5f) { pic.CopyInto(prev.Copy); prev.At = now; }
                return prev.Copy;
            }
        }

        Trim(now);
        if (copy == null || !copy.Own || !copy.Alive) copy = pic.Copy(256);
        if (copy == null || !copy.Own) return null;
        // The old entry leaves the table before Drop, or Drop would find it and keep the copy;
        // other keys sharing that copy still keep it.
        if (prev != null) { Faces.Remove(id); Drop(prev.Copy); }
        Faces[id] = new Entry { Copy = copy, Source = pic.SourceOf, At = now, First = now, Used = now };
        Version++;
        // Keys containing ':' are name keys and are not logged; at most 60 ids are reported.
        if (!id.Contains(':') && Logged.Count < 60 && Logged.Add(id))
            Plugin.Logger.LogInfo($"FM face for player {id} remembered ({where}).");
        return copy;
    }

    /// <summary>Schneidet den Vorrat zurück. Was am längsten nicht genutzt wurde, fliegt zuerst;
    /// was in der letzten Minute genutzt wurde, bleibt, außer der Vorrat hat die Obergrenze erreicht.</summary>
    static void Trim(float now)
    {
        if (Faces.Count < MaxFaces) return;
        // With 450 entries the 150 least used are candidates, and only those idle over 60 s go. At
        // 800 or more with none idle, all candidates go, leaving 300.
        var order = Faces.OrderBy(kv => kv.Value.Used).Take(Faces.Count - KeepFaces).ToList();
        var keys = order.Where(kv => now - kv.Value.Used > 60f).Select(kv => kv.Key).ToList();
        if (keys.Count == 0 && Faces.Count >= HardMax) keys = order.Select(kv => kv.Key).ToList();
        if (keys.Count == 0) return;
        var gone = new List<Pic>();
        // All entries are removed before any Drop, so a copy shared only among removed keys is
        // freed.
        foreach (var key in keys) { gone.Add(Faces[key].Copy); Faces.Remove(key); }
        foreach (var copy in gone) Drop(copy);
        Version++;
        if (_trims++ < 10) Plugin.Logger.LogInfo($"Faces: {keys.Count} least used let go, {Faces.Count} kept.");
    }

    /// <summary>Gibt eine eigene Kopie frei, sofern kein Eintrag sie mehr hält.</summary>
    static void Drop(Pic copy) { if (copy == null || !copy.Own) return; foreach (var e in Faces.Values) if (ReferenceEquals(e.Copy, copy)) return; Graveyard.Bury(copy); }

    /// <summary>Liefert das Bild zum Schlüssel aus dem Vorrat oder vom Datenträger.</summary>
    public static UnityEngine.Texture Get(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;

        SaveCheck();
        if (Faces.TryGetValue(id, out var entry))
        {
            if (entry.Copy?.Alive == true) { entry.Used = Time.unscaledTime; return entry.Copy.Texture; }
        }
        return Load(id);
    }

    static void SaveCheck()  // Karrierestart einer anderen Mappe? Dann ist der Vorrat fremd.
    {
        string now = Career.SaveName ?? "";
        if (now.Length == 0 || now == _save) return;
        if (_save.Length > 0)                     // beim Hochfahren gibt es nichts zu räumen // nothing to clear on boot
        {
            // Distinct, because id and name keys can share one copy; each is buried once.
            var gone = Faces.Values.Select(x => x.Copy).Distinct().ToList();
            Faces.Clear();
            foreach (var copy in gone) Graveyard.Bury(copy);
            Version++;
        }
        _save = now;
        // Misses belonged to the previous save's folder.
        NotOnDisk.Clear();
    }

    static string Folder()
    {
        if (_save.Length == 0) return null;
        // Characters not allowed in file names become '_'; a name of blanks only gives no folder,
        // so nothing is read or written.
        string safe = new(_save.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        return safe.Trim().Length == 0 ? null : Path.Combine(Paths.BepInExRootPath, "IxveVia", "gesichter", safe.Trim());
    }

    /// <summary>Auf dem Datenträger liegen nur Bilder unter numerischen Spieler-IDs.</summary>
    static bool Numeric(string id) => id.Length > 0 && id.All(char.IsDigit);
    static UnityEngine.Texture Load(string id)
    {
        // Name keys never touch the disk; a known miss skips the file check until the save
        // changes.
        if (!Numeric(id) || NotOnDisk.Contains(id)) return null;
        string folder = Folder();
        if (folder == null) return null;
        try
        {
            string file = Path.Combine(folder, id + ".png");
            if (!File.Exists(file)) { NotOnDisk.Add(id); return null; }

            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            if (!UnityEngine.ImageConversion.LoadImage(tex, (Il2CppStructArray<byte>)File.ReadAllBytes(file), true)) { NotOnDisk.Add(id); return null; }

            float now = Time.unscaledTime;
            Trim(now);
            // Times set 100 s back so the refresh window and the write delay are already over;
            // Saved keeps the file from being written again.
            Faces[id] = new Entry { Copy = new Pic { Texture = tex, Own = true }, Source = 0, At = now - 100f, First = now - 100f, Used = now, Saved = true };
            Version++;
            if (_diskLogs++ < 20) Plugin.Logger.LogInfo($"FM face for player {id} loaded from disk.");
            return tex;
        }
        catch (Exception e)
        {
            NotOnDisk.Add(id);
            if (Logged.Add("load" + e.Message)) Plugin.Logger.LogWarning("Faces: not readable from disk – " + e.Message);
            return null;
        }
    }
    static int _diskLogs;

    static void Flush()
    {
        float now = Time.unscaledTime;
        if (now < _nextFlush) return;
        _nextFlush = now + .5f;
        string folder = Folder();
        if (folder == null) return;
        // Erst schreiben, wenn die Frist für das Nachziehen neuer Köpfe vorbei ist; je Aufruf höchstens ein Bild.
        foreach (var kv in Faces)
        {
            var e = kv.Value;
            // 6.5 s lies past the 6 s refresh window, so the file holds the last refreshed copy.
            if (e.Saved || !Numeric(kv.Key) || now - e.First < 6.5f) continue;
            if (e.Copy?.Alive != true) continue;

            // Marked before writing: a failed or too small export is not tried again for this
            // entry.
            e.Saved = true;
            try
            {
                byte[] png = CardExport.PngBytes(e.Copy, 256);
                if (png == null || png.Length < 100) return;

                Directory.CreateDirectory(folder);
                File.WriteAllBytes(Path.Combine(folder, kv.Key + ".png"), png);
                NotOnDisk.Remove(kv.Key);
                if (_diskLogs++ < 20) Plugin.Logger.LogInfo($"FM face for player {kv.Key} saved to disk.");
            }
            catch (Exception x) { if (Logged.Add("save" + x.Message)) Plugin.Logger.LogWarning("Faces: not saved – " + x.Message); }
            // One image per call, and calls are at least half a second apart.
            return;
        }
    }

    // --- Zuordnung von Kopf-zu-Schlüssel ---------------------------------------------------------

    /// <summary>Schlüssel zu einem Namen: der volle Name und daneben der Nachname in Kleinschreibung.</summary>
    public static IEnumerable<string> NameKeys(string name)
    {
        name = (Bind.Plain(name) ?? "").Trim();
        if (name.Length == 0) yield break;
        yield return "n:" + PageMemory.RowKey(name);
        string[] parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 0) yield return "s:" + parts[^1].ToLowerInvariant();
    }

    /// <summary>Merkt sich ein Bild unter der Spieler-ID und den Namensschlüsseln, alle mit derselben Kopie.</summary>
    public static void Store(string id, string name, Pic pic, string where)
    {
        Pic copy = null;
        if (!string.IsNullOrEmpty(id)) copy = Keep(id, pic, where);
        // Every key gets the first copy made; a refused key leaves the previous copy in place.
        foreach (string k in NameKeys(name)) copy = Keep(k, pic, where, copy) ?? copy;
    }

    public static void Touch() => Version++;

    /// <summary>Sucht ein Gesicht: erst im Vorrat und auf dem Datenträger, dann in FMs Newgen-Speicher,
    /// zuletzt über die Namensschlüssel.</summary>
    public static UnityEngine.Texture Find(string id, string name)
    {
        Flush();

        var hit = Get(id);
        if (hit != null) return hit;

        var known = NewgenFaces.Lookup(id);
        // Stored first and read back through Get, so the caller gets the cache's own copy.
        if (known != null) { Store(id, new Pic { Texture = known }, "FMs Newgen-Speicher"); if ((hit = Get(id)) != null) return hit; }
        foreach (var k in NameKeys(name)) if ((hit = Get(k)) != null) return hit;
        return null;
    }
}
