/*
 * Lays options side by side in a rounded panel, each cell as wide as its text plus padding, and
 * tracks a selected and a hovered index. Place fills _edges with the cell boundaries, and
 * MouseMove, Activate and Paint all index into it, so Place must run before them. A click maps its
 * x to a cell through IndexAt and sets SelectedIndex. That raises SelectedIndexChanged only when
 * the value changes.
 */
using System.Drawing.Drawing2D;

namespace MelteNor.Ui;

/// <summary>
/// A row of mutually exclusive options, such as the game channels, which would be
/// awkward as a stack of radio circles. The chosen option takes an ember wash.
/// </summary>
internal sealed class ChoiceBar : Widget
{
    private const float PAD = 14f;
    private const float RADIUS = 4f;

    /// <summary>
    /// _selected and _hovered use −1 for none.
    /// </summary>
    private int _selected;
    private int _hovered;
    private float[] _edges;

    private readonly IReadOnlyList<string> _items;
    public ChoiceBar(IReadOnlyList<string> items)
    {
        _items = items;
        _selected = -1;
        _hovered = -1;
        _edges = [];
    }

    public event EventHandler? SelectedIndexChanged;

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            if (_selected == value)
            {
                return;
            }

            _selected = value;
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Lay the bar out left-to-right from <paramref name="x"/>, sized to each option's text.</summary>
    public void Place(Theme theme, float x, float y, float height)
    {
        ArgumentNullException.ThrowIfNull(theme);

        _edges = new float[_items.Count + 1];
        _edges[0] = x;
        for (int i = 0; i < _items.Count; i++)
        {
            // Each boundary is the previous one plus the text width plus 28 px of padding. Texts
            // 30 and 40 wide starting at x = 10 give edges 10, 68 and 126, so the bar is 116 wide.
            _edges[i + 1] = _edges[i] + Measure.Text(_items[i], theme.Small).Width + (PAD * 2f);
        }

        Bounds = new RectangleF(x, y, _edges[^1] - x, height);
    }

    public override void MouseMove(PointF point) => _hovered = IndexAt(point.X);

    public override void Activate(PointF point)
    {
        int index = IndexAt(point.X);
        if (index >= 0)
        {
            SelectedIndex = index;
        }
        base.Activate(point);
    }

    public override void Paint(Graphics g, Theme theme)
    {
        using (GraphicsPath outline = Theme.Rounded(Bounds, RADIUS))
        using (SolidBrush fill = new(Theme.PANEL))
        using (Pen edge = new(Theme.PANEL_EDGE, 1f))
        {
            g.FillPath(fill, outline);
            g.DrawPath(edge, outline);
        }

        for (int i = 0; i < _items.Count; i++)
        {
            RectangleF cell = new(_edges[i], Bounds.Top, _edges[i + 1] - _edges[i], Bounds.Height);
            bool on = i == _selected;

            // The selected cell always gets the strong wash; another cell gets the faint one only
            // while the pointer is over it and the bar is enabled.
            if (on || (Hovered && i == _hovered && Enabled))
            {
                using GraphicsPath pill = Theme.Rounded(RectangleF.Inflate(cell, -3f, -3f), RADIUS - 1f);
                using SolidBrush wash = new(on ? Color.FromArgb(150, 0x96, 0x28, 0x14) : Color.FromArgb(40, 255, 160, 120));
                g.FillPath(wash, pill);
            }

            Color color = on ? Theme.TEXT : Theme.TEXT_DIM;
            using SolidBrush text = new(Enabled ? color : Theme.Fade(color, 0.5f));
            g.DrawString(_items[i], theme.Small, text,
                cell.Left + PAD, cell.Top + ((cell.Height - theme.Small.Height) / 2f) + 1f, StringFormat.GenericTypographic);
        }
    }

    private int IndexAt(float x)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            // Ranges are half-open, so a shared edge belongs to the cell on its right; an x
            // outside every cell gives −1, which Activate ignores.
            if (x >= _edges[i] && x < _edges[i + 1])
            {
                return i;
            }
        }
        return -1;
    }
}
