/*
 * Four WPF binding converters map a bool or string value to Visibility or to a negated bool. Each
 * Convert checks the value's runtime type first, so null or a value of another type gets a fixed
 * default instead of throwing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace UsbAirClient.Converters;

/// <summary>
/// Converts a boolean to WPF Visibility (true → Visible, false → Collapsed).
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only a boxed true gives Visible; false, null and any non-bool value all collapse.
        if (value is bool b && b)
            return Visibility.Visible;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Hidden converts back to false, the same as Collapsed, so a Hidden value does not survive
        // a round trip.
        if (value is Visibility v)
            return v == Visibility.Visible;
        return false;
    }
}

/// <summary>
/// Inverted version: false → Visible, true → Collapsed.
/// </summary>
public class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b && b)
            return Visibility.Collapsed;
        // Null and non-bool values show the element here, which is the opposite default from
        // BoolToVisibilityConverter.
        return Visibility.Visible;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is Visibility v)
            return v == Visibility.Collapsed;
        return false;
    }
}

/// <summary>
/// Inverted boolean passthrough: true → false, false → true.
/// </summary>
public class InverseBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b)
            return !b;
        // A non-bool value, null included, passes through unchanged in both directions.
        return value!;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b)
            return !b;
        return value!;
    }
}

/// <summary>
/// Converts a non-empty string to Visible, null/empty to Collapsed.
/// </summary>
public class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string s && !string.IsNullOrEmpty(s))
            return Visibility.Visible;
        return Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only one-way bindings are supported; a two-way binding that writes back will throw here.
        throw new NotSupportedException();
    }
}
