/*
 * Paints a rounded action plate in layers each frame: nine stroked glow rings spreading outward, a
 * dark surround, a four-stop vertical gradient, a rim, a highlight line along the top, and a
 * spaced upper-case label with a drop shadow. Tick advances a phase that Paint feeds into a sine,
 * so the glow breathes while Pulsing is set. Hover blends each fill stop from LIT toward HOT
 * through Blend. A disabled button uses DIM and loses its glow and label shadow.
 */
using System.Drawing.Drawing2D;

namespace MelteNor.Ui;

/// <summary>
/// The launcher's marquee button — ember-to-garnet, charred-wood borders, warm figure. It reads
/// as something you would press on a carved signboard at the gate, and it lives wherever the
/// launcher needs a commitment: Play, Download, Open Folder. Small variants exist for rows of
/// peer actions.
/// </summary>
internal sealed class ActionButton : Widget
{
    /// <summary>The fill's gradient stops.</summary>
    private static readonly float[] STOPS = [0f, 0.46f, 0.6f, 1f];

    /// <summary>The lit fill at each stop, outer edge to outer edge.</summary>
    private static readonly Color[] LIT =
    {
        Color.FromArgb(0xFF, 0x8C, 0x5C), Color.FromArgb(0xD6, 0x42, 0x20),
        Color.FromArgb(0x92, 0x1C, 0x0D), Color.FromArgb(0xC6, 0x38, 0x1A),
    };

    /// <summary>The same fill, pointed at.</summary>
    private static readonly Color[] HOT =
    {
        Color.FromArgb(0xFF, 0xB0, 0x80), Color.FromArgb(0xEC, 0x5A, 0x2E),
        Color.FromArgb(0xA8, 0x26, 0x10), Color.FromArgb(0xDE, 0x4E, 0x24),
    };

    /// <summary>What the fill becomes with nothing to click: the ember is gone.</summary>
    private static readonly Color[] DIM =
    {
        Color.FromArgb(0x5C, 0x3E, 0x38), Color.FromArgb(0x42, 0x28, 0x24),
        Color.FromArgb(0x2E, 0x1A, 0x18), Color.FromArgb(0x3C, 0x24, 0x20),
    };

    private static readonly Color RIM = Color.FromArgb(0xFF, 0xCC, 0xA8);
    private static readonly Color OUTER = Color.FromArgb(0x28, 0x06, 0x03);
    private static readonly Color LABEL = Color.FromArgb(0xFF, 0xF4, 0xE8);
    private static readonly Color LABEL_SHADOW = Color.FromArgb(0x96, 0x3C, 0x08, 0x04);
    private static readonly Color LABEL_OFF = Color.FromArgb(0x96, 0x80, 0x7A);

    private const float RADIUS = 5f;
    private const float TRACKING_LARGE = 6f;
    private const float TRACKING_SMALL = 3.5f;
    private const float PULSE_SPEED = 2.4f;
    /// <summary>
    /// Nine rings of 2.2 px spread the glow about 19.8 px beyond the plate on every side.
    /// </summary>
    private const int GLOW_RINGS = 9;
    private const float GLOW_STEP = 2.2f;

    private readonly bool _large;
    private float _pulse;

    public ActionButton(string text, bool large) { _large = large; Text = text; }

    public string Text { get; set; }

    /// <summary>Breathe the glow. Only while there is something to click.</summary>
    public bool Pulsing { get; set; }

    public override void Tick(float seconds)
    {
        base.Tick(seconds);
        // Advances 2.4 radians per second and wraps at a full turn, so the phase stays small and
        // the sine it feeds never jumps.
        _pulse = (_pulse + (seconds * PULSE_SPEED)) % MathF.Tau;
    }

    public override void Paint(Graphics g, Theme theme)
    {
        // A held button shrinks 1 px per side so it looks pushed in; a disabled one keeps its full
        // size even when pressed.
        RectangleF rect = Pressed && Enabled ? RectangleF.Inflate(Bounds, -1f, -1f) : Bounds;

        // The ember glow, bleeding out under the button: the lit build drawn, then stepped off.
        float glow = Enabled ? 0.45f + (0.55f * HoverAmount) + (Pulsing ? 0.25f * MathF.Sin(_pulse) : 0f) : 0f;
        // Glow runs from 0.2 to 1.25 while enabled: hovered with the sine at its peak gives 0.45 +
        // 0.55 + 0.25 = 1.25. A disabled button has 0 and skips the loop. Rings are drawn
        // outermost first, and ring n gets alpha share 1 − n/10 of glow × 0.16, so ring 9 is
        // faintest at 0.1 and ring 1 strongest at 0.9.
        for (int ring = GLOW_RINGS; ring >= 1 && glow > 0f; ring--)
        {
            using GraphicsPath path = Theme.Rounded(RectangleF.Inflate(rect, ring * GLOW_STEP, ring * GLOW_STEP),
                RADIUS + (ring * GLOW_STEP));
            using Pen pen = new(Theme.Fade(Theme.EMBER, glow * 0.16f * (1f - (ring / (float)(GLOW_RINGS + 1)))), GLOW_STEP);
            g.DrawPath(pen, path);
        }

        // The dark surround that lifts the plate off the field, then the plate itself.
        using (GraphicsPath halo = Theme.Rounded(RectangleF.Inflate(rect, 2f, 2f), RADIUS + 2f))
        using (SolidBrush dark = new(OUTER))
        {
            g.FillPath(dark, halo);
        }

        using GraphicsPath plate = Theme.Rounded(rect, RADIUS);

        Color[] fill = Enabled ? Blend(LIT, HOT, HoverAmount) : DIM;
        using (LinearGradientBrush brush = new(rect, fill[0], fill[^1], LinearGradientMode.Vertical))
        {
            // The two-colour constructor only sets up the brush; InterpolationColors replaces it
            // with all four stops, whose Colors and Positions must match in length and run from 0
            // to 1.
            brush.InterpolationColors = new ColorBlend { Colors = fill, Positions = STOPS };
            g.FillPath(brush, plate);
        }

        using (Pen rim = new(Theme.Fade(RIM, Enabled ? 0.75f : 0.2f), 1f))
        {
            g.DrawPath(rim, plate);
        }

        // The inner lip along the top makes it read as a struck metal plate rather than a flat badge.
        using (Pen lip = new(Theme.Fade(Color.White, Enabled ? 0.45f : 0.1f), 1f))
        {
            g.DrawLine(lip, rect.Left + 5f, rect.Top + 1.5f, rect.Right - 5f, rect.Top + 1.5f);
        }

        Font font = _large ? theme.Button : theme.ButtonSmall;
        float tracking = _large ? TRACKING_LARGE : TRACKING_SMALL;
        string label = Text.ToUpperInvariant();
        // Centres the font's line height in the plate, nudged 1 px down; the label's centre point
        // is shifted right by half the tracking.
        float top = rect.Top + (rect.Height - font.Height) / 2f + 1f;
        float center = rect.Left + (rect.Width / 2f) + (tracking / 2f);

        if (Enabled)
        {
            // The shadow sits 2 px lower and is drawn first, so the label covers it.
            Theme.DrawTracked(g, label, font, LABEL_SHADOW, center, top + 2f, tracking, StringAlignment.Center);
        }
        Theme.DrawTracked(g, label, font, Enabled ? LABEL : LABEL_OFF, center, top, tracking, StringAlignment.Center);
    }

    /// <summary>
    /// Pairs entries by index, so to needs at least as many colours as from; all three palettes
    /// have four.
    /// </summary>
    private static Color[] Blend(Color[] from, Color[] to, float t) =>
        from.Select((color, i) => Theme.Mix(color, to[i], t)).ToArray();
}
