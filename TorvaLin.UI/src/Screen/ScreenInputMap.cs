namespace TorvaLin.UI.Screen;

/// <summary>From a point in the viewer's scroller to a pixel of the remote desktop.</summary>
public static class ScreenInputMap
{
    /// <summary>
    /// Maps (<paramref name="px"/>, <paramref name="py"/>) in the scroller to the picture's pixel
    /// under it; the picture is the remote desktop at its real size, so that pixel is the host's.
    /// In fit mode the picture is scaled uniformly and centred in the viewport; in real size it is
    /// centred while smaller than the viewport and scrolled by the offsets otherwise.
    /// <paramref name="x"/>/<paramref name="y"/> get the point clamped to the picture even when it
    /// is off it (so a drag keeps its edge); the result says whether it was on the picture.
    /// </summary>
    public static bool TryMap(double px, double py, double viewportWidth, double viewportHeight,
        double pictureWidth, double pictureHeight, bool fit, double horizontalOffset, double verticalOffset,
        ref ushort x, ref ushort y)
    {
        if (pictureWidth <= 0 || pictureHeight <= 0) return false;
        double bx, by;
        if (fit)
        {
            double s = ScreenScalingPolicy.FitRatio(viewportWidth, viewportHeight, pictureWidth, pictureHeight);
            bx = (px - (viewportWidth - pictureWidth * s) / 2) / s;
            by = (py - (viewportHeight - pictureHeight * s) / 2) / s;
        }
        else
        {
            bx = px + horizontalOffset - Math.Max(0, (viewportWidth - pictureWidth) / 2);
            by = py + verticalOffset - Math.Max(0, (viewportHeight - pictureHeight) / 2);
        }
        bool inside = bx >= 0 && by >= 0 && bx < pictureWidth && by < pictureHeight;
        x = (ushort)Math.Clamp((int)Math.Floor(bx), 0, Math.Min(ushort.MaxValue, (int)Math.Ceiling(pictureWidth) - 1));
        y = (ushort)Math.Clamp((int)Math.Floor(by), 0, Math.Min(ushort.MaxValue, (int)Math.Ceiling(pictureHeight) - 1));
        return inside;
    }
}
