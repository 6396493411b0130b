/*
 * Draws a rounded box, a gold diamond inside it when Checked, and a caption to its right, laid out
 * by one of two Place overloads. One sizes the bounds to a single line of text; the other fixes
 * the width and wraps the caption inside it. The overload chosen sets _wrapped, which Paint reads
 * to align the box and choose how the text is drawn. A click through Activate flips Checked and
 * raises CheckedChanged, but setting Checked directly raises nothing.
 */
using System.Drawing.Drawing2D;

namespace MelteNor.Ui;

/// <summary>
/// A square warm-bronze box, with the Evvino diamond struck into it when set. It uses one of the
/// launcher's existing marks rather than a stock tick, so the whole surface reads as one piece of
/// work.
/// </summary>
internal sealed class CheckToggle : Widget
{
    private const float BOX = 15f;
    private const float GAP = 9f;
    private const float MARK = 4.5f;

    private bool _wrapped;

    public CheckToggle(string text) => Text = text;

    public event EventHandler? CheckedChanged;

    public string Text { get; }

    public bool Checked { get; set; }

    public void Place(Theme theme, float x, float y)
    {
        ArgumentNullException.ThrowIfNull(theme);

        _wrapped = false;
        SizeF size = Measure.Text(Text, theme.Small);
        Bounds = new RectangleF(x, y, BOX + GAP + size.Width, Math.Max(BOX, size.Height));
    }

    /// <summary>
    /// Lay the toggle out with its label wrapped to the measure given — for captions too long to
    /// run at the side of the box, such as a game version's notes.
    /// </summary>
    public void Place(Theme theme, float x, float y, float width)
    {
        ArgumentNullException.ThrowIfNull(theme);

        _wrapped = true;
        // The caption gets the width minus the 24 px taken by the box and the gap.
        SizeF size = Measure.Text(Text, theme.Small, width - BOX - GAP);
        Bounds = new RectangleF(x, y, width, Math.Max(BOX, size.Height));
    }

    public override void Activate(PointF point)
    {
        Checked = !Checked;
        CheckedChanged?.Invoke(this, EventArgs.Empty);
        base.Activate(point);
    }

    public override void Paint(Graphics g, Theme theme)
    {
        // When wrapped, the box lines up with the first line of text rather than the whole block:
        // with a 14 px font, height is 15 and the box sits at Bounds.Top.
        float height = _wrapped ? Math.Max(BOX, theme.Small.Height) : Bounds.Height;
        RectangleF box = new(Bounds.Left, Bounds.Top + ((height - BOX) / 2f), BOX, BOX);

        using (GraphicsPath path = Theme.Rounded(box, 3f))
        using (SolidBrush fill = new(Theme.FIELD))
        using (Pen edge = new(Theme.Mix(Theme.FIELD_EDGE, Theme.GOLD, HoverAmount * 0.7f), 1f))
        {
            g.FillPath(fill, path);
            g.DrawPath(edge, path);
        }

        if (Checked)
        {
            using SolidBrush mark = new(Theme.GOLD);
            g.FillPolygon(mark, Theme.Diamond(new PointF(box.Left + (BOX / 2f), box.Top + (BOX / 2f)), MARK));
        }

        using SolidBrush text = new(Theme.Mix(Theme.TEXT_DIM, Theme.TEXT, HoverAmount));
        if (_wrapped)
        {
            // The rectangle overload with the default format lets the caption wrap, and its area
            // reaches 2 px below the bounds.
            g.DrawString(Text, theme.Small, text,
                RectangleF.FromLTRB(box.Right + GAP, Bounds.Top, Bounds.Right, Bounds.Bottom + 2f),
                StringFormat.GenericDefault);
        }
        else
        {
            g.DrawString(Text, theme.Small, text, box.Right + GAP,
                Bounds.Top + ((Bounds.Height - theme.Small.Height) / 2f) + 1f, StringFormat.GenericTypographic);
        }
    }
}
