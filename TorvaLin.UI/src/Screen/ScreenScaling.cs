namespace TorvaLin.UI.Screen;

/// <summary>How the remote picture is resampled on screen.</summary>
public enum ScreenScaling { Linear, NearestNeighbor, Fant }

/// <summary>Picks the resampling for the scale the picture is drawn at.</summary>
public static class ScreenScalingPolicy
{
    /// <summary>
    /// <paramref name="scale"/> is device pixels per remote pixel. A whole scale (1:1, 2:1) keeps
    /// pixels sharp with nearest neighbour; shrinking uses Fant once the picture has settled and
    /// cheap linear while it moves; any other enlargement is linear.
    /// </summary>
    public static ScreenScaling Choose(double scale, bool settled)
    {
        if (scale >= 1 && Math.Abs(scale - Math.Round(scale)) < 0.01) return ScreenScaling.NearestNeighbor;
        if (scale < 1 && settled) return ScreenScaling.Fant;
        return ScreenScaling.Linear;
    }

    /// <summary>The uniform scale that fits the picture in the viewport; 1 when either is empty.</summary>
    public static double FitRatio(double viewportWidth, double viewportHeight, double pictureWidth, double pictureHeight)
    {
        if (viewportWidth <= 0 || viewportHeight <= 0 || pictureWidth <= 0 || pictureHeight <= 0) return 1;
        return Math.Min(viewportWidth / pictureWidth, viewportHeight / pictureHeight);
    }
}
