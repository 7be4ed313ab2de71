// The project's value converters (PriviRo.Converters).
using System;
using System.Collections.Generic;
using System.Globalization;
using PriviRo.Extensions;
using SellaNex;
using Xamarin.Forms;

namespace PriviRo.Converters
{
    public class InvertBoolConverter : IValueConverter
    {
        /// <summary>
        /// Anything other than a boolean true, including null and non-bool values, gives true.
        /// ConvertBack does the same, so a two-way binding inverts in both directions.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }

    public class GreaterThanZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value != null && System.Convert.ToDouble(value, CultureInfo.InvariantCulture) > 0;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class EnsurePositiveConverter : IValueConverter
    {
        /// <summary>
        /// Null counts as 0 and negatives are clamped to 0; the result is always a double.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Math.Max(0d, System.Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture));
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class MultiplierConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A missing parameter multiplies by 1, and the invariant culture makes "0.5" parse
            // with a dot. Value 7 with parameter "0.5" gives 3.5, which the int cast on the next
            // line truncates to 3 when the target is int.
            double result = System.Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture) * System.Convert.ToDouble(parameter ?? 1, CultureInfo.InvariantCulture);
            return targetType == typeof(int) ? (object)(int)result : result;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// The ContentProperty lets XAML list the converters directly inside the group element.
    /// </summary>
    [ContentProperty("Converters")]
    public class ValueConverterGroup : IValueConverter
    {
        public List<IValueConverter> Converters { get; } = new List<IValueConverter>();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Each converter's output feeds the next one. Every converter gets the final
            // targetType and the same parameter, and an empty list returns the value unchanged.
            foreach (var converter in Converters)
                value = converter.Convert(value, targetType, parameter, culture);
            return value;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class DateToShortDateStrConverter : IValueConverter
    {
        /// <summary>
        /// The value is moved to local time before it is formatted with the app culture's short
        /// date pattern. A DateTime of Unspecified kind is treated as UTC by ToLocalTime, and any
        /// non-DateTime gives an empty string.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is DateTime d ? d.ToLocalTime().ToString("d", LocalizationWorker.CurrentCultureInfo) : string.Empty;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public static class TalmenexConverterHelpers
    {
        /// <summary>
        /// The enum name itself, such as ALARM, is the key passed to _.
        /// </summary>
        public static string StatusToLabel(FireItemState state) => state.ToString()._();

        public static Color StatusToColor(FireItemState state)
        {
            string key;
            // States are grouped onto shared resource keys. STANDBY alone returns a fixed green
            // without any lookup, and states not listed use SecondaryBgColor.
            switch (state)
            {
                case FireItemState.ALARM:
                case FireItemState.PRE_ALARM:
                case FireItemState.PRE_EXTINGUISH:
                case FireItemState.EXTINGUISH: key = "AlarmColor"; break;
                case FireItemState.FAULT: key = "FaultColor"; break;
                case FireItemState.EARLY_WARNING:
                case FireItemState.BYPASSED:
                case FireItemState.EXT_EXTERNAL_STOP:
                case FireItemState.EXT_MANUAL_STOP:
                case FireItemState.EXT_MANUAL_BYPASSED:
                case FireItemState.EXT_AUTO_BYPASSED: key = "WarningColor"; break;
                case FireItemState.TEST: key = "TestColor"; break;
                case FireItemState.STANDBY: return Color.Green;
                default: key = "SecondaryBgColor"; break;
            }
            // With no running application or a missing key the result is Gray; a resource under
            // the key that is not a Color makes the cast throw.
            return Application.Current != null && Application.Current.Resources.TryGetValue(key, out object color) ? (Color)color : Color.Gray;
        }
    }

    public class TalmenexStatusToColorConverter : IValueConverter
    {
        /// <summary>
        /// Values that are not a FireItemState get Gray without reaching the helper.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is FireItemState s ? TalmenexConverterHelpers.StatusToColor(s) : Color.Gray;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class TalmenexStatusToLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is FireItemState s ? TalmenexConverterHelpers.StatusToLabel(s) : string.Empty;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public class TalmenexPointTypeToIcon : IValueConverter
    {
        // The glyphs of talmenex-font: one code point per point type from U+E900.
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is PointType t ? ((char)(0xE900 + (int)t)).ToString() : string.Empty;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
