/*
 * WPF value converters for binding UI state to bools: one compares the bound string with
 * ConverterParameter, one negates a bool, and one shows an element only when the bound value is
 * not true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BeltaVex.Infrastructure.Converters;

/// <summary>문자열이 ConverterParameter와 같으면 true.</summary>
public sealed class StringEqualsToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.Equals(value as string, parameter as string, StringComparison.Ordinal);

    /// <summary>
    /// True writes the parameter back to the source. Any other value returns Binding.DoNothing, so
    /// unchecking leaves the source unchanged instead of clearing it.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? parameter! : Binding.DoNothing;
}

/// <summary>bool → bool 반전. IsEnabled 등에 사용.</summary>
public sealed class InverseBooleanConverter : IValueConverter
{
    /// <summary>
    /// Values that are not bool pass through unchanged in both directions.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b ? !b : value;
}

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null or non-bool input counts as false, so the element is Visible.
        var b = value is bool v && v;
        return (!b) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Collapsed or Hidden maps back to true, and Visible maps back to false; a non-Visibility
    /// value also gives false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility vis && vis != Visibility.Visible;
}
