using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Belrinor.Hub.UI
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class ImportClipAction : BaseAction
    {
        public ImportClipAction()
        {
            ActionType = ActionType.ImportClip;
        }
        
        public string ClipName { get; set; }
        public Guid Id { get; set; }
        public ClipType Type { get; set; }
        public string ContentId { get; set; }
        public int StartPosition { get; set; }
        public int ClipDuration { get; set; }
        public int ProposedDuration { get; set; }
        public string FilePath { get; set; }
        public string PreviewFilePath { get; set; }
        public string ThumbnailFilePath { get; set; }
        public IEnumerable<string> Keywords { get; set; }
        public Stack<Tuple<string, string>> DownloadFiles;

        /// <summary>
        /// Builds DownloadFiles for a live or replayed clip. Because this is a stack, the HiRes file
        /// is pushed first and popped last. With both flags on, the pop order is Thumbnail, Preview, HiRes.
        /// </summary>
        public void BuildDownloadFiles(bool usePreviewInPlaceholder, bool useThumbnailInPlaceholder)
        {
            DownloadFiles = new Stack<Tuple<string, string>>();
            DownloadFiles.Push(Tuple.Create(FilePath, "HiRes"));

            if (usePreviewInPlaceholder)
            {
                DownloadFiles.Push(Tuple.Create(PreviewFilePath, "Preview"));
            }

            if (useThumbnailInPlaceholder)
            {
                DownloadFiles.Push(Tuple.Create(ThumbnailFilePath, "Thumbnail"));
            }
        }
    }
}
