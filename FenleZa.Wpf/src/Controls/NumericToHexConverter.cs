using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace FenleZa.Wpf.Controls
{
    /// <summary>
    /// Class used to convert number byte number to hex string
    /// </summary>
    [ValueConversion(typeof(int), typeof(String))]
    class NumericToHexConverter : IValueConverter
    {
        /// <summary>
        /// Returns string value from number formated in HEX
        /// </summary>
        /// <param name="value">value</param>
        /// <param name="targetType">targetType</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <returns></returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (targetType != typeof(String))
                throw new InvalidOperationException("The target must be string");
            // Widths are fixed per type: byte 10 gives "0A", ushort 26 gives "001A", and a uint
            // always gives 8 digits. Types are matched exactly, so any other numeric type yields
            // an empty string.
            if (value is byte) // byte to String
            {
                return ((Byte)value).ToString("X2");
            }
            if (value is UInt16) // UInt16 to String
            {
                return ((UInt16)value).ToString("X4");
            }
            if (value is UInt32) // UInt32 to String
            {
                return ((UInt32)value).ToString("X8");
            }
            return ""; // not expected type
        }

        /// <summary>
        /// Returns number value from string formated in HEX
        /// </summary>
        /// <param name="value">value</param>
        /// <param name="targetType">targetType</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <returns></returns>
        public object ConvertBack(object value, Type targetType, object parameter,
                System.Globalization.CultureInfo culture)
        {
            // Only nullable byte, ushort and uint targets are parsed; a non-nullable target gets
            // 0. HexNumber allows surrounding whitespace but no "0x" prefix. Null, malformed or
            // out-of-range text, e.g. "1FF" for a byte, throws inside the try and comes back as
            // UnsetValue, a conversion error that leaves the source unchanged.
            string hexText = (string)value;
            try
            {
                // Parse hex according to the target type
                if (targetType == typeof(Byte?)) // byte
                    return Byte.Parse(hexText, NumberStyles.HexNumber);
                else if (targetType == typeof(UInt16?))// ushort
                    return UInt16.Parse(hexText, NumberStyles.HexNumber);
                else if (targetType == typeof(UInt32?))// uint
                    return UInt32.Parse(hexText, NumberStyles.HexNumber);
                else // another value, decimal or int or non initialize
                    return 0;
            }
            catch
            {
                return DependencyProperty.UnsetValue;
            }
        }
    }
}
