/*
 * One-way value converter: it returns "Default model" when the bound value is null, blank or not a
 * string, and otherwise returns the string unchanged. ConvertBack throws, so it only works in
 * one-way bindings.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Scribe0_WinUI_App.Views
{
    public sealed class ModelLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = value as string;
            return string.IsNullOrWhiteSpace(s) ? "Default model" : s;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
