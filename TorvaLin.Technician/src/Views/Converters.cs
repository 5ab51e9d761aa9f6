using System.Globalization;
using System.Windows;
using System.Windows.Data;
using TorvaLin.UI;

namespace TorvaLin.Technician.Views;

/// <summary>Visible when the bound value's text equals the parameter: an enum value such as
/// "Session", or "False" to show something while a flag is off.</summary>
public sealed class IsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter as string, StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}

/// <summary>A view model's tone word (ok, info, warn, error, idle) as the theme's brush for it.</summary>
public sealed class ToneConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Palette.ForTone(value as string ?? "");

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
