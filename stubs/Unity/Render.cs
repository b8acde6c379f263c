// Stand-in for UnityEngine's scene rendering components and drawing enums (Camera, Canvas, Renderer, Font, RenderMode,
// CameraClearFlags, TextAnchor, ScaleMode, FontStyle). Nothing is drawn: they carry their settings, and no renderer is ever seen.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's, nothing here reaches a renderer, so RenderMode and the other enums only
    /// carry a setting.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Font : Object { }

    public sealed class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public int targetDisplay { get; set; }
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public Rect pixelRect => targetTexture != null ? new Rect(0, 0, targetTexture.width, targetTexture.height) : new Rect(0, 0, Screen.width, Screen.height);

        // The first enabled camera whose GameObject is tagged MainCamera.
        public static Camera main
        {
            get
            {
                lock (Live) foreach (var o in Live) if (o is Camera c && c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }
    }

    public sealed class Canvas : Behaviour, RectTransform.Needed
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent) if (t.gameObject.GetComponent<Canvas>() != null) return false;
                return true;
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Fixed false in this stub, unlike Unity, where it turns true once any camera renders the
        /// renderer.
        /// </summary>
        public bool isVisible => false;
    }
}
