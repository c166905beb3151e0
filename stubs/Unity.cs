// Stand-in for the game's API: the few UnityEngine types the mod calls. Nothing is drawn on a screen.
namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color grey  => new Color(.5f, .5f, .5f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Formats as lowercase rgba with at most two decimals and no spaces, unlike Unity, which
        /// prints RGBA with three fixed decimals.
        /// </summary>
        public override string ToString() => $"rgba({r:0.##},{g:0.##},{b:0.##},{a:0.##})";
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public static class GUI
    {
        public static Color color = Color.white;
    }
}
