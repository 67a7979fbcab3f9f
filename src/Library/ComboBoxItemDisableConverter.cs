/*
 * Returns true only when the bound value is a string equal to BuildItemVM.ConfigurationMix, null
 * for a null value and false for any other type; converting back throws NotSupportedException, so
 * bindings using it must stay one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Garvotia.MelraVia.AutoBuildExtension.Library
{
   public class ComboBoxItemDisableConverter : IValueConverter
   {
      public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
      {
         if (value == null)
            return null;
         if (!(value is string text))
            return false;
         return text == BuildItemVM.ConfigurationMix;
      }

      public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
      {
         throw new NotSupportedException();
      }
   }
}
