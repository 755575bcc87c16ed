/*
 * Formats a template item's frame rate as text, doubling it to a field rate and adding an i suffix
 * when the item is interlaced.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace CalsaVel.Vegas.RenderDialog.ValueConverters
{
    [ValueConversion(typeof(IRenderTemplateItem), typeof(String), ParameterType = typeof(String))]
    public class FramerateStringConverter : IValueConverter
    {
        /// <summary>
        /// Format arguments are {0} the frame rate, {1} the field rate and {2} the suffix. The
        /// default shows the field rate, so 29.97 interlaced reads 59.94i fps, while progressive 25
        /// reads 25 fps.
        /// </summary>
        private const string FormatItem = "{1:0.###}{2} fps";

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }

            IRenderTemplateItem renderTemplateItem = (IRenderTemplateItem)value;

            if (renderTemplateItem?.FrameRate == null)
                return string.Empty;

            // A missing field order counts as progressive, so the rate is neither doubled nor
            // suffixed.
            bool bProgressive = 
                (renderTemplateItem.FieldOrder == null) || 
                (renderTemplateItem.FieldOrder == VideoFieldOrder.Progressive);

            double? dFieldRate = (bProgressive ? renderTemplateItem.FrameRate
                                  : 2 * renderTemplateItem.FrameRate);

            string interlaceAppendix = bProgressive ? "" : "i";

            String format = parameter as String;

            return String.Format(
                culture,
                format ?? FormatItem,
                renderTemplateItem.FrameRate,
                dFieldRate,
                interlaceAppendix);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
