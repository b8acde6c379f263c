using System;
using System.Collections;
using BepInEx.Unity.IL2CPP.Utils.Collections;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace IxveVia;

/// <summary>
/// Freezes the mail screen while its pages turn.
///
/// The turns are heard where FM sends them, on "PortalMessagesFlipView": FM's own FlipView of pages,
/// through its OnPageChange event. When a message is opened, a still of the screen is captured at the
/// end of the frame into a render texture kept for the session.
/// </summary>
internal static partial class MailFreeze
{
    /// <summary>
    /// MaxHold, Fade and Every are in seconds, like every other time in this class, which is read
    /// from Time.unscaledTime.
    /// </summary>
    private const float MaxHold = 0.45f;
    private const float Fade = 0.1f;
    private const float Every = 1f;

    /// <summary>Whether the mail screen is frozen at all.</summary>
    public static bool Enabled = true;

    private static RenderTexture _shot;
    private static bool _queued;
    private static bool _broken;
    private static IntPtr _shotRoot;
    private static Rect _shotRect;
    private static float _nextShot;
    private static VisualElement _cover;
    private static float _coverSince;
    private static float _fadeSince;
    private static IntPtr _coverFrom;
    private static int _stable;
    private static int _logs;
    private static float _rootSeen;
    private static IntPtr _hookedTool;
    /// <summary>
    /// Starting at -99 keeps the first "seconds since" reading at about 99 or more. Armed therefore
    /// stays false until input is recorded.
    /// </summary>
    private static float _shotAt = -99f;
    private static float _inputAt = -99f;
    /// <summary>
    /// Time.frameCount is never -1, so before the first turn no asked frame can match these.
    /// </summary>
    private static int _turnedFrame = -1;
    private static int _openingFrame = -1;
    private static int _lastCount = -1;
    private static float _lastH = -1f;
    /// <summary>
    /// This is keyed by the native pointer, so each view is hooked at most once.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<IntPtr> Hooked = new();
    /// <summary>
    /// Nothing is ever removed, so this holds one delegate per hooked view for the session.
    /// </summary>
    private static readonly System.Collections.Generic.List<Delegate> Kept = new();

    /// <summary>Input came in recently – for matching the first real change to the click that asked for it.</summary>
    public static bool Armed => Enabled && Time.unscaledTime - _inputAt < 1.5f;

    /// <summary>Is a still over the screen right now.</summary>
    public static bool Covering => _cover != null;

    /// <summary>Is the pointer on the mail panel right now – read from the mouse position.</summary>
    private static bool MouseOver(VisualElement view)
    {
        if (!MouseInput.Position(out Vector2 mouse)) return false;
        var tree = view.panel?.visualTree;
        // A zero screen size would divide by zero in the conversion below.
        if (tree == null || Screen.width <= 0 || Screen.height <= 0) return false;
        // the window's panel is sized in layout pixels while the mouse is in device pixels: put the
        // mouse into the panel's space before asking
        var panel = new Vector2(mouse.x * tree.layout.width / Screen.width,
                                (Screen.height - mouse.y) * tree.layout.height / Screen.height);
        // Example: a 1920×1080 screen with a 1280×720 panel and the mouse at (960, 270) gives
        // (640, 540). Y is flipped because the mouse counts from the bottom and the panel counts
        // from the top.
        return view.worldBound.Contains(panel);
    }

    /// <summary>The capture belongs to a screen that is to be destroyed: forget it.</summary>
    public static void Forget() => _shotRoot = IntPtr.Zero;

    /// <summary>
    /// Keyboard.current is null when there is no keyboard. Any failure of the Input System counts
    /// as no key.
    /// </summary>
    private static bool AnyKey()
    {
        try
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            return keyboard != null && keyboard.anyKey.wasPressedThisFrame;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Listens to FM's page turns on the mail screen's FlipView, once per view.
    /// </summary>
    private static void Hook(VisualElement tool)
    {
        if (tool == null) return;
        VisualElement view = Tree.ByName(tool, "PortalMessagesFlipView");
        // The view is marked before the cast, so a view that fails is not tried again and is
        // logged once.
        if (view == null || Hooked.Contains(view.Pointer)) return;
        Hooked.Add(view.Pointer);
        try
        {
            var fliz = view.TryCast<SI.UI.FlipView>();
            if (fliz == null) { Plugin.Logger.LogInfo("Mail picture: #PortalMessagesFlipView is no FlipView – page turns found by looking."); return; }
            Action<int, SI.UI.FlipView.Page, SI.UI.FlipView.PageChangeKind> deleg = OnPageChange;
            Kept.Add(deleg); // don't let the delegate be collected while it is wired
            fliz.OnPageChange += DelegateSupport.ConvertDelegate<Il2CppSystem.Action<int, SI.UI.FlipView.Page, SI.UI.FlipView.PageChangeKind>>(deleg);
            // _logs is one counter shared by all messages in this class. Hook messages stop after
            // 20, the others after 40.
            if (_logs++ < 20) Plugin.Logger.LogInfo("Mail picture: listening to FM's page turns.");
        }
        catch (Exception e) { Plugin.Logger.LogWarning($"Mail picture: FM's page turns not heard ({e.Message})."); }
    }

    /// <summary>
    /// A turn changed the pages. Navigating remembers the frame and, when the message's stands are
    /// finished and nothing covers the screen, shoots a still; the other kind of turn remembers its
    /// frame and shows the still over the mail's root.
    /// </summary>
    private static void OnPageChange(int index, SI.UI.FlipView.Page page, SI.UI.FlipView.PageChangeKind kind)
    {
        try
        {
            int now = Time.frameCount;
            if (_logs++ < 40) Plugin.Logger.LogInfo($"Mail picture: FM page {index} {kind} (frame {now}).");
            if (kind == SI.UI.FlipView.PageChangeKind.navigate)
            {
                _openingFrame = now;
                var root = MessagePaper.Root;
                // The still is not shot while a cover is up, since it would capture the cover
                // itself.
                if (root != null && MessagePaper.StandsFinished && _cover == null) Shoot(root);
            }
            else if (kind == SI.UI.FlipView.PageChangeKind.arc)
            {
                // A shot asked in this same frame sees this value at the end of the frame and is
                // dropped (see AtEndOfFrame).
                _turnedFrame = now;
                var root = MessagePaper.Root;
                if (root != null) Show(root);
            }
        }
        catch (Exception e) { if (_logs++ < 40) Plugin.Logger.LogWarning($"Mail picture: {e.Message}"); }
    }

    /// <summary>
    /// Asks for a still of the screen at the end of this frame.
    /// </summary>
    private static void Shoot(VisualElement root)
    {
        // _queued allows only one pending end-of-frame step at a time.
        if (root == null || _queued || Ticker.Instance == null) return;
        _nextShot = Time.unscaledTime + 1f;
        _queued = true;
        // The pointer, bounds and frame are taken now, so the capture belongs to the layout seen
        // when it was asked for.
        IntPtr pointer = root.Pointer;
        Rect rect = root.worldBound;
        int now = Time.frameCount;
        // WrapToIl2Cpp lets a managed iterator run as a coroutine on the IL2CPP MonoBehaviour.
        try { Ticker.Instance.StartCoroutine(AtEndOfFrame(pointer, rect, now).WrapToIl2Cpp()); }
        catch (Exception e) { _queued = false; _broken = true; Plugin.Logger.LogWarning($"Mail picture: no end-of-frame step ({e.Message}) – mails build as before."); }
    }

    /// <summary>
    /// Waits out the rest of this frame and then copies the screen into a render texture kept for the
    /// session. Nothing is taken if the page turned in the asked frame or a still already covers the
    /// screen; a failure only marks the freeze as broken.
    /// </summary>
    private static IEnumerator AtEndOfFrame(IntPtr root, Rect rect, int asked)
    {
        // The capture must run after the frame is fully drawn.
        yield return new WaitForEndOfFrame();
        // This is cleared first, so every early exit below still allows the next shot.
        _queued = false;
        // A NaN or narrow width means the root has no usable layout yet.
        if (_turnedFrame == asked || _cover != null || float.IsNaN(rect.width) || rect.width < 100) yield break;
        try
        {
            int w = Screen.width, h = Screen.height;
            // The texture is made again only when the screen size changes.
            if (_shot == null || _shot.width != w || _shot.height != h)
            {
                if (_shot != null) Graveyard.Bury(_shot); // one picture is enough; no Release() while it may be drawn
                _shot = Make(w, h, "jm-mail-still");
                Plugin.Logger.LogInfo($"Mail picture: {w}×{h}, {(SystemInfo.graphicsUVStartsAtTop ? "turned upright by the element" : "as captured")} ({SystemInfo.graphicsDeviceType}), kept for the session.");
            }
            // the capture copies whatever is the active RenderTexture: put it back
            RenderTexture previous = RenderTexture.active;
            try { ScreenCapture.CaptureScreenshotIntoRenderTexture(_shot); }
            finally { RenderTexture.active = previous; }
            // These are only set once the capture has succeeded.
            _shotRoot = root;
            _shotRect = rect;
            _shotAt = Time.unscaledTime;
        }
        catch (Exception e) { _broken = true; Plugin.Logger.LogWarning($"Mail picture: screen not captured ({e.Message}) – mails build as before."); }
    }

    /// <summary>
    /// Lays the still over the mail's root, if it shows this very screen and a click asked for the turn:
    /// the whole screen's picture, shifted so the root's part of it sits on the root.
    /// </summary>
    private static void Show(VisualElement root)
    {
        if (!Armed || _broken || _shot == null || _cover != null || _shotRoot != root.Pointer) return;
        var panel = root.panel?.visualTree;
        Rect now = root.worldBound;
        // A root that moved or changed size since the shot would show the wrong picture.
        if (panel == null || float.IsNaN(now.width) || Mathf.Abs(now.x - _shotRect.x) > 1f || Mathf.Abs(now.y - _shotRect.y) > 1f
            || Mathf.Abs(now.width - _shotRect.width) > 1f) return;
        _cover = new VisualElement { name = "jm-mail-still", pickingMode = PickingMode.Ignore };
        _cover.style.position = Position.Absolute;
        _cover.style.left = 0;
        _cover.style.top = 0;
        _cover.style.width = now.width;
        _cover.style.height = now.height;
        _cover.style.overflow = Overflow.Hidden;
        var still = new VisualElement { pickingMode = PickingMode.Ignore };
        still.style.position = Position.Absolute;
        still.style.left = panel.worldBound.x - now.x;
        still.style.top = panel.worldBound.y - now.y;
        still.style.width = panel.worldBound.width;
        still.style.height = panel.worldBound.height;
        still.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(_shot));
        // Where the graphics turn captures upside down, the element turns the picture upright.
        if (SystemInfo.graphicsUVStartsAtTop) still.style.scale = new Scale(new Vector2(1f, -1f));
        _cover.Add(still);
        root.Add(_cover);
        _coverSince = Time.unscaledTime;
        _coverFrom = root.Pointer;
        _fadeSince = 0f;
        _stable = 0;
        if (_logs++ < 40) Plugin.Logger.LogInfo($"Mail picture: still over the mail ({Time.unscaledTime - _shotAt:0.0} s old) while FM turns the page.");
    }

    /// <summary>
    /// Every frame while a mail is open: hooks FM's page turns, notes input on the mail, shoots a still of
    /// the settled mail now and then, and lets a still go – held until the new page stands still or
    /// MaxHold has passed, then faded out over Fade.
    /// </summary>
    public static void Frame(VisualElement tool, VisualElement root)
    {
        if (!Enabled || root == null) return;
        if (tool != null && tool.Pointer != _hookedTool)
        {
            _hookedTool = tool.Pointer;
            Hook(tool);
        }
        float now = Time.unscaledTime;
        if (AnyKey() || MouseInput.LeftPressed() && MouseOver(root)) _inputAt = now;
        // The page counts as standing still once its size and number of children hold for 3 frames.
        float h = root.layout.height;
        int count = root.hierarchy.childCount;
        _stable = Mathf.Abs(h - _lastH) < 0.5f && count == _lastCount ? _stable + 1 : 0;
        _lastH = h;
        _lastCount = count;
        if (_cover != null)
        {
            if (_cover.panel == null || _coverFrom != root.Pointer) { Remove(); return; }
            bool settled = _stable >= 3 && MessagePaper.StandsFinished && now - _coverSince > 0.05f;
            if (_fadeSince == 0f && (settled || now - _coverSince > MaxHold)) _fadeSince = now;
            if (_fadeSince > 0f)
            {
                float a = 1f - (now - _fadeSince) / Fade;
                if (a <= 0f) Remove();
                else _cover.style.opacity = a;
            }
            return;
        }
        // A fresh still of the settled mail, at most every Every seconds.
        if (!_broken && now >= _nextShot && now - _shotAt >= Every && _stable >= 3 && MessagePaper.StandsFinished) Shoot(root);
    }

    private static RenderTexture Make(int w, int h, string name)
    {
        // DontUnloadUnusedAsset keeps the texture through Resources.UnloadUnusedAssets on scene
        // changes.
        var rt = new RenderTexture(w, h, 0, RenderTextureFormat.Default, RenderTextureReadWrite.Default) { name = name, hideFlags = HideFlags.DontUnloadUnusedAsset };
        rt.Create();
        return rt;
    }

    /// <summary>The still is taken down again.</summary>
    private static void Remove()
    {
        // The element may already be gone from its tree, and _cover is cleared either way.
        try { _cover?.RemoveFromHierarchy(); } catch (Exception) { }
        _cover = null;
    }

    /// <summary>The menu changed scene, or the message is gone from the screen: drop the still and the capture.</summary>
    public static void Leave()
    {
        Remove();
        // The render texture itself is kept for reuse. Only the link to the screen is dropped.
        _shotRoot = IntPtr.Zero;
    }
}
