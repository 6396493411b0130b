/*
 * Draws a status line, an optional right-aligned detail, an optional footnote and a rounded
 * progress bar inside host-supplied Bounds. Tick advances two pieces of animation state, the eased
 * fill fraction _shown and a looping shimmer phase. Paint only reads that state, so the host must
 * call Tick on each frame for the bar to move. Once there is progress to show, the bar draws a
 * gradient fill, a gloss stripe, a travelling shimmer and a glowing head. With no progress yet and
 * Busy set, it draws a spark sweeping the empty track instead.
 */
using System.Drawing.Drawing2D;

namespace MelteNor.Ui;

/// <summary>The bottom of the window when it has something to say: where it is up to, and the
/// bar that smooths a jumpy measurement.</summary>
internal sealed class ProgressView
{
    private static readonly Color TRACK = Color.FromArgb(170, 6, 3, 4);
    private static readonly Color TRACK_EDGE = Color.FromArgb(70, 230, 120, 80);
    private static readonly Color FILL_FROM = Color.FromArgb(110, 20, 14);
    private static readonly Color FILL_TO = Color.FromArgb(232, 90, 46);
    private static readonly Color HEAD = Color.FromArgb(255, 196, 140);
    /// <summary>
    /// Keeps the status to one line, trimmed with an ellipsis when it is too long for its width.
    /// </summary>
    private static readonly StringFormat ONE_LINE = new()
    {
        Trimming = StringTrimming.EllipsisCharacter,
        FormatFlags = StringFormatFlags.NoWrap,
    };

    private const float BAR_HEIGHT = 8;
    private const float STATUS_GAP = 12;
    /// <summary>
    /// Shimmer phase advance per second; at 0.45 one sweep takes about 2.2 seconds.
    /// </summary>
    private const float SHIMMER_SPEED = 0.45f;
    private const float SHIMMER_WIDTH = 120;
    private const float SPARK_WIDTH = 160;
    /// <summary>
    /// Fraction of the remaining gap closed per second while easing upward.
    /// </summary>
    private const float EASE_SPEED = 3;
    private const float HEAD_GLOW = 10;

    /// <summary>
    /// Displayed fraction and shimmer phase in [0, 1); only Tick changes them.
    /// </summary>
    private float _shown;
    private float _shimmer;

    /// <summary>Where the view is allowed to draw, supplied by the host.</summary>
    public RectangleF Bounds { get; set; }

    /// <summary>What is being said, one line.</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>A quieter line beside the status — the byte count that explains it.</summary>
    public string Detail { get; set; } = string.Empty;

    /// <summary>A third, fainter line beneath the bar.</summary>
    public string Footnote { get; set; } = string.Empty;

    /// <summary>The measured fraction. The bar eases toward it rather than snapping, because
    /// every measurement below it is a rate over a window and arrives in steps.</summary>
    public float Value { get; set; }

    /// <summary>Whether the shimmer runs. Off, the filled part is still.</summary>
    public bool Busy { get; set; }

    /// <summary>Whether the bar itself is drawn. Off for a pass with no byte count to grow.</summary>
    public bool ShowBar { get; set; } = true;

    /// <summary>
    /// When rising, each call closes EASE_SPEED × seconds of the gap, but at least 0.002 and never
    /// past Value: with Value 0.5, shown 0.2 and a 0.016 s frame, the step is 0.3 × 3 × 0.016 =
    /// 0.0144, and within 0.002 of the target it lands exactly. Any drop takes effect at once.
    /// </summary>
    public void Tick(float seconds)
    {
        // Ease up to the target and snap down to it. Easing the snap too would leave the bar
        // creeping forward at the start of a new pass — a phantom advance against "Checking…".
        _shown = Value < _shown ? Value
            : _shown + Math.Min(Value - _shown, Math.Max(0.002f, (Value - _shown) * EASE_SPEED * seconds));

        // The phase wraps at 1, so the sweep restarts from the left.
        _shimmer = (_shimmer + seconds * SHIMMER_SPEED) % 1f;
    }

    public void Paint(Graphics g, Theme theme)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(theme);

        // The bar takes the bottom BAR_HEIGHT pixels of Bounds, and the status line sits
        // STATUS_GAP above it.
        var bar = new RectangleF(Bounds.Left, Bounds.Bottom - BAR_HEIGHT, Bounds.Width, BAR_HEIGHT);
        var statusY = bar.Top - STATUS_GAP - theme.Status.Height;

        // The status gets the left 72% of the width and leaves the rest to Detail.
        using (var brush = new SolidBrush(Theme.TEXT))
            g.DrawString(Status, theme.Status, brush,
                new RectangleF(Bounds.Left, statusY, Bounds.Width * 0.72f, theme.Status.Height + 4), ONE_LINE);

        if (Detail.Length > 0)
        {
            using var brush = new SolidBrush(Theme.TEXT_DIM);
            var size = Measure.Text(Detail, theme.Small);
            // Detail is right-aligned to Bounds and centred vertically on the status line, one
            // pixel lower.
            g.DrawString(Detail, theme.Small, brush, Bounds.Right - size.Width,
                statusY + (theme.Status.Height - theme.Small.Height) / 2f + 1, StringFormat.GenericTypographic);
        }

        if (Footnote.Length > 0)
        {
            using var brush = new SolidBrush(Theme.TEXT_FAINT);
            // The footnote starts 9 px below the bar, which is the bottom of Bounds, so the host
            // must leave room under Bounds for it.
            g.DrawString(Footnote, theme.Small, brush, Bounds.Left, bar.Bottom + 9, StringFormat.GenericTypographic);
        }

        // With the bar hidden, the texts above are still drawn.
        if (!ShowBar) return;

        using (var track = Theme.Rounded(bar, BAR_HEIGHT / 2))
        using (var brush = new SolidBrush(TRACK))
        using (var edge = new Pen(TRACK_EDGE))
        {
            g.FillPath(brush, track);
            g.DrawPath(edge, track);
        }

        var state = g.Save();
        // The clip is the track inset by one pixel with a matching smaller radius, which keeps the
        // fill, shimmer, head glow and spark inside the track's edge line.
        using (var clip = Theme.Rounded(RectangleF.Inflate(bar, -1, -1), (BAR_HEIGHT - 2) / 2))
            g.SetClip(clip);

        // Below 0.001 the fill would be a sliver, so a bar that looks empty shows the spark while
        // Busy and nothing otherwise.
        if (_shown > 0.001f)
            PaintFill(g, bar);
        else if (Busy)
            PaintSpark(g, bar);

        g.Restore(state);
    }

    private void PaintFill(Graphics g, RectangleF bar)
    {
        // Clamping the width means a Value outside [0, 1] cannot overrun the bar or invert it.
        var fill = new RectangleF(bar.Left, bar.Top,
            bar.Width * Math.Clamp(_shown, 0, 1), bar.Height);

        // The gradient rectangle is inflated one pixel on each side, so it keeps some width even
        // when the fill is very thin.
        using (var brush = new LinearGradientBrush(
            RectangleF.Inflate(fill, 1, 0), FILL_FROM, FILL_TO, LinearGradientMode.Horizontal))
            g.FillRectangle(brush, fill);

        // The gloss stripe covers roughly the top third of the fill, about 3 px of an 8 px bar.
        using (var gloss = new SolidBrush(Color.FromArgb(70, 255, 220, 190)))
            g.FillRectangle(gloss, fill.Left, fill.Top + 1, fill.Width, fill.Height / 2.6f);

        // No shimmer is drawn on fills of 60 px or less, where the 120 px band would barely show.
        if (Busy && fill.Width > 60)
        {
            // The band travels from wholly left of the fill at phase 0 to its right end at phase
            // 1; e.g. with a 300 px fill it covers 420 px per sweep.
            var x = fill.Left - SHIMMER_WIDTH + (fill.Width + SHIMMER_WIDTH) * _shimmer;
            var shine = new RectangleF(x, fill.Top, SHIMMER_WIDTH, fill.Height);
            using var brush = new LinearGradientBrush(
                shine, Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)
            {
                InterpolationColors = new ColorBlend
                {
                    Colors = [Color.Transparent, Color.FromArgb(90, 255, 230, 200), Color.Transparent],
                    Positions = [0f, 0.5f, 1f],
                },
            };
            // Only the part that overlaps the fill is painted, so the shine never spills onto the
            // empty track.
            g.FillRectangle(brush, RectangleF.Intersect(shine, fill));
        }

        // A lit point at the leading edge, so the bar reads as filling rather than extending.
        using var glow = new GraphicsPath();
        // The glow ellipse is centred on the fill's right end, 20 px wide and 20 px taller than
        // the bar; the clip trims it to the track.
        var head = new RectangleF(fill.Right - HEAD_GLOW, fill.Top - HEAD_GLOW, HEAD_GLOW * 2, fill.Height + HEAD_GLOW * 2);
        glow.AddEllipse(head);
        using var headBrush = new PathGradientBrush(glow)
        {
            CenterColor = Theme.Fade(HEAD, 0.9f),
            SurroundColors = [Color.Transparent],
        };
        g.FillEllipse(headBrush, head);
    }

    private void PaintSpark(Graphics g, RectangleF bar)
    {
        // Before the first measurement there is nothing to grow, but "Connecting…" is not
        // "Ready" — a pulse across an empty track says which of the two each one is.
        var x = bar.Left - SPARK_WIDTH + (bar.Width + SPARK_WIDTH) * _shimmer;
        // The spark moves like the shimmer, at the same phase, from wholly left of the track to
        // its right end.
        var spark = new RectangleF(x, bar.Top, SPARK_WIDTH, bar.Height);
        // Brightness peaks toward the band's right side, at 70% and 92%, so the spark reads as a
        // bright head with a trailing tail.
        using var brush = new LinearGradientBrush(
            spark, Color.Transparent, Color.Transparent, LinearGradientMode.Horizontal)
        {
            InterpolationColors = new ColorBlend
            {
                Colors =
                [
                    Color.Transparent,
                    Theme.Fade(FILL_TO, 0.9f),
                    Theme.Fade(HEAD, 0.95f),
                    Color.Transparent,
                ],
                Positions = [0f, 0.7f, 0.92f, 1f],
            },
        };
        g.FillRectangle(brush, spark);
    }
}
