using System;
using System.Globalization;
using System.Windows.Data;

namespace WelriLix.Views;

/// <summary>
/// Converts an RF power value (0–255) to a bar height in device-independent
/// pixels.
/// Scale: 0 → 2 px, 255 → 80 px.
/// </summary>
public class RfHeightConverter : IValueConverter
{
    /// <summary>
    /// The converter holds no state, so one shared instance can serve every binding.
    /// </summary>
    public static readonly RfHeightConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The scale is linear at 80/255 px per unit: 128 gives about 40.2 px, and 0–6 clamp to the
        // 2 px floor.
        if (value is int rf)
            return Math.Max(2.0, rf * 80.0 / 255.0);
        // Non-int values, null included, get the minimum height.
        return 2.0;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
