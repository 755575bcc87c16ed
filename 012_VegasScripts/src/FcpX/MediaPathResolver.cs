/*
 * Turns a media reference read from an imported file into the path of a file that exists on this
 * machine, or into null. ResolvePath normalizes the reference with the static
 * NormalizeMediaReference. It then tries, in turn, a cache, the path itself, the project file's
 * folder and finally a media root chosen through a callback, searched first by trailing path
 * segments and then by file name. Every step reports to the shared DiagnosticCollector. Successes
 * are cached under both the original and the normalized spelling. The root selector is called at
 * most once per instance, and never once SetUserSelectedRoot has been called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalsaVel.Vegas;
using VegasScripts;

namespace VegasScripts.FcpX
{
    public class MediaPathResolver
    {
        private readonly string projectRootPath;
        private readonly DiagnosticCollector diagnostics;
        /// <summary>
        /// Successful resolutions, keyed by both the raw and the normalized reference and compared
        /// case-sensitively by the default string comparer. Failures are never stored, so an
        /// unresolved reference repeats the whole search on every call.
        /// </summary>
        private Dictionary<string, string> resolvedPaths = new Dictionary<string, string>();
        private readonly Func<string> mediaRootSelector;
        /// <summary>
        /// Null until the selector returns a non-empty path or SetUserSelectedRoot is called; while
        /// it is null, the root-based steps are skipped.
        /// </summary>
        private string userSelectedRootPath;
        /// <summary>
        /// Set before the selector runs, so a selector that throws or returns nothing still counts
        /// as the single attempt.
        /// </summary>
        private bool hasPromptedForRoot = false;
        /// <summary>
        /// Incremented only after the guard in EnsureMediaRootSelectedOnce, so it stays at 0 or 1.
        /// </summary>
        private int mediaRootRequestCount = 0;
        /// <summary>
        /// File-name search results under the user root, keyed by the full root path, a bar and the
        /// file name, and compared case-insensitively. A null value records a search that found
        /// nothing or failed, so the directory tree is not walked again for that name.
        /// </summary>
        private Dictionary<string, string> userRootFileNameMatches = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Without a selector, the first reference that no earlier step resolves only logs an info
        /// message. No root is used unless SetUserSelectedRoot supplies one.
        /// </summary>
        public MediaPathResolver(string projectFilePath, DiagnosticCollector diagnostics)
            : this(projectFilePath, diagnostics, null)
        {
        }

        public MediaPathResolver(string projectFilePath, DiagnosticCollector diagnostics, Func<string> mediaRootSelector)
        {
            // Path.GetDirectoryName yields null for a null path or a bare drive root;
            // TryRelativePath then returns null, so the project-folder step is skipped.
            projectRootPath = Path.GetDirectoryName(projectFilePath);
            this.diagnostics = diagnostics;
            this.mediaRootSelector = mediaRootSelector;
        }

        /// <summary>
        /// Returns an existing file path, the normalized form unchanged for generated media, or
        /// null for empty input or when every step fails. mediaId only fills diagnostic messages.
        /// </summary>
        public string ResolvePath(string originalPath, string mediaId)
        {
            if (string.IsNullOrEmpty(originalPath))
            {
                return null;
            }

            MediaPathNormalizationResult normalization = NormalizeMediaReference(originalPath);
            string normalizedPath = normalization.NormalizedPath;

            // Generated media is returned before any cache or disk check and is never cached, so
            // this info is logged on every call and the item is left out of GetResolvedCount.
            if (normalization.IsGeneratedMedia)
            {
                diagnostics.AddInfo(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_D801D9C08809",
                    mediaId), null, null, DiagnosticCode.Success);
                return normalizedPath;
            }

            // Both spellings are looked up because CacheResolvedPath stores both. For example,
            // once C:\My Clips\a.mov has resolved, a later reference written as
            // C:/My%20Clips/a.mov normalizes to the same key and hits the cache.
            if (resolvedPaths.ContainsKey(originalPath))
            {
                return resolvedPaths[originalPath];
            }

            if (resolvedPaths.ContainsKey(normalizedPath))
            {
                return resolvedPaths[normalizedPath];
            }

            // Logged before any disk check, so it also appears for references that end up
            // unresolved.
            if (normalization.WasChanged)
            {
                diagnostics.AddInfo(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_64D27766B60F",
                    mediaId, originalPath, normalizedPath), null, null, DiagnosticCode.Success);
            }

            string resolvedPath = null;

            // On Windows a path starting with a slash counts as rooted on the current drive, so
            // macOS paths flagged as foreign are kept out of this direct check.
            if (!normalization.IsForeignPlatformPath && Path.IsPathRooted(normalizedPath) && File.Exists(normalizedPath))
            {
                diagnostics.AddInfo(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_96A93F0E09A5",
                    normalizedPath), null, null, DiagnosticCode.Success);
                resolvedPath = normalizedPath;
                CacheResolvedPath(originalPath, normalizedPath, resolvedPath);
                return resolvedPath;
            }

            // A foreign path only produces a warning here; its file name and trailing folders are
            // still searched under the project folder and the user root below.
            if (normalization.IsForeignPlatformPath)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_B4EA85D3EFC2",
                    originalPath, normalizedPath), FcpXmlLocalizedText.Import("Diagnostic_Import_C457E64E650B"), FcpXmlLocalizedText.Import("Diagnostic_Import_8F29ACB28A86"), DiagnosticCode.MediaNotFound);
            }

            // Looks beside the project file. For a project in D:\Edit and the reference
            // /Volumes/Media/Shoot/a.mov, it tries D:\Edit\a.mov, then D:\Edit\Shoot\a.mov and so
            // on.
            string resolvedRelative = TryRelativePath(projectRootPath, normalizedPath);
            if (resolvedRelative != null && File.Exists(resolvedRelative))
            {
                diagnostics.AddInfo(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_7E255235342D",
                    resolvedRelative), null, null, DiagnosticCode.Success);
                resolvedPath = resolvedRelative;
                CacheResolvedPath(originalPath, normalizedPath, resolvedPath);
                return resolvedPath;
            }

            // Reached only after the direct and project-folder steps fail, so a project whose
            // media all resolve there never prompts.
            EnsureMediaRootSelectedOnce();

            if (userSelectedRootPath != null)
            {
                string resolvedUserRelative = TryRelativePath(userSelectedRootPath, normalizedPath);
                if (resolvedUserRelative != null && File.Exists(resolvedUserRelative))
                {
                    diagnostics.AddInfo(FcpXmlLocalizedText.Import(
                        "Diagnostic_Import_142AFE41FBBA",
                        resolvedUserRelative), null, null, DiagnosticCode.Success);
                    resolvedPath = resolvedUserRelative;
                    CacheResolvedPath(originalPath, normalizedPath, resolvedPath);
                    return resolvedPath;
                }

                // Falls back to a recursive search by bare file name when no trailing-segment
                // combination exists under the root.
                string resolvedByName = TryFindByFileNameUnderRoot(userSelectedRootPath, normalizedPath);
                if (resolvedByName != null)
                {
                    diagnostics.AddInfo(FcpXmlLocalizedText.Import(
                        "Diagnostic_Import_ED4F87F8595E",
                        resolvedByName), null, null, DiagnosticCode.Success);
                    resolvedPath = resolvedByName;
                    CacheResolvedPath(originalPath, normalizedPath, resolvedPath);
                    return resolvedPath;
                }
            }

            // The warning carries both the original and the normalized form, so a maintainer can
            // see what the normalization produced.
            diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                "Diagnostic_Import_C6790C8CC892",
                originalPath, normalizedPath), FcpXmlLocalizedText.Import("Diagnostic_Import_C457E64E650B"), FcpXmlLocalizedText.Import("Diagnostic_Import_DAD0278D12D8"), DiagnosticCode.MediaNotFound);
            return null;
        }

        /// <summary>
        /// Asks the selector for a media root on the first call only. An empty result or an
        /// exception becomes a diagnostic and leaves the user root unset.
        /// </summary>
        private void EnsureMediaRootSelectedOnce()
        {
            if (hasPromptedForRoot)
            {
                return;
            }

            hasPromptedForRoot = true;
            mediaRootRequestCount += 1;

            if (mediaRootSelector == null)
            {
                diagnostics.AddInfo(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_2945D800FBD5"), null, null, DiagnosticCode.Success);
                return;
            }

            try
            {
                string selectedPath = mediaRootSelector();
                if (!string.IsNullOrEmpty(selectedPath))
                {
                    SetUserSelectedRoot(selectedPath);
                }
                else
                {
                    diagnostics.AddInfo(FcpXmlLocalizedText.Import(
                        "Diagnostic_Import_C4842D8FFE86"), null, null, DiagnosticCode.Success);
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_353E63D8AEEC",
                    ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_C457E64E650B"), FcpXmlLocalizedText.Import("Diagnostic_Import_A23D9C2D483A"), DiagnosticCode.MediaNotFound);
            }
        }

        public static MediaPathNormalizationResult NormalizeMediaReference(string originalPath)
        {
            if (string.IsNullOrEmpty(originalPath))
            {
                return new MediaPathNormalizationResult(originalPath, originalPath, false, false, false);
            }

            // Trimming comes first so that whitespace around the XML value does not defeat the
            // prefix and drive checks.
            string path = originalPath.Trim();
            if (path.StartsWith("vegas://generated/", StringComparison.OrdinalIgnoreCase))
            {
                return new MediaPathNormalizationResult(originalPath, path, false, false, true);
            }

            // For example, C:/My%20Clips/a.mov decodes to C:/My Clips/a.mov and becomes C:\My
            // Clips\a.mov below.
            string decodedPath = SafePercentDecode(path);

            // Checked before URI parsing, which would otherwise also accept a drive path such as
            // C:/x as a file URI.
            if (IsPlainWindowsDrivePath(decodedPath))
            {
                string normalizedWindowsPath = decodedPath.Replace('/', '\\');
                return new MediaPathNormalizationResult(originalPath, normalizedWindowsPath, false, false, false);
            }

            try
            {
                Uri uri;
                // Parses the still-escaped text; AbsolutePath keeps the escapes, so it is decoded
                // once more below.
                if (Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.IsFile)
                {
                    string absolutePath = SafePercentDecode(uri.AbsolutePath);
                    if (IsForeignPlatformAbsolutePath(absolutePath))
                    {
                        return new MediaPathNormalizationResult(originalPath, absolutePath, true, true, false);
                    }

                    if (IsUriWindowsDrivePath(absolutePath))
                    {
                        // Drops the leading slash, so /C:/Media/clip 1.mov becomes C:\Media\clip
                        // 1.mov.
                        string normalized = absolutePath.Substring(1).Replace('/', '\\');
                        return new MediaPathNormalizationResult(originalPath, normalized, true, false, false);
                    }

                    string localPath = uri.LocalPath;
                    if (!string.IsNullOrEmpty(localPath))
                    {
                        return new MediaPathNormalizationResult(originalPath, localPath, true, false, false);
                    }
                }
            }
            catch
            {
            }

            // Fallback for anything not handled above, including relative paths and URIs that
            // failed to parse or carry no local path.
            string normalizedRaw = decodedPath;
            if (IsPlainWindowsDrivePath(normalizedRaw))
            {
                normalizedRaw = normalizedRaw.Replace('/', '\\');
            }

            // Backslashes are flipped only for this test, so \Users\x\a.mov is flagged foreign
            // while the returned path keeps its backslashes.
            bool isForeignRaw = IsForeignPlatformAbsolutePath(normalizedRaw.Replace('\\', '/'));
            return new MediaPathNormalizationResult(originalPath, normalizedRaw, false, isForeignRaw, false);
        }

        /// <summary>
        /// Stores the result under both keys so a later reference in either spelling is served from
        /// the cache.
        /// </summary>
        private void CacheResolvedPath(string originalPath, string normalizedPath, string resolvedPath)
        {
            resolvedPaths[originalPath] = resolvedPath;
            resolvedPaths[normalizedPath] = resolvedPath;
        }

        /// <summary>
        /// Matches the path part of a file URI for a drive, such as /C:/x, which needs at least
        /// four characters.
        /// </summary>
        private static bool IsUriWindowsDrivePath(string path)
        {
            return path != null
                && path.Length >= 4
                && path[0] == '/'
                && char.IsLetter(path[1])
                && path[2] == ':'
                && (path[3] == '/' || path[3] == '\\');
        }

        /// <summary>
        /// Matches C:\ or C:/ at the start; a drive-relative form like C:file is not matched.
        /// </summary>
        private static bool IsPlainWindowsDrivePath(string path)
        {
            return path != null
                && path.Length >= 3
                && char.IsLetter(path[0])
                && path[1] == ':'
                && (path[2] == '/' || path[2] == '\\');
        }

        /// <summary>
        /// Only paths under /Volumes/ or /Users/, in any letter case, count as foreign; other
        /// Unix-style absolute paths do not.
        /// </summary>
        private static bool IsForeignPlatformAbsolutePath(string path)
        {
            return path != null
                && (path.StartsWith("/Volumes/", StringComparison.OrdinalIgnoreCase)
                    || path.StartsWith("/Users/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the input on null, empty input or any decoding exception, so non-null input
        /// always yields a string.
        /// </summary>
        private static string SafePercentDecode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            try
            {
                return Uri.UnescapeDataString(value);
            }
            catch
            {
                return value;
            }
        }

        /// <summary>
        /// Looks for the target's file name directly under basePath, then for ever longer trailing
        /// runs of its folders, shortest first, so a shallower match wins. For a/b/c.mov it tries
        /// base\c.mov, then base\b\c.mov, then base\a\b\c.mov. Any exception is logged and yields
        /// null.
        /// </summary>
        private string TryRelativePath(string basePath, string targetPath)
        {
            if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(targetPath))
            {
                return null;
            }

            try
            {
                string fileName = Path.GetFileName(targetPath);
                string combinedPath = Path.Combine(basePath, fileName);
                if (File.Exists(combinedPath))
                {
                    return combinedPath;
                }

                // Splits on both separator characters so that macOS and Windows references break
                // into segments alike.
                string[] parts = targetPath.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
                for (int i = parts.Length - 2; i >= 0; i--)
                {
                    string subPath = string.Join(Path.DirectorySeparatorChar.ToString(), parts, i, parts.Length - i);
                    combinedPath = Path.Combine(basePath, subPath);
                    if (File.Exists(combinedPath))
                    {
                        return combinedPath;
                    }
                }
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_57BC16B7677D",
                    ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_A72ECA3772F3"), null, DiagnosticCode.Success);
            }

            return null;
        }

        /// <summary>
        /// Sets the root directly, which also stops the selector from being called later. Earlier
        /// resolutions stay cached, while failed references are retried against the new root on
        /// their next call. The root is not checked here; TryFindByFileNameUnderRoot returns null
        /// when the folder does not exist.
        /// </summary>
        public void SetUserSelectedRoot(string rootPath)
        {
            userSelectedRootPath = rootPath;
            hasPromptedForRoot = true;
            userRootFileNameMatches.Clear();
            diagnostics.AddInfo(FcpXmlLocalizedText.Import(
                "Diagnostic_Import_D4F76A20EA53",
                rootPath), null, null, DiagnosticCode.Success);
        }

        /// <summary>
        /// Walks basePath recursively for files with the target's exact name, stopping at the
        /// second hit. With several matches it warns and keeps the first in enumeration order. The
        /// result is cached per root and name, including null for no match or an enumeration error.
        /// </summary>
        private string TryFindByFileNameUnderRoot(string basePath, string targetPath)
        {
            if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(targetPath) || !Directory.Exists(basePath))
            {
                return null;
            }

            string fileName = null;
            try
            {
                fileName = Path.GetFileName(targetPath);
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_2C0F482CDD71",
                    ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_A72ECA3772F3"), null, DiagnosticCode.Success);
                return null;
            }

            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // GetFullPath makes different spellings of the same root share one cache entry.
            string cacheKey = Path.GetFullPath(basePath) + "|" + fileName;
            if (userRootFileNameMatches.ContainsKey(cacheKey))
            {
                return userRootFileNameMatches[cacheKey];
            }

            try
            {
                string firstMatch = null;
                int matchCount = 0;
                foreach (string match in Directory.EnumerateFiles(basePath, fileName, SearchOption.AllDirectories))
                {
                    if (firstMatch == null)
                    {
                        firstMatch = match;
                    }

                    matchCount += 1;
                    // Two matches are enough to show the name is ambiguous, so the rest of the
                    // tree is not walked.
                    if (matchCount > 1)
                    {
                        break;
                    }
                }

                if (matchCount > 1)
                {
                    diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                        "Diagnostic_Import_E881AABADC36",
                        fileName, firstMatch), FcpXmlLocalizedText.Import("Diagnostic_Import_C457E64E650B"), FcpXmlLocalizedText.Import("Diagnostic_Import_056382321ACC"), DiagnosticCode.MediaNotFound);
                }

                userRootFileNameMatches[cacheKey] = firstMatch;
                return firstMatch;
            }
            catch (Exception ex)
            {
                diagnostics.AddWarning(FcpXmlLocalizedText.Import(
                    "Diagnostic_Import_0EA940E354F9",
                    fileName, ex.Message), FcpXmlLocalizedText.Import("Diagnostic_Import_C457E64E650B"), FcpXmlLocalizedText.Import("Diagnostic_Import_4F3823397BA9"), DiagnosticCode.MediaNotFound);
                userRootFileNameMatches[cacheKey] = null;
                return null;
            }
        }

        /// <summary>
        /// Counts distinct resolved files, ignoring case. Each file is stored under two keys and
        /// several references may share one, so two clips using the same file count once.
        /// </summary>
        public int GetResolvedCount()
        {
            HashSet<string> uniqueResolved = new HashSet<string>(resolvedPaths.Values, StringComparer.OrdinalIgnoreCase);
            return uniqueResolved.Count;
        }

        /// <summary>
        /// Returns 0 until the first prompt attempt and 1 afterwards; SetUserSelectedRoot does not
        /// change it.
        /// </summary>
        public int GetMediaRootRequestCount()
        {
            return mediaRootRequestCount;
        }
    }
}
