/*
 * Turns a render template item's channel count into a localized name for display and search. It
 * gives mono, stereo, or 5.1/7.1 surround when channel flags are set, otherwise a generic count,
 * and marks multi-stream audio.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using static CalsaVel.Vegas.RenderDialog.Localization.RenderDialog;

namespace CalsaVel.Vegas.RenderDialog.ValueConverters
{
    [ValueConversion(typeof(IRenderTemplateItem), typeof(String), ParameterType = typeof(String))]
    public class ChannelCountToNameStringConverter // plain class (no WPF IValueConverter), so the filters and file-name tokens load without WPF
    {
        private const string FormatItem = "{0}";

        public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
        {               
            IRenderTemplateItem renderTemplateItem = value as IRenderTemplateItem;
            // A missing item and a null or zero channel count both produce an empty string.
            if (renderTemplateItem == null || renderTemplateItem.Channels.GetValueOrDefault() == 0)
            {
                return string.Empty;
            }

            string format = parameter as String;

            string text = string.Empty;
            // A surround name needs both the exact count and non-default channel flags, so 6
            // channels without flags fall through to the generic count text.
            if (renderTemplateItem.ChannelFlags.GetValueOrDefault() != default(AudioChannelFlags))
            {
                switch (renderTemplateItem.Channels.Value)
                {
                    case 6:
                        text = Strings.Surround51;
                        break;
                    case 8:
                        text = Strings.Surround71;
                        break;
                }
            }

            if (string.IsNullOrEmpty(text))
            {
                switch (renderTemplateItem.Channels.Value)
                {
                    case 1:
                        text = Strings.Mono;
                        break;
                    case 2:
                        text = Strings.Stereo;
                        break;
                    default:
                        text = String.Format(culture, Strings.Channels, renderTemplateItem.Channels.Value);
                        break;
                }
            }

            // The marker is appended as a space and the localized Multiple text in parentheses,
            // before the outer format below is applied.
            if (renderTemplateItem.IsMultiStreamAudio)
            {
                text += String.Format(culture, " ({0})", Strings.Multiple);
            }

            // A string parameter is a format whose {0} receives the finished name; otherwise the
            // name is returned as is.
            return String.Format(culture, format ?? FormatItem, text);
        }

        public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
