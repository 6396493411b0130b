/*
 * Measures text on one shared 1x1 bitmap surface that is created with the class. The overload
 * without a width gives a single-line typographic size. The width overload wraps to that width
 * with the default format and unlimited height, which is how the patch notes panel measures its
 * notes.
 */
namespace MelteNor.Ui;

/// <summary>A single 1x1 graphic configured once so measuring jobs (text sizes for layout) never
/// allocates a throwaway surface in a paint loop.</summary>
internal static class Measure
{
    private static readonly Bitmap SURFACE = new(1, 1);
    private static readonly Graphics GRAPHICS = Graphics.FromImage(SURFACE);

    public static SizeF Text(string text, Font font) =>
        GRAPHICS.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);

    public static SizeF Text(string text, Font font, float width) =>
        GRAPHICS.MeasureString(text, font, new SizeF(width, float.MaxValue), StringFormat.GenericDefault);

    public static float Tracked(string text, Font font, float tracking) =>
        Theme.MeasureTracked(GRAPHICS, text, font, tracking);
}
