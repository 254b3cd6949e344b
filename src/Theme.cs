/*
 * Shared palette and fonts used by the panels. Each value is created once and reused across every
 * paint. Callers therefore must not dispose the Font instances, since the same objects are reused
 * by every paint.
 */
using System.Drawing;

namespace JalreLor;

internal static class Theme
{
    public static readonly Color Bg = Color.FromArgb(16, 20, 26);
    public static readonly Color Panel = Color.FromArgb(24, 30, 38);
    public static readonly Color Panel2 = Color.FromArgb(31, 39, 49);
    public static readonly Color Border = Color.FromArgb(55, 68, 82);
    public static readonly Color Text = Color.FromArgb(226, 234, 242);
    public static readonly Color Muted = Color.FromArgb(137, 151, 165);
    public static readonly Color Accent = Color.FromArgb(0, 196, 235);
    public static readonly Color Green = Color.FromArgb(55, 205, 135);
    public static readonly Color Amber = Color.FromArgb(245, 176, 65);
    public static readonly Color Red = Color.FromArgb(245, 92, 92);
    /// <summary>
    /// Each paint method uses these three fonts directly and measures text with them, so changing a
    /// size moves the label and footer layout.
    /// </summary>
    public static readonly Font UiFont = new("Microsoft YaHei UI", 9F);
    public static readonly Font UiFontSmall = new("Microsoft YaHei UI", 8.5F);
    public static readonly Font UiFontBold = new("Microsoft YaHei UI", 10F, FontStyle.Bold);
}
