  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Linq;
  using UnityEngine;
  using UnityEngine.UIElements;

  namespace IxveVia;

  /// <summary>
  /// Hit tests on the <c>&lt;link=id&gt;</c> runs of a text element through <c>FindIntersectingLink</c>:
  /// the link under a point, the rectangle around it, and a row scan within a per-frame call budget
  /// (<see cref="ScanOf"/>) that records where each link's first letter sits.
  /// </summary>
  internal static class LinkGeo
  {
      /// <summary>-1 = no link, -2 = our data missing.</summary>
      public static int At(TextElement t, Vector2 world, bool flipY = false)
      {
          // -2 means the element or its text handle is not available; -1 comes from
          // FindIntersectingLink when no link is under the point.
          if (t == null || t.panel == null)
          {
              return -2;
          }

          try
          {
              var handle = t.uitkTextHandle;
              if (handle == null)
              {
                  return -2;
              }

              var local = t.WorldToLocal(world);
              var r = t.contentRect;
              float x = local.x - r.xMin;
              float y = local.y - r.yMin;

              // FindIntersectingLink takes a point relative to the content box, not the element's
              // border box; flipY negates y for handles whose vertical axis runs the other way.
              return handle.FindIntersectingLink(new Vector3(x, flipY ? -y : y, 0f), true);
          }
          catch (Exception)
          {
              return -2;
          }
      }

      /// <summary>
      /// Takes content-box coordinates. An exception maps to -2, the same as missing data, so
      /// callers comparing against a link id treat both as a miss.
      /// </summary>
      private static int AtContent(UnityEngine.TextCore.Text.TextHandle h, float x, float y, bool flipY)
      {
          try
          {
              return h.FindIntersectingLink(new Vector3(x, flipY ? -y : y, 0f), true);
          }
          catch (Exception)
          {
              return -2;
          }
      }


      /// <summary>
      /// The rectangle of <paramref name="link"/> around <paramref name="world"/> in world space, found with
      /// <c>FindIntersectingLink</c> (<c>includeHitBox: true</c>) by stepping left and right along the line
      /// from the pointer, then up and down from the middle of that run.
      /// <c>null</c>: nothing under the pointer, no handle yet, or our data unavailable.
      /// </summary>
      public static Rect? LineAround(TextElement t, int link, Vector2 world, bool flipY)
      {
          if (t == null || t.panel == null || link < 0)
          {
              return null;
          }

          try
          {
              var h = t.uitkTextHandle;
              if (h == null)
              {
                  return null;
              }

              var r = t.contentRect;
              var local = t.WorldToLocal(world);
              float x = local.x - r.xMin;
              float y = local.y - r.yMin;
              // The pointer itself must be on the link, or there is no run to measure from.
              if (AtContent(h, x, y, flipY) != link)
              {
                  return null;
              }

              // NaN or a font size below 6 falls back to 14 so the vertical search still gets a
              // sensible reach.
              float fs = t.resolvedStyle.fontSize;
              if (float.IsNaN(fs) || fs < 6f)
              {
                  fs = 14f;
              }

              // row first, then the run along it, then the rows above and below for the character's own height
              float x0 = Edge(h, x, y, -1f, 0f, link, r.width + 4f, flipY);
              float x1 = Edge(h, x, y, 1f, 0f, link, r.width + 4f, flipY);
              float mx = (x0 + x1) / 2f;
              // The midpoint can land in a gap between words of a wrapped link; the pointer's own
              // x is known to hit, so it is used instead.
              if (AtContent(h, mx, y, flipY) != link)
              {
                  mx = x;
              }

              // Vertical search is limited to 2.5 font sizes each way, e.g. 35 px at size 14.
              float yUp = Edge(h, mx, y, 0f, -1f, link, fs * 2.5f, flipY);
              float yDn = Edge(h, mx, y, 0f, 1f, link, fs * 2.5f, flipY);

              var a = t.LocalToWorld(new Vector2(r.xMin + x0, r.yMin + yUp));
              var b = t.LocalToWorld(new Vector2(r.xMin + x1, r.yMin + yDn));
              // Min/max are taken after LocalToWorld because the transform may flip an axis.
              var rect = Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y),
                                         Math.Max(a.x, b.x), Math.Max(a.y, b.y));
              // A run narrower or shorter than 1 px counts as not found.
              return rect.width >= 1f && rect.height >= 1f ? rect : (Rect?)null;
          }
          catch (Exception)
          {
              return null;
          }
      }

      /// <summary>
      /// How far <paramref name="link"/> extends from <paramref name="x"/>,<paramref name="y"/> in one
      /// direction: steps of 2 px that bridge a single gap, then refined in half pixels at the end.</summary>
      private static float Edge(UnityEngine.TextCore.Text.TextHandle h, float x, float y, float dx, float dy, int link,
                                float max, bool flipY)
      {
          // Reach stays 0 if even the first 2 px step misses, so the edge is then the start point
          // itself.
          float reach = 0f;
          for (float d = 2f; d <= max; d += 2f)
          {
              if (AtContent(h, x + (dx * d), y + (dy * d), flipY) == link)
              {
                  reach = d;
                  continue;
              }
              // One missed step is bridged if the step after it hits; two misses in a row end the
              // walk. Example: hits at 2 and 4, miss at 6, hit at 8 gives reach 8, and the loop
              // resumes at 10.
              if (AtContent(h, x + (dx * (d + 2f)), y + (dy * (d + 2f)), flipY) != link)
              {
                  break;
              }

              reach = d + 2f;
              d += 2f;
          }

          // Tests reach + 0.5, + 1.0 and + 1.5; the last one that hits wins.
          for (float d = reach + 0.5f; d < reach + 2f; d += 0.5f)
          {
              if (AtContent(h, x + (dx * d), y + (dy * d), flipY) == link)
              {
                  reach = d;
              }
          }

          // Returns a coordinate, not a distance; dx of 0 means a vertical walk.
          return dx == 0f ? y + (dy * reach) : x + (dx * reach);
      }


      // --- one link, one letter at a time ---------------------------------------------------------

      private static readonly Dictionary<string, Scan> Scans = new Dictionary<string, Scan>();
      private static int _frame = -1;
      private static int _perFrame = 400;     // calls per frame; recalibrated from what a call costs
      private static int _budget;

      /// <summary>
      /// Smoothed microseconds per hit-test call, measured with a stopwatch around a scan pass;
      /// <c>-1</c> until a run of at least 50 calls has produced one.</summary>
      public static double MicrosPerCall => _usPerCall;
      private static double _usPerCall = -1.0;

      /// <summary>
      /// One scan per (element, flip), restarted when the text, size or font size changes. Rows are
      /// scanned across the content box within the frame's call budget, and the first letter of each
      /// link found is recorded. <c>null</c> until the text has laid out.
      /// </summary>
      /// <param name="want">Links to find before stopping; 0 to scan every row.</param>
      public static Scan ScanOf(TextElement t, bool flipY, int want)
      {
          if (t == null || t.panel == null)
          {
              return null;
          }

          string text;
          Rect cr;
          float fs;
          try
          {
              text = t.text ?? "";
              cr = t.contentRect;
              fs = t.resolvedStyle.fontSize;
          }
          catch (Exception)
          {
              return null;
          }

          if (float.IsNaN(cr.width) || cr.width < 4f || cr.height < 4f)
          {
              return null;
          }

          if (float.IsNaN(fs) || fs < 6f)
          {
              fs = 14f;
          }

          // Keyed by the native object pointer plus flip, so each flip direction has its own scan;
          // Forget builds the same strings.
          string vk = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)t).Pointer + (flipY ? ":f" : ":n");
          // A change in text, rounded size or font size to a tenth gives a new key and restarts
          // the scan from row 0.
          string key = text.GetHashCode() + ":" + Mathf.RoundToInt(cr.width) + "x" + Mathf.RoundToInt(cr.height)
              + ":" + Mathf.RoundToInt(fs * 10f);
          float now = Time.unscaledTime;
          if (!Scans.TryGetValue(vk, out var s) || s.Key != key)
          {
              s = new Scan
              {
                  Key = key,
                  Flip = flipY,
                  Since = now,
                  Step = Math.Max(3f, fs * 0.45f),
                  Want = want,
              };
              // Example: height 100 at font size 14 gives a step of 6.3 and 16 rows.
              s.Rows = Math.Max(1, (int)Math.Ceiling(cr.height / s.Step));
              Scans[vk] = s;
              // Past 120 entries everything is dropped except the scan just made.
              if (Scans.Count > 120)      // a map that never empties is a leak
              {
                  Scans.Clear();
                  Scans[vk] = s;
              }
          }

          if (s.Done || now - s.Since < 0.1f)
          {
              return s;     // finished, or too new to scan yet
          }

          // The budget is static, so all elements scanned in one frame share it.
          if (Time.frameCount != _frame)
          {
              _frame = Time.frameCount;
              _budget = _perFrame;    // a new frame restarts the count
          }

          UnityEngine.TextCore.Text.TextHandle h;
          try
          {
              h = t.uitkTextHandle;
          }
          catch (Exception)
          {
              return s;
          }

          if (h == null)
          {
              return s;
          }

          if (s.Started == 0f)
          {
              s.Started = now;
          }

          // one call every 2 px across a row
          int step = Math.Max(1, (int)Math.Ceiling(cr.width / 2f));
          // Only when the budget is still untouched this frame; otherwise a row wider than the
          // whole budget would never be scanned.
          if (_budget < step && _budget == _perFrame)
          {
              _budget = step;     // a row is never split
          }

          var sw = Stopwatch.StartNew();
          int n0 = s.Calls;
          // Whole rows only. Letter spends from the same budget, so it can go below zero and end
          // the frame's scanning early.
          while (!s.Done && _budget >= step)
          {
              // Each row is sampled through its middle.
              float y = (s.Row + 0.5f) * s.Step;
              int prev = -1;
              for (int c = 0; c < step; c++)
              {
                  float x = (c * 2f) + 0.5f;
                  int id = AtContent(h, x, y, flipY);
                  s.Calls++;
                  _budget--;
                  // prev skips the rest of a run already seen on this row; First keeps only the
                  // earliest hit, from the top row and leftmost column.
                  if (id >= 0 && id != prev && !s.First.ContainsKey(id))
                  {
                      s.First[id] = Letter(h, x, y, id, fs, cr, flipY, s);
                  }

                  prev = id;
              }

              s.Row++;
              // Want of 0 never stops early, so every row is scanned.
              if (s.Row >= s.Rows || (s.Want > 0 && s.First.Count >= s.Want))
              {
                  s.Done = true;
              }
          }

          // calibrate the per-frame budget from the measured cost per call
          int made = s.Calls - n0;
          // Fewer than 50 calls are not measured; timer noise would dominate.
          if (made >= 50)
          {
              // The time includes Letter's calls and loop overhead, spread over all calls counted.
              double us = sw.Elapsed.TotalMilliseconds * 1000.0 / made;
              _usPerCall = _usPerCall < 0 ? us : (_usPerCall * 0.7) + (us * 0.3);
              // Aims at about 2500 µs of calls per frame, clamped to 150–4000 calls; at 5 µs per
              // call that is 500.
              _perFrame = (int)Math.Max(150, Math.Min(4000, 2500 / Math.Max(0.05, _usPerCall)));
          }

          return s;
      }

      /// <summary>
      /// The box of the letter found at <paramref name="x"/>,<paramref name="y"/>: the left edge is moved
      /// back in half pixels while the link still answers, then a column just right of it is followed up
      /// and down, at most two font sizes each way, while it stays in <paramref name="link"/>.
      /// </summary>
      private static Rect Letter(UnityEngine.TextCore.Text.TextHandle h, float x, float y, int link, float fs, Rect cr,
                                 bool flipY, Scan s)
      {
          float xs = x;
          // k grows, so the last hit is the furthest left, up to 2 px back.
          for (float k = 0.5f; k <= 2f; k += 0.5f)
          {
              s.Calls++;
              _budget--;
              if (AtContent(h, x - k, y, flipY) == link)
              {
                  xs = x - k;
              }
          }

          // The column is moved right by min(3, 0.2 × font size) so it runs through the letter's
          // body rather than its left edge.
          float x0 = xs + Math.Min(3f, fs * 0.2f);      // off the left stroke of the round letters
          float top = y;
          float bot = y;
          // Stops at the first miss, at most two font sizes away.
          for (float k = 1f; k <= fs * 2f; k++)
          {
              s.Calls++;
              _budget--;
              if (AtContent(h, x0, y - k, flipY) != link)
              {
                  break;
              }

              top = y - k;
          }

          for (float k = 1f; k <= fs * 2f; k++)
          {
              s.Calls++;
              _budget--;
              if (AtContent(h, x0, y + k, flipY) != link)
              {
                  break;
              }

              bot = y + k;
          }

          // Content-local coordinates, not world. Width is a fixed 0.4 × font size; height counts
          // both end pixels.
          return new Rect(cr.xMin + xs, cr.yMin + top, Math.Max(1f, fs * 0.4f), Math.Max(1f, bot - top + 1f));
      }

      public static void Forget(TextElement t)
      {
          if (t == null)
          {
              return;
          }

          // Same key format as ScanOf builds from the pointer.
          string ptr = ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)t).Pointer.ToString();
          Scans.Remove(ptr + ":n");
          Scans.Remove(ptr + ":f");
      }

      public static void Clear()
      {
          Scans.Clear();
      }

      /// <summary>How many <c>&lt;link</c> tags the text holds.</summary>
      public static int LinkTags(string text)
      {
          if (string.IsNullOrEmpty(text))
          {
              return 0;
          }

          int count = 0;
          // The search resumes after the five matched characters; closing "</link" tags do not
          // match.
          for (int i = text.IndexOf("<link", StringComparison.OrdinalIgnoreCase);
               i >= 0;
               i = text.IndexOf("<link", i + 5, StringComparison.OrdinalIgnoreCase))
          {
              count++;
          }

          return count;
      }

      /// <summary>The height <paramref name="text"/> takes at the element's content width; -1 if unknown.</summary>
      public static float Height(TextElement t, string text)
      {
          try
          {
              var r = t.contentRect;
              // A narrow or NaN width means the element has not laid out yet.
              if (float.IsNaN(r.width) || r.width < 4f)
              {
                  return -1f;
              }

              // Width is held exactly; height is left free, so y is the wrapped height.
              return t.MeasureTextSize(text ?? "", r.width, VisualElement.MeasureMode.Exactly, 0f,
                                       VisualElement.MeasureMode.Undefined).y;
          }
          catch (Exception)
          {
              return -1f;
          }
      }

      /// <summary>
      /// Key is the text/size signature, Since is when the scan was made, Started is the first
      /// frame it actually ran, and Want is the target link count.
      /// </summary>
      internal sealed class Scan
      {
          public string Key;
          public bool Flip;
          public bool Done;
          public float Since;
          public float Step;
          public float Started;
          public int Row;
          public int Rows;
          public int Calls;
          public int Want;
          public readonly Dictionary<int, Rect> First = new Dictionary<int, Rect>();
      }
  }
