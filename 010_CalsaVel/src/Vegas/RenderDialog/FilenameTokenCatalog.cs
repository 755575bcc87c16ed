/*
 * Converts filename-token commands and argument keywords into the text of %(command) and
 * %(command=argument) tokens, and parses typed keywords back into enum values. Display text is
 * fetched through Vegas.LRZ under a key built from a prefix and the entry's suffix; when no usable
 * translation comes back, the first English alias is used instead. Parsing uses a string-to-enum
 * dictionary that holds every English alias plus one translated keyword per entry. All text is
 * compared after trimming, NFKC normalization and invariant lowercasing. A culture override scoped
 * to the current async flow makes both directions use that culture and skips the cached
 * dictionaries, which are otherwise built on the first parse and reused.
 */
using CalsaVel.Vegas;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace CalsaVel.Vegas.RenderDialog
{
    // Central filename-token catalog. Each command/argument keyword has per-locale translations;
    // the English keyword is also registered unconditionally as a parsing alias so both forms
    // always work.
    internal static class FilenameTokenCatalog
    {
        /// <summary>
        /// Pairs the suffix used to fetch a keyword's translation with the English spellings
        /// accepted when parsing.
        /// </summary>
        private sealed class TokenInfo
        {
            public string ResxKeySuffix;       // suffix in RenderDialog.FilenameTokens.Keyword.<suffix> / .Argument.<suffix>
            public string[] EnglishAliases;    // [0] is the canonical English keyword
        }

        /// <summary>
        /// Localize, BuildToken and CanonicalKeyword index this table directly, so a command
        /// missing here makes them throw KeyNotFoundException. Aliases are stored exactly as
        /// written, while typed text is lowercased and trimmed first, so every alias must stay
        /// lowercase with no surrounding spaces or it can never match.
        /// </summary>
        private static readonly Dictionary<FilenameCommand, TokenInfo> CommandInfo = new Dictionary<FilenameCommand, TokenInfo>
        {
            { FilenameCommand.Count,         new TokenInfo { ResxKeySuffix = "Count",        EnglishAliases = new[] { "count", "version" } } },
            { FilenameCommand.Time,          new TokenInfo { ResxKeySuffix = "Time",         EnglishAliases = new[] { "time" } } },
            { FilenameCommand.FrameRate,     new TokenInfo { ResxKeySuffix = "FrameRate",    EnglishAliases = new[] { "fps" } } },
            { FilenameCommand.Resolution,    new TokenInfo { ResxKeySuffix = "Resolution",   EnglishAliases = new[] { "resolution" } } },
            { FilenameCommand.Height,        new TokenInfo { ResxKeySuffix = "Height",       EnglishAliases = new[] { "height" } } },
            { FilenameCommand.Width,         new TokenInfo { ResxKeySuffix = "Width",        EnglishAliases = new[] { "width" } } },
            { FilenameCommand.PixelAspect,   new TokenInfo { ResxKeySuffix = "PixelAspect",  EnglishAliases = new[] { "aspect", "pixelaspect" } } },
            { FilenameCommand.FieldOrder,    new TokenInfo { ResxKeySuffix = "FieldOrder",   EnglishAliases = new[] { "order", "fieldorder" } } },
            { FilenameCommand.VideoBitrate,  new TokenInfo { ResxKeySuffix = "VideoBitrate", EnglishAliases = new[] { "vbps", "videobps" } } },
            { FilenameCommand.AspectRatio,   new TokenInfo { ResxKeySuffix = "AspectRatio",  EnglishAliases = new[] { "ratio", "aspectratio" } } },
            { FilenameCommand.HdrMode,       new TokenInfo { ResxKeySuffix = "HdrMode",      EnglishAliases = new[] { "hdr", "hdrmode" } } },
            { FilenameCommand.TemplateTitle, new TokenInfo { ResxKeySuffix = "TemplateTitle",EnglishAliases = new[] { "title" } } },
            { FilenameCommand.ProjectName,   new TokenInfo { ResxKeySuffix = "ProjectName",  EnglishAliases = new[] { "name" } } },
            { FilenameCommand.AudioMode,     new TokenInfo { ResxKeySuffix = "AudioMode",    EnglishAliases = new[] { "mode", "channels", "audiomode" } } },
            { FilenameCommand.AudioBitDepth, new TokenInfo { ResxKeySuffix = "AudioBitDepth", EnglishAliases = new[] { "bitdepth", "audiobitdepth" } } },
            { FilenameCommand.AudioBitrate,  new TokenInfo { ResxKeySuffix = "AudioBitrate", EnglishAliases = new[] { "audiobps", "bps", "abps" } } },
            { FilenameCommand.AudioCodec,    new TokenInfo { ResxKeySuffix = "AudioCodec",   EnglishAliases = new[] { "acodec", "audiocodec" } } },
            { FilenameCommand.SampleRate,    new TokenInfo { ResxKeySuffix = "SampleRate",   EnglishAliases = new[] { "rate", "samplerate" } } },
        };

        /// <summary>
        /// Argument keywords get their own lookup dictionary, separate from the command one, so an
        /// argument alias may share a spelling with a command alias without either one shadowing
        /// the other.
        /// </summary>
        private static readonly Dictionary<FilenameArgumentKeyword, TokenInfo> ArgumentInfo = new Dictionary<FilenameArgumentKeyword, TokenInfo>
        {
            { FilenameArgumentKeyword.Project,     new TokenInfo { ResxKeySuffix = "Project",     EnglishAliases = new[] { "project" } } },
            { FilenameArgumentKeyword.Padded,      new TokenInfo { ResxKeySuffix = "Padded",      EnglishAliases = new[] { "padded", "pad" } } },
            { FilenameArgumentKeyword.Kbps,        new TokenInfo { ResxKeySuffix = "Kbps",        EnglishAliases = new[] { "kbps" } } },
            { FilenameArgumentKeyword.Mbps,        new TokenInfo { ResxKeySuffix = "Mbps",        EnglishAliases = new[] { "mbps" } } },
            { FilenameArgumentKeyword.Khz,         new TokenInfo { ResxKeySuffix = "Khz",         EnglishAliases = new[] { "khz" } } },
            { FilenameArgumentKeyword.Numerator,   new TokenInfo { ResxKeySuffix = "Numerator",   EnglishAliases = new[] { "numerator", "x" } } },
            { FilenameArgumentKeyword.Denominator, new TokenInfo { ResxKeySuffix = "Denominator", EnglishAliases = new[] { "denominator", "y" } } },
        };

        // Culture override for callers who need a specific culture regardless of the current
        // thread culture. AsyncLocal flows the value across `await` continuations—a plain
        // [ThreadStatic] would not, because a render task that resumes after the first await can
        // land on a different thread with its own culture.
        private static readonly AsyncLocal<CultureInfo> _cultureOverride = new AsyncLocal<CultureInfo>();
        /// <summary>
        /// While this is null, translations are requested with a null culture and the shared cached
        /// lookups are used. While it is set, every parse call builds a fresh lookup for that
        /// culture.
        /// </summary>
        internal static CultureInfo CultureOverride
        {
            get => _cultureOverride.Value;
            set => _cultureOverride.Value = value;
        }

        /// <summary>
        /// These hold the lookups for the no-override case. Each is built on the first parse call
        /// that needs it and then reused for the rest of the process, so translations fetched at
        /// that moment stay in effect.
        /// </summary>
        private static Dictionary<string, FilenameCommand> _commandLookup;
        private static Dictionary<string, FilenameArgumentKeyword> _argumentLookup;

        /// <summary>
        /// Only the command-aware TryParseArgument reads this table. Time, ProjectName and
        /// AudioCodec have no entry, so every argument keyword is rejected for them.
        /// </summary>
        private static readonly Dictionary<FilenameCommand, FilenameArgumentKeyword[]> ValidArgumentsForCommand = new Dictionary<FilenameCommand, FilenameArgumentKeyword[]>
        {
            { FilenameCommand.Count,         new[] { FilenameArgumentKeyword.Padded } },
            { FilenameCommand.FrameRate,     new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.Resolution,    new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.Height,        new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.Width,         new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.PixelAspect,   new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.FieldOrder,    new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.VideoBitrate,  new[] { FilenameArgumentKeyword.Kbps, FilenameArgumentKeyword.Mbps } },
            { FilenameCommand.AspectRatio,   new[] { FilenameArgumentKeyword.Numerator, FilenameArgumentKeyword.Denominator } },
            { FilenameCommand.HdrMode,       new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.TemplateTitle, new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.AudioMode,     new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.AudioBitDepth, new[] { FilenameArgumentKeyword.Project } },
            { FilenameCommand.AudioBitrate,  new[] { FilenameArgumentKeyword.Kbps, FilenameArgumentKeyword.Mbps } },
            { FilenameCommand.SampleRate,    new[] { FilenameArgumentKeyword.Khz } },
        };

        public static string Localize(FilenameCommand command)
        {
            // A translation comes back already normalized, so it is lowercase even if the stored
            // translation is not; with no translation, FrameRate yields "fps".
            return LookupTranslation("Keyword", CommandInfo[command], CultureOverride) ?? CanonicalKeyword(command);
        }

        public static string Localize(FilenameArgumentKeyword argument)
        {
            return LookupTranslation("Argument", ArgumentInfo[argument], CultureOverride) ?? CanonicalKeyword(argument);
        }

        public static string BuildToken(FilenameCommand command)
        {
            // Without a translation, FrameRate gives "%(fps)".
            return "%(" + Localize(command) + ")";
        }

        public static string BuildToken(FilenameCommand command, FilenameArgumentKeyword argument)
        {
            // Both parts are localized, so VideoBitrate with Kbps and no translations gives
            // "%(vbps=kbps)".
            return "%(" + Localize(command) + "=" + Localize(argument) + ")";
        }

        public static string BuildToken(FilenameCommand command, string rawArgument)
        {
            // The raw argument is inserted verbatim, with no localization or normalization.
            return "%(" + Localize(command) + "=" + rawArgument + ")";
        }

        public static bool TryParseCommand(string text, out FilenameCommand command)
        {
            // Input is normalized before the lookup, so " FPS " matches "fps". Null becomes an
            // empty string, which never matches, because BuildLookup drops empty translations.
            return GetCommandLookup().TryGetValue(Normalize(text), out command);
        }

        public static bool TryParseArgument(string text, out FilenameArgumentKeyword argument)
        {
            return GetArgumentLookup().TryGetValue(Normalize(text), out argument);
        }

        public static bool TryParseArgument(FilenameCommand command, string text, out FilenameArgumentKeyword argument)
        {
            // Succeeds only when the text names a known argument and that argument is listed for
            // the command. For example, SampleRate with "kbps" parses to Kbps, but only Khz is
            // allowed, so the call fails.
            if (TryParseArgument(text, out argument) && ValidArgumentsForCommand.TryGetValue(command, out var validArgs) && Array.IndexOf(validArgs, argument) >= 0)
                return true;

            // On any failure the out value is reset to Project, even if the text did parse as
            // another keyword, so callers must check the return value.
            argument = FilenameArgumentKeyword.Project;
            return false;
        }

        public static string CanonicalKeyword(FilenameCommand command)
        {
            // The first alias is treated as the canonical keyword, so reordering an alias array
            // changes the fallback display text and the tokens built from it.
            return CommandInfo[command].EnglishAliases[0];
        }

        public static string CanonicalKeyword(FilenameArgumentKeyword argument)
        {
            return ArgumentInfo[argument].EnglishAliases[0];
        }

        private static Dictionary<string, FilenameCommand> GetCommandLookup()
        {
            var cultureOverride = CultureOverride;
            // Lookups built for an override culture are not cached; each call pays for a full
            // rebuild and a translation fetch for every entry.
            if (cultureOverride != null)
                return BuildLookup(CommandInfo, "Keyword", cultureOverride);

            // Two threads calling at the same time on first use may each build a dictionary; the
            // last assignment is kept, and both dictionaries have the same content.
            return _commandLookup ?? (_commandLookup = BuildLookup(CommandInfo, "Keyword", null));
        }

        private static Dictionary<string, FilenameArgumentKeyword> GetArgumentLookup()
        {
            var cultureOverride = CultureOverride;
            if (cultureOverride != null)
                return BuildLookup(ArgumentInfo, "Argument", cultureOverride);

            return _argumentLookup ?? (_argumentLookup = BuildLookup(ArgumentInfo, "Argument", null));
        }

        /// <summary>
        /// Builds a string-to-enum map by adding the English aliases first and then one translation
        /// per entry.
        /// </summary>
        private static Dictionary<string, TEnum> BuildLookup<TEnum>(
            Dictionary<TEnum, TokenInfo> infos,
            string resxKeyPrefix,
            CultureInfo culture)
        {
            var lookup = new Dictionary<string, TEnum>();

            foreach (var pair in infos)
            {
                // Indexer assignment lets a later entry overwrite an earlier one, so an alias
                // repeated across entries maps to whichever entry is enumerated last.
                foreach (var alias in pair.Value.EnglishAliases)
                    lookup[alias] = pair.Key;
            }

            foreach (var pair in infos)
            {
                var localized = LookupTranslation(resxKeyPrefix, pair.Value, culture);
                // A translation that collides with an existing key is skipped. For example, if
                // Count's translation were "rate", "rate" would still parse as SampleRate, and
                // Count would stay reachable only through "count" or "version".
                if (localized != null && !lookup.ContainsKey(localized))
                    lookup[localized] = pair.Key;
            }

            return lookup;
        }

        private static string LookupTranslation(string resxKeyPrefix, TokenInfo info, CultureInfo culture)
        {
            // Keys look like "RenderDialog.FilenameTokens.Keyword.FrameRate" or
            // "RenderDialog.FilenameTokens.Argument.Khz".
            var resxKey = "RenderDialog.FilenameTokens." + resxKeyPrefix + "." + info.ResxKeySuffix;
            var value = Vegas.LRZ(resxKey, culture);
            // A result that is empty or equal to the key itself counts as no translation and
            // yields null, which sends callers to the English fallback.
            return string.IsNullOrEmpty(value) || value == resxKey ? null : Normalize(value);
        }

        private static string Normalize(string text)
        {
            // Null is treated as empty, so the steps below never dereference null.
            text = (text ?? "").Trim();

            // NFKC reconciles width/combining variants so translated and typed forms compare
            // equal; fall back to just trim+lower if normalization is unavailable.
            try
            {
                // NFKC folds compatibility forms, so fullwidth "ＦＰＳ" becomes "FPS" and then "fps".
                // Strings such as a lone surrogate throw ArgumentException; the catch below keeps
                // the trimmed text unchanged in that case.
                text = text.Normalize(NormalizationForm.FormKC);
            }
            catch (ArgumentException)
            {
            }

            // Normalize case with a culture-independent mapping.
            return text.ToLowerInvariant();
        }
    }
}
