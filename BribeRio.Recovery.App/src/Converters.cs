using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BribeRio.Recovery.App;

/// <summary>Visible for true, a non-empty text, a nonzero number or any other object; collapsed
/// for false, null, "" and 0. The parameter "not" turns it round.</summary>
public sealed class VisibleConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        bool on = value switch
        {
            null => false,
            bool b => b,
            string s => s.Length > 0,
            int i => i != 0,
            _ => true,
        };
        if (parameter as string == "not") on = !on;
        return on ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>The colour of a state key (ok, warn, alert, gray) the view models hand out.</summary>
public sealed class ToneConverter : IValueConverter
{
    private static readonly Brush Ok = Frozen(21, 128, 61), Warn = Frozen(180, 83, 9), Alert = Frozen(185, 28, 28), Gray = Frozen(100, 116, 139), Ink = Frozen(16, 35, 63);

    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => (value as string) switch
    {
        "ok" or "good" or "verified" => Ok,
        "warn" or "partial" => Warn,
        "alert" or "damaged" or "overwritten" => Alert,
        "gray" or "unchecked" or "existing" => Gray,
        _ => Ink,
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>SemiBold for true, normal for false: the chosen tab.</summary>
public sealed class BoldConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? FontWeights.SemiBold : FontWeights.Normal;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Formats the first value (a Loc text with placeholders) with the others, in the
/// language's culture, so the result follows a language switch.</summary>
public sealed class FormatConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.Length > 0 && values[0] is string format ? string.Format(Loc.Instance.Culture, format, values[1..]) : "";

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}
