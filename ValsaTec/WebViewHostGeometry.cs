/*
 * Decides whether a web view host is ready by requiring it to be attached, visible and arranged,
 * with a finite position and a finite, strictly positive size and scaling.
 */
namespace ValsaTec;

internal static class WebViewHostGeometry
{
    public static bool IsReady(
        bool attached,
        bool visible,
        bool arranged,
        double x,
        double y,
        double width,
        double height,
        double scaling)
    {
        return attached
            && visible
            && arranged
            && double.IsFinite(x)
            && double.IsFinite(y)
            && double.IsFinite(width)
            && width > 0
            && double.IsFinite(height)
            && height > 0
            && double.IsFinite(scaling)
            && scaling > 0;
    }
}
