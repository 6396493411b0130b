/*
 * Paints a flat title-bar button with a hover wash filling its bounds, faded in by the hover
 * amount: red for close and faint white otherwise. Over it sits a thin centred glyph whose stroke
 * brightens from dim to white.
 */
namespace MelteNor.Ui;

/// <summary>
/// Minimise and close — the only window chrome the frameless launcher carries, drawn as thin strokes
/// rather than glyphs from a font wide enough to own them.
/// </summary>
internal sealed class WindowButton : Widget
{
    private static readonly Color CLOSE_HOVER = Color.FromArgb(0xC4, 0x2B, 0x1C);
    private static readonly Color HOVER = Color.FromArgb(60, 255, 255, 255);

    private const float GLYPH = 5f;

    private readonly bool _close;

    public WindowButton(bool close) => _close = close;

    public override void Paint(Graphics g, Theme theme)
    {
        if (HoverAmount > 0f)
        {
            using SolidBrush wash = new(Theme.Fade(_close ? CLOSE_HOVER : HOVER, HoverAmount));
            g.FillRectangle(wash, Bounds);
        }

        PointF center = new(Bounds.Left + (Bounds.Width / 2f), Bounds.Top + (Bounds.Height / 2f));
        using Pen pen = new(Theme.Mix(Theme.TEXT_DIM, Color.White, HoverAmount), 1.2f);

        // The cross reaches GLYPH each side of the centre, 10 px across on both axes; minimise is
        // a single 10 px horizontal stroke.
        if (_close)
        {
            g.DrawLine(pen, center.X - GLYPH, center.Y - GLYPH, center.X + GLYPH, center.Y + GLYPH);
            g.DrawLine(pen, center.X - GLYPH, center.Y + GLYPH, center.X + GLYPH, center.Y - GLYPH);
        }
        else
        {
            g.DrawLine(pen, center.X - GLYPH, center.Y, center.X + GLYPH, center.Y);
        }
    }
}
