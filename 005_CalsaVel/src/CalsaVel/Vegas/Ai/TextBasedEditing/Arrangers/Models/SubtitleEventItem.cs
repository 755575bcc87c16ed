/*
 * Serializable data for subtitle events. A SubtitleEventItem carries its track, start and end, its
 * word entries and optional manual segment boundaries; each SubtitleWordItem wraps a WordItem with
 * its own timing and type. SubtitleWordHighlightSettings stores the highlight style and keeps its
 * colors as packed ARGB integers behind Color properties that convert on each get and set.
 * TitleWithWords pairs a title entry with its words and is not marked serializable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models
{
    [Serializable]
    public class SubtitleWordItem
    {
        public WordItem Word { get; set; }
        public TimeCode WordLength { get; set; }
        public TimeCode WordStartTime { get; set; }
        public TimeCode WordEndTime { get; set; }
        public SubtitleWordType WordType { get; set; }

        /// <summary>
        /// Shows the wrapped text, or an empty string when there is no word or the word has no
        /// text.
        /// </summary>
        public override string ToString()
        {
            return Word?.Word ?? string.Empty;
        }
    }

    [Serializable]
    public class SubtitleEventItem
    {
        public int TrackNr { get; set; }
        public SolidColorBrush TrackColor { get; set; }
        public string EventID { get; set; }
        public TimeCode Start { get; set; }
        public TimeCode End { get; set; }
        public ObservableCollection<SubtitleWordItem> SubtitleWordList { get; set; }
        public TimeCode StartWord { get; set; }
        public TimeCode EndWord { get; set; }
        public long SortableStart { get; set; }

        public List<TitleSegmentBoundary> ManualTitleSegments { get; set; }
    }

    [Serializable]
    public class TitleSegmentBoundary
    {
        public TimeCode Start { get; set; }
        public TimeCode End { get; set; }

        public SubtitleWordType Type { get; set; }
    }

    [Serializable]
    public class SubtitleWordHighlightSettings
    {
        public string FontFamilyName { get; set; }
        public float FontSize { get; set; }
        public int ForegroundArgb { get; set; }
        public int BackgroundArgb { get; set; }
        public Color ForegroundColor
        {
            get => ColorFromArgb(ForegroundArgb);
            set => ForegroundArgb = ColorToArgb(value);
        }
        public Color BackgroundColor
        {
            get => ColorFromArgb(BackgroundArgb);
            set => BackgroundArgb = ColorToArgb(value);
        }
        public bool IsBold { get; set; }
        public bool IsItalic { get; set; }
        public bool IsUppercase { get; set; }

        /// <summary>
        /// A missing font name falls back to Arial, and the size is the subtitle size plus 2 with a
        /// floor of 1 (12 gives 14, -5 gives 1). Colors are copied, and bold, italic and uppercase
        /// stay false.
        /// </summary>
        public static SubtitleWordHighlightSettings CreateDefault(string subtitleFontFamilyName, float subtitleFontSize, Color subtitleForegroundColor, Color subtitleBackgroundColor)
        {
            return new SubtitleWordHighlightSettings
            {
                FontFamilyName = string.IsNullOrEmpty(subtitleFontFamilyName) ? "Arial" : subtitleFontFamilyName,
                FontSize = Math.Max(1f, subtitleFontSize + 2f),
                ForegroundColor = subtitleForegroundColor,
                BackgroundColor = subtitleBackgroundColor
            };
        }

        /// <summary>
        /// Packs alpha into bits 24–31, then red, green and blue below it; e.g. A 255, R 0x10, G
        /// 0x20, B 0x30 gives 0xFF102030, which is negative as an int.
        /// </summary>
        private static int ColorToArgb(Color color)
        {
            return (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
        }

        private static Color ColorFromArgb(int argb)
        {
            // Shifts and masks each channel back out; masking with 0xFF drops the sign bits that
            // the arithmetic shift copies in, so negative packed values round-trip.
            return Color.FromArgb(
                (byte)((argb >> 24) & 0xFF),
                (byte)((argb >> 16) & 0xFF),
                (byte)((argb >> 8) & 0xFF),
                (byte)(argb & 0xFF));
        }
    }

    public class TitleWithWords
    {
        public SubtitleWordItem Title { get; set; }

        /// <summary>
        /// Starts empty, so Words is not null for a new instance.
        /// </summary>
        public List<WordItem> Words { get; set; } = new List<WordItem>();
    }
}
