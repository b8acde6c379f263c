// Stand-in for the maker's web services: the licence API (/v1/activate, /v1/link/start, /v1/link/poll,
// /v1/card/seal) and the files its sites serve (skin-feed.json, the update info IxveViaSkin.json), on
// 127.0.0.1. It knows no key, account or token, so every licence question is refused in the shape the
// plug-in reads as a refusal; a GET is answered with the file at that path under the folder it is given.
// The plug-in is pointed at it by SELRATEC_LICENSE_URL, SELRATEC_FEED_URL and SELRATEC_UPDATE_URL.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Web;

public sealed class Site
{
    HttpListener _http;
    string _folder;
    readonly ConcurrentDictionary<string, string> _links = new();   // sign-in code -> secret
    public string Url { get; private set; }

    // Port 0 takes a free one. Returns the address to put in the SELRATEC_* variables.
    public string Start(int port, string folder)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0) { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
        Url = $"http://127.0.0.1:{port}";
        _http = new HttpListener();
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext c;
                try { c = await _http.GetContextAsync(); } catch (Exception) { return; }
                try { Answer(c); } catch (Exception e) { Console.WriteLine($"Web: {c.Request.Url?.AbsolutePath} failed: {e.Message}"); c.Response.Abort(); }
            }
        });
        return Url;
    }

    public void Stop() { try { _http?.Stop(); _http?.Close(); } catch (Exception) { } }

    void Answer(HttpListenerContext c)
    {
        var path = c.Request.Url.AbsolutePath;
        JsonElement body = default;
        if (c.Request.HttpMethod == "POST")
            try { body = JsonDocument.Parse(new StreamReader(c.Request.InputStream).ReadToEnd()).RootElement; } catch (JsonException) { }
        string S(string n) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : "";
        switch (c.Request.HttpMethod + " " + path)
        {
            // No key is known here: an activation or a seal is refused with the reason in "error".
            case "POST /v1/activate": Send(c, 403, new { error = S("key").Length == 0 ? "format" : "unknown-key" }); break;
            case "POST /v1/card/seal": Send(c, 403, new { error = S("token").Length == 0 ? "format" : "unknown-token" }); break;
            // A sign-in gets its code and page; the page declines it, and the poll says so.
            case "POST /v1/link/start":
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
                var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                _links[code] = secret;
                Send(c, 200, new { code, secret, url = $"{Url}/link?code={code}" });
                break;
            case "POST /v1/link/poll":
                Send(c, 200, new { status = _links.TryGetValue(S("code"), out var s) && s == S("secret") ? "denied" : "expired" });
                break;
            case "GET /link":
                Send(c, 200, "<!doctype html><p>Sign-in declined: no account signs in here.</p>", "text/html; charset=utf-8");
                break;
            default:
                var file = Path.GetFullPath(Path.Combine(_folder, path.TrimStart('/')));
                if (c.Request.HttpMethod == "GET" && file.StartsWith(_folder + Path.DirectorySeparatorChar) && File.Exists(file)) Send(c, 200, File.ReadAllText(file), "application/json; charset=utf-8");
                else Send(c, 404, new { error = "not-found" });
                break;
        }
    }

    static void Send(HttpListenerContext c, int status, object answer, string type = "application/json")
    {
        var text = answer as string ?? JsonSerializer.Serialize(answer);
        var bytes = Encoding.UTF8.GetBytes(text);
        c.Response.StatusCode = status;
        c.Response.ContentType = type;
        c.Response.ContentLength64 = bytes.Length;
        c.Response.OutputStream.Write(bytes);
        c.Response.Close();
        Console.WriteLine($"Web: {c.Request.HttpMethod} {c.Request.Url.AbsolutePath} -> {status} {(text.Length < 120 ? text.TrimEnd() : bytes.Length + " bytes")}");
    }
}

public static class Program
{
    // Web FOLDER [PORT]: serves until the process is ended.
    public static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Web FOLDER [PORT]"); return 2; }
        var url = new Site().Start(args.Length > 1 ? int.Parse(args[1]) : 8765, args[0]);
        Console.WriteLine($"Web stand-in on {url} (files from {Path.GetFullPath(args[0])}); set SELRATEC_LICENSE_URL, SELRATEC_FEED_URL and SELRATEC_UPDATE_URL to it.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
