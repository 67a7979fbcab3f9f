/*
 * Turns null into Collapsed and any other value into Visible, for one-way bindings; ConvertBack
 * throws NotSupportedException, so two-way bindings cannot write back through it.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    public sealed class NullToVisibilityConverter : IValueConverter
    {
        /// <inheritdoc />
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value == null) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <inheritdoc />
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
