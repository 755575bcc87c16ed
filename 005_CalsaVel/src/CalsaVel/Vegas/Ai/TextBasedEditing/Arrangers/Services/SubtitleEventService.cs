using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Models;
using CalsaVel.Vegas.Ai.TextBasedEditing.Core;
using CalsaVel.Vegas.Ai.TextBasedEditing.Utilities;
using System.Windows.Media;
using System.Globalization;
using System.Text;
using System.IO;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers.Services
{
    public static class SubtitleEventService
    {
        // Manual title segmentation lives in a custom-data block on the TrackEvent.
        // It belongs to the event itself and travels with it; times are stored
        // media-relative.
        public static readonly Guid CustomDataSubtitleSegmentsGuid = new
            Guid("5f1d8c2e-7a43-4b1e-9c6d-2e8f0a9b3d71");
        private const string SegmentsFormatHeader = "TBE-SUBTITLE-SEGMENTS-1";

        /// <summary>
        /// Adds words to the subtitle event based on script event words.
        /// </summary>
        public static void AddWords(
            ObservableCollection<WordItem> scriptEventWordList,
            TimeCode subtitleEventStart,
            TimeCode subtitleEventEnd,
            ObservableCollection<SubtitleWordItem> subtitleEventSubtitleWordList)
        {
            if (scriptEventWordList is null) return;

            foreach (var scriptWord in scriptEventWordList)
            {
                var wordStart = scriptWord.WordStartTime;
                var wordStop = scriptWord.WordStartTime + scriptWord.WordLength;

                if (!scriptWord.IsPause
                    && wordStart.Nanos >= subtitleEventStart.Nanos
                    && wordStop.Nanos <= subtitleEventEnd.Nanos)
                {
                    subtitleEventSubtitleWordList.Add(
                        new SubtitleWordItem
                        {
                            Word = scriptWord,
                            WordStartTime = scriptWord.WordStartTime - subtitleEventStart,
                            WordLength = scriptWord.WordLength,
                            WordEndTime = (scriptWord.WordStartTime - subtitleEventStart) + scriptWord.WordLength,
                            WordType = SubtitleWordType.Word
                        });
                }
            }
        }

        /// <summary>
        /// Adds title dividers to subtitle words based on max character length per line.
        /// </summary>
        public static void AddTitleDivider(
            ObservableCollection<SubtitleWordItem> subtitleWordList,
            TimeCode subtitleEventStart,
            TimeCode eventOffset,
            TimeCode rangeOffset,
            int maxCharsPerLine,
            int sliderMinimum,
            int sliderMaximum)
        {
            if (subtitleWordList is null || !subtitleWordList.Any())
                return;

            char[] punctuationMarks = { '.', ',', '!', '?', ';', ':' };
            var dividers = new List<(int Index, SubtitleWordItem Divider)>();
            int currentLength = 0;
            int dividerStart = 0;

            for (int i = 0; i < subtitleWordList.Count; i++)
            {
                var word = subtitleWordList[i];
                bool isPunctuation = punctuationMarks.Contains(word.Word.Word.Last());
                int newLength = word.Word.Word.Length + 1;
                bool exceedsMaxLength = currentLength + newLength - 1 > maxCharsPerLine;

                // Minimum transition
                if (maxCharsPerLine == sliderMinimum)
                {
                    var divider = new SubtitleWordItem
                    {
                        WordType = SubtitleWordType.Title,
                        WordStartTime = word.WordStartTime + subtitleEventStart,
                        WordEndTime = word.WordEndTime + subtitleEventStart
                    };
                    dividers.Add((i, divider));
                    dividerStart = i + 1;
                    currentLength = 0;
                    continue;
                }

                // Maximum constraint reached
                if (exceedsMaxLength && i > dividerStart)
                {
                    var divider = new SubtitleWordItem
                    {
                        WordType = SubtitleWordType.Title,
                        WordStartTime = subtitleWordList[dividerStart].WordStartTime + subtitleEventStart,
                        WordEndTime = subtitleWordList[i - 1].WordEndTime + subtitleEventStart
                    };
                    dividers.Add((dividerStart, divider));
                    dividerStart = i;
                    currentLength = newLength;
                    continue;
                }

                // Punctuation handling near slider maximum
                if (maxCharsPerLine >= sliderMaximum && isPunctuation)
                {
                    var divider = new SubtitleWordItem
                    {
                        WordType = SubtitleWordType.Title,
                        WordStartTime = subtitleWordList[dividerStart].WordStartTime + subtitleEventStart,
                        WordEndTime = word.WordEndTime + subtitleEventStart
                    };
                    dividers.Add((dividerStart, divider));
                    dividerStart = i + 1;
                    currentLength = 0;
                    continue;
                }

                currentLength += newLength;
            }

            // Final divider
            if (dividerStart < subtitleWordList.Count)
            {
                var divider = new SubtitleWordItem
                {
                    WordType = SubtitleWordType.Title,
                    WordStartTime = subtitleWordList[dividerStart].WordStartTime + subtitleEventStart,
                    WordEndTime = subtitleWordList.Last().WordEndTime + subtitleEventStart
                };
                dividers.Add((dividerStart, divider));
            }

            // Insert dividers from end to start
            foreach (var (index, divider) in dividers.OrderByDescending(dividerItem => dividerItem.Index))
            {
                subtitleWordList.Insert(index, divider);
            }
        }

        /// <summary>
        /// Extracts titles and their associated words into a list.
        /// </summary>
        public static List<TitleWithWords> ExtractTitlesAndWords(
            ObservableCollection<SubtitleWordItem> subtitleWordList)
        {
            var result = new List<TitleWithWords>();
            if (subtitleWordList is null) return result;

            TitleWithWords? current = null;

            foreach (var item in subtitleWordList)
            {
                if (item.WordType == SubtitleWordType.Title)
                {
                    if (current is not null)
                        result.Add(current);

                    current = new TitleWithWords
                    {
                        Title = item
                    };
                }
                else if (item.WordType == SubtitleWordType.Word)
                {
                    current?.Words.Add(item.Word);
                }
                else if (item.WordType == SubtitleWordType.Divider)
                {
                    current?.Words.Add(new WordItem(Environment.NewLine));
                }
            }

            if (current is not null)
                result.Add(current);

            return result;
        }

        /// <summary>
        /// Calculates the maximum characters per line based on font and image dimensions.
        /// </summary>
        public static float GetMaxCharsPerLine(
            FontFamily fontFamily,
            double fontSize,
            int imageWidth,
            int imageHeight,
            bool isUppercase = false,
            double pixelsPerDip = 1.0)
        {
            if (fontFamily is null || fontSize <= 0 || imageWidth <= 0 || imageHeight <= 0)
                throw new ArgumentException("Invalid parameters: fontFamily must not be null, fontSize must be greater than 0, and image width and height must be greater than 0.");

            string sampleText = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            if (!isUppercase) sampleText += "abcdefghijklmnopqrstuvwxyz";

            var formattedText = new FormattedText(
                sampleText,
                CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(fontFamily, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal),
                fontSize,
                System.Windows.Media.Brushes.Black,
                new System.Windows.Media.NumberSubstitution(),
                pixelsPerDip);

            float aspectRatio = (float)imageWidth / imageHeight;
            double averageCharWidth = formattedText.Width / sampleText.Length;

            return (float)((imageWidth / averageCharWidth / 5.1) * aspectRatio);
        }

        // ---------------------------------------------------------------------
        // Manual title segmentation (custom data on the TrackEvent)
        // ---------------------------------------------------------------------

        /// <summary>
        /// Loads manually edited title/divider segmentation for <paramref name="trackEvent"/>.
        /// The drawn boundaries live in their own custom-data key so they survive re-analysis
        /// of the word list, and travel with the event. Returns <c>null</c> when no manual cuts
        /// exist — i.e. the event should display the auto-generated segmentation instead.
        /// </summary>
        public static List<TitleSegmentBoundary>? LoadManualSegments(TrackEvent trackEvent)
        {
            try
            {
                byte[]? bytes = trackEvent?.CustomData?.GetBytes(CustomDataSubtitleSegmentsGuid);
                if (bytes is null || bytes.Length == 0)
                    return null;

                string[] lines = Encoding.UTF8.GetString(bytes)
                    .Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (lines.Length < 2 || lines[0].Trim() != SegmentsFormatHeader)
                    return null;

                var segments = new List<TitleSegmentBoundary>();
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] fields = lines[i].Trim().Split(';');
                    if (fields.Length != 3
                        || !long.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out long startNanos)
                        || !long.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out long endNanos))
                    {
                        return null; // corrupt block → fall back to auto-generated
                    }

                    segments.Add(new TitleSegmentBoundary
                    {
                        Type = fields[0] == "D" ? SubtitleWordType.Divider : SubtitleWordType.Title,
                        Start = TimeCode.FromNanos(startNanos),
                        End = TimeCode.FromNanos(endNanos)
                    });
                }

                return segments.Count > 0 ? segments : null;
            }
            catch (Exception ex)
            {
                TbeUndo.Log("SubtitleEventService.LoadManualSegments", ex);
                return null;
            }
        }

        /// <summary>
        /// Persists the given manual segmentation onto the event, overwriting any previous
        /// manual cuts. <paramref name="mediaRelativeSegments"/> must already be re-origined
        /// to media time (0 = start of the selected recording) and chronological.
        /// </summary>
        public static void SaveManualSegments(
            TrackEvent trackEvent,
            IEnumerable<TitleSegmentBoundary> mediaRelativeSegments)
        {
            if (trackEvent is null || mediaRelativeSegments is null) return;

            var builder = new StringBuilder();
            builder.Append(SegmentsFormatHeader).Append('\n');
            foreach (var segment in mediaRelativeSegments)
            {
                if (segment?.Start is null || segment.End is null) continue;
                builder.Append(segment.Type == SubtitleWordType.Divider ? "D" : "T")
                    .Append(';')
                    .Append(segment.Start.Nanos.ToString(CultureInfo.InvariantCulture))
                    .Append(';')
                    .Append(segment.End.Nanos.ToString(CultureInfo.InvariantCulture))
                    .Append('\n');
            }

            byte[] bytes = Encoding.UTF8.GetBytes(builder.ToString());
            trackEvent.CustomData.SetBytes(CustomDataSubtitleSegmentsGuid, bytes);
        }

        /// <summary>
        /// Removes any manual segmentation so the event falls back to the auto-generated
        /// (chars/line-driven) titles. No-op if none were stored.
        /// </summary>
        public static void DeleteManualSegments(TrackEvent trackEvent)
        {
            trackEvent?.CustomData?.DeleteData(CustomDataSubtitleSegmentsGuid);
        }

        // ---------------------------------------------------------------------
        // Subtitles of the analyzed events: the tab's list, title events, .srt export
        // ---------------------------------------------------------------------

        /// <summary>
        /// The event's stored words with its titles: its manual cuts when it has them, else cut by
        /// line length. Word times are event-relative, title times media-relative.
        /// </summary>
        public static ObservableCollection<SubtitleWordItem> GetSubtitleWordList(TrackEvent trackEvent, List<TitleSegmentBoundary>? manualSegments,
            int maxCharsPerLine, int sliderMinimum, int sliderMaximum)
        {
            TimeCode offset = TimeCode.FromTimecode(trackEvent.ActiveTake.Offset);
            var subtitleWordList = new ObservableCollection<SubtitleWordItem>();
            AddWords(ScriptEvent.GetCustomData(trackEvent), offset, offset + TimeCode.FromTimecode(trackEvent.Length), subtitleWordList);
            if (manualSegments is null)
            {
                AddTitleDivider(subtitleWordList, offset, offset, TimeCode.FromTimecode(trackEvent.Start), maxCharsPerLine, sliderMinimum, sliderMaximum);
                return subtitleWordList;
            }

            // One title per title segment with the words inside it, a divider before the first word at or after a divider cut.
            var words = subtitleWordList.ToList();
            subtitleWordList.Clear();
            foreach (var title in manualSegments.Where(segment => segment.Type == SubtitleWordType.Title))
            {
                subtitleWordList.Add(new SubtitleWordItem { WordType = SubtitleWordType.Title, WordStartTime = title.Start, WordEndTime = title.End });
                TimeCode? previous = null;
                foreach (var word in words.Where(w => w.Word.WordStartTime >= title.Start && w.Word.WordStartTime + w.Word.WordLength <= title.End))
                {
                    var divider = manualSegments.FirstOrDefault(d => d.Type == SubtitleWordType.Divider && previous is not null && d.Start > previous && d.Start <= word.Word.WordStartTime);
                    if (divider is not null)
                        subtitleWordList.Add(new SubtitleWordItem { WordType = SubtitleWordType.Divider, WordStartTime = divider.Start, WordEndTime = divider.End });
                    subtitleWordList.Add(word);
                    previous = word.Word.WordStartTime;
                }
            }
            return subtitleWordList;
        }

        /// <summary>
        /// Moves a title's cut one word earlier (-1) or later (+1): the word crosses into the
        /// neighbouring title. The first title keeps the start and every title keeps a word; false
        /// when the move would break that. The cuts are kept on the event as its manual segments.
        /// </summary>
        public static bool MoveTitleCut(TrackEvent trackEvent, ObservableCollection<SubtitleWordItem> subtitleWordList, SubtitleWordItem title, int direction)
        {
            int index = subtitleWordList.IndexOf(title), cross = index + direction, keep = index + 2 * direction;
            if (index <= 0 || keep < 0 || keep >= subtitleWordList.Count
                || subtitleWordList[cross].WordType != SubtitleWordType.Word || subtitleWordList[keep].WordType != SubtitleWordType.Word)
                return false;
            subtitleWordList.Move(index, cross);

            var segments = new List<TitleSegmentBoundary>();
            TitleSegmentBoundary? current = null;
            for (int i = 0; i < subtitleWordList.Count; i++)
            {
                var item = subtitleWordList[i];
                if (item.WordType == SubtitleWordType.Title)
                    segments.Add(current = new TitleSegmentBoundary { Type = SubtitleWordType.Title });
                else if (item.WordType == SubtitleWordType.Divider && i + 1 < subtitleWordList.Count && subtitleWordList[i + 1].WordType == SubtitleWordType.Word)
                    segments.Add(new TitleSegmentBoundary { Type = SubtitleWordType.Divider, Start = subtitleWordList[i + 1].Word.WordStartTime, End = subtitleWordList[i + 1].Word.WordStartTime });
                else if (item.WordType == SubtitleWordType.Word && current is not null)
                {
                    current.Start ??= item.Word.WordStartTime;
                    current.End = item.Word.WordStartTime + item.Word.WordLength;
                }
            }
            SaveManualSegments(trackEvent, segments);
            return true;
        }

        /// <summary>
        /// One subtitle per title of the events, as 011's subtitle import holds them: timeline start,
        /// end and length, and the title's words (a divider breaks the line).
        /// </summary>
        public static List<Tuple<Timecode, Timecode, Timecode, string>> GetSubtitles(IEnumerable<TrackEvent> trackEvents,
            int maxCharsPerLine, int sliderMinimum, int sliderMaximum)
        {
            var subtitles = new List<Tuple<Timecode, Timecode, Timecode, string>>();
            foreach (var trackEvent in trackEvents.Where(e => e.ActiveTake != null))
            {
                var subtitleWordList = GetSubtitleWordList(trackEvent, LoadManualSegments(trackEvent), maxCharsPerLine, sliderMinimum, sliderMaximum);
                long toTimeline = trackEvent.Start.Nanos - trackEvent.ActiveTake.Offset.Nanos;
                foreach (var title in ExtractTitlesAndWords(subtitleWordList).Where(t => t.Words.Any()))
                {
                    var start = Timecode.FromNanos(title.Title.WordStartTime.Nanos + toTimeline);
                    var end = Timecode.FromNanos(title.Title.WordEndTime.Nanos + toTimeline);
                    string text = string.Join(" ", title.Words.Select(w => w.Word)).Replace(" " + Environment.NewLine + " ", Environment.NewLine);
                    subtitles.Add(Tuple.Create(start, end, end - start, text));
                }
            }
            return subtitles.OrderBy(subtitle => subtitle.Item1.Nanos).ToList();
        }

        /// <summary>
        /// Adds one title event per title on a new subtitles track, through 011's subtitle import,
        /// in one undo block.
        /// </summary>
        public static void GenerateSubtitleEvents(Vegas vegas, IEnumerable<TrackEvent> trackEvents, int maxCharsPerLine, int sliderMinimum, int sliderMaximum)
        {
            var subtitles = GetSubtitles(trackEvents, maxCharsPerLine, sliderMinimum, sliderMaximum);
            using (var insertSubtitles = new global::VegasUtilities.InsertSubtitlesCmd(vegas))
            using (TbeUndo.Begin(vegas.Project, global::VegasUtilities.InsertSubtitlesCmd.LRZ("InsertSubtitles.title")))
                insertSubtitles.AddToTrack(subtitles);
            Analytics.TrackSubtitleGeneration();
        }

        /// <summary>Writes the same titles to a SubRip file, in the form 011's subtitle import reads.</summary>
        public static void ExportSubtitles(string path, IEnumerable<TrackEvent> trackEvents, int maxCharsPerLine, int sliderMinimum, int sliderMaximum)
        {
            var srt = new StringBuilder();
            int number = 0;
            foreach (var subtitle in GetSubtitles(trackEvents, maxCharsPerLine, sliderMinimum, sliderMaximum))
                srt.Append(++number).Append('\n')
                    .Append(TimeSpan.FromTicks(subtitle.Item1.Nanos).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture)).Append(" --> ")
                    .Append(TimeSpan.FromTicks(subtitle.Item2.Nanos).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture)).Append('\n')
                    .Append(subtitle.Item4).Append("\n\n");
            File.WriteAllText(path, srt.ToString());
            Analytics.TrackSubtitleExport();
        }
    }
}
