// Stand-in for the maker's archive library CalsaVel.RaldaVo.Archive (not here): archive types and
// their command, the choices, the log file and the archive steps (analyze the project, validate
// names, copy media, fix metadata, save the project copy, log), done on this machine's files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CalsaVel.Vegas;

namespace CalsaVel.RaldaVo.Archive
{
    public interface IArchiveType
    {
        string LocalizedTitle { get; }
        string ProjectFileExtension { get; }
        bool CanIncludeMedia { get; }
        bool CanIncludeProxy { get; }
        bool CanIncludeNested { get; }
        void InitialConform(ArchiveChoices choices);
        void Conform(ArchiveChoices choices);
        void Invoke(ArchiveChoices choices, ArchiveLogger logger, IProgressDisplay progressDisplay);
    }

    public interface IArchiveTypeHelpProvider
    {
        uint HelpID { get; }
    }

    public interface IProgressDisplay
    {
        void SetProgress(string text, int percent);
    }

    /// <summary>Writes progress lines to the console.</summary>
    public class ConsoleProgressDisplay : IProgressDisplay
    {
        public void SetProgress(string text, int percent) => Console.Error.WriteLine($"[{percent,3}%] {text}");
    }

    /// <summary>The archive types the modules register, by key.</summary>
    public class ArchiveTypeRegistry
    {
        public static ArchiveTypeRegistry Instance { get; } = new ArchiveTypeRegistry();
        readonly Dictionary<string, IArchiveType> types = new Dictionary<string, IArchiveType>();
        public IArchiveType this[string key]
        {
            get => types.TryGetValue(key, out IArchiveType t) ? t : null;
            set => types[key] = value;
        }
        public IEnumerable<string> Keys => types.Keys;
    }

    /// <summary>What the user chose in the archive dialog.</summary>
    public class ArchiveChoices
    {
        public Project Project { get; set; }
        public string ProjectFile { get; set; }
        public bool IncludeMedia { get; set; }
        public bool IncludeNested { get; set; }
        public string FcpXmlWorkflow { get; set; }
        public string FcpXmlVersion { get; set; }
    }

    public static class LocalizedStrings
    {
        public static string Label_Progress_Saving => "Label_Progress_Saving {0}";
    }

    /// <summary>A plain text log file beside the output.</summary>
    public class LogFile
    {
        readonly StringBuilder text = new StringBuilder();
        StreamWriter writer;
        public LogFile(Vegas.Vegas vegas, string path)
        {
            FilePath = path;
            if (path != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                writer = new StreamWriter(path, false, Encoding.UTF8) { AutoFlush = true };
            }
        }
        public string FilePath { get; }
        public void AddLogEntry(string entry)
        {
            text.AppendLine(entry);
            writer?.WriteLine(entry);
        }
        public void Close() { writer?.Dispose(); writer = null; }
        public string ReadLogText() => FilePath != null && writer == null && File.Exists(FilePath) ? File.ReadAllText(FilePath) : text.ToString();
    }

    public class ArchiveLogger
    {
        public ArchiveLogger(LogFile logFile) { LogFile = logFile; }
        public LogFile LogFile { get; }
        public void AddLogEntry(string entry) => LogFile.AddLogEntry(entry);
    }

    /// <summary>
    /// The host's "archive" command for one archive type: asks for the output file (the command's
    /// argument, else a save dialog), then runs the type with a log file beside the output.
    /// </summary>
    public class ArchiveCommand : CustomCommand
    {
        readonly Vegas.Vegas vegas;
        public ArchiveCommand(Vegas.Vegas vegas, string name, IArchiveType type) : base(CommandCategory.File, name)
        {
            this.vegas = vegas; ArchiveType = type; DisplayName = type?.LocalizedTitle ?? name;
            Invoked += (s, e) => Run((e as Vegas.CustomScriptArgs)?.ToString());
        }
        public IArchiveType ArchiveType { get; }
        /// <summary>Set before a run to include the media copy (the dialog's check box).</summary>
        public bool IncludeMedia { get; set; }

        public void Run(string outputFile)
        {
            var choices = new ArchiveChoices { Project = vegas.Project, ProjectFile = outputFile, IncludeMedia = IncludeMedia && ArchiveType.CanIncludeMedia };
            if (string.IsNullOrEmpty(choices.ProjectFile))
            {
                using (var dlg = new SaveFileDialog { Title = DisplayName, DefaultExt = ArchiveType.ProjectFileExtension })
                {
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    choices.ProjectFile = dlg.FileName;
                }
            }
            choices.ProjectFile = Path.GetFullPath(choices.ProjectFile);
            ArchiveType.InitialConform(choices);
            var log = new LogFile(vegas, choices.ProjectFile + ".log");
            try { ArchiveType.Invoke(choices, new ArchiveLogger(log), new ConsoleProgressDisplay()); }
            finally { log.Close(); }
        }
    }
}
