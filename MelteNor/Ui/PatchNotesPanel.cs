/*
 * Draws one day's patch notes as a rounded modal inside a host-given area: a tracked header with
 * the note count and a close label, the day's title, and a clipped, scrollable body of bulleted
 * notes split into two columns. Open measures the taller column once against the current Area
 * width and stores that height. Paint measures the body's height on every call, so the scroll
 * limit is only known after a first paint. Wheel and Paint both clamp the scroll offset to that
 * limit. Area should be set before Open, because a later width change is not re-measured.
 */
using System.Drawing.Drawing2D;
using Evvino.Patcher;

namespace MelteNor.Ui;

/// <summary>What is new, drawn over the launcher rather than in a browser, so reading a patch
/// does not take Evvino away. Two columns.</summary>
internal sealed class PatchNotesPanel
{
    /// <summary>Where the panel is allowed to draw. Host-owned — the panel has no opinion on
    /// how much of its window a modal gets, only on how to draw one.</summary>
    public RectangleF Area { get; set; }

    /// <summary>True while a day's notes are on screen. Closed until <see cref="Open"/> is
    /// called, so a host can draw and route the panel unconditionally.</summary>
    public bool IsOpen => _day is not null;

    /// <summary>
    /// Panel background gradient stops, with the bottom slightly more opaque; FADE is the colour
    /// the bottom veil ramps to from transparent.
    /// </summary>
    private static readonly Color PANEL_TOP = Color.FromArgb(240, 20, 12, 15);
    private static readonly Color PANEL_BOTTOM = Color.FromArgb(246, 10, 6, 8);
    private static readonly Color FADE = Color.FromArgb(246, 11, 7, 9);
    private static readonly Color TITLE = Color.FromArgb(255, 243, 226);
    private static readonly Color TEXT = Color.FromArgb(214, 202, 188);

    /// <summary>
    /// Header texts; Paint appends the note count to the kicker, e.g. "PATCH NOTES  ·  7".
    /// </summary>
    private const string KICKER = "PATCH NOTES  ·  ";
    private const string CLOSE = "CLOSE  ✕";
    private const float PAD = 24;
    private const float RADIUS = 6;
    private const float COLUMN_GAP = 32;
    private const float KICKER_TRACKING = 2.2f;
    private const float HEADER_GAP = 8;
    private const float BODY_GAP = 18;
    private const float BULLET_INDENT = 16;
    private const float BULLET_SIZE = 3.2f;
    private const float LINE_GAP = 6;
    private const float FADE_HEIGHT = 36;
    /// <summary>
    /// Scroll distance per standard wheel notch: a delta of 120 moves 40 pixels, and a delta of 240
    /// from one fast spin moves 80.
    /// </summary>
    private const float WHEEL_STEP = 40;
    private const float WHEEL_NOTCH = 120;

    private PatchNotesDay? _day;
    private float _scroll;
    private float _contentHeight;
    /// <summary>
    /// Starts at float.MaxValue so MaxScroll is 0, and the wheel does nothing, until the first
    /// Paint records the real body height.
    /// </summary>
    private float _bodyHeight = float.MaxValue;

    /// <summary>Shows one day's notes from the top.</summary>
    public void Open(PatchNotesDay day, Theme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        // Reopening always starts at the top, even if the previous day was scrolled.
        _day = day;
        _scroll = 0;
        // Two columns, filled down the left one first. Measured once here rather than per
        // frame; a patch's notes do not change between repaints.
        var (left, right) = Columns(day);
        var width = ColumnWidth();
        // Content height is the taller column, including each line's trailing LINE_GAP, and it
        // depends on Area.Width at this moment through ColumnWidth.
        _contentHeight = Math.Max(Height(left, width, theme), Height(right, width, theme));
    }

    /// <summary>
    /// Clearing the day is all that closing needs: IsOpen and Paint both key off it, and the next
    /// Open replaces the stale measurements.
    /// </summary>
    public void Close() => _day = null;

    /// <summary>The wheel. Scrolls rather than being eaten, because a panel that swallows the
    /// wheel while being shorter than its notes is two ways to be unable to read them.</summary>
    public void Wheel(int delta) =>
        _scroll = Math.Clamp(_scroll - delta / WHEEL_NOTCH * WHEEL_STEP, 0, MaxScroll);

    /// <summary>
    /// Scroll limit is how far the taller column overhangs the body, never negative; e.g. 900 px of
    /// notes in a 600 px body gives 300.
    /// </summary>
    private float MaxScroll => Math.Max(0, _contentHeight - _bodyHeight);

    public void Paint(Graphics g, Theme theme)
    {
        ArgumentNullException.ThrowIfNull(g);
        ArgumentNullException.ThrowIfNull(theme);
        // A closed panel paints nothing, so a host may call this on every frame.
        if (_day is not { } day) return;

        using (var shape = Theme.Rounded(Area, RADIUS))
        using (var fill = new LinearGradientBrush(Area, PANEL_TOP, PANEL_BOTTOM, LinearGradientMode.Vertical))
        using (var edge = new Pen(Theme.Fade(Theme.EMBER, 0.85f)))
        {
            g.FillPath(fill, shape);
            g.DrawPath(edge, shape);
        }

        var x = Area.Left + PAD;
        // The header row sits 4 pixels higher than the padding line.
        var y = Area.Top + PAD - 4;
        Theme.DrawTracked(g, KICKER + day.Notes.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            theme.Kicker, Theme.EMBER, x, y, KICKER_TRACKING);
        // The close label is right-aligned by estimating its tracked width as its plain width plus
        // one tracking step per character.
        var closeWidth = Measure.Text(CLOSE, theme.Kicker).Width + KICKER_TRACKING * CLOSE.Length;
        Theme.DrawTracked(g, CLOSE, theme.Kicker, Theme.GOLD, Area.Right - PAD - closeWidth, y, KICKER_TRACKING);
        y += theme.Kicker.Height + HEADER_GAP;

        using (var brush = new SolidBrush(TITLE))
            g.DrawString(day.Title, theme.Title, brush, x, y, StringFormat.GenericTypographic);
        y += theme.Title.Height + BODY_GAP;

        var body = RectangleF.FromLTRB(x, y, Area.Right - PAD, Area.Bottom - PAD);
        // Body height is only known here, after the header is laid out; it is stored for
        // MaxScroll, and the scroll is re-clamped so that a smaller Area, or the first paint after
        // Open, cannot leave the offset past the end.
        _bodyHeight = body.Height;
        _scroll = Math.Clamp(_scroll, 0, MaxScroll);

        // Saving and restoring the graphics state keeps the body clip from reaching the veil drawn
        // below or whatever the host paints next.
        var state = g.Save();
        g.SetClip(body);
        var (left, right) = Columns(day);
        var width = ColumnWidth();
        // Both columns start at the same top, shifted up by the scroll offset; the right one sits
        // one column width plus COLUMN_GAP further right.
        PaintColumn(g, theme, left, body.Left, body.Top - _scroll, width, body);
        PaintColumn(g, theme, right, body.Left + width + COLUMN_GAP, body.Top - _scroll, width, body);
        g.Restore(state);

        // One pixel of slack hides the veil once the scroll reaches the end, despite float
        // rounding.
        if (_scroll < MaxScroll - 1)
        {
            // A fade over the bottom while more notes lie below: a panel that just stops half
            // a line in reads as a paint fault.
            var shade = new RectangleF(Area.Left + 1, body.Bottom - FADE_HEIGHT, Area.Width - 2, FADE_HEIGHT);
            using var veil = new LinearGradientBrush(shade, Color.Transparent, FADE, LinearGradientMode.Vertical);
            // The veil spans the panel's inner width, one pixel in from each side edge, and ends
            // at the body's bottom.
            g.FillRectangle(veil, shade.Left, shade.Top + 1, shade.Width, shade.Height - 1);
        }
    }

    /// <summary>
    /// Lays out one column's notes top-down from y, each wrapped to the column width less the
    /// bullet indent; y advances by the same measured height plus LINE_GAP that Height sums, so the
    /// painted and the measured layouts agree.
    /// </summary>
    private static void PaintColumn(
        Graphics g, Theme theme, IEnumerable<string> lines, float x, float y, float width, RectangleF body)
    {
        using var text = new SolidBrush(TEXT);
        using var bullet = new SolidBrush(Theme.EMBER);
        foreach (var line in lines)
        {
            var size = Measure.Text(line, theme.Body, width - BULLET_INDENT);
            if (y + size.Height > body.Top && y < body.Bottom) // Lines wholly outside the body are left unpainted rather than clipped through.
            {
                // The diamond bullet sits 4 px into the indent and is centred on the middle of the
                // note's first line, whatever the note's wrapped height.
                g.FillPolygon(bullet, Theme.Diamond(new PointF(x + 4, y + theme.Body.Height / 2f + 1), BULLET_SIZE));
                g.DrawString(line, theme.Body, text,
                    new RectangleF(x + BULLET_INDENT, y, width - BULLET_INDENT, size.Height + 2));
            }
            y += size.Height + LINE_GAP;
        }
    }

    /// <summary>
    /// Each column gets half of what is left after padding and the gap; e.g. an Area 600 wide gives
    /// (600 - 48 - 32) / 2 = 260 per column.
    /// </summary>
    private float ColumnWidth() => (Area.Width - PAD * 2 - COLUMN_GAP) / 2f;

    private static float Height(IEnumerable<string> lines, float width, Theme theme) =>
        lines.Sum(line => Measure.Text(line, theme.Body, width - BULLET_INDENT).Height + LINE_GAP);

    /// <summary>Left column gets the first half, rounded up — a day's single note must land
    /// in it, because an empty left column against a full right one leaves the panel's top
    /// half dead and its bottom half doing all the work.</summary>
    private static (IEnumerable<string> Left, IEnumerable<string> Right) Columns(PatchNotesDay day)
    {
        // The split rounds up: 5 notes go 3 left and 2 right, 1 note goes 1 and 0, and none gives
        // two empty columns. Take and Skip are lazy, so each caller re-enumerates Notes.
        var split = (day.Notes.Count + 1) / 2;
        return (day.Notes.Take(split), day.Notes.Skip(split));
    }
}
