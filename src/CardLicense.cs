using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IxveVia;

/// <summary>
/// The optional paid extras: background skins and the Trading Card album. Needs a licence key
/// for the "Journeyman Skin + Trading Card Album" product, activated online for this PC; a
/// developer key unlocks them too, for testing. The rest works without one – only the
/// extras are missing. Public keys only.
///
/// The key signature is checked against KeyPublic and the activation token against
/// ServerPublic; each must match the key its issuer signs with.
/// </summary>
internal static class CardLicense
{
    /// <summary>The product the license unlocks: Journeyman Skin + Trading Card Album (4).
    /// A developer key (3) unlocks it too, for testing.</summary>
    public const byte ProductAlbum = 4;
    private const byte EditionDeveloper = 3;

    private const string KeyPrefix = "LFE1";
    /// <summary>
    /// 32 symbols, so each character carries 5 bits; I, L, O and U are left out.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    // the licence key (public) and the server key (public) – the latter is what signs
    // the activation token
    private const string KeyPublic =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEnCGj9EWXZaHeVenVUL6qzfZfzasN4KnVo4IwoX6UW9UXdmvohi4XqHOGEY/OnifrvDe7/IA0fypFZ6ZhGjEe/A==";
    private const string ServerPublic =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEZ8CiI+JnXflxHnNPKcg9nBA2nVjmkmmGw49KQjq0pAJhIEHiQsd6EDKzBNmRka/YgZO/wFwfoxqeYVQjG/Bv5w==";

    private static readonly DateTime Epoch = new DateTime(2026, 1, 1);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // 15 s per step keeps an unreachable server from stalling the app.

    private static bool _loaded, _busy, _paid;
    private static string _holder = "";
    private static string _problem = "";
    private static volatile int _version;
    private static DateTime? _end;
    private static float _checkedAt = -1000f;
    private static DateTime _renewedAt = DateTime.MinValue;

    /// <summary>The last reason logged, so the same reason is logged only once.</summary>
    private static string _why = "";

    private static void Why(string why)
    {
        // The same reason is logged once, even though Check repeats every minute.
        if (why == _why) return;
        _why = why;
        Plugin.Logger.LogInfo("Licence: " + why);
    }

    // Where the licence files live. Tests redirect this per-run.
    internal static string FolderForTests;
    private static string Folder => FolderForTests ?? Path.Combine(Platform.AppData, "IxveVia");
    private static string KeyFile => Path.Combine(Folder, "license.txt");

    /// <summary>A key sitting next to the plugin (license.txt) also counts; the key in it is
    /// checked like any other.</summary>
    private static string PluginKeyFile
    {
        get
        {
            try { return Path.Combine(Path.GetDirectoryName(typeof(CardLicense).Assembly.Location) ?? "", "license.txt"); }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Bumps when the licence state changes, so views rebuild.</summary>
    public static int Version => _version;

    // ---- the signed activation token (ECDSA P-256, from the server) ----

    private static string TokenFile => Path.Combine(Folder, "activation.token");

    // test override (env var)
    internal static string Url => Environment.GetEnvironmentVariable("SELRATEC_LICENSE_URL") is { Length: > 0 } u
        ? u.TrimEnd('/') : "https://syralin.com";

    /// <summary>True when a valid licence key is stored and, except for a developer key, a
    /// valid activation token for this PC. Rechecked at most once a minute.</summary>
    public static bool Paid
    {
        get
        {
            float now = UnityEngine.Time.unscaledTime;
            // On unscaled time, so pausing or slowing the game does not stretch the 60 s interval.
            if (!_loaded || now - _checkedAt > 60f) { _checkedAt = now; Check(); }
            return _paid;
        }
    }

    public static string Holder => _holder;

    // ---- entering a license ----

    public static string Status()
    {
        // Reading Paid runs the once-a-minute recheck before the state is reported.
        _ = Paid;
        Link link = _link;
        if (link != null)
        {
            if (link.Code.Length != 0)
                return Loc.T(
                    "Melde dich im Browser auf syralin.com an und klicke „Verbinden“ – hier geht es dann von selbst weiter. Fragt die Seite nach einem Code: " + link.Code,
                    "Sign in on syralin.com in your browser and click “Connect” – it continues here by itself. If the page asks for a code: " + link.Code);
            return Loc.T("Anmeldung wird gestartet …", "Starting the sign-in …");
        }
        if (_busy) return Loc.T("Lizenz wird online geprüft …", "Checking the licence online …");
        if (_paid)
        {
            string text = Loc.T("Freigeschaltet", "Unlocked") + (_holder.Length > 0 ? " · " + _holder : "");
            return _end is { } end ? text + Loc.T($" · bis {end:dd.MM.yyyy}", $" · until {end:yyyy-MM-dd}") : text;
        }
        if (_problem.Length > 0) return _problem;
        return Loc.T("Stile, Hintergründe und Cheat-Modus gehören zur Vollversion (Lizenz „Journeyman Skin + Sammelkartenheft“, syralin.com).",
                         "Styles, backgrounds and the cheat mode belong to the full version (licence “Journeyman Skin + Trading Card Album”, syralin.com).");
    }

    /// <summary>Tries the given text as a license key.</summary>
    public static void Enter(string text)
    {
        // Input is upper-cased and whitespace is removed: " lfe1-ab cd " becomes "LFE1-ABCD".
        // Hyphens stay for Verify.
        string key = new((text ?? "").ToUpperInvariant().Where(c => !char.IsWhiteSpace(c)).ToArray());
        KeyInfo info = Verify(key, out string error);
        if (info == null)
        {
            // "format" covers a missing prefix, bad characters, a too-short key or a bad body
            // layout. Any other error means the signature did not match.
            _problem = error == "format" ? Loc.T("In der Zwischenablage steht kein Lizenzschlüssel (LFE1-…).", "The clipboard holds no licence key (LFE1-…).") : Loc.T("Dieser Schlüssel ist ungültig.", "This key is not valid.");
            return;
        }
        if (info.Product != ProductAlbum && info.Edition != EditionDeveloper)
        {
            _problem = Loc.T("Dieser Schlüssel gehört zu einem anderen Syralin-Programm – die Vollversion braucht den Schlüssel „Journeyman Skin + Sammelkartenheft“.",
                "This key belongs to another Syralin program – the full version needs the “Journeyman Skin + Trading Card Album” key.");
            return;
        }
        try
        {
            Directory.CreateDirectory(Folder);
            // A failed save is only logged; the key is still checked from the file below.
            File.WriteAllText(KeyFile, key);
        }
        catch (Exception ex) { Plugin.Logger.LogWarning("Licence: key not saved: " + ex.Message); }
        _problem = "";
        Plugin.Logger.LogInfo($"Licence: key {info.Id} ({info.Holder}, product {info.Product}, edition {info.Edition}) entered.");
        Check();

        // A developer key is never activated here; it counts as paid without a token.
        if (info.Edition != EditionDeveloper) Activate(key);
    }

    /// <summary>Removes the stored key and token.</summary>
    public static void Remove()
    {
        try
        {
            if (File.Exists(KeyFile)) File.Delete(KeyFile);
            if (File.Exists(TokenFile)) File.Delete(TokenFile);
        }
        catch (Exception ex) { Plugin.Logger.LogWarning("Licence: not removed: " + ex.Message); }
        _problem = "";
        // Check runs after deleting, so the lock takes effect and the views rebuild right away.
        Check();
    }

    // ---- checking ----

    private static void Check()
    {
        // State is cleared before any test, so every early return below leaves the extras locked.
        // Every return goes through Changed, so the version bumps only when _paid flips.
        _loaded = true;
        bool was = _paid;
        _paid = false;
        _holder = "";
        _end = null;
        string text = Read(KeyFile);
        string foundAt = KeyFile;
        if (text == null)
        {
            // a key next to the plugin also counts (see PluginKeyFile)
            string extra = PluginKeyFile;
            if (extra is not null && (text = Read(extra)) != null) foundAt = extra;
        }
        if (text == null) { Why("no key (" + KeyFile + (PluginKeyFile is null ? "" : " or " + PluginKeyFile) + ")."); Changed(was); return; }
        text = new((text.ToUpperInvariant()).Where(c => !char.IsWhiteSpace(c)).ToArray());
        KeyInfo key = null;
        string why = null;
        // Any exception while verifying counts as an invalid key, and its type and message become
        // the logged reason.
        try { key = Verify(text, out why); }
        catch (Exception ex) { why = ex.GetType().Name + ": " + ex.Message; }   // read as invalid, logged
        if (key == null) { Why($"key in {foundAt} not valid ({why})."); Changed(was); return; }
        if (key.Product != ProductAlbum && key.Edition != EditionDeveloper)
        {
            Why($"key {key.Id} is for product {key.Product}, edition {key.Edition} – not Journeyman Skin + Trading Card Album.");
            Changed(was);
            return;
        }
        Why($"key {key.Id} ({key.Holder}, product {key.Product}, edition {key.Edition}) from {foundAt}.");
        _holder = key.Holder;
        if (key.Edition == EditionDeveloper)
        {
            // A developer key needs no token. It is paid while it has no expiry or today is on or
            // before its expiry day.
            _paid = key.Expires is not { } e || DateTime.Today <= e;
            Changed(was);
            return;
        }
        Token tok = VerifyToken(Read(TokenFile));
        // The token must carry this key's id and this PC's id, and today must not be past its Exp
        // date.
        if (tok != null && tok.KeyId == key.Id && tok.Device == DeviceId()
            && DateTime.Today <= tok.Exp)
        {
            _paid = true;
            _end = tok.End;
            // renewing a week early keeps the activation from lapsing while the PC runs
            // continuously
            bool renewDue = (tok.Exp - DateTime.Today).TotalDays < 7 && (DateTime.UtcNow - _renewedAt) > TimeSpan.FromHours(1);
            if (renewDue) { _renewedAt = DateTime.UtcNow; Activate(text); }
        }
        else if (!_busy && _problem.Length == 0) Activate(text);   // first start: register the activation now
        Changed(was);
    }

    /// <summary>The stored activation token for the card seal, or null when it is missing,
    /// wrong for this PC or expired.</summary>
    internal static string SealToken()
    {
        if (!Paid) return null;
        // Same lookup order as Check: the stored key first, then the one beside the plugin.
        string key = Read(KeyFile) ?? (PluginKeyFile is { } p ? Read(p) : null);
        if (key == null) return null;
        key = new((key.ToUpperInvariant()).Where(c => !char.IsWhiteSpace(c)).ToArray());
        KeyInfo info;
        string token;
        try { info = Verify(key, out _); }
        catch (Exception) { return null; }
        if (info == null) return null;
        token = Read(TokenFile);
        Token tok = VerifyToken(token);
        if (tok != null && tok.KeyId == info.Id && tok.Device == DeviceId() && DateTime.Today <= tok.Exp)
            return token.Trim();
        // a developer key gets its activation token the same way the buyers do, so the
        // cards a test build makes online can carry the PC proof too
        if (info.Edition == EditionDeveloper && !_sealActivated && !_busy)
        {
            // Set once per run, so the developer path posts an activation at most once.
            _sealActivated = true;
            Plugin.Logger.LogInfo("Licence: developer key for card seals activated online.");
            Activate(key);
        }
        return null;
    }
    private static bool _sealActivated;

    private static void Changed(bool was)
    {
        if (was == _paid) return;
        _version++;
        Plugin.Logger.LogInfo(_paid ? $"Licence: card extras unlocked ({_holder})." : "Licence: card extras locked.");
        PlayerCard.Refresh();
    }

    /// <summary>Registers this PC for the key and gets the token, in the background; the
    /// extras stay locked until a valid token is stored.</summary>
    private static void Activate(string key)
    {
        if (_busy) return;
        _busy = true;
        string device = DeviceId();
        _ = Task.Run(async () =>
        {
            string error = null;
            try
            {
                using HttpResponseMessage response = await Http.PostAsJsonAsync(
                    Url + "/v1/activate", new { key, device, app = "journeymanskin 1.31.0" });
                using JsonDocument doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                JsonElement root = doc.RootElement;
                if (root.TryGetProperty("error", out var err))
                {
                    error = err.GetString() ?? "server";
                }
                else
                {
                    string token = root.GetProperty("token").GetString() ?? "";
                    // Only the signature and device are checked here; Check matches the key id
                    // before the token counts.
                    Token t = VerifyToken(token);   // a response from a fake server must not store a bad token
                    if (t != null && t.Device == device)
                    {
                        Directory.CreateDirectory(Folder);
                        File.WriteAllText(TokenFile, token);
                    }
                    else error = "server";
                }
            }
            catch (HttpRequestException) { error = "network"; }
            catch (TaskCanceledException) { error = "network"; }
            catch (Exception ex) { error = "server"; Plugin.Logger.LogWarning("Licence: activation: " + ex.Message); }
            // A network failure keeps any stored token.
            if (error == "network")
                // a stored token is still valid; without one, say what the user can do
                _problem = File.Exists(TokenFile) ? "" : Loc.T("syralin.com ist nicht erreichbar – die Lizenz wird beim nächsten Start geprüft.", "syralin.com cannot be reached – the licence is checked at the next start.");
            else _problem = error switch
            {
                "revoked" => Loc.T("Dieser Schlüssel wurde gesperrt.", "This key was revoked."),
                "devices" => Loc.T("Der Schlüssel ist schon auf zu vielen PCs aktiv (auf syralin.com unter Konto freigeben).", "The key is active on too many PCs (free one in your account on syralin.com)."),
                "expired" => Loc.T("Die Lizenz ist abgelaufen oder pausiert.", "The licence has ended or is paused."),
                "redeem" => Loc.T("Der Schlüssel war nur bis zu einem Datum einlösbar.", "The key could only be redeemed until a set date."),
                null => "",
                _ => Loc.T("Die Lizenz ließ sich nicht prüfen.", "The licence could not be checked."),
            };
            // Any definite server answer other than success deletes the stored token, so the next
            // Check locks the extras. A network failure keeps the token, which then stays valid
            // until its Exp.
            if (error != null && error != "network")
            {
                try { if (File.Exists(TokenFile)) File.Delete(TokenFile); } catch (Exception) { }
            }
            Plugin.Logger.LogInfo("Licence: online check " + (error ?? "ok"));
            _busy = false;
            // The -1000 start value puts the last check far in the past, so the next read of Paid
            // runs Check at once instead of waiting out the 60 s gate. The new token is then
            // picked up or the lock takes effect.
            _checkedAt = -1000f;
            _version++;
        });
    }

    // ==================== sign in with an account ====================
    //
    // The server hands out a code and a page to open in the browser; the game polls until
    // the page confirms the sign-in, then stores the key and token the server returns.

    private const int LinkMinutes = 10;

    private static Link _link;

    private sealed class Link
    {
        public string Code = "";
        public readonly CancellationTokenSource Cancel = new();
    }

    public static bool SigningIn => _link != null;

    public static void SignIn()
    {
        // Only one sign-in runs at a time, and none while an activation is in flight.
        if (_link != null || _busy) return;
        // Each task keeps its own Link, so a finished or cancelled sign-in clears _link only if it
        // still points to that same Link.
        Link link = _link = new Link();
        _problem = "";
        _version++;
        string device = DeviceId();
        string app = "journeymanskin 1.31.0";
        _ = Task.Run(async () =>
        {
            string error = null, account = "";
            try
            {
                using HttpResponseMessage start = await Http.PostAsJsonAsync(
                    Url + "/v1/link/start", new { device, app }, link.Cancel.Token);
                string url, code, secret;
                using (JsonDocument doc = JsonDocument.Parse(await start.Content.ReadAsStringAsync(link.Cancel.Token)))
                {
                    JsonElement r = doc.RootElement;
                    // An error from the start call surfaces as the generic "server" failure.
                    if (r.TryGetProperty("error", out var e)) throw new InvalidOperationException(e.GetString());
                    code = r.GetProperty("code").GetString() ?? "";
                    secret = r.GetProperty("secret").GetString() ?? "";
                    url = r.GetProperty("url").GetString() ?? "";
                }
                // only open web addresses
                if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("url");
                link.Code = code;
                _version++;
                // open the page through a short-lived handoff on the loopback interface: a
                // browser opens a loopback address at once, a fresh .com
                // domain can make it check for seconds before the page appears
                Open(LocalPage(url, link.Cancel.Token) ?? url);
                Plugin.Logger.LogInfo($"Licence: account sign-in started (code {link.Code}).");
                DateTime until = DateTime.UtcNow.AddMinutes(LinkMinutes);
                int failures = 0;
                // Preset, so running out the 10 minutes without a final status reports "expired".
                error = "expired";
                while (DateTime.UtcNow < until)
                {
                    // The delay comes before the poll, so the first poll runs 2 s after start,
                    // giving about 300 polls in 10 minutes.
                    await Task.Delay(2000, link.Cancel.Token);
                    try
                    {
                        using HttpResponseMessage poll = await Http.PostAsJsonAsync(
                            Url + "/v1/link/poll", new { code, secret }, link.Cancel.Token);
                        using JsonDocument doc = JsonDocument.Parse(await poll.Content.ReadAsStringAsync(link.Cancel.Token));
                        JsonElement r = doc.RootElement;
                        // Any answer resets the count, so only 5 network failures in a row end the
                        // sign-in.
                        failures = 0;
                        string status = r.TryGetProperty("status", out var s) ? s.GetString() ?? "" : "";
                        if (status == "pending") continue;
                        // Any status other than pending or done ends the sign-in, with that status
                        // as the error.
                        if (status != "done") { error = status.Length > 0 ? status : "server"; break; }
                        account = r.TryGetProperty("account", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() ?? "" : "";
                        // A "done" answer can still carry a refusal such as "no-license". The
                        // account is read first so the message can name it.
                        if (r.TryGetProperty("error", out var denied) && denied.ValueKind == JsonValueKind.String)
                        { error = denied.GetString(); break; }
                        error = Store(r.GetProperty("key").GetString() ?? "", r.GetProperty("token").GetString() ?? "", device);
                        break;
                    }
                    catch (HttpRequestException)
                    {
                        // one lost packet must not end a sign-in the person is waiting for
                        if (++failures >= 5) { error = "network"; break; }
                    }
                }
            }
            catch (OperationCanceledException) when (link.Cancel.IsCancellationRequested) { error = "cancelled"; }
            catch (HttpRequestException) { error = "network"; }
            catch (TaskCanceledException) { error = "network"; }
            catch (Exception ex) { error = "server"; Plugin.Logger.LogWarning("Licence: sign-in: " + ex.Message); }
            Plugin.Logger.LogInfo("Licence: account sign-in " + (error ?? "ok") + (account.Length > 0 ? " (" + account + ")" : ""));
            _problem = error switch
            {
                null or "cancelled" => "",
                "no-license" => Loc.T("Dein Konto" + (account.Length > 0 ? " „" + account + "“" : "") + " hat noch keine Vollversion („Journeyman Skin + Sammelkartenheft“) – die gibt es über Patreon (Lizenz holen). Danach noch einmal anmelden.",
                    "Your account" + (account.Length > 0 ? " “" + account + "”" : "") + " has no full version (“Journeyman Skin + Trading Card Album”) yet – it comes through Patreon (Get a licence). Then sign in again."),
                "denied" => Loc.T("Die Anmeldung wurde auf der Website abgelehnt.", "The sign-in was declined on the website."),
                "expired" => Loc.T("Die Anmeldung ist abgelaufen (10 Minuten) – bitte noch einmal.", "The sign-in ran out (10 minutes) – please try again."),
                "network" => Loc.T("syralin.com ist nicht erreichbar – bitte später noch einmal.", "syralin.com cannot be reached – please try again later."),
                "revoked" => Loc.T("Die Lizenz deines Kontos wurde gesperrt.", "Your account's licence was revoked."),
                "devices" => Loc.T("Die Lizenz ist schon auf zu vielen PCs aktiv (auf syralin.com unter Konto freigeben).", "The licence is active on too many PCs (free one in your account on syralin.com)."),
                "redeem" => Loc.T("Der Schlüssel deines Kontos war nur bis zu einem Datum einlösbar.", "Your account's key could only be redeemed until a set date."),
                _ => Loc.T("Die Anmeldung hat nicht geklappt.", "The sign-in did not work."),
            };
            if (_link == link) _link = null;
            _checkedAt = -1000f;
            _version++;
        });
    }

    public static void CancelSignIn()
    {
        Link link = _link;
        if (link == null) return;
        // Cleared before cancelling, so SigningIn turns false at once and the finishing task
        // leaves _link alone.
        _link = null;
        try { link.Cancel.Cancel(); } catch (Exception) { }
        _problem = "";
        _version++;
    }

    private static string Store(string key, string token, string device)
    {
        KeyInfo info = Verify(key, out _);
        // Key and token must both verify, and the token must name this PC and this key's id,
        // before anything is written.
        if (info == null ||
            VerifyToken(token) is not { } tok || tok.Device != device || tok.KeyId != info.Id)
            return "server";
        // Checked after authenticity, so a genuine key for another product maps to "no-license"
        // rather than "server".
        if (info.Product != ProductAlbum && info.Edition != EditionDeveloper) return "no-license";
        Directory.CreateDirectory(Folder);
        // File write failures throw out to SignIn's catch and are reported as "server".
        File.WriteAllText(KeyFile, key);
        File.WriteAllText(TokenFile, token);
        Plugin.Logger.LogInfo($"Licence: key {info.Id} ({info.Holder}, product {info.Product}, edition {info.Edition}) fetched via the account.");
        return null;
    }

    private static void Open(string url)
    {
        if (OpenForTests is not null) OpenForTests(url);   // test: no browser to open
        else try { Platform.OpenUrl(url); }
        catch (Exception ex) { Plugin.Logger.LogWarning("Licence: browser not opened: " + ex.Message); }
    }

    /// <summary>Test hook: receives the URL instead of a browser.</summary>
    internal static Action<string> OpenForTests;

    /// <summary>A loopback HTTP address that serves one page – a redirect to the sign-in
    /// page – and nothing else. Returns null when nothing can listen, and the caller opens
    /// the page directly then.</summary>
    private static string LocalPage(string target, CancellationToken cancel)
    {
        TcpListener listener;
        // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
        try { listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); }
        catch (Exception ex) { Plugin.Logger.LogWarning("Licence: local page not started: " + ex.Message); return null; }
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // JsonSerializer writes the target as an escaped JS string literal, with quotes and
        // HTML-sensitive characters escaped by default. A URL from the server therefore cannot
        // break out of the script.
        string html = "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"referrer\" content=\"origin\">"
            + "<title>Syralin</title></head><body style=\"background:#1f1d1b;color:#ede7da;font-family:sans-serif\">"
            + "<p>syralin.com …</p><script>location.replace(" + JsonSerializer.Serialize(target) + ");</script></body></html>";
        byte[] page = Encoding.UTF8.GetBytes(html);
        byte[] head = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {page.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        _ = Task.Run(async () =>
        {
            using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            try
            {
                // The handoff lives at most 10 minutes, the same as the sign-in, and also stops
                // when the sign-in is cancelled.
                stop.CancelAfter(TimeSpan.FromMinutes(10));
                try
                {
                    int served = 0;
                    while (served < 4)   // the page plus a favicon probe or two
                    {
                        using TcpClient client = await listener.AcceptTcpClientAsync(stop.Token);
                        using NetworkStream stream = client.GetStream();
                        byte[] buffer = new byte[4096];
                        int got = 0;
                        using (CancellationTokenSource read = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                        {
                            // Reads until the blank line that ends the request head, the 4096-byte
                            // buffer is full, the peer closes, or 3 s pass. The request content is
                            // never inspected.
                            read.CancelAfter(3000);
                            while (got < buffer.Length)
                            {
                                int n = await stream.ReadAsync(buffer.AsMemory(got), read.Token);
                                if (n <= 0) break;
                                got += n;
                                if (Encoding.ASCII.GetString(buffer, 0, got).Contains("\r\n\r\n")) break;
                            }
                        }
                        // Every connection gets the same page, whatever path was asked for, and
                        // Connection: close ends it after one reply.
                        await stream.WriteAsync(head, stop.Token);
                        await stream.WriteAsync(page, stop.Token);
                        served++;
                    }
                }
                catch (Exception) { }   // listener stopped on cancel, or a stray connection: fine
                finally { try { listener.Stop(); } catch (Exception) { } }
            }
            finally { stop.Dispose(); }
        });
        return $"http://127.0.0.1:{port}/";
    }

    private static string Read(string file)
    {
        // Whitespace is trimmed; a missing, empty or unreadable file all give null.
        try { string text = File.Exists(file) ? File.ReadAllText(file).Trim() : null; return text is { Length: > 0 } ? text : null; }
        catch (Exception) { return null; }
    }

    /// <summary>Stable per-PC id (SHA-256 of the OS machine id), cached.</summary>
    private static string _device;

    private static string DeviceId()
    {
        if (_device is not null) return _device;
        string id = "";
        id = Platform.MachineId();
        // The machine name is used when the OS gives no machine id.
        if (id.Length == 0) id = Environment.MachineName;
        using SHA256 sha = SHA256.Create();
        // The id is a 64-character lowercase hex SHA-256 and is computed once per run.
        return _device = Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes("SelraTec|" + id))).ToLowerInvariant();
    }

    // ==================== key format (must match the key generator) ====================

    private sealed record KeyInfo(uint Id, byte Product, byte Edition, string Holder, DateTime? Expires);

    private static KeyInfo Verify(string key, out string error)
    {
        error = null;
        if (!key.StartsWith("LFE1-")) { error = "format"; return null; }
        // Verify tests the literal "LFE1-" but slices by KeyPrefix.Length + 1, so the prefix
        // constant and that literal must change together. Hyphens after the prefix are dropped
        // before decoding.
        byte[] raw = FromBase32(key[(KeyPrefix.Length + 1)..].Replace("-", ""));
        // The last 64 bytes are the P-256 signature in fixed r||s form. At least 12 body bytes
        // must precede it, so anything under 76 decoded bytes is a format error.
        if (raw == null || raw.Length < 64 + 12) { error = "format"; return null; }
        byte[] body = raw[..^64], sig = raw[^64..];
        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(KeyPublic), out _);
            if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            { error = "signature"; return null; }
        }
        catch (Exception ex)     // a failing crypto backend is reported as the real error
        { error = "signature (" + ex.GetType().Name + ": " + ex.Message + ")"; return null; }
        int nameOffset = body[0] switch { 1 => 11, 2 => 13, _ => -1 };   // version 2 adds the edition byte
        // The body must end exactly after the name. For a version 2 body with a 3-byte name, that
        // is 13 + 1 + 3 = 17 bytes, and one byte more or less is a format error.
        if (nameOffset < 0 || body.Length <= nameOffset || body.Length != nameOffset + 1 + body[nameOffset]) { error = "format"; return null; }
        // Bytes 5–6 hold the day count and bytes 7–10 the key id, read in machine byte order.
        ushort days = BitConverter.ToUInt16(body, 5);
        uint id = BitConverter.ToUInt32(body, 7);
        byte product = body[1];
        byte edition = body[2];
        string name = Encoding.UTF8.GetString(body, nameOffset + 1, body[nameOffset]);
        // 0xFFFF means the key never expires. Any other value counts whole days from Epoch, so 0
        // is the Epoch day itself.
        DateTime? expires = days == 0xFFFF ? null : Epoch.AddDays(days);
        return new KeyInfo(id, product, edition, name, expires);
    }

    // ==================== the activation token (must match the server) ====================

    private sealed record Token(uint KeyId, string Device, DateTime? End, DateTime Exp);

    private static Token VerifyToken(string token)
    {
        string[] parts = token?.Split('.');
        // A token is exactly "body.signature", both base64url.
        if (parts == null || parts.Length != 2) return null;
        try
        {
            byte[] body = FromBase64Url(parts[0]), sig = FromBase64Url(parts[1]);
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ServerPublic), out _);
            // The signature is checked before the body is parsed; a missing field or unparsable
            // date returns null.
            if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            using var doc = JsonDocument.Parse(body);
            JsonElement r = doc.RootElement;
            return new Token(
                r.GetProperty("kid").GetUInt32(),
                r.GetProperty("dev").GetString() ?? "",
                r.GetProperty("end").ValueKind == JsonValueKind.Null ? null : DateTime.Parse(r.GetProperty("end").GetString(), System.Globalization.CultureInfo.InvariantCulture),
                DateTime.Parse(r.GetProperty("exp").GetString(), System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception) { return null; }
    }

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Base64url omits padding. Restore it to a multiple of 4: length 22 gets 2 '=', length 24
        // gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    private static byte[] FromBase32(string text)
    {
        List<byte> bytes = new();
        int buffer = 0, bits = 0;
        foreach (char raw in text)
        {
            char c = raw == 'I' || raw == 'L' ? '1' : raw == 'O' ? '0' : raw;
            int v = Alphabet.IndexOf(c);
            if (v < 0) return null;
            buffer = (buffer << 5) | v;
            bits += 5;
            // Each character adds 5 bits, and a byte is emitted whenever 8 or more are pending. 8
            // characters make 40 bits, which is 5 bytes; leftover bits under 8 at the end are
            // dropped.
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return bytes.ToArray();
    }
}
