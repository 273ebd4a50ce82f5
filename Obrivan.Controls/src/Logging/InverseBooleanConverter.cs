/*
 * Maps a boolean to visibility in reverse: true gives Collapsed, while false or any non-bool value
 * gives Visible. Converting back returns true only for Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;


namespace Obrivan.Controls.Logging
{
  public class InverseBooleanConverter:IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var b = false;
      if (value is bool)
        b = (bool)value;
      else if (value is bool?)
        b = ((bool?)value).Value;
      return b ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return value is Visibility && (Visibility)value == Visibility.Collapsed;
    }
  }
}
