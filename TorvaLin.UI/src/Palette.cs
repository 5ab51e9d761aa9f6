using System.Windows.Media;

namespace TorvaLin.UI;

/// <summary>The HUD colours used from code; Themes/Theme.xaml holds the same ones as resources.</summary>
public static class Palette
{
    public static readonly Brush Neon = Make(0x00, 0xFF, 0x9C);
    public static readonly Brush Cyan = Make(0x00, 0xE5, 0xFF);
    private static readonly Brush Amber = Make(0xFF, 0xC2, 0x47);
    private static readonly Brush Red = Make(0xFF, 0x2A, 0x55);
    private static readonly Brush Dim = Make(0x6E, 0x99, 0x89);

    /// <summary>The brush of a tone: ok, info, warn, error; anything else (idle) is dim.</summary>
    public static Brush ForTone(string? tone) => tone switch
    {
        "ok" => Neon,
        "info" => Cyan,
        "warn" => Amber,
        "error" => Red,
        _ => Dim,
    };

    // Frozen, so one brush can be shared by every element and thread.
    private static Brush Make(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
