using System;
using log4net;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Utilities
{
    internal static class TbeUndo
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(TbeUndo));

        /// <summary>
        /// Begin an undo block on the given project. Returns null when project is null
        /// or an exception was swallowed, so callers may still wrap the call in using()
        /// (Dispose on null is a no-op) or guard with an explicit null check.
        /// </summary>
        public static UndoBlock Begin(Project project, string label)
        {
            if (project == null) return null;
            try { return new UndoBlock(project, label); }
            catch (Exception ex) { Log("TbeUndo.Begin", ex); return null; }
        }

        /// <summary>Mark the block as cancelled. Safe to call on a null block.</summary>
        public static void Cancel(UndoBlock undoBlock)
        {
            if (undoBlock != null) undoBlock.Cancel = true;
        }

        // ---- project resolution helpers for callers that only hold the domain objects ----

        public static Project ProjectOf(TrackEvent trackEvent)
        {
            try { return trackEvent?.Project; }
            catch (Exception ex) { Log("TbeUndo.ProjectOf(TrackEvent)", ex); return null; }
        }

        public static Project ProjectOf(Media media)
        {
            try { return media?.Project; }
            catch (Exception ex) { Log("TbeUndo.ProjectOf(Media)", ex); return null; }
        }

        public static Project CurrentProject()
        {
            try { return DomainManager.VegasDomainManager.GetVegas()?.Project; }
            catch (Exception ex) { Log("TbeUndo.CurrentProject", ex); return null; }
        }

        /// <summary>
        /// Execute the action while swallowing and logging any exception.
        /// </summary>
        public static void Run(string context, Action action)
        {
            if (action == null) return;
            try { action(); }
            catch (Exception ex) { Log(context, ex); }
        }

        public static void Log(string context, Exception ex)
        {
            string message = "TBE " + context + ": " + ex?.GetType().Name + ": " + ex?.Message;
            try { Logger.Error(message, ex); } catch { /* logging must never throw */ }
        }
    }
}
