/*
 * Finds version numbers for rendered output files by scanning a directory for names that fit a
 * filename pattern and reading the number where its count token sits. GetNextVersion adds one to
 * GetLatestVersion, whose scan builds an anchored regex with one digit capture and keeps the
 * largest match. Regexes and directory listings are held in static caches, the listings for five
 * seconds.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CalsaVel.Vegas.RenderDialog
{
	public static class VersionManager
	{
		public static int GetLatestVersion(string directory, string originalPattern, string extension, FilenameTokenHandler tokenHandler = null)
		{
			// A blank argument yields 0, so GetNextVersion then returns 1.
			if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(originalPattern) || string.IsNullOrWhiteSpace(extension))
			{
				return 0;
			}

			var key = CreatePatternKey(directory, originalPattern, extension);
			return ExtractHighestExistingVersionFromExistingFiles(directory, originalPattern, extension, tokenHandler);
		}

		public static int GetNextVersion(string directory, string originalPattern, string extension, FilenameTokenHandler tokenHandler = null)
		{
			return GetLatestVersion(directory, originalPattern, extension, tokenHandler) + 1;
		}

		// Scans the directory for files matching the pattern and returns the highest version found.
		private static int ExtractHighestExistingVersionFromExistingFiles(string directory, string originalPattern, string extension, FilenameTokenHandler tokenHandler = null)
		{
			if (!Directory.Exists(directory))
			{
				return 0;
			}
			try
			{
				// Build a robust regex to detect the version token across various patterns.
				var cleaned = originalPattern;
				Regex re;
				// With a handler, count tokens are swapped for a marker before Process sees the
				// pattern, and the marker is renamed to the placeholder afterwards.
				if (tokenHandler != null)
				{
					const string mask = "___VERSION_MARKER___";
					var masked = MaskCountTokens(originalPattern, mask);
					var processed = tokenHandler.Process(masked);
					cleaned = processed.Replace(mask, "___VERSION_PLACEHOLDER___");
				}
				else
				{
					// Legacy fallback: Replace non-version Vegas command tokens with a broad wildcard
					const string mask = "___VERSION_PLACEHOLDER___";
					// Temporarily mask version token as a placeholder
					cleaned = MaskCountTokens(cleaned, mask);
					// Replace all other Vegas command tokens with a broad wildcard
					cleaned = FilenameTokenHandler.CommandPattern.Replace(cleaned, ".*?");
				}

				// Escape everything then re-insert our capture for the masked version token
				cleaned = Regex.Escape(cleaned);
				// Letters and underscores pass through Regex.Escape unchanged, so the placeholder
				// is still found and becomes the capture group; e.g. the prefix 'Clip_' before the
				// count token with extension '.mp4' ends as ^Clip_(\d+)\.mp4$.
				cleaned = cleaned.Replace(Regex.Escape("___VERSION_PLACEHOLDER___"), @"(\d+)");

				if (tokenHandler == null) {
					// Only the fallback inserted '.*?' wildcards, which escaping turned into
					// literal text; this restores them as lazy wildcards.
					cleaned = cleaned.Replace(@"\.\*\?", ".*?");
				}

				// Line start, pattern, extension, line end
				cleaned = "^" + cleaned + Regex.Escape(extension) + "$";

				// Compiled, case-insensitive regexes are reused by their final pattern text.
				if (!_regexCache.TryGetValue(cleaned, out re))
				{
					re = new Regex(cleaned, RegexOptions.IgnoreCase | RegexOptions.Compiled);
					_regexCache[cleaned] = re;
				}

				// The extension goes to GetFiles as '*' plus extension and is appended right after
				// the pattern, so it must carry its own dot.
				var fileList = GetCachedDirectoryFiles(directory, extension);

				int maxVersion = 0;
				foreach (var file in fileList)
				{
					var filename = Path.GetFileName(file);
					Match m = re.Match(filename);
					// A pattern without a count token has no capture group and so finds no
					// versions, and digits too long for int fail TryParse and are skipped; e.g.
					// Clip_3.mp4 and Clip_12.mp4 give 12, so the next version is 13.
					if (m.Success && m.Groups.Count > 1)
					{
						if (int.TryParse(m.Groups[1].Value, out int val))
						{
							maxVersion = Math.Max(maxVersion, val);
						}
					}
				}
                
				return maxVersion;
			} catch (Exception ex) when (!(ex is IOException || ex is UnauthorizedAccessException)) {
				// A failure while building the regex counts as no versions; a failed directory
				// listing is passed on to the caller.
				return 0;
			}
		}

		private static string[] GetCachedDirectoryFiles(string directory, string extension)
		{
			var key = (directory + "|" + extension).ToLowerInvariant();
			var now = DateTime.UtcNow;
			// Listings are keyed by lower-cased directory and extension and reused while younger
			// than _directoryCacheTtl.
			if (_directoryFilesCache.TryGetValue(key, out var entry) && (now - entry.Time) < _directoryCacheTtl)
			{
				return entry.Files;
			}

			var files = Directory.GetFiles(directory, "*" + extension, SearchOption.TopDirectoryOnly);
			_directoryFilesCache[key] = (now, files);
			return files;
		}

		/// <summary>
		/// Removing the entry makes the next scan read the disk instead of reusing a listing up to
		/// five seconds old.
		/// </summary>
		public static void InvalidateDirectoryCache(string directory, string extension)
		{
			var key = (directory + "|" + extension).ToLowerInvariant();
			_directoryFilesCache.Remove(key);
		}

		private static string MaskCountTokens(string pattern, string replacement)
		{
			return FilenameTokenHandler.CommandPattern.Replace(pattern, match =>
			{
				// Only commands parsing as FilenameCommand.Count are replaced; every other token
				// comes back unchanged.
				if (FilenameTokenCatalog.TryParseCommand(match.Groups[1].Value, out var command) && command == FilenameCommand.Count)
				{
					return replacement;
				}
				return match.Value;
			});
		}

		private static string CreatePatternKey(string directory, string pattern, string extension)
		{
			var normalized = FilenameTokenHandler.CommandPattern.Replace(pattern ?? string.Empty, match =>
			{
				if (match.Groups[2].Success && FilenameTokenCatalog.TryParseCommand(match.Groups[1].Value, out var command) && command == FilenameCommand.Count)
				{
					return "%(version)";
				}
				return match.Value;
			});
			return (directory + "|" + normalized + "|" + extension).ToLowerInvariant();
		}

		private static readonly Dictionary<string, (DateTime Time, string[] Files)> _directoryFilesCache = new Dictionary<string, (DateTime, string[])>();
		private static readonly TimeSpan _directoryCacheTtl = System.TimeSpan.FromSeconds(5);
		private static readonly Dictionary<string, Regex> _regexCache = new Dictionary<string, Regex>();
	}
}
