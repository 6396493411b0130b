/*
 * Base for window-drawn elements: the host sets their position and their hover and press flags,
 * and subclasses supply the painting. Tick eases HoverAmount toward 1 while the widget is hovered
 * and enabled, and toward 0 otherwise, for subclasses to use in Paint. The default Activate raises
 * Click without checking Usable, so the host decides when a widget may be activated.
 */
namespace MelteNor.Ui;

/// <summary>
/// Something the window draws, at a place the window chose. Hover and press are properties the
/// window sets from its own mouse events — the widget never listens.
/// </summary>
internal abstract class Widget
{
    /// <summary>Where it is allowed to draw, handed down by the surface it sits on.</summary>
    public RectangleF Bounds { get; set; }

    /// <summary>Set by the window's mouse handling.</summary>
    public bool Hovered { get; set; }

    public bool Pressed { get; set; }
    public bool Visible { get; set; } = true;
    public bool Enabled { get; set; } = true;

    /// <summary>The hover wash, eased rather than snapped so a widget never strobes when the
    /// pointer is shaking over its edge.</summary>
    protected float HoverAmount { get; private set; }

    /// <summary>
    /// Maximum change of HoverAmount per second; at 60 frames a second each Tick moves it by about
    /// 0.15.
    /// </summary>
    private const float HOVER_SPEED = 9; // Full wash in about a tenth of a second.

    /// <summary>True when the pointer could act on this right now, rather than recomputing the
    /// same two conditions.</summary>
    public bool Usable => Visible && Enabled;

    /// <summary>One frame of animation.</summary>
    public virtual void Tick(float seconds)
    {
        // A disabled widget fades its wash out even while hovered.
        var target = Hovered && Enabled ? 1f : 0f;
        // The step is clamped to the speed limit, so HoverAmount stops exactly at the target.
        HoverAmount += Math.Clamp(target - HoverAmount, -HOVER_SPEED * seconds, HOVER_SPEED * seconds);
    }

    public abstract void Paint(Graphics g, Theme theme);

    /// <summary>A pointer position over this widget. Default does nothing; widgets that care
    /// override it.</summary>
    public virtual void MouseMove(PointF point) { }

    /// <summary>Raised when the widget is activated.</summary>
    public event EventHandler? Click;

    /// <summary>Where the press is taken. Default forwards to <see cref="Click"/>.</summary>
    public virtual void Activate(PointF point) => Click?.Invoke(this, EventArgs.Empty);
}
