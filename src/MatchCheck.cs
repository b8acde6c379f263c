using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Logs, once per game scene and camera state, what the machine is going to draw: whether FM's
/// MainCamera is on, which Canvases and UI panels there are, and which 3D renderers are active.
/// </summary>
internal static class MatchCheck
{
    /// <summary>
    /// Keys are the scene name plus the camera state. They are never cleared, so each pair is
    /// logged once per session.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> Done = new();
    private static string _pending;
    private static float _at;
    /// <summary>
    /// Starting at -1 means the first reading is stored without a "now ON/off" line.
    /// </summary>
    private static int _camOn = -1; // unknown
    private static float _camAt;

    /// <summary>Is FM's own MainCamera active right now? Looked up by its name, not through Camera.main.</summary>
    public static bool CameraOn => _camOn == 1;

    public static void Tick(string scene)
    {
        if (scene == null) { _pending = null; _camOn = -1; return; } // between scenes: the next one is its own question
        BootVideo.Sweep();
        // Watch the camera while the scene is there: FM's game camera can wake up long after the check fired.
        if (Time.unscaledTime >= _camAt) { _camAt = Time.unscaledTime + 0.5f; int on = MainCameraOn() ? 1 : 0; if (on != _camOn) { if (_camOn >= 0) Plugin.Logger.LogInfo($"Picture check: FM's MainCamera now {(on == 1 ? "ON" : "off")} ({scene})."); _camOn = on; } }
        // The camera is part of the question: each scene is checked once without and once with the 3D camera.
        string never = scene + (_camOn == 1 ? " with 3D camera" : " without 3D camera");
        // Only one check waits at a time, 5 s after it is queued so the scene can settle. Example:
        // a scene seen at t=10 is written at t≥15. If the camera comes on at t=20, the check "with
        // 3D camera" is written at t≥25.
        if (_pending == null && Done.Add(never)) { _pending = never; _at = Time.unscaledTime + 5f; }
        if (_pending == null || Time.unscaledTime < _at) return;
        string q = _pending;
        // This is cleared before writing, so a throw in Write does not repeat it every tick.
        _pending = null;
        Write(q);
    }

    private static bool MainCameraOn()
    {
        // FindObjectsOfTypeAll also returns inactive objects and assets not in a scene.
        var all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Camera>());
        foreach (var o in all)
        {
            Camera c = o.TryCast<Camera>();
            // The first object named MainCamera decides, even if another one is active.
            if (c != null && c.name == "MainCamera") return c.isActiveAndEnabled;
        }
        return false;
    }

    private static void Write(string scene)
    {
        ClubColours.LogCameras();
        // Which Canvases there are, at what sort order and what covers the screen.
        try { Plugin.Logger.LogInfo($"Picture check {scene} – canvases: {Canvases()}"); }
        catch (Exception e) { Plugin.Logger.LogWarning($"Picture check canvases: {e.Message}"); }
        try { Plugin.Logger.LogInfo($"Picture check {scene} – panels: {PanelSettingsList()}"); }
        catch (Exception e) { Plugin.Logger.LogWarning($"Picture check panels: {e.Message}"); }
        // Which 3D renderers are active and seen by a camera, and what Camera.main is.
        try { Plugin.Logger.LogInfo($"Picture check {scene} – 3D: {Renderers()}"); }
        catch (Exception e) { Plugin.Logger.LogWarning($"Picture check 3D: {e.Message}"); }
    }

    /// <summary>
    /// Every root Canvas: whether it is on, its render mode and sort order, and up to three opaque
    /// graphics that cover most of the screen.
    /// </summary>
    private static string Canvases()
    {
        var sb = new System.Text.StringBuilder();
        var canvases = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Canvas>());
        int live = 0;
        float w = Screen.width, h = Screen.height;
        foreach (var o in canvases)
        {
            Canvas c = o.TryCast<Canvas>();
            if (c == null || !c.isRootCanvas) continue;
            live++;
            var go = c.gameObject;
            sb.Append($" | {go.name} {(go.activeInHierarchy && c.enabled ? "ON" : "off")} {c.renderMode} order {c.sortingOrder}");
            // Canvases that are off are listed, but their graphics are not scanned.
            if (!go.activeInHierarchy || !c.enabled) continue;
            int covering = 0;
            foreach (var g in c.GetComponentsInChildren<Graphic>(false))
            {
                if (g == null || !g.enabled || g.color.a < 0.5f) continue;
                var r = g.rectTransform.rect; var s = g.rectTransform.lossyScale;
                // "Covers" means at least 80% of the screen in both directions. On 1920×1080 that
                // is at least 1536 wide and 864 high.
                if (Mathf.Abs(r.width * s.x) < w * 0.8f || Mathf.Abs(r.height * s.y) < h * 0.8f) continue;
                // All covering graphics are counted, but only the first three are named.
                if (covering++ < 3) sb.Append($" [covers: {g.gameObject.name} {g.GetIl2CppType().Name} #{ColorUtility.ToHtmlStringRGBA(g.color)}]");
            }
            if (covering > 3) sb.Append($" [+{covering - 3} more]");
        }
        return $"{live.ToString()} Canvas{sb}";
    }

    private static string PanelSettingsList()
    {
        var sb = new System.Text.StringBuilder();
        var all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<PanelSettings>());
        foreach (var o in all)
        {
            PanelSettings ps = o.TryCast<PanelSettings>();
            if (ps == null) continue;
            RenderTexture rt = ps.targetTexture;
            // A null targetTexture means the panel draws to the screen.
            sb.Append($" | {ps.name} order {ps.sortingOrder}, target {(rt == null ? "screen" : rt.name + " " + rt.width + "x" + rt.height)}");
            // the colour the panel clears with, if it clears at all
            if (ps.clearColor) sb.Append($", CLEARS with #{ColorUtility.ToHtmlStringRGBA(ps.colorClearValue)}");
        }
        // The count includes every object returned, even ones the cast skipped.
        return $"{all.Length} Panels{sb}";
    }

    private static string Renderers()
    {
        var all = Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Renderer>());
        int on = 0, visible = 0;
        var names = new System.Collections.Generic.List<string>();
        foreach (var o in all)
        {
            Renderer r = o.TryCast<Renderer>();
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            on++;
            // isVisible means some camera drew the renderer. Only the first eight names are
            // listed.
            if (r.isVisible) { visible++; if (names.Count < 8) names.Add(r.gameObject.name); }
        }
        // Camera.main is the camera tagged MainCamera
        Camera main = Camera.main;
        return $"{all.Length} renderers, active {on}, seen by a camera {visible} ({string.Join(", ", names)}); " +
               (main == null ? "no Camera.main" : $"Camera.main {main.name} {(main.isActiveAndEnabled ? "on" : "OFF")}, pixel rect {main.pixelRect.width}x{main.pixelRect.height}, display {main.targetDisplay}");
    }
}
