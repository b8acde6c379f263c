namespace IxveVia;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>Hidden probes bound to the game's training data: the player's mood and morale, the coach's feedback,
/// the training rating, the tactical understanding facets, the happiness reasons, the attribute lists and the
/// scouted pros and cons. Read collects their current values.</summary>
internal static class TrainingLive
{
  public const string Name = "jm-tb-live";

  // Candidate paths for each value, tried in order; the first with a readable value wins. Feedback prefers the
  // good-performance remark and falls back to the poor-performance one.
  private static readonly string[] MoodPaths = ["person.HappinessTraining.Description", "person.HappinessTraining", "person.PlayerTraining.HappinessTraining", "person.HappinessTraining.Name", "person.PlayerTraining.HappinessString", "player.HappinessTraining"];
  private static readonly string[] OverallPaths = ["person.MoraleString", "player.MoraleString", "person.HappinessString"];
  private static readonly string[] GoodPaths = ["person.ClubCoachReport.TrainingFeedbackForGoodPerformance", "person.PlayerTraining.TrainingFeedbackForGoodPerformance", "person.TrainingFeedbackForGoodPerformance", "player.TrainingFeedbackForGoodPerformance"];
  private static readonly string[] PoorPaths = ["person.ClubCoachReport.TrainingFeedbackForPoorPerformance", "person.PlayerTraining.TrainingFeedbackForPoorPerformance", "person.TrainingFeedbackForPoorPerformance", "player.TrainingFeedbackForPoorPerformance"];
  private static readonly string[] RatingPaths = ["person.PlayerTraining.TrainingRating"];
  // Only the tactic owner differs per path; each facet is read from the owner's part.
  private static readonly string[] TacticOwners = ["person.Team.TacticalEffectivenessForPlayerColumn", "person.Club.MainTeam.TacticalEffectivenessForPlayerColumn", "person.TacticalEffectiveness", "human.team.TacticalEffectivenessForPlayer", "person.TacticalEffectivenessForPlayer"];
  private static readonly (string Part, string Title)[] TacticParts = [("OverallEffectiveness", "Overall Effectiveness"), ("TacticalUnderstanding.OverallEffectiveness", "Tactical Understanding"), ("PlayerAbility.OverallEffectiveness", "Player Ability"), ("PlayerBuyIn.OverallEffectiveness", "Player Buy-In"), ("NextMatchInformation.OverallEffectiveness", "Next Match Info")];

  // Happiness rows: a positive or negative bullet per reason.
  private static readonly string[] HappyProps = ["Name", "Description", "Reason.Name", "ProConsLongString"];
  private static readonly BindList.Feed Positives = new() { ListPath = "player.HappinessPositives", Prefix = "jmhp", Props = HappyProps };
  private static readonly BindList.Feed Negatives = new() { ListPath = "player.HappinessNegatives", Prefix = "jmhn", Props = HappyProps };

  // The scouted report: a series of pros next to a series of cons.
  private static readonly BindList.Feed Pros = new() { ListPath = "player.ClubCoachReport.ScoutedProConsList.ProsList", Prefix = "jmcp", Props = ["ProConsLongString", "Reason.Name"] };

  // Attribute history from the progress report, and the attribute lists: one per category, with its section and tab.
  private static readonly BindList.Feed History = new() { ListPath = "player.PlayerTraining.ProgressReport.AttributesTechnical", Prefix = "jmah", Props = ["Name", "AttributeTypeInfo.Name", "AttributeType.Name", "Value", "CurrentValue", "Change", "GraphPointY", "Values", "Points", "GraphData"] };
  internal static readonly (string List, int Section, string Tab, string Title, bool Gk)[] AttrLists =
  [
    ("Technical", 0, "TECHNIK", "TECHNICAL", false), ("Goalkeeping", 0, "TORWART", "GOALKEEPING", true),
    ("Mental", 1, "MENTAL", "MENTAL", false),
    ("Physical", 2, "PHYSIS", "PHYSICAL", false), ("SetPieces", 2, "STANDARDS", "SET PIECES", false), ("TechnicalGoalkeeping", 2, "TECHNIK", "TECHNICAL", true),
  ];
  /// <summary>
  /// AttrFeeds is built in the same order as AttrLists, so an index into one is valid for the
  /// other. The prefix is "jmat" plus the lowercased list name, for example "jmattechnical".
  /// </summary>
  private static readonly BindList.Feed[] AttrFeeds = [.. AttrLists.Select(a => new BindList.Feed { ListPath = "player.Attributes" + a.List, Prefix = "jmat" + a.List.ToLowerInvariant(), Props = ["AttributeTypeInfo.Name", "AttributeValues.PropertyValue", "PropertyValue", "DisplayValue"] })];

  private static readonly BindList.Feed Cons = new() { ListPath = "player.ClubCoachReport.ScoutedProConsList.ConsList", Prefix = "jmcc", Props = ["ProConsLongString", "Reason.Name"] };

  // Keys of messages already logged, so each is written once.
  private static readonly HashSet<string> Logged = [];

  public static IEnumerable<string> TacticPaths(string part)
  {
    // Each owner yields its MaxValue path before its bare part, so the max value wins over the
    // plain facet for the same owner.
    return TacticOwners.SelectMany(o => (IEnumerable<string>)
    [
      $"{o}.{part}.MaxValue",
      $"{o}.{part}",
    ]);
  }

  public static IEnumerable<string> AllTacticPaths() => TacticParts.SelectMany(p => TacticPaths(p.Part));

  /// <summary>The five tactic understanding facets. Null when none could be read.</summary>
  public static PageMemory.Understanding? Tactics(Func<string, string?> value)
  {
    var u = new PageMemory.Understanding();
    // At most one facet per part, and only parts with a readable level appear, so the result can
    // hold fewer than five facets.
    foreach (var (part, title) in TacticParts)
      foreach (var path in TacticPaths(part))
      {
        int lvl = Level(value(path) ?? "");
        if (lvl < 0) continue;
        u.Facets.Add(new PageMemory.Facet { Title = title, Level = lvl });
        break; // the first readable candidate wins
      }
    return u.Facets.Count > 0 ? u : null;
  }

  private static IEnumerable<string> AllPaths()
  {
    return MoodPaths
      .Concat(OverallPaths)
      .Concat(GoodPaths)
      .Concat(PoorPaths)
      .Concat(RatingPaths)
      .Concat(AllTacticPaths());
  }

  public static VisualElement Build()
  {
    var host = new VisualElement
    {
      name = Name,
      pickingMode = PickingMode.Ignore,
    };
    // The host takes no space and is never shown, and picking is ignored so it cannot catch input.
    // The probes only need to exist in the tree to stay bound.
    host.style.position = Position.Absolute;
    host.style.width = 0;
    host.style.height = 0;
    host.style.overflow = Overflow.Hidden;
    host.style.visibility = Visibility.Hidden;

    foreach (string path in AllPaths())
      host.Add(Bind.Probe(path));

    var lists = BindList.Build(false, "person", "player");
    foreach (var f in new[] { Positives, Negatives, Pros, Cons, History }.Concat(AttrFeeds))
      lists.Add(Bind.Probe(f.ListPath));
    // Availability of the progress report.
    lists.Add(Bind.Probe("player.PlayerTraining.ProgressReport.Available"));
    host.Add(lists);

    return host;
  }

  private static string Value(VisualElement board, string path)
  {
    // Paths match case-insensitively.
    var probe = Tree.Find(board, x => string.Equals(Bind.PathOf(x), path, StringComparison.OrdinalIgnoreCase));
    string? text = Bind.Plain(Bind.Value(probe))?.Trim();
    if (string.IsNullOrEmpty(text) || text == "-") return ""; // blank or a dash
    // Values beginning with a type namespace are treated as unread so the next candidate is tried.
    if (text.StartsWith("SI.", StringComparison.Ordinal) || text.StartsWith("Il2Cpp", StringComparison.Ordinal) || text.StartsWith("System.", StringComparison.Ordinal))
      return ""; // unresolved binding leaking a type name
    return text;
  }

  private static string First(VisualElement board, IEnumerable<string> paths)
  {
    foreach (string path in paths)
    {
      string v = Value(board, path);
      if (v.Length > 0) return v;
    }
    return "";
  }

  /// <summary>Reads a tactic level on a 0..10 scale: percentages and values above 10 are divided by ten, fractional
  /// ratios up to 1 are multiplied by ten. -1 when no number is found.</summary>
  internal static int Level(string text)
  {
    // Worked values: "73%" gives 7.3, so 7; "250" gives 25, clamped to 10; "0.6" gives 6; "1.0"
    // gives 10; a plain "1" stays 1. Only the first number in the text is read.
    var m = Regex.Match(text ?? "", @"\d+(?:[.,]\d+)?");
    if (!m.Success || !double.TryParse(m.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v)) return -1;
    // text cannot be null here: a null input was matched as "", which fails the match and returns
    // -1 above.
    if (text!.Contains('%') || v > 10) v /= 10.0;
    else if (v <= 1.0 && (m.Value.Contains('.') || m.Value.Contains(','))) v *= 10.0; // a 0..1 ratio only when it has decimals
    return (int)Math.Round(Math.Clamp(v, 0, 10));
  }

  private static string Text(Dictionary<string, string> d)
  {
    foreach (string p in new[] { "ProConsLongString", "Name", "Reason.Name", "Description" })
      if (d.TryGetValue(p, out string? v))
      {
        string? t = Bind.Plain(v)?.Trim();
        // One-character values and type names are skipped so the next property is tried.
        if (t is { Length: > 1 } && !t.StartsWith("SI.", StringComparison.Ordinal)) return t;
      }
    return "";
  }

  private static string _who = "";
  private static float _whoAt;

  public static Data Read(VisualElement? board, string who)
  {
    var data = new Data();
    // Without a board or the probe host, an empty Data is returned.
    var box = board == null ? null : Tree.ByName(board, Name);
    if (box == null) return data;

    data.Mood = First(box, MoodPaths);
    data.Overall = First(box, OverallPaths);
    string good = First(box, GoodPaths);
    string poor = First(box, PoorPaths);
    // An empty good remark falls back to the poor one; both empty leaves Feedback as "".
    data.Feedback = good.Length > 0 ? good : poor;
    data.Rating = First(box, RatingPaths);
    data.Tactics = Tactics(p => Value(box, p));

    try
    {
      foreach ((BindList.Feed feed, char sign) in new[] { (Positives, '+'), (Negatives, '-') })
      {
        BindList.Pump(box, feed, who);
        foreach (var d in BindList.Values(box, feed) ?? [])
        {
          string t = Text(d);
          // The '+' or '-' sign marks which happiness list the reason came from.
          if (t.Length > 1) data.Happy.Add(sign + t);
        }
      }
      for (int i = 0; i < AttrFeeds.Length; i++)
      {
        BindList.Pump(box, AttrFeeds[i], who);
        foreach (var d in BindList.Values(box, AttrFeeds[i]) ?? [])
        {
          string name = Bind.Plain(d.TryGetValue("AttributeTypeInfo.Name", out var v0) ? v0 : "")?.Trim() ?? "";
          // The first readable value wins; rows without a name or a value are skipped.
          string val = "";
          foreach (string k in new[] { "AttributeValues.PropertyValue", "PropertyValue", "DisplayValue" })
            if (d.TryGetValue(k, out var v) && Bind.Plain(v)?.Trim() is { Length: > 0 } t && !t.StartsWith("SI.", StringComparison.Ordinal)) { val = t; break; }
          // A name must be longer than one character. Rows with no readable value are dropped.
          if (name.Length > 1 && val.Length > 0) data.Attributes.Add((i, name, val));
        }
      }
      // The history list is pumped; its values are not used.
      BindList.Pump(box, History, who);
      _ = BindList.Values(box, History);
      foreach ((BindList.Feed feed, bool pro) in new[] { (Pros, true), (Cons, false) })
      {
        BindList.Pump(box, feed, who);
        foreach (var d in BindList.Values(box, feed) ?? [])
        {
          string t = Text(d);
          // Report entries need more than three characters.
          if (t.Length > 3) data.Report.Add(new PageMemory.ProCon { Pro = pro, Text = t });
        }
      }
    }
    catch (Exception e)
    {
      // The message text is the key, so each distinct error is logged once for the whole session.
      if (Logged.Add("err" + e.Message)) Plugin.Logger.LogWarning("Training board lists: " + e.Message);
    }

    // A change of who restarts the 3-second wait.
    if ((who ?? "") != _who) { _who = who ?? ""; _whoAt = Time.unscaledTime; }
    // The binding dump is written once per who, and only after that who has held for more than 3
    // seconds. It is skipped once Logged holds 300 keys. Unscaled time keeps the wait running
    // while the game's time scale is changed.
    if (Time.unscaledTime - _whoAt > 3f && Logged.Count < 300 && Logged.Add("who" + who))
    {
      var seen = AllPaths().Select(p => (p, Value(box, p))).Where(x => x.Item2.Length > 0).Select(x => x.p + "=" + x.Item2);
      Plugin.Logger.LogInfo($"Training board bindings ({who}): {string.Join(", ", seen)}; lists {data.Happy.Count} happiness, {data.Report.Count} report.");
    }

    return data;
  }

  internal sealed class Data
  {
    public PageMemory.Understanding? Tactics;
    public string Mood = "";
    public string Overall = "";
    public string Feedback = "";
    public string Rating = "";
    public List<string> Happy = new();
    public List<PageMemory.ProCon> Report = new();
    /// <summary>
    /// Each entry is (index into AttrLists, attribute name, value text).
    /// </summary>
    public List<(int, string, string)> Attributes = new();
  }
}

internal static class LabelExtensions
{
  public static void SetText(this Label l, string text)
  {
    // The text is assigned only when it differs, so an unchanged value causes no update.
    if (l != null && l.text != text) l.text = text;
  }
}
