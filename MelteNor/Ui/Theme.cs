/*
 * Holds the launcher's shared look: colour constants, pixel-sized fonts and artwork loaded from
 * embedded resources when a Theme is constructed. It also offers static helpers for rounded paths,
 * diamond points, alpha scaling, colour blending and letter-spaced text. One instance owns the
 * images, icon and fonts and releases them all in Dispose, so surfaces must stop painting with it
 * before then. A missing artwork resource leaves the matching property null rather than failing
 * construction. The static helpers need no instance.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Reflection;

namespace MelteNor.Ui;

// The launcher's look: a warm near-black over the artwork, ember orange for the single thing
// that matters on each surface, and gold/cream type.

/// <summary>The launcher's fonts, artwork and colour — built once and read by every surface.</summary>
internal sealed class Theme : IDisposable
{
    /// <summary>
    /// Each embedded resource name is this prefix plus the file name, e.g. the backdrop is looked
    /// up as "MelteNor.Art.backdrop.jpg".
    /// </summary>
    private const string ART_PREFIX = "MelteNor.Art.";
    private const string BACKDROP = "backdrop.jpg";
    private const string BUILDER_BACKDROP = "builder_backdrop.jpg";
    private const string LOGO = "logo.png";
    private const string ICON = "launcher.ico";

    public const string DISPLAY_FONT = "Palatino Linotype";
    public const string BODY_FONT = "Segoe UI";

    /// <summary>
    /// The semibold weight is chosen by family name, since the fonts that use it pass no bold
    /// style.
    /// </summary>
    public const string BODY_STRONG_FONT = "Segoe UI Semibold";

    public static readonly Color TEXT = Color.FromArgb(240, 231, 214);
    public static readonly Color TEXT_DIM = Color.FromArgb(178, 164, 150);
    public static readonly Color TEXT_FAINT = Color.FromArgb(124, 112, 104);
    public static readonly Color GOLD = Color.FromArgb(243, 200, 112);
    public static readonly Color EMBER = Color.FromArgb(232, 98, 52);
    public static readonly Color EMBER_BRIGHT = Color.FromArgb(255, 170, 110);
    public static readonly Color EMBER_DEEP = Color.FromArgb(120, 24, 12);
    /// <summary>
    /// PANEL and the edge colours carry their own alpha, so these surfaces let whatever lies
    /// beneath show through.
    /// </summary>
    public static readonly Color PANEL = Color.FromArgb(206, 14, 9, 12);
    public static readonly Color PANEL_EDGE = Color.FromArgb(96, 230, 96, 60);
    public static readonly Color FIELD = Color.FromArgb(22, 15, 17);
    public static readonly Color FIELD_EDGE = Color.FromArgb(90, 120, 96, 84);
    public static readonly Color ONLINE = Color.FromArgb(127, 213, 138);
    public static readonly Color WARNING = Color.FromArgb(255, 150, 110);

    public Theme()
    {
        Backdrop = LoadImage(BACKDROP);
        BuilderBackdrop = LoadImage(BUILDER_BACKDROP);
        Logo = LoadImage(LOGO);
        // A missing icon resource leaves Icon null, as LoadImage does for the images.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ART_PREFIX + ICON))
            Icon = stream is null ? null : new Icon(stream);

        // Every font is sized in pixels rather than points, matching the pixel layout constants
        // the surfaces use.
        Title = new Font(DISPLAY_FONT, 18, FontStyle.Bold, GraphicsUnit.Pixel);
        Heading = new Font(DISPLAY_FONT, 15, FontStyle.Bold, GraphicsUnit.Pixel);
        Button = new Font(DISPLAY_FONT, 26, FontStyle.Bold, GraphicsUnit.Pixel);
        ButtonSmall = new Font(DISPLAY_FONT, 17, FontStyle.Bold, GraphicsUnit.Pixel);
        Kicker = new Font(BODY_STRONG_FONT, 11, GraphicsUnit.Pixel);
        Small = new Font(BODY_FONT, 12, GraphicsUnit.Pixel);
        Body = new Font(BODY_FONT, 13.5f, GraphicsUnit.Pixel);
        BodyStrong = new Font(BODY_STRONG_FONT, 13.5f, GraphicsUnit.Pixel);
        Status = new Font(BODY_STRONG_FONT, 15, GraphicsUnit.Pixel);
        Glyph = new Font(BODY_FONT, 13, GraphicsUnit.Pixel);
    }

    public Image? Backdrop { get; }
    public Image? BuilderBackdrop { get; }
    public Image? Logo { get; }
    public Icon? Icon { get; }

    public Font Kicker { get; }
    public Font Small { get; }
    public Font Body { get; }
    public Font BodyStrong { get; }
    public Font Status { get; }
    public Font Title { get; }
    public Font Heading { get; }
    public Font Button { get; }
    public Font ButtonSmall { get; }
    public Font Glyph { get; }

    /// <summary>
    /// Disposes every image, the icon and every font; any image or icon that failed to load is null
    /// and is skipped.
    /// </summary>
    public void Dispose()
    {
        Backdrop?.Dispose();
        BuilderBackdrop?.Dispose();
        Logo?.Dispose();
        Icon?.Dispose();
        Kicker.Dispose();
        Small.Dispose();
        Body.Dispose();
        BodyStrong.Dispose();
        Status.Dispose();
        Title.Dispose();
        Heading.Dispose();
        Button.Dispose();
        ButtonSmall.Dispose();
        Glyph.Dispose();
    }

    #region Geometry

    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs, clockwise from the top-left
    /// corner. The diameter is capped by the shorter side, so an 8 px high bar with radius 4
    /// becomes a full pill and any larger radius changes nothing further. A zero or negative
    /// radius, or an empty rectangle, gives a plain rectangle. The caller owns the path and
    /// disposes it.
    /// </summary>
    public static GraphicsPath Rounded(RectangleF bounds, float radius)
    {
        var path = new GraphicsPath();
        var diameter = Math.Min(radius * 2, Math.Min(bounds.Width, bounds.Height));
        if (diameter <= 0) { path.AddRectangle(bounds); return path; }
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>A lozenge, apex up.</summary>
    public static PointF[] Diamond(PointF centre, float radius) =>
    [
        new(centre.X, centre.Y - radius), new(centre.X + radius, centre.Y),
        new(centre.X, centre.Y + radius), new(centre.X - radius, centre.Y),
    ];

    #endregion

    #region Colour

    /// <summary>
    /// Scales the colour's existing alpha rather than setting it: Fade(EMBER, 0.85f) gives alpha
    /// 216 from 255, and a colour already at alpha 70 drops to 59.
    /// </summary>
    public static Color Fade(Color color, float alpha) =>
        Color.FromArgb((int)Math.Clamp(color.A * alpha, 0, 255), color.R, color.G, color.B);

    /// <summary>
    /// Blends all four channels linearly with t clamped to [0, 1], truncating toward zero; black to
    /// white at t = 0.5 gives 127 per channel.
    /// </summary>
    public static Color Mix(Color from, Color to, float t)
    {
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb(
            (int)(from.A + (to.A - from.A) * t),
            (int)(from.R + (to.R - from.R) * t),
            (int)(from.G + (to.G - from.G) * t),
            (int)(from.B + (to.B - from.B) * t));
    }

    #endregion

    #region Type

    /// <summary>Draws <paramref name="text"/> one glyph at a time so its tracking is exact: GDI+
    /// has no letter-spacing of its own.</summary>
    public static float DrawTracked(
        Graphics g, string text, Font font, Color color, float x, float y, float tracking,
        StringAlignment align = StringAlignment.Near)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(text);

        // The total width is measured first so that Center and Far alignment can shift the start
        // position before any glyph is drawn.
        var width = MeasureTracked(g, text, font, tracking);
        x = align switch
        {
            StringAlignment.Center => x - width / 2,
            StringAlignment.Far => x - width,
            _ => x,
        };

        using (var brush = new SolidBrush(color))
        {
            foreach (var ch in text)
            {
                var glyph = ch.ToString();
                g.DrawString(glyph, font, brush, x, y, StringFormat.GenericTypographic);
                // Each character advances by its own typographic width plus the tracking, the same
                // widths MeasureTracked sums.
                x += g.MeasureString(glyph, font, PointF.Empty, StringFormat.GenericTypographic).Width + tracking;
            }
        }
        // Returns the measured width, which has no tracking after the last glyph.
        return width;
    }

    /// <summary>
    /// Sums each character's typographic width and adds tracking only between characters: widths 7
    /// and 8 with tracking 2 give 17, and an empty string gives 0.
    /// </summary>
    public static float MeasureTracked(Graphics g, string text, Font font, float tracking)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(text);

        var width = 0f;
        foreach (var ch in text)
            width += g.MeasureString(ch.ToString(), font, PointF.Empty, StringFormat.GenericTypographic).Width;
        return width + tracking * Math.Max(0, text.Length - 1);
    }

    #endregion

    #region Art

    private static Bitmap? LoadImage(string name)
    {
        // The resource stream and the decoded image are both disposed on return; only the Bitmap
        // copy survives.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ART_PREFIX + name);
        if (stream is null) return null;
        using var image = Image.FromStream(stream);
        return new Bitmap(image); // The image must outlive the stream.
    }

    #endregion
}
