using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

// The texts the start screen shows come from syralin.com, so a change there
// shows up here without a new version of the plugin: every item carries
// its own web address and can be opened on the spot. Two parts: the rotating
// texts under the logo, and the links at the bottom. If the site is not
// reachable, the last version seen is used, or the texts the plugin brings
// along - each text in the player's language, else in English.
internal static class Feed
{
	internal sealed class Item
	{
		public string Tag = "",
			Title = "",
			Text = "",
			Button = "",
			Url = "",
			Colour = "",
			Icon = "",
			Image = "",
			Badge = "";
	}

	// test override (env var), like the licence server's
	private static string Remote => (Environment.GetEnvironmentVariable("SELRATEC_FEED_URL") is { Length: > 0 } u
		? u.TrimEnd('/') : "https://syralin.com") + "/skin-feed.json";
	private static List<Item> _rotate, _links;

	public static List<Item> Rotate
	{
		get
		{
			Load();
			return _rotate;
		}
	}

	public static List<Item> Links
	{
		get
		{
			Load();
			return _links;
		}
	}
	private static string Cache =>
		Path.Combine(BepInEx.Paths.BepInExRootPath, "IxveVia", "skin-feed.json");
	private static string Bundled => Path.Combine(
		Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".", "data", "start-feed.json");
	private static bool _started;

	public static void Start()
	{
		// Runs at most once per session, however often it is called.
		if (_started)
			return;
		_started = true;
		// Fetched texts reach the lists only if Load has not run yet. Otherwise the cache file
		// serves the next start.
		Task.Run(async () =>
		{
			try
			{
				using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
				var json = await http.GetStringAsync(Remote);
				// The cache is written only when the feed parses and holds at least one item, so a
				// broken or empty download never replaces the last good copy.
				if (Parse(json, out var rotate, out var links) && rotate.Count + links.Count > 0)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(Cache)!);
					File.WriteAllText(Cache, json);
					Plugin.Logger.LogInfo(
						$"Start screen: texts loaded from syralin.com ({rotate.Count} rotating, {links.Count} lines).");
				}
			}
			catch (Exception e)
			{
				Plugin.Logger.LogInfo(
					$"Start screen: texts from syralin.com not reachable ({e.Message}) – own/remembered texts.");
			}
		});
	}

	private static void Load()
	{
		// Runs once. Even when every source fails, the empty lists set below stop any later retry.
		if (_rotate != null)
			return;
		// The cache comes before the bundled file. A file that is missing, unreadable or yields no
		// items at all falls through to the next.
		foreach (var file in new[] { Cache, Bundled })
			try
			{
				if (!File.Exists(file))
					continue;
				if (Parse(File.ReadAllText(file), out var rotate, out var links) && rotate.Count + links.Count > 0)
				{
					_rotate = rotate;
					_links = links;
					return;
				}
			}
			catch (Exception) { }                                               // try the next source
		_rotate = new List<Item>();
		_links = new List<Item>();
	}

	private static bool Parse(string json, out List<Item> rotate, out List<Item> links)
	{
		rotate = new List<Item>();
		links = new List<Item>();
		try
		{
			using var doc = JsonDocument.Parse(json);
			var lang = Plugin.German ? "_de" : "_en";
			Item Read(JsonElement o)
			{
				string S(string n)
				{
					// Lookup order is the player's language, then English, then the bare name. For
					// German "title" this tries "title_de", "title_en", "title".
					if (o.TryGetProperty(n + lang, out var s) && s.ValueKind == JsonValueKind.String)
						return s.GetString() ?? "";
					if (o.TryGetProperty(n + "_en", out s) && s.ValueKind == JsonValueKind.String)
						return s.GetString() ?? "";
					return o.TryGetProperty(n, out s) && s.ValueKind == JsonValueKind.String ? s.GetString() ?? "" : "";
				}
				return new Item
				{
					Tag = S("tag"), Title = S("title"), Text = S("text"), Button = S("button"), Url = S("url"),
					Colour = S("colour"), Icon = S("icon"), Image = S("image"), Badge = S("badge"),
				};
			}
			// A missing key gives an empty list. A key that is not an array throws, and the whole
			// feed is rejected.
			if (doc.RootElement.TryGetProperty("rotate", out var ro))
				foreach (var o in ro.EnumerateArray())
					rotate.Add(Read(o));
			if (doc.RootElement.TryGetProperty("links", out var li))
				foreach (var o in li.EnumerateArray())
					links.Add(Read(o));
			// Only our own website is opened - a feed saying otherwise is not used.
			rotate.RemoveAll(i =>
				i.Url.Length > 0 && !i.Url.StartsWith("https://syralin.com", StringComparison.OrdinalIgnoreCase));
			// Unlike rotating texts, a link with an empty address is dropped, since a bottom line
			// only serves to open it.
			links.RemoveAll(i => !i.Url.StartsWith("https://syralin.com", StringComparison.OrdinalIgnoreCase));
			return true;
		}
		catch (Exception) { return false; }
	}
}

// Pieces of the start screen: a flat UI element, a label, buttons, icons,
// colours and the licence box. Kept apart from the window, so a later
// reskinning can change the parts without touching the screen.
internal static class Mk
{
	public static VisualElement El(string cls, string cls2 = null)
	{
		// Built elements ignore the mouse by default.
		var e = new VisualElement { pickingMode = PickingMode.Ignore };
		if (cls != null)
			e.AddToClassList(cls);
		if (cls2 != null)
			e.AddToClassList(cls2);
		return e;
	}

	public static Label Lbl(string text, string cls)
	{
		var l = new Label(text ?? "") { pickingMode = PickingMode.Ignore };
		l.AddToClassList(cls);
		return l;
	}

	private static readonly HashSet<string> Products = new(StringComparer.OrdinalIgnoreCase)
	{
		"journeybook", "editor", "album", "database", "syralin",
	};

	public static VisualElement Button(string text, bool gold, Action click)
	{
		var b = El("jm-start-btn", gold ? "jm-start-btn--gold" : null);
		b.Add(Lbl(text, "jm-start-btn__text"));
		Hover.OnClick(b, click);
		return b;
	}

	// The site names an icon: our own products get the artworks the plugin
	// carries, anything else a label on a swatch in the colour it names.
	public static VisualElement Icon(string icon, string colour, Color fallback, string cls)
	{
		// The match ignores case, and the class uses lower case, so "Album" gives
		// "jm-product-icon--album". A null icon skips this and becomes an empty label.
		if (Products.Contains(icon ?? ""))
		{
			var p = El(cls, "jm-product-icon");
			p.AddToClassList("jm-product-icon--" + icon.ToLowerInvariant());
			return p;
		}
		var lbl = Lbl(icon, cls);
		lbl.style.backgroundColor = Colour(colour, fallback);
		return lbl;
	}

	public static VisualElement Logo(string cls) => El(cls, "jm-product-icon--syralin");

	/// <summary>
	/// Null, empty or unparsable colours all give the fallback.
	/// </summary>
	public static Color Colour(string hex, Color fallback) =>
		string.IsNullOrEmpty(hex) || !ColorUtility.TryParseHtmlString(hex, out var c) ? fallback : c;

	// The site's links open in the browser.
	public static void Open(string url)
	{
		try
		{
			Application.OpenURL(url);
			Plugin.Logger.LogInfo($"Start screen: opened in the browser – {url}");
		}
		catch (Exception ex) { Plugin.Logger.LogWarning($"Browser: {ex.Message}"); }
	}

	// Inside a clickable element nothing of the children may catch the mouse.
	public static void NoPicking(VisualElement e)
	{
		e.pickingMode = PickingMode.Ignore;
		// Walks the hierarchy rather than the content children, so every child of e is covered.
		for (var i = 0; i < e.hierarchy.childCount; i++)
			NoPicking(e.hierarchy[i]);
	}

	// The licence box of the start screen: a title, the points the full
	// version unlocks (a plus before each), two buttons and a status line.
	// Hidden when the licence is there.
	public static VisualElement LicenseBox(string cls)
	{
		var box = El("jm-lic", cls);
		var title = El("jm-lic__title");
		title.Add(Lbl(Loc.T("Vollversion ", "Unlock the "), "jm-lic__t1"));
		title.Add(Lbl(Loc.T("freischalten", "full version"), "jm-lic__t2"));
		box.Add(title);
		foreach (var (de, en) in new[]
				 {
					 ("Karteneditor: Stile, Hintergründe, Foils", "Card editor: styles, backgrounds, foils"),
					 ("Eigene Kartenregeln und Symbole", "Own card rules and symbols"),
					 ("Karten fürs Sammelkartenheft exportieren", "Export cards for the Trading Card Album"),
				 })
		{
			var row = El("jm-lic__point");
			row.Add(Lbl("+", "jm-lic__plus"));
			row.Add(Lbl(Loc.T(de, en), "jm-lic__text"));
			box.Add(row);
		}
		var buttons = El("jm-lic__buttons");
		buttons.Add(Button(Loc.T("Mit Patreon freischalten", "Unlock with Patreon"), gold: true,
			() => Open("https://syralin.com/access")));
		buttons.Add(Button(Loc.T("Mit Konto anmelden", "Sign in with account"), false, () =>
		{
			// A failing sign-in is only logged and does not escape the click handler.
			try { CardLicense.SignIn(); }
			catch (Exception e) { Plugin.Logger.LogWarning($"Sign-in: {e.Message}"); }
		}));
		box.Add(buttons);
		var status = Lbl("", "jm-lic__status");
		// UpdateLicense finds the status line by this name, so the two must stay the same.
		status.name = "jm-lic-status";
		box.Add(status);
		return box;
	}

	public static void UpdateLicense(VisualElement box)
	{
		if (box == null)
			return;
		var paid = CardLicense.Paid;
		// Once paid, the whole box is hidden and the status line is left as it was.
		box.style.display = paid ? DisplayStyle.None : DisplayStyle.Flex;
		if (paid)
			return;
		var label = Tree.ByName(box, "jm-lic-status")?.TryCast<Label>();
		if (label == null)
			return;
		// The status may say where the sign-in stands - a line underneath
		// the buttons, empty otherwise so it takes up no space. It is set
		// only when it changes: the screen repaints often, and setting the
		// same text again is needless.
		var text = CardLicense.SigningIn ? CardLicense.Status() : "";
		if (label.text != text)
			label.text = text;
		label.style.display = text.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
	}
}
