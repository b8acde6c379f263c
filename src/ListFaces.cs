  /*
   * Shows facepack photographs over small portrait slots: every PersonPicture, plus the nearest
   * TemplateContainer of any PersonImage that has no PersonPicture above it. Tick waits for
   * GraphicsIndex, then, for each slot, finds or builds an overlay Image with hidden binding
   * probes. It reads a person id back from those probes and shows the matching face texture. While
   * a face shows, the slot's PersonImage is faded out. RemoveAll takes the overlays and probes
   * away and hands PersonImage opacity back to its styles. The static _logged flag and Chains set
   * only limit logging.
   */
  using System;
  using System.Collections.Generic;
  using System.Text.RegularExpressions;
  using UnityEngine;
  using UnityEngine.UIElements;

  namespace IxveVia;

  /// <summary>
  /// Real photographs in FM's small portrait slots. An image is laid over each PersonPicture, and over
  /// each bare portrait template outside one, showing the facepack photo for the person id bound there.
  /// FM's own picture is hidden while a photograph covers it.
  /// </summary>
  internal static class ListFaces
  {
      /// <summary>
      /// Name of the overlay, so later ticks find it with Tree.ByName instead of building another.
      /// </summary>
      private const string Mark = "jm-lf";
      // only FM's small portrait slots
      private const float MaxSize = 72f;
      // binding paths that resolve the shown person's id
      private static readonly string[] Paths = { "person.UniqueId", "player.UniqueId" };
      /// <summary>
      /// Set after the first tick that shows a face, so the summary is logged once per run.
      /// </summary>
      private static bool _logged;
      /// <summary>
      /// Ancestor chains already logged; a chain is logged only if it is new and the set then holds
      /// fewer than 20, so at most 19 messages appear.
      /// </summary>
      private static readonly HashSet<string> Chains = new HashSet<string>();

      public static void Tick()
      {
          // Until the index is ready, the only work done is asking for it to be built.
          if (!GraphicsIndex.Ready)
          {
              GraphicsIndex.StartBuilding();
              return;
          }

          int shown = 0;
          foreach (var pic in Candidates())
          {
              if (pic == null || pic.panel == null)
              {
                  continue;
              }

              var l = pic.layout;
              // A slot is skipped if it is narrower than 4 px or over 72 px in either direction; a
              // 90×60 slot fails on width.
              if (l.width < 4f || l.width > MaxSize || l.height > MaxSize)
              {
                  continue;
              }

              // our own images are nested inside their container; never measure our own footprint
              if (Own(pic))
              {
                  continue;
              }

              var img = Tree.ByName(pic, Mark)?.TryCast<Image>();
              if (img == null)
              {
                  img = Build(pic);
              }

              if (img == null)
              {
                  continue;
              }

              // The probes are tried in Paths order and the first one with digits wins; non-digits
              // are stripped, so a bound "P-1234" gives "1234".
              string id = "";
              foreach (var path in Paths)
              {
                  var src = Tree.ByName(pic, "jm-lf-id-" + path.Split('.')[0]);
                  id = src == null ? "" : Regex.Replace(Bind.Value(src) ?? "", @"\D", "");
                  if (id.Length > 0)
                  {
                      break;
                  }
              }

              // With no id or no face, tex is null, which hides the overlay and leaves the
              // portrait fully opaque.
              Texture2D tex = id.Length > 0 ? GraphicsIndex.Face(id) : null;

              if (img.image != tex)
              {
                  img.image = tex;
              }

              var want = tex != null ? DisplayStyle.Flex : DisplayStyle.None;
              if (img.style.display.value != want)
              {
                  img.style.display = want;
              }

              // hide FM's own picture while a photograph covers it
              var noIcon = Tree.ByName(pic, "PersonImage");
              if (noIcon != null)
              {
                  float opacity = tex != null ? 0f : 1f;
                  // A keyword other than Undefined (such as the Null that RemoveAll sets) also
                  // forces the write, so an inline value is always applied.
                  if (noIcon.style.opacity.value != opacity || noIcon.style.opacity.keyword != StyleKeyword.Undefined)
                  {
                      noIcon.style.opacity = opacity;
                  }
              }

              var parent = img.hierarchy.parent;
              // The overlay is moved back to the last child so it draws above children added after
              // it was built.
              if (parent != null && parent.IndexOf(img) != parent.childCount - 1)
              {
                  img.BringToFront();
              }

              if (tex != null)
              {
                  shown++;
              }
          }

          if (!_logged && shown > 0)
          {
              _logged = true;
              Plugin.Logger.LogInfo("Facepack pictures in FM's small portraits (lists): " + shown + " set.");
          }
      }

      /// <summary>Remove every image this put up.</summary>
      public static void RemoveAll()
      {
          // Each slot is cleaned in its own try, so a failure on one does not stop the rest.
          foreach (var pic in Candidates())
          {
              if (pic == null)
              {
                  continue;
              }

              try
              {
                  Tree.ByName(pic, Mark)?.RemoveFromHierarchy();
                  foreach (var path in Paths)
                  {
                      Tree.ByName(pic, "jm-lf-id-" + path.Split('.')[0])?.RemoveFromHierarchy();
                  }

                  var icon = Tree.ByName(pic, "PersonImage");
                  if (icon != null)
                  {
                      // The Null keyword drops the inline opacity, so the stylesheet decides it
                      // again.
                      icon.style.opacity = StyleKeyword.Null;
                  }
              }
              catch (Exception) { }
          }
      }

      /// <summary>
      /// True when any ancestor's name starts with "jm", the prefix of the overlay and probe names.
      /// </summary>
      internal static bool Own(VisualElement e)
      {
          for (var p = e.hierarchy.parent; p != null; p = p.hierarchy.parent)
          {
              if ((p.name ?? "").StartsWith("jm", StringComparison.Ordinal))
              {
                  return true;
              }
          }

          return false;
      }

      /// <summary>
      /// The overlay fills the slot, ignores the pointer and starts hidden; Tick shows it once a
      /// face is found.
      /// </summary>
      private static Image Build(VisualElement pic)
      {
          var img = new Image { name = Mark, pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleAndCrop };
          img.style.position = Position.Absolute;
          img.style.right = 0f; img.style.bottom = 0f; img.style.left = 0f; img.style.top = 0f;
          img.style.display = DisplayStyle.None;

          // one bound, invisible probe per path, named so that Tick can read the id back
          var probes = new List<VisualElement>();
          foreach (var path in Paths)
          {
              var src = Bind.Probe(path);
              src.name = "jm-lf-id-" + path.Split('.')[0];
              pic.hierarchy.Add(src);
              probes.Add(src);
          }

          pic.hierarchy.Add(img);
          // Bind.Now runs only after the probes and the image are in the hierarchy.
          foreach (var src in probes)
          {
              Bind.Now(src);
          }

          return img;
      }

      private static List<VisualElement> Candidates()
      {
          var list = Panels.FindAll("PersonPicture");
          var seen = new HashSet<nint>();
          foreach (var c in list)
          {
              if (c != null)
              {
                  seen.Add(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)c).Pointer);
              }
          }

          // portraits that sit outside a PersonPicture are taken by their nearest TemplateContainer
          var icons = Panels.FindAll("PersonImage");
          foreach (var icon in icons)
          {
              if (icon == null || icon.panel == null)
              {
                  continue;
              }

              VisualElement box = null;
              var wrap = (VisualElement)null;
              int hops = 0;
              // The walk climbs at most 10 ancestors. It stops at a PersonPicture, which the first
              // search already found, and notes the nearest TemplateContainer on the way.
              for (var p = icon.hierarchy.parent; p != null && hops < 10; p = p.hierarchy.parent, hops++)
              {
                  if (p.name == "PersonPicture")
                  {
                      box = p;
                      break;
                  }

                  if (wrap == null && Tree.TypeName(p) == "TemplateContainer")
                  {
                      wrap = p;
                  }
              }

              // Keys are native pointers, so a container holding several PersonImage elements is
              // added once and never twice.
              if (box == null && wrap != null && seen.Add(((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)wrap).Pointer))
              {
                  list.Add(wrap);
                  string chain = Chain(icon);
                  if (Chains.Add(chain) && Chains.Count < 20)
                  {
                      Plugin.Logger.LogInfo("Facepack pictures: FM portrait outside PersonPicture – " + chain + " (" + wrap.layout.width.ToString("0") + "×" + wrap.layout.height.ToString("0") + ").");
                  }
              }
          }

          return list;
      }

      /// <summary>
      /// Type name and name of the element and up to five ancestors, innermost first, joined with "
      /// &lt; ".
      /// </summary>
      private static string Chain(VisualElement e)
      {
          var parts = new List<string>();
          for (int i = 0; e != null && i < 6; i++, e = e.hierarchy.parent)
          {
              parts.Add(Tree.TypeName(e) + (string.IsNullOrEmpty(e.name) ? "" : " #" + e.name));
          }

          return string.Join(" < ", parts);
      }
  }
