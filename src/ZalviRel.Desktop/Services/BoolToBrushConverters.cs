using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZalviRel.Desktop.Services;

/// <summary>Maps a bool to one of two brushes.</summary>
public abstract class BoolToBrushConverter(object whenTrue, object whenFalse) : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? whenTrue : whenFalse;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Success strip of a history row: green when true, red when false.</summary>
public sealed class BoolToStatusBrushConverter() : BoolToBrushConverter(Brushes.SeaGreen, Brushes.IndianRed)
{
    public static BoolToStatusBrushConverter Instance { get; } = new();
}

/// <summary>Error lines in red; other lines keep the default foreground.</summary>
public sealed class BoolToErrorBrushConverter() : BoolToBrushConverter(Brushes.IndianRed, AvaloniaProperty.UnsetValue)
{
    public static BoolToErrorBrushConverter Instance { get; } = new();
}
