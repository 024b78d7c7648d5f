// Stand-in for Unity's UnityEngine (immediate-mode GUI): a plain replacement so the mod can run off the game; not Unity's code.
// Box, Label, Button and DrawTexture record what is drawn this frame with its screen rectangle (through GUI.matrix);
// Button answers the host's pending click. Styles are plain data.
using System.Collections.Generic;

namespace UnityEngine;

public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

public static class GUI
{
    public sealed record DrawnItem(string Kind, string Text, Rect ScreenRect, bool Enabled);
    static readonly List<DrawnItem> drawn = new();
    static GUISkin defaultSkin;

    public static IReadOnlyList<DrawnItem> Drawn => drawn;
    public static Vector2? PendingClick { get; set; }
    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static bool enabled { get; set; } = true;
    public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
    public static int depth { get; set; }
    public static GUISkin skin => defaultSkin ??= new GUISkin();

    static Rect Record(string kind, string text, Rect r)
    {
        var m = matrix;
        Vector3 a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0)), b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0)),
            c = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0)), d = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
        float x0 = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x)), x1 = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
        float y0 = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y)), y1 = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
        var screen = new Rect(x0, y0, x1 - x0, y1 - y0);
        drawn.Add(new DrawnItem(kind, text ?? "", screen, enabled));
        return screen;
    }

    /// <summary>
    /// The style argument is ignored and nothing is shown on screen; each call only adds a record
    /// with its transformed rectangle, whereas Unity renders with the given style or the skin's
    /// style.
    /// </summary>
    public static void Box(Rect position, string text, GUIStyle style = null) => Record("Box", text, position);
    public static void Label(Rect position, string text, GUIStyle style = null) => Record("Label", text, position);
    public static void DrawTexture(Rect position, Texture image) => Record("Texture", image?.name, position);
    public static bool Button(Rect position, string text, GUIStyle style = null)
    {
        var screen = Record("Button", text, position);
        // The button reports a click only when the host's pending click falls in its screen
        // rectangle during this OnGUI call, and then consumes it, so an overlapping later button
        // cannot also fire; Unity instead reacts to mouse events across its GUI event passes.
        if (!enabled || PendingClick is not Vector2 click || !screen.Contains(click)) return false;
        PendingClick = null;
        return true;
    }

    internal static void BeginFrame() => drawn.Clear();
    internal static void Reset()
    {
        drawn.Clear(); PendingClick = null; defaultSkin = null;
        color = backgroundColor = Color.white; enabled = true; matrix = Matrix4x4.identity; depth = 0;
    }
}

public sealed class GUISkin
{
    public GUIStyle label { get; } = new() { wordWrap = true };
    public GUIStyle button { get; } = new() { alignment = TextAnchor.MiddleCenter };
}

public sealed class GUIStyle
{
    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
        normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        border = other.border.Copy(); padding = other.padding.Copy();
    }
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public bool wordWrap { get; set; }
    public GUIStyleState normal { get; set; } = new();
    public GUIStyleState hover { get; set; } = new();
    public GUIStyleState active { get; set; } = new();
    public GUIStyleState focused { get; set; } = new();
    public RectOffset border { get; set; } = new();
    public RectOffset padding { get; set; } = new();
}

public sealed class GUIStyleState
{
    public Texture2D background { get; set; }
    public Color textColor { get; set; } = Color.black;
    internal GUIStyleState Copy() => new() { background = background, textColor = textColor };
}

public sealed class RectOffset
{
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    public int left { get; set; }
    public int right { get; set; }
    public int top { get; set; }
    public int bottom { get; set; }
    internal RectOffset Copy() => new(left, right, top, bottom);
}
