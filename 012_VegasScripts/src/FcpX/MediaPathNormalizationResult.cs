/*
 * Holds the outcome of normalizing one media reference: the text it started from, the path that
 * resulted, and flags for file URIs, paths from another platform, and generated media. All values
 * are fixed at construction.
 */
using System;

namespace VegasScripts.FcpX
{
    public sealed class MediaPathNormalizationResult
    {
        public MediaPathNormalizationResult(
            string originalReference,
            string normalizedPath,
            bool isFileUri,
            bool isForeignPlatformPath,
            bool isGeneratedMedia)
        {
            OriginalReference = originalReference;
            NormalizedPath = normalizedPath;
            IsFileUri = isFileUri;
            IsForeignPlatformPath = isForeignPlatformPath;
            IsGeneratedMedia = isGeneratedMedia;
        }

        public string OriginalReference { get; private set; }

        public string NormalizedPath { get; private set; }

        public bool IsFileUri { get; private set; }

        public bool IsForeignPlatformPath { get; private set; }

        public bool IsGeneratedMedia { get; private set; }

        /// <summary>
        /// Compares with ordinal comparison, so a change of letter case alone counts as changed.
        /// </summary>
        public bool WasChanged
        {
            get
            {
                return !string.Equals(OriginalReference, NormalizedPath, StringComparison.Ordinal);
            }
        }
    }
}
