using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace OverlayOS.Helpers;

/// <summary>
/// Converts a boolean value to Visibility (inverted: true = Collapsed, false = Visible).
/// </summary>
public class InverseBooleanToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Any non-bool input, null included, yields Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return boolValue ? Visibility.Collapsed : Visibility.Visible;
        }
        return Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Visibility visibility)
        {
            // Only Collapsed maps back to true. Hidden and Visible both give false.
            return visibility == Visibility.Collapsed;
        }
        return false;
    }
}

/// <summary>
/// Converts null to Visibility.Collapsed, non-null to Visibility.Visible.
/// </summary>
public class NullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// If true, reverses the conversion: null = Visible, non-null = Collapsed.
    /// </summary>
    public bool IsInverted { get; set; } = false;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a null reference counts. An empty string, zero or an empty collection is non-null
        // and stays visible.
        bool isNull = value == null;

        if (IsInverted)
        {
            return isNull ? Visibility.Visible : Visibility.Collapsed;
        }

        return isNull ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

/// <summary>
/// Converts an int count to Visibility (> 0 = Visible, 0 = Collapsed).
/// </summary>
public class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed int matches. Null, other numeric types and zero or negative counts all give
        // Collapsed.
        if (value is int count)
        {
            return count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
