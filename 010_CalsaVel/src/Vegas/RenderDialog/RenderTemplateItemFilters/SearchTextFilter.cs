/*
 * Filters render template items by free search text. The text is split on ';' into terms, and an
 * item passes only if every term appears, case-insensitively, in at least one of its attributes.
 * Text attributes are searched directly. Numeric and enum attributes are first rendered as display
 * strings by shared static converters, so a term must match that rendered text, such as 1.778:1 or
 * 8.0 Mb/s. Changing SearchText raises FilterChanged, and the wrapped Filter provides IsActive and
 * Evaluate.
 */
using CalsaVel.Vegas.RenderDialog.Filters;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CalsaVel.Vegas.RenderDialog.ValueConverters;

namespace CalsaVel.Vegas.RenderDialog.RenderTemplateItemFilters
{
    public class SearchTextFilter : IFilter<IRenderTemplateItem>, INotifyPropertyChanged
    {
        private Filter<IRenderTemplateItem> _filter;
        /// <summary>
        /// Static, so one converter of each kind is shared by all instances; the converters shown
        /// in this code keep no state between calls.
        /// </summary>
        private static ResolutionStringConverter _resolutionConverter = new ResolutionStringConverter();
        private static AspectRatioStringConverter _ratioConverter = new AspectRatioStringConverter();
        private static FormatStringConverter _formatConverter = new FormatStringConverter();
        private static SIPrefixFormatStringConverter _SIFormatConverter = new SIPrefixFormatStringConverter();
        private static VideoFieldOrderToNameStringConverter _fieldOrderConverter = new VideoFieldOrderToNameStringConverter();
        private static ChannelCountToNameStringConverter _channelsConverter = new ChannelCountToNameStringConverter();
        private static HDRModeToNameStringConverter _hdrModeConverter = new HDRModeToNameStringConverter();

        public SearchTextFilter()
        {
            // The inner filter evaluates FilterStringList. Its events are forwarded with the inner
            // filter's own sender rather than this object.
            _filter = new Filter<IRenderTemplateItem>(FilterStringList);
            _filter.PropertyChanged += (sender, args) => { PropertyChanged?.Invoke(sender, args); };
            _filter.FilterChanged += () => { FilterChanged?.Invoke(); };
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get
            {
                return _searchText;
            }
            set
            {
                // Assigning the same text again does nothing, so no event fires.
                if (_searchText != value)
                {
                    // The IsCommandEnabled of the ClearFilter button depends on HasText
                    // Send notification only when string has transitioned between empty and non-empty.
                    bool sendNotification = (!string.IsNullOrEmpty(_searchText) != !string.IsNullOrEmpty(value));

                    _searchText = value;

                    NotifyPropertyChanged(nameof(SearchText));
                    // The order is SearchText, then FilterChanged, then HasText if the empty state
                    // flipped. Typing a into an empty box sends all three; adding b afterwards
                    // sends only the first two.
                    FilterChanged?.Invoke();

                    if (sendNotification)
                    {
                        NotifyPropertyChanged(nameof(HasText));
                    }
                }
            }
        }

        public bool HasText
        {
            get { return !string.IsNullOrEmpty(SearchText); }
        }

        /// <summary>
        /// Empty search text yields no terms, so every item passes. For example, "1080; 29.97"
        /// gives the terms 1080 and " 29.97", which trims to 29.97, and the item must match both. A
        /// blank term such as " " survives RemoveEmptyEntries, trims to empty and matches any item
        /// with a non-null title, because IndexOf of an empty string is 0.
        /// </summary>
        private bool FilterStringList(IRenderTemplateItem templateItem)
        {
            // Split string into a list of sub strings, using ';' as a the delimiter.
            // Each sub string is it's own search criteria and all sub strings must match
            // the item for the item to be output by the filter.
            string[] strArr = SearchText.Split(new char[] {';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string str in strArr)
            {
                // Stops at the first term that matches nothing, so later terms are not checked.
                if (false == FilterAnyProperty(str.Trim(), templateItem))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool FilterAnyProperty(string text, IRenderTemplateItem templateItem)
        {
            // Short-circuit OR: the first attribute containing the term ends the search. The order
            // affects only how much work is done, not the result.
            return 
                FilterTitle(text, templateItem) 
                || FilterCodec(text, templateItem)
                || FilterContainer(text, templateItem)
                || FilterResolution(text, templateItem)
                || FilterRatio(text, templateItem)
                || FilterFrameRate(text, templateItem)
                || FilterColorDepth(text, templateItem)
                || FilterFieldOrder(text, templateItem)
                || FilterAudioBitDepth(text, templateItem)
                || FilterSampleRate(text, templateItem)
                || FilterChannels(text, templateItem)
                || FilterHDRMode(text, templateItem)
                || FilterAudioCodec(text, templateItem)
                || FilterPixelAspect(text, templateItem)
                || FilterVideobps(text, templateItem)
                || FilterAudiobps(text, templateItem);
        }

        private static bool FilterTitle(string text, IRenderTemplateItem templateItem)
        {
            // A null title makes the lifted comparison null >= 0 false, so missing text never
            // matches; the codec, container and audio codec checks behave the same way.
            return templateItem.Title?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool FilterCodec(string text, IRenderTemplateItem templateItem)
        {
            return templateItem.Codec?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool FilterContainer(string text, IRenderTemplateItem templateItem)
        {
            return templateItem.Container?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool FilterResolution(string text, IRenderTemplateItem templateItem)
        {
            // Each converted attribute is searched the same way: the converter renders the value
            // as display text, and the term must occur anywhere in it, ignoring case.
            string resolution =
                (string)_resolutionConverter.Convert(templateItem.Resolution, typeof(String), null, CultureInfo.CurrentCulture);
            int index = resolution.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterRatio(string text, IRenderTemplateItem templateItem)
        {
            // The term is matched against the converter's output, so 16:9 finds a ratio of 16:9
            // but not one stored as 1920:1080, which renders as 1.778:1.
            string ratio = 
                (string)_ratioConverter.Convert(templateItem.Ratio, typeof(String), null, CultureInfo.CurrentCulture);
            int index = ratio.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterFrameRate(string text, IRenderTemplateItem templateItem)
        {
            // This pattern has no field-rate doubling or i suffix, unlike
            // FramerateStringConverter's default, which shows an interlaced 29.97 item as 59.94i
            // fps.
            string frameRate =
                (string)_formatConverter.Convert(templateItem.FrameRate, typeof(String), "{0:0.###} fps", CultureInfo.CurrentCulture);
            int index = frameRate.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterColorDepth(string text, IRenderTemplateItem templateItem)
        {
            string colorDepth =
                (string)_formatConverter.Convert(templateItem.ColorDepth, typeof(String), "{0:F0} Bit", CultureInfo.CurrentCulture);
            int index = colorDepth.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterFieldOrder(string text, IRenderTemplateItem templateItem)
        { 
            string fieldOrder =
                (string)_fieldOrderConverter.Convert(templateItem.FieldOrder, typeof(String), null, CultureInfo.CurrentCulture);
            int index = fieldOrder.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterAudioBitDepth(string text, IRenderTemplateItem templateItem)
        {
            string audioBitDepth =
                (string)_formatConverter.Convert(templateItem.AudioBitDepth, typeof(String), "{0:F0} Bit", CultureInfo.CurrentCulture);
            int index = audioBitDepth.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterSampleRate(string text, IRenderTemplateItem templateItem)
        {
            // {0:N0} inserts the current culture's group separator, so 48000 reads 48,000 Hz in
            // en-US and a term of 48000 would not match that text.
            string sampleRate =
                (string)_formatConverter.Convert(templateItem.SampleRate, typeof(String), "{0:N0} Hz", CultureInfo.CurrentCulture);
            int index = sampleRate.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterChannels(string text, IRenderTemplateItem templateItem)
        {
            string channels =
                (string)_channelsConverter.Convert(templateItem, typeof(String), null, CultureInfo.CurrentCulture);
            int index = channels.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterHDRMode(string text, IRenderTemplateItem templateItem)
        {
            string hdrMode =
                (string)_hdrModeConverter.Convert(templateItem.HDRMode, typeof(String), null, CultureInfo.CurrentCulture);
            int index = hdrMode.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterAudioCodec(string text, IRenderTemplateItem templateItem)
        {
            return templateItem.AudioCodec?.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool FilterPixelAspect(string text, IRenderTemplateItem templateItem)
        {
            string pixelAspect =
                (string)_formatConverter.Convert(templateItem.PixelAspect, typeof(String), "{0:F3}", CultureInfo.CurrentCulture);
            int index = pixelAspect.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterVideobps(string text, IRenderTemplateItem templateItem)
        {
            // With this pattern, 8,000,000 becomes 8.0 Mb/s, so terms such as 8.0 M or Mb/s match;
            // the decimal separator follows the current culture.
            string videoBitrate =
                (string)_SIFormatConverter.Convert(templateItem.Videobps, typeof(String), "{0:F1} {1}b/s", CultureInfo.CurrentCulture);
            int index = videoBitrate.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        private static bool FilterAudiobps(string text, IRenderTemplateItem templateItem)
        {
            string audioBitrate =
                (string)_SIFormatConverter.Convert(templateItem.Audiobps, typeof(String), "{0:F1} {1}b/s", CultureInfo.CurrentCulture);
            int index = audioBitrate.IndexOf(text, StringComparison.OrdinalIgnoreCase);
            return (index >= 0);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action FilterChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when no name is given, but every call in
        /// this class passes one explicitly.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public bool IsActive
        {
            get { return _filter.IsActive; }
            set { _filter.IsActive = value; }
        }

        /// <summary>
        /// Delegates to the inner filter built over FilterStringList, which reads the current
        /// SearchText on every call.
        /// </summary>
        public bool Evaluate(IRenderTemplateItem c)
        {
            return _filter.Evaluate(c);
        }
    }
}
