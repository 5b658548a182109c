/*
 * Turns a certificate's ValidityStatus into a bool for bindings: true only when the bound value
 * equals the status given as the converter parameter. Converting back throws
 * NotSupportedException.
 */
using ObteVo.Data.Table;
using System;
using Xamarin.Forms;

namespace ObteVo.Utils
{
    public class CertStatusVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Both casts throw if the parameter or the value is null or is not a ValidityStatus.
            ValidityStatus valueToMatch = (ValidityStatus) parameter;
            ValidityStatus certStatus = (ValidityStatus) value;
            return valueToMatch == certStatus;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
