/*
 * One-way WPF converter that turns an AspectRatio into text such as 16:9; when either term is 100
 * or more, it shows the ratio as a decimal against 1 instead.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalsaVel.Vegas.RenderDialog.ValueConverters
{
    [ValueConversion(typeof(AspectRatio), typeof(string), ParameterType = typeof(String))]
    public class AspectRatioStringConverter // plain class (no WPF IValueConverter), so the filters and file-name tokens load without WPF
    {
        /// <summary>
        /// A string converter parameter replaces this format, and it receives the two terms as {0}
        /// and {1}.
        /// </summary>
        private const string AspectRatioFormat = "{0:0.###}:{1:0.###}";
        private const int AspectRatioMinimumCutoff = 100;

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            AspectRatio aspectRatio = (AspectRatio)value;
            // Zero or negative terms give an empty string, which also keeps the divisions below
            // from dividing by zero.
            if (aspectRatio.Numerator <= 0 || aspectRatio.Denominator <= 0)
            {
                return string.Empty;
            }

            String format = parameter as String ?? AspectRatioFormat;

            int numAndDenMax = Math.Max(aspectRatio.Numerator, aspectRatio.Denominator);
            // Small terms print as they are, so 16:9 gives 16:9. From 100 up, 1920:1080 becomes
            // 1920/1080 = 1.7777… and prints as 1.778:1, while 1080:1920 prints as 1:1.778.
            if (numAndDenMax < AspectRatioMinimumCutoff)
            {
                return string.Format(culture, format, aspectRatio.Numerator, aspectRatio.Denominator);
            }
            else
            {
                if (aspectRatio.Numerator > aspectRatio.Denominator)
                {
                    return string.Format(culture, format, (double)aspectRatio.Numerator / aspectRatio.Denominator, 1);
                }
                else
                {
                    return string.Format(culture, format, 1, (double)aspectRatio.Denominator / aspectRatio.Numerator);
                }
            }
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
