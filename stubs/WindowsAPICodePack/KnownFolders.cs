// Stand-in for the Windows API Code Pack shell library (Microsoft.WindowsAPICodePack.Shell): KnownFolders.Documents.Path, and the taskbar namespace named in a using.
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

namespace Microsoft.WindowsAPICodePack.Taskbar
{
    // The pack's taskbar namespace: 022 names it in a using directive only.
    internal static class TaskbarNamespace { }
}
