/*
 * Draws a circular arrow, an open arc with a triangular head at its end, over a round hover wash,
 * and shows a tooltip above the button once hover passes halfway. Tick advances _angle while Busy
 * is set and zeroes it otherwise. Paint rotates the whole icon by that angle about the button's
 * centre. Busy also forces the ink to gold whatever the hover or enabled state.
 */
using System.Drawing.Drawing2D;

namespace MelteNor.Ui;

/// <summary>
/// Fetch again. <see cref="Busy"/> turns the arrow into a spin rather than a second button: the
/// question being asked has not changed, only whether the answer has arrived.
/// </summary>
internal sealed class RefreshButton : Widget
{
    /// <summary>Where the arc starts, in degrees clockwise from the right.</summary>
    private const float ARC_START = -60f;

    /// <summary>How much of the circle the arc covers. Open, so it reads as a loop with a mouth in it.</summary>
    private const float ARC_SWEEP = 290f;

    /// <summary>Stroke radius as a share of the button. Small enough to read as an icon, not a ring.</summary>
    private const float RADIUS_SHARE = 0.30f;

    /// <summary>Arrowhead length as a share of the button.</summary>
    private const float HEAD_SHARE = 0.16f;
    private const float PEN_WIDTH = 1.6f;
    private const float SPIN_DEGREES_PER_SECOND = 360f;
    private const float TIP_PAD_X = 7f;
    private const float TIP_PAD_Y = 3f;
    private const float TIP_GAP = 6f;
    private const float TIP_RADIUS = 3f;
    private const float TIP_SHOW_AT = 0.5f;

    private static readonly Color HOVER = Color.FromArgb(50, 255, 255, 255);
    private static readonly Color TIP_FILL = Color.FromArgb(235, 0x14, 0x0C, 0x0E);
    private static readonly Color TIP_EDGE = Color.FromArgb(120, 0xE6, 0xAA, 0x6E);

    private float _angle;

    public RefreshButton(string tooltip) => Tooltip = tooltip;
    public string Tooltip { get; }

    /// <summary>Whether a fetch is in flight. While set the button spins.</summary>
    public bool Busy { get; set; }

    public override void Tick(float seconds)
    {
        base.Tick(seconds);
        // Spins at 360 degrees per second, wrapped at a full turn; clearing Busy snaps the arrow
        // back to rest instead of letting it coast.
        _angle = Busy ? (_angle + (seconds * SPIN_DEGREES_PER_SECOND)) % SPIN_DEGREES_PER_SECOND : 0f;
    }

    public override void Paint(Graphics g, Theme theme)
    {
        if (HoverAmount > 0f)
        {
            using SolidBrush wash = new(Theme.Fade(HOVER, HoverAmount));
            g.FillEllipse(wash, Bounds);
        }

        PointF center = new(Bounds.Left + (Bounds.Width / 2f), Bounds.Top + (Bounds.Height / 2f));
        // Sized from the width alone, so the icon assumes a roughly square button.
        float radius = Bounds.Width * RADIUS_SHARE;
        Color ink = Busy ? Theme.GOLD : Enabled ? Theme.Mix(Theme.TEXT_DIM, Theme.GOLD, HoverAmount) : Theme.Fade(Theme.TEXT_DIM, 0.4f);

        // The arc and its head spin together, about the same centre.
        GraphicsState state = g.Save();
        // Moving the origin to the centre first makes the rotation spin the icon in place.
        g.TranslateTransform(center.X, center.Y);
        g.RotateTransform(_angle);

        using (Pen pen = new(ink, PEN_WIDTH) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawArc(pen, -radius, -radius, radius * 2f, radius * 2f, ARC_START, ARC_SWEEP);
        }

        // The head, at the end of the arc, pointing along the path.
        float tip = (ARC_START + ARC_SWEEP) * MathF.PI / 180f;
        PointF end = new(radius * MathF.Cos(tip), radius * MathF.Sin(tip));
        // With screen y pointing down, this vector points the way the arc sweeps, so the head
        // leads clockwise.
        PointF along = new(-MathF.Sin(tip), MathF.Cos(tip));   // tangent
        PointF outward = new(MathF.Cos(tip), MathF.Sin(tip));
        float head = Bounds.Width * HEAD_SHARE;

        using (SolidBrush paint = new(ink))
        {
            // The apex lies one head length along the path, and the base lies 0.8 of it on either
            // side of the end point, across the radius.
            g.FillPolygon(paint, [
                new PointF(end.X + (along.X * head), end.Y + (along.Y * head)),
                new PointF(end.X + (outward.X * head * 0.8f), end.Y + (outward.Y * head * 0.8f)),
                new PointF(end.X - (outward.X * head * 0.8f), end.Y - (outward.Y * head * 0.8f)),
            ]);
        }

        // Restoring here keeps the tooltip, and anything painted later, unrotated.
        g.Restore(state);

        if (HoverAmount >= TIP_SHOW_AT && !Pressed)
        {
            PaintTooltip(g, theme);
        }
    }

    private void PaintTooltip(Graphics g, Theme theme)
    {
        SizeF size = Measure.Text(Tooltip, theme.Small);
        // Right-aligned with the button and lifted 6 px above it: a 60 × 14 caption makes a 74 ×
        // 20 box whose top is 26 px above the button.
        RectangleF tip = new(Bounds.Right - size.Width - (TIP_PAD_X * 2f), Bounds.Top - size.Height - TIP_PAD_Y * 2f - TIP_GAP,
            size.Width + (TIP_PAD_X * 2f), size.Height + (TIP_PAD_Y * 2f));

        using GraphicsPath path = Theme.Rounded(tip, TIP_RADIUS);
        using (SolidBrush fill = new(TIP_FILL)) g.FillPath(fill, path);
        using (Pen edge = new(TIP_EDGE, 1f)) g.DrawPath(edge, path);
        using SolidBrush text = new(Theme.TEXT);
        g.DrawString(Tooltip, theme.Small, text, tip.Left + TIP_PAD_X, tip.Top + TIP_PAD_Y);
    }
}
