/*
 * Converts a row's Rx CAN state into the brush used to colour it, so the view can show each state
 * at a glance. Convert unboxes the bound value to int and matches it against the RxCanState
 * members in a switch, giving one fixed brush for each listed state. The binding can only run one
 * way, because ConvertBack always throws.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace FenleZa.Wpf.Controls
{
    /// <summary>
    /// Class used to convert RxCAN state to a color brush
    /// </summary>
    public class RxCANColorEnum : IValueConverter
    {
        /// <summary>
        /// Returns COLOR value from number RxCAN states enum
        /// </summary>
        /// <param name="value">value</param>
        /// <param name="targetType">targetType</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <returns></returns>
        object IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value, before any state has been set, gets the same green as Idle, which also
            // keeps the unboxing below from running on null.
            if (value == null)
                return Brushes.ForestGreen;

            // The bound value must unbox to int, so the source has to hand over a state value and
            // not a string or other type.
            switch ((int)value)
            {
                case (int)FenleZa.Core.Models.TruckConfig.RxCanMessage.RxCanState.Idle:
                    return Brushes.ForestGreen;

                case (int)FenleZa.Core.Models.TruckConfig.RxCanMessage.RxCanState.Disabled:
                    return Brushes.Red;

                case (int)FenleZa.Core.Models.TruckConfig.RxCanMessage.RxCanState.WaitingForResponse:
                    return Brushes.LightGreen;

                case (int)FenleZa.Core.Models.TruckConfig.RxCanMessage.RxCanState.ComparingData:
                    return Brushes.CornflowerBlue;

                case (int)FenleZa.Core.Models.TruckConfig.RxCanMessage.RxCanState.SendingReply:
                    return Brushes.MediumPurple;

                case (int)FenleZa.Core.Models.TruckConfig.RxCanMessage.RxCanState.SendingWrongResponse:
                    return Brushes.Yellow;

                case (int)FenleZa.Core.Models.TruckConfig.RxCanMessage.RxCanState.UnexpectedResponse:
                    return Brushes.Orange;

                // Any value that matches none of the listed states falls back to the Idle green,
                // so it is not marked as an error.
                default:
                    return Brushes.ForestGreen;
            }
        }

        /// <summary>
        /// Not supported
        /// </summary>
        /// <param name="value">value</param>
        /// <param name="targetType">targetType</param>
        /// <param name="parameter">parameter</param>
        /// <param name="culture">culture</param>
        /// <exception cref="NotSupportedException"></exception>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // There is no mapping from a brush back to a state, so any binding that uses this
            // converter must be OneWay.
            throw new NotSupportedException();
        }
    }
}
