/*
 * Declares the application class, started through StartupUri in App.xaml, and a one-way converter
 * that shows any bound value as its ToString text; ConvertBack throws, so bindings cannot write
 * back.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PumpingSchedule
{
    public partial class App : Application
  {

  }

  public class DateTimeConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // Convert the DateTime value to a string (or any other desired format)
      return value.ToString();
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }


  }


}
