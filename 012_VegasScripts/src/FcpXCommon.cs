/*
 * Converts between host timeline values and FCPXML text: frame rates to rational frame durations
 * and back, frame size and rate to named video formats, times to and from fractions in units of
 * 1/10,000,000 second, file paths to escaped file URIs and MD5 asset ids, and pixel aspect ratios
 * to small integer ratios. It also moves clip notes between XML note elements and TrackEvent
 * custom data, carries native generator state as size-limited Base64, and formats project start
 * timecode. Every member is static, and the shared lookup tables are filled once when the type
 * loads and are only read afterwards, so calls need no set-up order. Most parsers report bad input
 * with false, -1, 0, null or "0s" rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts {
	public class FcpXCommon {
		/// <summary>
		/// Key under which StoreImportedClipNote saves a note in CustomData and GetStoredClipNote
		/// reads it back; notes saved under a different key are not found.
		/// </summary>
		public static readonly Guid FcpxmlClipNoteCustomDataId =
			new Guid("5304F6E4-32B8-46FB-9629-09D3870B4F31");
		public const double oneRadianInDegrees = 57.2957795;

		public const string effectCrossDissolveName = "Cross Dissolve";
		/// <summary>
		/// Effect display name to the uid written into FCPXML; the cross-dissolve entry is also the
		/// fallback GetEffectUidOrDefault uses for unknown names.
		/// </summary>
		private static Dictionary<string,string> effectUids = new Dictionary<string,string>() {
			{effectCrossDissolveName, "FxPlug:4731E73A-8DAC-4113-9A30-AE85B1761265"}
		};

		public const string VegasExportModeMetadataKey = "vegas.export.mode";
		public const string VegasExportSchemaVersionMetadataKey = "vegas.export.schemaVersion";
		public const string VegasMetadataSchemaVersionMetadataKey = "vegas.metadata.schemaVersion";
		public const string VegasExportTimestampMetadataKey = "vegas.export.timestamp";
		public const string VegasExportSchemaVersion = "1";
		public const string VegasMetadataSchemaVersion = "1.0";
		/// <summary>
		/// Tag that TryDecodeNativeGeneratorState requires, compared ordinally and
		/// case-sensitively, before it decodes any state.
		/// </summary>
		public const string NativeGeneratorStateFormat = "vegas-native-effect-v1";
		/// <summary>
		/// 16,777,216 bytes (16 MiB) of raw state; EncodeNativeGeneratorState throws above it, and
		/// TryDecodeNativeGeneratorState rejects above it both before and after decoding.
		/// </summary>
		public const int MaxNativeGeneratorStateBytes = 16777216;

		/// <summary>
		/// Frame rate and field order to frame duration in seconds as a fraction. Interlaced
		/// entries double both terms, so 29.97 interlaced is 2002/60000s, the same value as
		/// 1001/30000s. Keys hold rates rounded to two decimals, so lookups must round the same way
		/// to match.
		/// </summary>
		private static Dictionary<FcpXFrameRate,string> frameRateToDurationMap = new Dictionary<FcpXFrameRate,string>() {
			{new FcpXFrameRate(23.98f, VideoFieldOrder.ProgressiveScan), "1001/24000s"},
			{new FcpXFrameRate(24f, VideoFieldOrder.ProgressiveScan), "100/2400s"},
			{new FcpXFrameRate(25f, VideoFieldOrder.ProgressiveScan), "100/2500s"},
			{new FcpXFrameRate(25f, VideoFieldOrder.UpperFieldFirst), "200/5000s"},
			{new FcpXFrameRate(29.97f, VideoFieldOrder.ProgressiveScan), "1001/30000s"},
			{new FcpXFrameRate(29.97f, VideoFieldOrder.UpperFieldFirst), "2002/60000s"},
			{new FcpXFrameRate(30f, VideoFieldOrder.ProgressiveScan), "100/3000s"},
			{new FcpXFrameRate(47.95f, VideoFieldOrder.ProgressiveScan), "1001/48000s"},
			{new FcpXFrameRate(48f, VideoFieldOrder.ProgressiveScan), "100/4800s"},
			{new FcpXFrameRate(50f, VideoFieldOrder.ProgressiveScan), "100/5000s"},
			{new FcpXFrameRate(59.94f, VideoFieldOrder.ProgressiveScan), "1001/60000s"},
			{new FcpXFrameRate(59.94f, VideoFieldOrder.UpperFieldFirst), "2002/120000s"},
			{new FcpXFrameRate(60f, VideoFieldOrder.ProgressiveScan), "100/6000s"},
			{new FcpXFrameRate(72f, VideoFieldOrder.ProgressiveScan), "100/7200s"},
			{new FcpXFrameRate(96f, VideoFieldOrder.ProgressiveScan), "100/9600s"},
			{new FcpXFrameRate(120f, VideoFieldOrder.ProgressiveScan), "100/12000s"}
		};

		/// <summary>
		/// Exact-match table consulted first by GetFormatString; it holds only progressive and
		/// UpperFieldFirst keys because that method folds every interlaced order into
		/// UpperFieldFirst.
		/// </summary>
		private static readonly Dictionary<FcpXFormat,string> formatToStringMap = new Dictionary<FcpXFormat,string>() {
			// <======= directly supported formats ========>
			{new FcpXFormat(1920, 1080, 59.94f, VideoFieldOrder.UpperFieldFirst), "FFVideoFormat1080i5994"},
			{new FcpXFormat(1920, 1080, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1080p2398"},
			{new FcpXFormat(1920, 1080, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1080p24"},
			{new FcpXFormat(1920, 1080, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1080p25"},
			{new FcpXFormat(1920, 1080, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1080p2997"},
			{new FcpXFormat(1920, 1080, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1080p30"},
			{new FcpXFormat(1920, 1080, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1080p50"},
			{new FcpXFormat(1920, 1080, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1080p5994"},
			{new FcpXFormat(1920, 1080, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1080p60"},
			{new FcpXFormat(1280, 1080, 59.94f, VideoFieldOrder.UpperFieldFirst), "FFVideoFormat1280x1080i5994"},
			{new FcpXFormat(1280, 1080, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1280x1080p2398"},
			{new FcpXFormat(1280, 1080, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1280x1080p24"},
			{new FcpXFormat(1280, 1080, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1280x1080p2997"},
			{new FcpXFormat(1280, 1080, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1280x1080p30"},
			{new FcpXFormat(1280, 1080, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1280x1080p5994"},
			{new FcpXFormat(1280, 1080, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1280x1080p60"},
			{new FcpXFormat(1440, 1080, 50f, VideoFieldOrder.UpperFieldFirst), "FFVideoFormat1440x1080i50"},
			{new FcpXFormat(1440, 1080, 59.94f, VideoFieldOrder.UpperFieldFirst), "FFVideoFormat1440x1080i5994"},
			{new FcpXFormat(1440, 1080, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1440x1080p2398"},
			{new FcpXFormat(1440, 1080, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1440x1080p24"},
			{new FcpXFormat(1440, 1080, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1440x1080p25"},
			{new FcpXFormat(1440, 1080, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1440x1080p2997"},
			{new FcpXFormat(1440, 1080, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1440x1080p30"},
			{new FcpXFormat(1440, 1080, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1440x1080p50"},
			{new FcpXFormat(1440, 1080, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1440x1080p5994"},
			{new FcpXFormat(1440, 1080, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat1440x1080p60"},
			{new FcpXFormat(2048, 1024, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1024p2398"},
			{new FcpXFormat(2048, 1024, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1024p24"},
			{new FcpXFormat(2048, 1024, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1024p25"},
			{new FcpXFormat(2048, 1024, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1024p2997"},
			{new FcpXFormat(2048, 1024, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1024p30"},
			{new FcpXFormat(2048, 1024, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1024p50"},
			{new FcpXFormat(2048, 1024, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1024p5994"},
			{new FcpXFormat(2048, 1024, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1024p60"},
			{new FcpXFormat(2048, 1080, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1080p2398"},
			{new FcpXFormat(2048, 1080, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1080p24"},
			{new FcpXFormat(2048, 1080, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1080p25"},
			{new FcpXFormat(2048, 1080, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1080p2997"},
			{new FcpXFormat(2048, 1080, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1080p30"},
			{new FcpXFormat(2048, 1080, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1080p50"},
			{new FcpXFormat(2048, 1080, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1080p5994"},
			{new FcpXFormat(2048, 1080, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1080p60"},
			{new FcpXFormat(2048, 1152, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1152p2398"},
			{new FcpXFormat(2048, 1152, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1152p24"},
			{new FcpXFormat(2048, 1152, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1152p25"},
			{new FcpXFormat(2048, 1152, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1152p2997"},
			{new FcpXFormat(2048, 1152, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1152p30"},
			{new FcpXFormat(2048, 1152, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1152p50"},
			{new FcpXFormat(2048, 1152, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1152p5994"},
			{new FcpXFormat(2048, 1152, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1152p60"},
			{new FcpXFormat(2048, 1556, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1556p2398"},
			{new FcpXFormat(2048, 1556, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1556p24"},
			{new FcpXFormat(2048, 1556, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1556p25"},
			{new FcpXFormat(2048, 1556, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1556p2997"},
			{new FcpXFormat(2048, 1556, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1556p30"},
			{new FcpXFormat(2048, 1556, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1556p50"},
			{new FcpXFormat(2048, 1556, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1556p5994"},
			{new FcpXFormat(2048, 1556, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat2048x1556p60"},
			{new FcpXFormat(4096, 2048, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2048p2398"},
			{new FcpXFormat(4096, 2048, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2048p24"},
			{new FcpXFormat(4096, 2048, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2048p25"},
			{new FcpXFormat(4096, 2048, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2048p2997"},
			{new FcpXFormat(4096, 2048, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2048p30"},
			{new FcpXFormat(4096, 2048, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2048p50"},
			{new FcpXFormat(4096, 2048, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2048p5994"},
			{new FcpXFormat(4096, 2048, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2048p60"},
			{new FcpXFormat(4096, 2160, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2160p2398"},
			{new FcpXFormat(4096, 2160, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2160p24"},
			{new FcpXFormat(4096, 2160, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2160p25"},
			{new FcpXFormat(4096, 2160, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2160p2997"},
			{new FcpXFormat(4096, 2160, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2160p30"},
			{new FcpXFormat(4096, 2160, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2160p50"},
			{new FcpXFormat(4096, 2160, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2160p5994"},
			{new FcpXFormat(4096, 2160, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2160p60"},
			{new FcpXFormat(4096, 2304, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2304p2398"},
			{new FcpXFormat(4096, 2304, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2304p24"},
			{new FcpXFormat(4096, 2304, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2304p25"},
			{new FcpXFormat(4096, 2304, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2304p2997"},
			{new FcpXFormat(4096, 2304, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2304p30"},
			{new FcpXFormat(4096, 2304, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2304p50"},
			{new FcpXFormat(4096, 2304, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2304p5994"},
			{new FcpXFormat(4096, 2304, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x2304p60"},
			{new FcpXFormat(4096, 3112, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x3112p2398"},
			{new FcpXFormat(4096, 3112, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x3112p24"},
			{new FcpXFormat(4096, 3112, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x3112p25"},
			{new FcpXFormat(4096, 3112, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x3112p2997"},
			{new FcpXFormat(4096, 3112, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x3112p30"},
			{new FcpXFormat(4096, 3112, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x3112p50"},
			{new FcpXFormat(4096, 3112, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x3112p5994"},
			{new FcpXFormat(4096, 3112, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat4096x3112p60"},
			{new FcpXFormat(640, 480, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat640x480p2398"},
			{new FcpXFormat(640, 480, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat640x480p24"},
			{new FcpXFormat(640, 480, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat640x480p25"},
			{new FcpXFormat(640, 480, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat640x480p2997"},
			{new FcpXFormat(640, 480, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat640x480p30"},
			{new FcpXFormat(1280, 720, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720p2398"},
			{new FcpXFormat(1280, 720, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720p24"},
			{new FcpXFormat(1280, 720, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720p25"},
			{new FcpXFormat(1280, 720, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720p2997"},
			{new FcpXFormat(1280, 720, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720p30"},
			{new FcpXFormat(1280, 720, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720p50"},
			{new FcpXFormat(1280, 720, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720p5994"},
			{new FcpXFormat(1280, 720, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720p60"},
			{new FcpXFormat(960, 540, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x540p2398"},
			{new FcpXFormat(960, 540, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x540p24"},
			{new FcpXFormat(960, 540, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x540p25"},
			{new FcpXFormat(960, 540, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x540p2997"},
			{new FcpXFormat(960, 540, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x540p30"},
			{new FcpXFormat(960, 720, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x720p2398"},
			{new FcpXFormat(960, 720, 24f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x720p24"},
			{new FcpXFormat(960, 720, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x720p25"},
			{new FcpXFormat(960, 720, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x720p2997"},
			{new FcpXFormat(960, 720, 30f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x720p30"},
			{new FcpXFormat(960, 720, 50f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x720p50"},
			{new FcpXFormat(960, 720, 59.94f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x720p5994"},
			{new FcpXFormat(960, 720, 60f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat960x720p60"}
		};

		/// <summary>
		/// Standard-definition sizes, checked only after formatToStringMap misses; GetFormatString
		/// appends "_16x9" to these names when VegasCommon.IsAnamorphic accepts the pixel aspect
		/// ratio.
		/// </summary>
		private static readonly Dictionary<FcpXFormat, string> anamorphicFormatToStringMap = new Dictionary<FcpXFormat, string>() {
			{new FcpXFormat(720, 486, 59.94f, VideoFieldOrder.UpperFieldFirst), "FFVideoFormat720x486i5994"},
			{new FcpXFormat(720, 486, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720x486p2398"},
			{new FcpXFormat(720, 486, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720x486p2997"},
			{new FcpXFormat(720, 576, 50f, VideoFieldOrder.UpperFieldFirst), "FFVideoFormat720x576i50"},
			{new FcpXFormat(720, 576, 25f, VideoFieldOrder.ProgressiveScan), "FFVideoFormat720x576p25"},
			{new FcpXFormat(720, 480, 59.94f, VideoFieldOrder.UpperFieldFirst), "FFVideoFormatDV720x480i5994"},
			{new FcpXFormat(720, 480, 23.98f, VideoFieldOrder.ProgressiveScan), "FFVideoFormatDV720x480p2398"},
			{new FcpXFormat(720, 480, 29.97f, VideoFieldOrder.ProgressiveScan), "FFVideoFormatDV720x480p2997"},
		};

		/// <summary>
		/// Returned by GetFormatString for any combination missing from both tables.
		/// </summary>
		public static readonly string UndefinedFormat = "FFVideoFormatRateUndefined";

		/// <summary>
		/// Parses "Ns" or "N/Ds" into seconds with invariant culture, e.g. "1001/30000s" gives
		/// 0.0333667 and "3.5s" gives 3.5. Blank input, no trailing s, unparsable terms or a zero
		/// denominator return false with seconds at 0.
		/// </summary>
		public static bool TryParseFcpxmlSeconds(string value, out double seconds) {
			seconds = 0;
			if (string.IsNullOrWhiteSpace(value)
				|| !value.EndsWith("s", StringComparison.Ordinal))
			{
				return false;
			}

			string numeric = value.Substring(0, value.Length - 1);
			// Only the first slash splits; a second slash stays in the denominator text and makes
			// it fail to parse.
			int slash = numeric.IndexOf('/');
			if (slash < 0) {
				return double.TryParse(numeric, NumberStyles.Float,
					CultureInfo.InvariantCulture, out seconds);
			}

			double numerator;
			double denominator;
			// Terms may carry decimals or exponents; a zero denominator is refused here instead of
			// yielding infinity.
			if (!double.TryParse(numeric.Substring(0, slash), NumberStyles.Float,
					CultureInfo.InvariantCulture, out numerator)
				|| !double.TryParse(numeric.Substring(slash + 1), NumberStyles.Float,
					CultureInfo.InvariantCulture, out denominator)
				|| denominator == 0)
			{
				return false;
			}

			seconds = numerator / denominator;
			return true;
		}

		/// <summary>
		/// Same syntax as TryParseFcpxmlSeconds, but computed in decimal and returned as whole
		/// 1/10,000,000-second units, the form GetPreciseDuration writes. E.g. "1001/30000s" is
		/// 0.0333666...s, scaled to 333666.67 and rounded away from zero to 333667.
		/// </summary>
		public static bool TryParseFcpxmlNanos(string value, out long nanos) {
			nanos = 0;
			if (string.IsNullOrWhiteSpace(value)
				|| !value.EndsWith("s", StringComparison.Ordinal))
			{
				return false;
			}

			string numeric = value.Substring(0, value.Length - 1);
			int slash = numeric.IndexOf('/');
			decimal seconds;
			if (slash < 0) {
				if (!decimal.TryParse(numeric, NumberStyles.Float,
					CultureInfo.InvariantCulture, out seconds)) {
					return false;
				}
			}
			else {
				decimal numerator;
				decimal denominator;
				if (!decimal.TryParse(numeric.Substring(0, slash), NumberStyles.Float,
						CultureInfo.InvariantCulture, out numerator)
					|| !decimal.TryParse(numeric.Substring(slash + 1), NumberStyles.Float,
						CultureInfo.InvariantCulture, out denominator)
					|| denominator == decimal.Zero)
				{
					return false;
				}
				// A huge numerator over a tiny denominator can overflow decimal division; that
				// becomes false rather than an exception.
				try {
					seconds = numerator / denominator;
				}
				catch (OverflowException) {
					return false;
				}
			}

			decimal rounded;
			// Scaling very large values can leave decimal's range, which also returns false.
			try {
				rounded = decimal.Round(seconds * 10000000m, 0,
					MidpointRounding.AwayFromZero);
			}
			catch (OverflowException) {
				return false;
			}
			// Casting a decimal outside long's range would throw, so such values are rejected
			// first.
			if (rounded < long.MinValue || rounded > long.MaxValue) {
				return false;
			}
			nanos = (long)rounded;
			return true;
		}

		/// <summary>
		/// Returns Base64 of the effect's native state, or null for a missing effect, an OFX
		/// effect, or null or empty state, so callers can leave the value out. Oversized state
		/// throws instead of being dropped or cut short.
		/// </summary>
		public static string EncodeNativeGeneratorState(Effect effect) {
			if (effect == null || effect.IsOFX) {
				return null;
			}
			byte[] state = effect.GetNativeState();
			if (state == null || state.Length == 0) {
				return null;
			}
			if (state.Length > MaxNativeGeneratorStateBytes) {
				throw new InvalidOperationException(
					"Native generator state exceeds the FCPXML safety limit.");
			}
			return Convert.ToBase64String(state);
		}

		/// <summary>
		/// Reverse of EncodeNativeGeneratorState; any invalid input returns false and leaves state
		/// null.
		/// </summary>
		public static bool TryDecodeNativeGeneratorState(string format, string encodedState,
			out byte[] state) {
			state = null;
			// The character cap is the Base64 size of the largest allowed state: (16777216 + 2) /
			// 3 * 4 = 22,369,624, computed in long, so oversized text is refused before any
			// decoding.
			if (!string.Equals(format, NativeGeneratorStateFormat, StringComparison.Ordinal)
				|| string.IsNullOrEmpty(encodedState)
				|| encodedState.Length > ((long)MaxNativeGeneratorStateBytes + 2L) / 3L * 4L) {
				return false;
			}
			// Malformed Base64 throws FormatException, which the catch turns into false.
			try {
				byte[] decoded = Convert.FromBase64String(encodedState);
				// Text under the cap can still decode to zero bytes, for example whitespace only,
				// and is refused like empty input.
				if (decoded.Length == 0 || decoded.Length > MaxNativeGeneratorStateBytes) {
					return false;
				}
				state = decoded;
				return true;
			}
			catch (FormatException) {
				return false;
			}
		}

		/// <summary>
		/// Strict lookup: an unknown name throws KeyNotFoundException and a null name throws
		/// ArgumentNullException.
		/// </summary>
		public static string GetEffectUid(string effectName) {
			return effectUids[effectName];
		}

		/// <summary>
		/// Lenient lookup falling back to the cross-dissolve uid; the null test comes first because
		/// TryGetValue throws on a null key.
		/// </summary>
		public static string GetEffectUidOrDefault(string effectName) {
			string uid;
			return effectName != null && effectUids.TryGetValue(effectName, out uid)
				? uid : effectUids[effectCrossDissolveName];
		}

		/// <summary>
		/// Upper-cases the path invariantly, hashes its UTF-8 bytes with MD5 and returns 32
		/// uppercase hex characters with the dashes removed. Paths differing only in letter case
		/// get the same id.
		/// </summary>
		public static string GetAssetUid(string filePath) {
			using (MD5 md5 = MD5.Create()) {
				byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(filePath.ToUpperInvariant()));
				return BitConverter.ToString(hash).Replace("-", "").ToUpper();
			}
		}

		/// <summary>
		/// Writes units of 1/10,000,000 second as an unreduced fraction, e.g. 333667 becomes
		/// "333667/10000000s", which TryParseFcpxmlNanos and ParsePreciseDurationNanos read back.
		/// </summary>
		public static string GetPreciseDuration(long nanos) {
			return nanos.ToString() + "/10000000s";
		}

		// OEM media attributes use modification time at whole-second granularity.
		// We intentionally avoid Unix epoch seconds so the contract stays readable.
		public static string FormatFcpxmlModDate(DateTime utcDateTime) {
			// The +0000 suffix is literal text, so the value is converted first; Utc values pass
			// through, while Local and Unspecified values are treated as local time.
			return utcDateTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss+0000", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Trimmed text of the clip's first note child; a null clip or no note gives an empty
		/// string, the same result as a blank note.
		/// </summary>
		public static string GetClipNoteText(XmlElement clipElement) {
			if (clipElement == null) {
				return string.Empty;
			}
			XmlElement noteElement = clipElement["note"];
			if (noteElement == null) {
				return string.Empty;
			}
			return (noteElement.InnerText ?? string.Empty).Trim();
		}

		/// <summary>
		/// Replaces the text of the first note child, or creates one as the clip's first child, so
		/// repeated calls never add a second note. Blank text returns false without touching the
		/// clip; a null clip throws.
		/// </summary>
		public static bool AppendClipNoteElement(XmlElement clipElement, string noteText) {
			if (clipElement == null) {
				throw new ArgumentNullException("clipElement");
			}
			if (string.IsNullOrWhiteSpace(noteText)) {
				return false;
			}
			XmlElement note = clipElement["note"];
			if (note == null) {
				note = clipElement.OwnerDocument.CreateElement("note");
				clipElement.PrependChild(note);
			}
			note.InnerText = noteText.Trim();
			return true;
		}

		/// <summary>
		/// Reuses the first media-rep child or adds one, then sets kind, src and a non-blank sig. A
		/// blank sig leaves any sig already on a reused element in place.
		/// </summary>
		public static XmlElement AppendOriginalMediaRep(XmlElement assetElement,
			string src, string sig = null) {
			if (assetElement == null) {
				throw new ArgumentNullException("assetElement");
			}
			if (string.IsNullOrWhiteSpace(src)) {
				throw new ArgumentException("media-rep src is required.", "src");
			}
			XmlElement original = assetElement["media-rep"]
				?? XmlHelper.AddChild(assetElement, "media-rep");
			original.SetAttribute("kind", "original-media");
			if (!string.IsNullOrWhiteSpace(sig)) {
				original.SetAttribute("sig", sig);
			}
			original.SetAttribute("src", src);
			return original;
		}

		/// <summary>
		/// Saves the trimmed note under FcpxmlClipNoteCustomDataId; null events, blank notes and
		/// any CustomData exception return false, so a note never stops an import.
		/// </summary>
		public static bool StoreImportedClipNote(TrackEvent trackEvent, string noteText) {
			if (trackEvent == null || string.IsNullOrWhiteSpace(noteText)) {
				return false;
			}
			try {
				trackEvent.CustomData.SetObject(FcpxmlClipNoteCustomDataId, noteText.Trim());
				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Reads back what StoreImportedClipNote saved; no entry, a non-string value or any
		/// exception gives an empty string.
		/// </summary>
		public static string GetStoredClipNote(TrackEvent trackEvent) {
			if (trackEvent == null) {
				return string.Empty;
			}
			try {
				return trackEvent.CustomData.GetObject(FcpxmlClipNoteCustomDataId) as string
					?? string.Empty;
			}
			catch {
				return string.Empty;
			}
		}

		/// <summary>
		/// Reads the ruler's start frame count and hands it to the overload below. A null project
		/// or an exception while reading falls back to "0s" and reports the reason through warn
		/// when one is given.
		/// </summary>
		public static string GetProjectTimecodeStart(Project project,
			string frameDuration, Action<string> warn = null) {
			if (project == null) {
				if (warn != null) {
					warn("Project is unavailable; exporting tcStart=\"0s\".");
				}
				return "0s";
			}
			try {
				long startFrameCount = project.Ruler.StartTime.FrameCount;
				return GetProjectTimecodeStart(startFrameCount, frameDuration, warn);
			}
			catch (Exception ex) {
				if (warn != null) {
					warn("Project start timecode is unavailable; exporting tcStart=\"0s\". "
						+ ex.Message);
				}
				return "0s";
			}
		}

		/// <summary>
		/// Zero or negative counts return "0s" silently; a missing frame duration or an exception
		/// from FcpXSequence.GetDuration also returns "0s" but warns.
		/// </summary>
		public static string GetProjectTimecodeStart(long startFrameCount,
			string frameDuration, Action<string> warn = null) {
			if (startFrameCount <= 0) {
				return "0s";
			}
			if (string.IsNullOrEmpty(frameDuration)) {
				if (warn != null) {
					warn("Project frame duration is unavailable; exporting tcStart=\"0s\".");
				}
				return "0s";
			}
			try {
				return FcpXSequence.GetDuration(startFrameCount, frameDuration);
			}
			catch (Exception ex) {
				if (warn != null) {
					warn("Project start timecode could not be formatted; exporting tcStart=\"0s\". "
						+ ex.Message);
				}
				return "0s";
			}
		}

		/// <summary>
		/// Only RulerFormat.Timecode maps to DF; every other ruler format maps to NDF.
		/// </summary>
		public static string GetProjectTimecodeFormat(RulerFormat rulerFormat) {
			return rulerFormat == RulerFormat.Timecode ? "DF" : "NDF";
		}

		/// <summary>
		/// Integer-only parser returning 1/10,000,000-second units, or -1 for null, empty,
		/// unparsable or zero-denominator input. Division truncates: "1001/30000s" gives
		/// 10010000000 / 30000 = 333666. Decimals such as "1.5s" return -1.
		/// </summary>
		public static long ParsePreciseDurationNanos(string expr) {
			if (String.IsNullOrEmpty(expr)) return -1;
			// TrimEnd strips every trailing s, not only one.
			string t = expr.TrimEnd('s');
			int slash = t.IndexOf('/');
			if (slash < 0) {
				long v;
				if (Int64.TryParse(t, out v)) return v * 10000000L;
				return -1;
			}
			long num, den;
			if (!Int64.TryParse(t.Substring(0, slash), out num)) return -1;
			if (!Int64.TryParse(t.Substring(slash + 1), out den)) return -1;
			if (den == 0) return -1;
			return num * 10000000L / den;
		}

		/// <summary>
		/// Rounds the rate to two decimals and folds interlaced orders into UpperFieldFirst before
		/// the table lookup, so 23.976 progressive becomes 23.98 and gives "1001/24000s". Rates not
		/// in the table are built arithmetically; zero or negative rates return null.
		/// </summary>
		public static string GetFrameDuration(double frameRateDP, VideoFieldOrder fieldOrder) {
			float tmpFrameRate = float.Parse(frameRateDP.ToString("0.00"));
			VideoFieldOrder tmpFieldOrder = fieldOrder == VideoFieldOrder.ProgressiveScan ? fieldOrder : VideoFieldOrder.UpperFieldFirst;
			FcpXFrameRate fcpxFramerateDesc = new FcpXFrameRate(tmpFrameRate, tmpFieldOrder);

			if (frameRateToDurationMap.ContainsKey(fcpxFramerateDesc)) {
				return frameRateToDurationMap[fcpxFramerateDesc];
			} else if ((tmpFrameRate == Math.Round(tmpFrameRate)) && (tmpFrameRate > 0)) {
				// standard real-number frame rates (24, 25, 30, 50, 60..)
				if (tmpFieldOrder != VideoFieldOrder.ProgressiveScan) {
					// Doubled terms match the table's interlaced style: 100 interlaced gives
					// "200/20000s", progressive "100/10000s".
					return "200/" + ((int)(tmpFrameRate * 200)).ToString() + "s";
				} else {
					return "100/" + ((int)(tmpFrameRate * 100)).ToString() + "s";
				}
			} else if (tmpFrameRate > 0) {
				// assume we're a variant of 23.98, 47.95, 59.94
				long scaledFR = (long)System.Math.Round(tmpFrameRate * 1001);
				// Multiplying by 1001 and rounding turns 119.88 into 120000; if 120000/1001
				// reproduces the rate within 0.005, the duration is the base over that value.
				long scaledBase = 1001;
				double scaledFRasDouble = (double)scaledFR / (double)scaledBase;

				if (System.Math.Abs(scaledFRasDouble - tmpFrameRate) < 0.005) {
					// GCD(120000, 1001) is 1, so 119.88 yields "1001/120000s".
					long gcd = GCD(scaledFR, scaledBase);
					return (scaledBase/gcd).ToString() + "/" + (scaledFR/gcd).ToString() + "s";
				} else {
					long tmpFR = (long)System.Math.Round((tmpFrameRate * 1000));
					long tmpBase = 1000;
					long gcd = GCD(tmpFR, tmpBase);
					return (tmpBase/gcd).ToString() + "/" + (tmpFR/gcd).ToString() + "s";
				}
			} else {
				return null;
			}

		}

		/// <summary>
		/// Euclid's algorithm: GCD(48, 18) steps through 18,12 then 12,6 then 6,0 and returns 6; b
		/// of 0 returns a unchanged.
		/// </summary>
		static private long GCD(long a, long b) {
			while (b != 0) {
				long t = b;
				b = a % b;
				a = t;
			}
			return a;
		}
		
		/// <summary>
		/// Inverse of GetFrameDuration: an exact duration string returns its table rate, an
		/// equivalent fraction returns the rate of a matching entry, and otherwise base divided by
		/// numerator is returned. Unparsable input gives 0. When entries share a value, such as 25p
		/// and 25i, the first one the dictionary yields wins. frameDuration must not be null,
		/// because Split runs outside any try.
		/// </summary>
		public static float GetFrameRate(string frameDuration) {
			//FCPXML Layout
			foreach (FcpXFrameRate fr in frameRateToDurationMap.Keys) {
				if (frameRateToDurationMap[fr] == frameDuration) {
					return fr.frameRate;
				}
			}
			
			//Attempt to split SCALE/TIMEBASEs into frame rate
			string[] durSplit = frameDuration.Split('/');
			
			// Requires exactly one slash and a trailing s; anything else skips to the 0 return.
			if (durSplit.Length == 2 && durSplit[1].EndsWith("s")) {
				try {
				// int.Parse throws on terms such as "1.5/24s"; the outer catch turns that into 0.
				int durSplitNum = int.Parse(durSplit[0]);
				int durSplitBase = int.Parse(durSplit[1].Substring(0, durSplit[1].Length-1));
				
				//Attempt to find common frameRateDuration
				foreach (FcpXFrameRate fr in frameRateToDurationMap.Keys) {
					try {
					string[] frDurationSplit = frameRateToDurationMap[fr].Split('/');
					
					int frDurationSplitNum = int.Parse(frDurationSplit[0]);
					int frDurationSplitBase = int.Parse(frDurationSplit[1].Substring(0, frDurationSplit[1].Length-1));
					
					// Copies are taken per entry because the reduction below divides them in
					// place.
					int origDurSplitNum = durSplitNum;
					int origDurSplitBase = durSplitBase;
					
					//Reduce by common factors
					bool reduced;
					// Each pass removes one common factor from 2, 3, 5, 7 or 11, from the table
					// fraction if it has one, otherwise from the input. It stops when neither
					// changes. E.g. "2/48s" and "100/2400s" both reach 1/24, so 24 is returned.
					do {
					  reduced = false;
					  foreach (int factor in new int[] {2,3,5,7,11}) {
						if (frDurationSplitNum % factor == 0 && frDurationSplitBase % factor == 0) {
						  frDurationSplitNum /= factor;
						  frDurationSplitBase /= factor;
						  reduced = true;
						  break;
						}
						//Also check factors for orig vals
						else if (origDurSplitNum % factor == 0 && origDurSplitBase % factor == 0) {
						  origDurSplitNum /= factor;
						  origDurSplitBase /= factor;
						  reduced = 	true;
						  break;
						}
					  }
					} while (reduced);
					  
					if(frDurationSplitNum == origDurSplitNum && frDurationSplitBase == origDurSplitBase) {
						return fr.frameRate;
					}						
					} catch {}
				}
				
				//Attempt to just find frame rate
				try {
				// Last resort for fractions matching no entry, e.g. "1/90s" gives 90; a negative
				// result falls through to 0.
				float varFrameRate = (float)((double)durSplitBase / (double)durSplitNum);
				
				if (varFrameRate > 0) {
					return varFrameRate;
				}
					
				} catch {}
				
				} catch {}
			}
			
			return 0.0f;
		}
		
		public static string GetExportPath(string filePath) {
			string path = Path.GetFullPath(filePath);
			path = path.Replace("\\", "/");
			// FCPXML media-rep src is a file URI. Escape each path segment so
			// spaces, commas, semicolons, and Unicode survive relink.
			return "file://localhost/" + EscapeFileUriPath(path);
		}

		/// <summary>
		/// Escaping each segment separately keeps the slashes literal; EscapeDataString also
		/// encodes colons, so %3A is turned back into ":" to keep a drive letter such as C: intact.
		/// </summary>
		private static string EscapeFileUriPath(string normalizedPath) {
			if (string.IsNullOrEmpty(normalizedPath)) {
				return string.Empty;
			}
			string[] segments = normalizedPath.Split('/');
			for (int i = 0; i < segments.Length; i++) {
				segments[i] = Uri.EscapeDataString(segments[i]).Replace("%3A", ":");
			}
			return string.Join("/", segments);
		}
		
		/// <summary>
		/// Uses the same rate rounding and field-order folding as GetFrameDuration, so 1920x1080 at
		/// 59.94 lower-field-first gives FFVideoFormat1080i5994. PAR matters only for the
		/// standard-definition table.
		/// </summary>
		public static string GetFormatString(int width, int height, double frameRateDP, VideoFieldOrder fieldOrder, double PAR) {
			FcpXFormat fcpxFormatDesc = new FcpXFormat(width, height, float.Parse(frameRateDP.ToString("0.00")), fieldOrder == VideoFieldOrder.ProgressiveScan? fieldOrder : VideoFieldOrder.UpperFieldFirst);
			string result = null;

			if (formatToStringMap.ContainsKey(fcpxFormatDesc)) {
				result = formatToStringMap[fcpxFormatDesc];
			} else if (anamorphicFormatToStringMap.ContainsKey(fcpxFormatDesc)) {
				result = anamorphicFormatToStringMap[fcpxFormatDesc];
				if (VegasCommon.IsAnamorphic(PAR)) {
					result += "_16x9";
				}
			} else {
				// The format is unknown, so just report back a placehoder
				result = UndefinedFormat;
			}
			return result;
		}

		// Converts an exact floating-point pixel aspect ratio into a conservative integer
		  // ratio for the FCPXML adjust-transform scale/aspectRatio contract.
		  public static void GetPixelAspectRatioParts(double pixelAspectRatio, out int horizontal, out int vertical) {
			// Non-finite, zero or negative ratios are treated as 1:1 before the search.
			if (Double.IsNaN(pixelAspectRatio) || Double.IsInfinity(pixelAspectRatio) || pixelAspectRatio <= 0) {
			  pixelAspectRatio = 1.0;
			}

			horizontal = 1;
			vertical = 1;
			// A candidate wins only when strictly closer, so among equally close ratios the
			// smallest denominator is kept.
			double bestError = Math.Abs(pixelAspectRatio - 1.0);

			// E.g. 1.5: denominator 1 gives 2/1 with error 0.5, which does not beat 1:1's equal
			// error; denominator 2 gives 3/2 exactly and stops the loop, returning 3:2.
			for (int candidateVertical = 1; candidateVertical <= 1000; candidateVertical++) {
			  int candidateHorizontal = (int)Math.Round(pixelAspectRatio * candidateVertical);
			  double candidateError = Math.Abs(pixelAspectRatio - ((double)candidateHorizontal / candidateVertical));
			  if (candidateError < bestError) {
				horizontal = candidateHorizontal;
				vertical = candidateVertical;
				bestError = candidateError;
				if (candidateError < 1.0e-10) {
				  break;
				}
			  }
			}

			// Divides both parts by the GCD of the absolute numerator and the denominator,
			// returning the ratio in lowest terms.
			int a = Math.Abs(horizontal);
			int b = vertical;
			while (b != 0) {
			  int t = a % b;
			  a = b;
			  b = t;
			}
			if (a > 1) {
			  horizontal /= a;
			  vertical /= a;
			}
		  }
	}
}
