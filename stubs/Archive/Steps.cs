// Stand-in for the maker's archive library CalsaVel.RaldaVo.Archive (not here): the archive steps
// run in stages on this machine's files: analyze the project, validate the names, copy the media,
// fix the copies' metadata (times), apply the new paths to the project copy, save it, log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalsaVel.Vegas;

namespace CalsaVel.RaldaVo.Archive
{
    /// <summary>Names a file copied into the archive folder.</summary>
    public interface IFileNamer
    {
        string GetName(string sourcePath, string targetFolder);
    }

    /// <summary>Keeps the file name; a name already taken gets the separator and a number.</summary>
    public class DefaultFileNamer : IFileNamer
    {
        readonly string separator;
        readonly HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public DefaultFileNamer(string separator) { this.separator = separator; }
        public string GetName(string sourcePath, string targetFolder)
        {
            string name = Path.GetFileNameWithoutExtension(sourcePath), ext = Path.GetExtension(sourcePath);
            string candidate = Path.Combine(targetFolder, name + ext);
            for (int i = 1; !taken.Add(candidate); i++) candidate = Path.Combine(targetFolder, name + separator + i + ext);
            return candidate;
        }
    }

    public static class DefaultFileNamers
    {
        public static IFileNamer Media => new DefaultFileNamer("_");
    }

    /// <summary>A project to save in the archive: its old and new path and the copy to write.</summary>
    public class SaveProject
    {
        public string oldPath;
        public string newPath;
        public bool saved;
        public Project project;
        public IDisposable undo;
    }

    /// <summary>The old→new paths of every project and media file in the archive.</summary>
    public class ArchiveNamer
    {
        public Dictionary<string, string> Paths { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<SaveProject> Projects { get; } = new List<SaveProject>();
        public List<string> Media { get; } = new List<string>();
        public HashSet<string> Copied { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> CustomCopyDone { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Nested projects first, the main project last.</summary>
        public SaveProject[] SortProjectGraph() => Projects.AsEnumerable().Reverse().ToArray();
        public void MarkCustomCopyFileDone(string oldPath) => CustomCopyDone.Add(oldPath);
    }

    public abstract class Step
    {
        protected string m_text;
        public string Text => m_text;
        public Steps Steps { get; internal set; }
        internal abstract void Run();
    }

    public class SinglethreadStep : Step
    {
        public event Action DoWork;
        public SinglethreadStep() { }
        internal override void Run() => DoWork?.Invoke();
    }

    public class Stage
    {
        public string Title { get; set; }
        public Step Step { get; set; }
        public int ApproximatePercent { get; set; }
    }

    /// <summary>Runs the stages in order; a step may queue more steps, run before the next stage.</summary>
    public class Steps
    {
        readonly List<Stage> stages = new List<Stage>();
        readonly Queue<Step> queued = new Queue<Step>();
        readonly IProgressDisplay progress;
        public Steps(Vegas.Vegas vegas, IProgressDisplay progressDisplay, ArchiveChoices choices, ArchiveLogger logger)
        {
            Vegas = vegas; progress = progressDisplay; Choices = choices; Logger = logger;
        }
        public Vegas.Vegas Vegas { get; }
        public ArchiveChoices Choices { get; }
        public ArchiveLogger Logger { get; }
        public ArchiveNamer Namer { get; } = new ArchiveNamer();
        public bool Failed { get; private set; }
        public event EventHandler Completed;
        public void AddStage(Stage stage) => stages.Add(stage);
        public void Queue(Step step) { step.Steps = this; queued.Enqueue(step); }

        public void Begin()
        {
            int percent = 0;
            try
            {
                foreach (Stage stage in stages)
                {
                    progress?.SetProgress(stage.Title, percent);
                    Queue(stage.Step);
                    while (queued.Count > 0)
                    {
                        Step step = queued.Dequeue();
                        if (step.Text != null) progress?.SetProgress(step.Text, percent);
                        step.Run();
                    }
                    percent = Math.Min(100, percent + stage.ApproximatePercent);
                }
                progress?.SetProgress("Done", 100);
            }
            catch (Exception e)
            {
                Failed = true;
                Logger?.AddLogEntry("Error: " + e.Message);
            }
            finally
            {
                foreach (SaveProject sp in Namer.Projects) sp.project?.Dispose();
                Completed?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Collects the project and its file media; the project copy gets the archive's path.</summary>
    public class AnalyzeProject : SinglethreadStep
    {
        public AnalyzeProject(Project project, string projectFile)
        {
            m_text = "Analyze " + Path.GetFileName(projectFile);
            DoWork += () =>
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(projectFile));
                string oldPath = project.FilePath ?? projectFile;
                Steps.Namer.Projects.Add(new SaveProject { oldPath = oldPath, newPath = projectFile, project = project.CloneProject() });
                Steps.Namer.Paths[oldPath] = projectFile;
                foreach (Media m in project.MediaPool.Where(m => !m.IsGenerated() && !string.IsNullOrEmpty(m.FilePath)))
                {
                    if (Steps.Namer.Paths.ContainsKey(m.FilePath)) continue;
                    Steps.Namer.Media.Add(m.FilePath);
                    Steps.Namer.Paths[m.FilePath] = Steps.Choices.IncludeMedia ? (MediaFileNamer ?? DefaultFileNamers.Media).GetName(m.FilePath, folder) : m.FilePath;
                }
            };
        }
        public IFileNamer MediaFileNamer { get; set; }
    }

    /// <summary>Checks that every new file name is valid and that the target folder can be made.</summary>
    public class ValidateNames : SinglethreadStep
    {
        public ValidateNames(ArchiveChoices choices)
        {
            m_text = "Validate names";
            DoWork += () =>
            {
                foreach (string path in Steps.Namer.Paths.Values)
                    if (Path.GetFileName(path).IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        throw new IOException("Invalid file name: " + path);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(choices.ProjectFile)));
            };
        }
    }

    /// <summary>Copies every media file that has a new path; a missing file is logged as offline.</summary>
    public class CopyAllMedia : SinglethreadStep
    {
        public CopyAllMedia()
        {
            m_text = "Copy media";
            DoWork += () =>
            {
                foreach (string src in Steps.Namer.Media)
                {
                    string dst = Steps.Namer.Paths[src];
                    if (string.Equals(Path.GetFullPath(src), Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase)) continue;
                    if (!File.Exists(src)) { Steps.Logger.AddLogEntry("Media offline, not copied: " + src); continue; }
                    File.Copy(src, dst, true);
                    Steps.Namer.Copied.Add(src);
                    Steps.Logger.AddLogEntry("Copied media " + src + "\n\tto " + dst);
                }
            };
        }
    }

    /// <summary>Gives each copy the source's file times, so the copies read as the same media.</summary>
    public class FixMetadataFiles : SinglethreadStep
    {
        public FixMetadataFiles()
        {
            m_text = "Fix metadata";
            DoWork += () =>
            {
                foreach (string src in Steps.Namer.Copied)
                {
                    string dst = Steps.Namer.Paths[src];
                    File.SetCreationTimeUtc(dst, File.GetCreationTimeUtc(src));
                    File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
                }
            };
        }
    }

    /// <summary>Points the project copy's media at the copied files.</summary>
    public class ApplyReplacements : SinglethreadStep
    {
        public ApplyReplacements(SaveProject sp, string newPath)
        {
            m_text = "Apply replacements";
            DoWork += () =>
            {
                sp.newPath = newPath;
                foreach (Media m in sp.project.MediaPool)
                    if (m.FilePath != null && Steps.Namer.Copied.Contains(m.FilePath)) m.FilePath = Steps.Namer.Paths[m.FilePath];
            };
        }
    }

    /// <summary>Writes what the archive did.</summary>
    public class LogResults : SinglethreadStep
    {
        public LogResults(ArchiveChoices choices)
        {
            m_text = "Log results";
            DoWork += () =>
            {
                foreach (SaveProject sp in Steps.Namer.Projects)
                    Steps.Logger.AddLogEntry((sp.saved ? "Archived " : "Not archived ") + (sp.oldPath ?? "project") + " as " + sp.newPath);
                Steps.Logger.AddLogEntry($"{Steps.Namer.Copied.Count} of {Steps.Namer.Media.Count} media files copied");
            };
        }
    }
}
