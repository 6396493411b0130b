/*
 * Draws one line of gold text that lightens and gains a fading underline as hover rises. Place
 * sizes it from the text measured in a font picked from the theme it is given.
 */
namespace MelteNor.Ui;

/// <summary>
/// Secondary text actions — switching game, browsing for a folder. These pair with Play and aren't
/// bordered inputs, so they brighten to gold on hover rather than lighting the frame.
/// </summary>
internal sealed class TextLink : Widget
{
    private readonly Func<Theme, Font> _font;

    public TextLink(string text, Func<Theme, Font> font)
    {
        _font = font;
        Text = text;
    }

    public string Text { get; }

    public void Place(Theme theme, float x, float y, bool fromRight = false)
    {
        ArgumentNullException.ThrowIfNull(theme);

        SizeF size = Measure.Text(Text, _font(theme));
        // With fromRight, x is the right edge; the extra 2 px of height holds the underline drawn
        // at Bottom − 1.
        Bounds = new RectangleF(fromRight ? x - size.Width : x, y, size.Width, size.Height + 2f);
    }

    public override void Paint(Graphics g, Theme theme)
    {
        Font font = _font(theme);
        Color color = Theme.Mix(Theme.GOLD, Color.FromArgb(0xFF, 0xEE, 0xC8), HoverAmount);

        using SolidBrush brush = new(color);
        g.DrawString(Text, font, brush, Bounds.Location, StringFormat.GenericTypographic);

        // The underline's alpha follows the hover amount, and at zero it is skipped.
        if (HoverAmount > 0f)
        {
            using Pen pen = new(Theme.Fade(color, HoverAmount), 1f);
            g.DrawLine(pen, Bounds.Left, Bounds.Bottom - 1f, Bounds.Right, Bounds.Bottom - 1f);
        }
    }
}
