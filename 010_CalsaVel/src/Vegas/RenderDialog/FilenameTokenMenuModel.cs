/*
 * Builds the fixed set of entries offered in the filename token menus. Each entry pairs a token
 * string from FilenameTokenCatalog.BuildToken with a header, a tooltip title and a tooltip
 * description, all looked up through LRZ under one key prefix. The entries are static
 * auto-properties created once, during type initialization. They are then grouped into four public
 * lists: time, video, audio and project tokens. The lists hold the same entry objects, so a change
 * to an entry or to a list is seen by every reader.
 */
using System;
using System.Collections.Generic;
using CalsaVel.Vegas.RenderDialog.Localization;

namespace CalsaVel.Vegas.RenderDialog {
    public class FilenameTokenMenuModel {
        /// <summary>
        /// A plain settable holder of four strings with no validation, so any of them may be null
        /// or empty if a caller sets it that way.
        /// </summary>
        public class TokenMenuEntry {
            public string Header { get; set; }
            public string Token { get; set; }
            public string TooltipTitle { get; set; }
            public string TooltipDescription { get; set; }
        }

        /// <summary>
        /// Prefixes every id with "RenderDialog.FilenameTokens." before handing it to Vegas.LRZ, so
        /// "DateTime.Date" becomes "RenderDialog.FilenameTokens.DateTime.Date". Each entry uses its
        /// own id for the header, then the same id with ".TooltipTitle" and ".TooltipDescription"
        /// appended.
        /// </summary>
        static string LRZ(string id) {
            return Vegas.LRZ("RenderDialog.FilenameTokens." + id);
        }

        /// <summary>
        /// The time entries pass a .NET custom date format as the second BuildToken argument. They
        /// also append the current time, formatted the same way, to the tooltip description as a
        /// sample. Because this is a static initializer, DateTime.Now is read only once, when the
        /// type is first initialized, and the sample stays fixed for the rest of the process.
        /// </summary>
        static TokenMenuEntry date { get; } = new TokenMenuEntry {
            Header = LRZ("DateTime.Date"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Time, "yyyy-MM-dd"),
            TooltipTitle = LRZ("DateTime.Date.TooltipTitle"),
            TooltipDescription = $"{LRZ("DateTime.Date.TooltipDescription")} {DateTime.Now:yyyy-MM-dd}"
        };

        /// <summary>
        /// "HH-mm-ss" is 24-hour time joined by hyphens, so 14:05:09 renders as 14-05-09. The
        /// hyphens keep colons, which Windows does not accept in file names, out of the sample
        /// text.
        /// </summary>
        static TokenMenuEntry time { get; } = new TokenMenuEntry {
            Header = LRZ("DateTime.Time"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Time, "HH-mm-ss"),
            TooltipTitle = LRZ("DateTime.Time.TooltipTitle"),
            TooltipDescription = $"{LRZ("DateTime.Time.TooltipDescription")} {DateTime.Now:HH-mm-ss}"
        };

        /// <summary>
        /// Combines date and time with an underscore between them and stops at minutes: four-digit
        /// year, month, day, then hour and minute, with no seconds.
        /// </summary>
        static TokenMenuEntry dateAndTime { get; } = new TokenMenuEntry {
            Header = LRZ("DateTime.DateAndTime"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Time, "yyyy-MM-dd_HH-mm"),
            TooltipTitle = LRZ("DateTime.DateAndTime.TooltipTitle"),
            TooltipDescription = $"{LRZ("DateTime.DateAndTime.TooltipDescription")} {DateTime.Now:yyyy-MM-dd_HH-mm}"
        };

        /// <summary>
        /// "MMMM" yields the full month name, and DateTime formatting follows the current culture,
        /// so the sample depends on the culture in effect when this type is initialized.
        /// </summary>
        static TokenMenuEntry monthName { get; } = new TokenMenuEntry {
            Header = LRZ("DateTime.MonthName"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Time, "MMMM"),
            TooltipTitle = LRZ("DateTime.MonthName.TooltipTitle"),
            TooltipDescription = $"{LRZ("DateTime.MonthName.TooltipDescription")} {DateTime.Now:MMMM}"
        };

        /// <summary>
        /// The video and audio entries pass no format, and their descriptions are plain looked-up
        /// text with no sample. Entries that share a command differ only by the optional argument
        /// keyword. For example, frameRate and projectFrameRate both use FilenameCommand.FrameRate,
        /// and only the second adds Project.
        /// </summary>
        static TokenMenuEntry frameRate { get; } = new TokenMenuEntry {
            Header = LRZ("VideoProperties.FrameRate"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.FrameRate),
            TooltipTitle = LRZ("VideoProperties.FrameRate.TooltipTitle"),
            TooltipDescription = LRZ("VideoProperties.FrameRate.TooltipDescription")
        };

        static TokenMenuEntry projectFrameRate { get; } = new TokenMenuEntry {
            Header = LRZ("VideoProperties.ProjectFrameRate"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.FrameRate, FilenameArgumentKeyword.Project),
            TooltipTitle = LRZ("VideoProperties.ProjectFrameRate.TooltipTitle"),
            TooltipDescription = LRZ("VideoProperties.ProjectFrameRate.TooltipDescription")
        };

        static TokenMenuEntry resolution { get; } = new TokenMenuEntry {
            Header = LRZ("VideoProperties.Resolution"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Resolution),
            TooltipTitle = LRZ("VideoProperties.Resolution.TooltipTitle"),
            TooltipDescription = LRZ("VideoProperties.Resolution.TooltipDescription")
        };

        static TokenMenuEntry projectResolution { get; } = new TokenMenuEntry {
            Header = LRZ("VideoProperties.ProjectResolution"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Resolution, FilenameArgumentKeyword.Project),
            TooltipTitle = LRZ("VideoProperties.ProjectResolution.TooltipTitle"),
            TooltipDescription = LRZ("VideoProperties.ProjectResolution.TooltipDescription")
        };

        static TokenMenuEntry width { get; } = new TokenMenuEntry {
            Header = LRZ("VideoProperties.Width"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Width),
            TooltipTitle = LRZ("VideoProperties.Width.TooltipTitle"),
            TooltipDescription = LRZ("VideoProperties.Width.TooltipDescription")
        };

        static TokenMenuEntry height { get; } = new TokenMenuEntry {
            Header = LRZ("VideoProperties.Height"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Height),
            TooltipTitle = LRZ("VideoProperties.Height.TooltipTitle"),
            TooltipDescription = LRZ("VideoProperties.Height.TooltipDescription")
        };

        static TokenMenuEntry hdrMode { get; } = new TokenMenuEntry {
            Header = LRZ("VideoProperties.HDRMode"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.HdrMode),
            TooltipTitle = LRZ("VideoProperties.HDRMode.TooltipTitle"),
            TooltipDescription = LRZ("VideoProperties.HDRMode.TooltipDescription")
        };

        /// <summary>
        /// Passes the Kbps keyword as the argument; audioBitrate passes the same keyword for its
        /// own command.
        /// </summary>
        static TokenMenuEntry videoBitrate { get; } = new TokenMenuEntry {
            Header = LRZ("VideoProperties.VideoBitrate"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.VideoBitrate, FilenameArgumentKeyword.Kbps),
            TooltipTitle = LRZ("VideoProperties.VideoBitrate.TooltipTitle"),
            TooltipDescription = LRZ("VideoProperties.VideoBitrate.TooltipDescription")
        };

        static TokenMenuEntry audioMode { get; } = new TokenMenuEntry {
            Header = LRZ("AudioProperties.AudioMode"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.AudioMode),
            TooltipTitle = LRZ("AudioProperties.AudioMode.TooltipTitle"),
            TooltipDescription = LRZ("AudioProperties.AudioMode.TooltipDescription")
        };

        static TokenMenuEntry audioCodec { get; } = new TokenMenuEntry {
            Header = LRZ("AudioProperties.AudioCodec"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.AudioCodec),
            TooltipTitle = LRZ("AudioProperties.AudioCodec.TooltipTitle"),
            TooltipDescription = LRZ("AudioProperties.AudioCodec.TooltipDescription")
        };

        /// <summary>
        /// Passes the Khz keyword as the argument, unlike bitDepth, which passes none.
        /// </summary>
        static TokenMenuEntry sampleRate { get; } = new TokenMenuEntry {
            Header = LRZ("AudioProperties.SampleRate"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.SampleRate, FilenameArgumentKeyword.Khz),
            TooltipTitle = LRZ("AudioProperties.SampleRate.TooltipTitle"),
            TooltipDescription = LRZ("AudioProperties.SampleRate.TooltipDescription")
        };

        static TokenMenuEntry bitDepth { get; } = new TokenMenuEntry {
            Header = LRZ("AudioProperties.BitDepth"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.AudioBitDepth),
            TooltipTitle = LRZ("AudioProperties.BitDepth.TooltipTitle"),
            TooltipDescription = LRZ("AudioProperties.BitDepth.TooltipDescription")
        };

        static TokenMenuEntry audioBitrate { get; } = new TokenMenuEntry {
            Header = LRZ("AudioProperties.AudioBitrate"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.AudioBitrate, FilenameArgumentKeyword.Kbps),
            TooltipTitle = LRZ("AudioProperties.AudioBitrate.TooltipTitle"),
            TooltipDescription = LRZ("AudioProperties.AudioBitrate.TooltipDescription")
        };

        static TokenMenuEntry projectName { get; } = new TokenMenuEntry {
            Header = LRZ("ProjectInfo.ProjectName"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.ProjectName),
            TooltipTitle = LRZ("ProjectInfo.ProjectName.TooltipTitle"),
            TooltipDescription = LRZ("ProjectInfo.ProjectName.TooltipDescription")
        };

        static TokenMenuEntry templateTitle { get; } = new TokenMenuEntry {
            Header = LRZ("ProjectInfo.TemplateTitle"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.TemplateTitle),
            TooltipTitle = LRZ("ProjectInfo.TemplateTitle.TooltipTitle"),
            TooltipDescription = LRZ("ProjectInfo.TemplateTitle.TooltipDescription")
        };

        /// <summary>
        /// count and countPadded share FilenameCommand.Count; only countPadded adds the Padded
        /// keyword.
        /// </summary>
        static TokenMenuEntry count { get; } = new TokenMenuEntry {
            Header = LRZ("ProjectInfo.Count"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Count),
            TooltipTitle = LRZ("ProjectInfo.Count.TooltipTitle"),
            TooltipDescription = LRZ("ProjectInfo.Count.TooltipDescription")
        };

        static TokenMenuEntry countPadded { get; } = new TokenMenuEntry {
            Header = LRZ("ProjectInfo.CountPadded"),
            Token = FilenameTokenCatalog.BuildToken(FilenameCommand.Count, FilenameArgumentKeyword.Padded),
            TooltipTitle = LRZ("ProjectInfo.CountPadded.TooltipTitle"),
            TooltipDescription = LRZ("ProjectInfo.CountPadded.TooltipDescription")
        };

        /// <summary>
        /// These lists must stay below the entry properties. Static initializers run in textual
        /// order, so a list placed above an entry it names would capture null for that entry. Items
        /// appear in the order written here, and each list is a public, mutable List shared by
        /// every caller.
        /// </summary>
        public static List<TokenMenuEntry> TimeMenuEntries { get; } =
            new List<TokenMenuEntry>() { date, time, dateAndTime, monthName };

        /// <summary>
        /// Each project variant sits directly after its plain counterpart: frame rate, then
        /// resolution.
        /// </summary>
        public static List<TokenMenuEntry> VideoMenuEntries { get; } =
            new List<TokenMenuEntry>() { frameRate, projectFrameRate, resolution, projectResolution,
                                         width, height, hdrMode, videoBitrate };

        public static List<TokenMenuEntry> AudioMenuEntries { get; } =
            new List<TokenMenuEntry>() { audioMode, audioCodec, sampleRate, bitDepth, audioBitrate };

        public static List<TokenMenuEntry> ProjectMenuEntries { get; } =
            new List<TokenMenuEntry>() { projectName, templateTitle, count, countPadded };
    }
}
