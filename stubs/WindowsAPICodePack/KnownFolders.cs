// Stand-in for the Windows API Code Pack's Microsoft.WindowsAPICodePack.Shell.KnownFolders (only Documents.Path is called).
using System;

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>A known shell folder, by its file-system path.</summary>
    public class KnownFolder
    {
        internal KnownFolder(Environment.SpecialFolder folder) { Path = Environment.GetFolderPath(folder); }
        public string Path { get; }
    }

    public static class KnownFolders
    {
        public static KnownFolder Documents => new KnownFolder(Environment.SpecialFolder.MyDocuments);
    }
}
