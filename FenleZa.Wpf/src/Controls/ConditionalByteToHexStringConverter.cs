using System;
using System.Windows.Controls;
using System.Windows.Data;

namespace FenleZa.Wpf.Controls
{
    /// <summary>
    /// Class used for conditional conversion of byte number to hex string
    /// </summary>
    public class ConditionalByteToHexStringConverter : IValueConverter
    {
        /// <summary>
        /// parameter must be a CheckBox with a definite IsChecked; it is read outside the try, so a
        /// missing parameter or an indeterminate box throws instead of returning null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(string))
                throw new InvalidOperationException("The target must be string");

            // Parameter here is CheckBox isChecked bool value
            var IsHex = (parameter as CheckBox).IsChecked.Value;
            

            try
            {
                if (value != null)
                {
                    // The unbox only succeeds for a boxed byte; any other type throws and the
                    // catch turns it into null. "X" adds no padding: 10 shows as "A" in hex and as
                    // "10" otherwise.
                    if (IsHex)
                        return ((byte)value).ToString("X");
                    else // format to Byte
                        return ((byte)value).ToString();

                }
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            var IsHex = (parameter as CheckBox).IsChecked.Value;

            try
            {
                if (value != null)
                {
                    // The typed text is parsed back to a byte; text that does not parse gives null.
                    if (IsHex)
                        return byte.Parse((string)value, System.Globalization.NumberStyles.HexNumber);
                    else // parse as Byte
                        return byte.Parse((string)value);
                }
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
