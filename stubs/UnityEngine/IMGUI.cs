// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUISkin, GUIStyle, Event) and the assets
// it draws with (Font, Texture2D). Nothing is drawn: each Repaint pass records the labels, buttons
// and text fields it showed (see EngineLoop), and input comes from the host through EngineLoop.
using System;

namespace UnityEngine
{
    public enum EventType { MouseUp, KeyDown, Repaint, Used }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }

    public enum TextClipping { Overflow, Clip }

    public enum TextureFormat { RGBA32 }

    public sealed class Event
    {
        internal Event(EventType type, KeyCode keyCode) { this.type = type; this.keyCode = keyCode; }

        /// <summary>
        /// The event of the OnGUI pass in progress; null outside OnGUI.
        /// </summary>
        public static Event current { get; internal set; }

        public EventType type { get; private set; }
        public KeyCode keyCode { get; }

        public void Use() { type = EventType.Used; }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D white;
        private readonly Color[] pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            this.mipChain = mipChain;
            pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public bool mipChain { get; }
        public bool isReadable { get; private set; } = true;

        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int y = 0; y < 4; y++) for (int x = 0; x < 4; x++) white.SetPixel(x, y, Color.white);
                    white.Apply(false, true);
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (!isReadable) throw new InvalidOperationException("Texture is not readable.");
            if (x < 0 || y < 0 || x >= width || y >= height) throw new ArgumentOutOfRangeException(nameof(x));
            pixels[y * width + x] = color;
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Unity uploads the pixels to the GPU and, with makeNoLongerReadable, frees the CPU
            // copy. Here only the readable flag changes, and updateMipmaps has no effect.
            if (makeNoLongerReadable) isReadable = false;
        }
    }

    public sealed class Font : Object
    {
        private Font(string[] fontNames, int fontSize) { this.fontNames = fontNames; this.fontSize = fontSize; }

        public string[] fontNames { get; }
        public int fontSize { get; }

        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size)
            => new Font((string[])fontnames.Clone(), size) { name = fontnames.Length > 0 ? fontnames[0] : "" };
    }

    public sealed class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; wordWrap = other.wordWrap; clipping = other.clipping;
            alignment = other.alignment;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
        }

        private static GUIStyleState Copy(GUIStyleState state)
            => new GUIStyleState { background = state.background, textColor = state.textColor };

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public TextAnchor alignment { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public Font font { get; set; }
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle textField { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        private static string nextControlName = "";

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.Scale(new Vector3(1, 1, 1));
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        /// <summary>
        /// GUI.skin has a setter in Unity. Here it is get-only, so callers must change the styles
        /// of this one skin instead of assigning another.
        /// </summary>
        public static GUISkin skin { get; } = new GUISkin();

        // Called by EngineLoop before each behaviour's OnGUI.
        internal static void BeginPass()
        {
            matrix = Matrix4x4.Scale(new Vector3(1, 1, 1));
            color = Color.white;
            enabled = true;
            depth = 0;
            nextControlName = "";
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            nextControlName = "";
            EngineLoop.Show(ShownKind.Label, text, "");
        }

        /// <summary>
        /// True in the pass that carries the host's click on an enabled button with this text.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            nextControlName = "";
            EngineLoop.Show(ShownKind.Button, text, "");
            return enabled && EngineLoop.TakeClick(text);
        }

        public static string TextField(Rect position, string text, GUIStyle style) => TextField(position, text, -1, style);

        /// <summary>
        /// Returns the text the host typed into this named field, cut to maxLength; else the text
        /// given.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            string controlName = nextControlName;
            nextControlName = "";
            string typed = enabled ? EngineLoop.TakeTyped(controlName) : null;
            if (typed != null) text = maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            EngineLoop.Show(ShownKind.TextField, text, controlName);
            return text;
        }

        public static void SetNextControlName(string name) { nextControlName = name ?? ""; }

        public static string GetNameOfFocusedControl() => EngineLoop.FocusedControl;

        /// <summary>
        /// Unity draws the texture. This stub draws nothing and, unlike labels and buttons, does
        /// not record it with EngineLoop.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }

        /// <summary>
        /// Unity offsets and clips the controls inside a group to its rectangle; here a group
        /// changes nothing.
        /// </summary>
        public static void BeginGroup(Rect position) { }

        public static void EndGroup() { }

        /// <summary>
        /// Unity returns the position the user has scrolled to. This stub always returns the one
        /// passed in, so nothing scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;

        public static void EndScrollView() { }
    }
}
