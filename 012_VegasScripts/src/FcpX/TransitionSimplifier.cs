/*
 * Decides for each fade how export handles its transition under the chosen compatibility mode, and
 * records a warning whenever a transition that is not dissolve-like is simplified or passed
 * through. Dissolve-like transitions are recognised by name, and ResolveSafe also rebuilds fade
 * lengths from frame counts. The collector is called without a null check on warning paths, so it
 * must be supplied unless the mode is MaximumFidelity.
 */
using System;
using CalsaVel.Vegas;

namespace VegasScripts.FcpX
{
    /// <summary>
    /// Handles transition simplification based on compatibility mode
    /// </summary>
    public class TransitionSimplifier
    {
        private readonly DiagnosticCollector diagnostics;
        private readonly FcpXmlCompatibilityMode mode;

        public TransitionSimplifier(DiagnosticCollector diagnostics, FcpXmlCompatibilityMode mode)
        {
            this.diagnostics = diagnostics;
            this.mode = mode;
        }

        /// <summary>
        /// Determines how a transition should be exported
        /// </summary>
        public TransitionExportStrategy GetTransitionStrategy(Fade fade)
        {
            // MaximumFidelity keeps every transition and never warns.
            if (mode == FcpXmlCompatibilityMode.MaximumFidelity)
            {
                return TransitionExportStrategy.PreserveAll;
            }

            // The two compatibility modes turn anything not dissolve-like into a dissolve, warning
            // with the transition name and mode.
            if (mode == FcpXmlCompatibilityMode.ResolveSafe || mode == FcpXmlCompatibilityMode.MaximumCompatibility)
            {
                if (IsStandardDissolve(fade))
                {
                    return TransitionExportStrategy.ExportAsDissolve;
                }

                // Simplify complex transitions
                string transitionName = GetTransitionName(fade);
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Export("Diagnostic_Export_8C16AB4F5795", transitionName, FcpXmlModeSelector.GetLocalizedModeName(mode)),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_DFED5C0B3D80"),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_32E671F32CCE"),
                    DiagnosticCode.Success
                );

                return TransitionExportStrategy.SimplifyToDissolve;
            }

            // Balanced mode: export as is with warning
            if (!IsStandardDissolve(fade))
            {
                string transitionName = GetTransitionName(fade);
                diagnostics.AddWarning(
                    FcpXmlLocalizedText.Export("Diagnostic_Export_2C8B238EAC0C", transitionName),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_4E7296E1DE9A"),
                    FcpXmlLocalizedText.Export("Diagnostic_Export_CD01F97370FD"),
                    DiagnosticCode.Success
                );
            }

            // Balanced, Strict and VegasMode all end here, with the transition exported unchanged.
            return TransitionExportStrategy.ExportAsIs;
        }

        private bool IsStandardDissolve(Fade fade)
        {
            if (fade == null || fade.Transition == null)
            {
                // A fade with no transition counts as a plain dissolve, so it never triggers a
                // warning.
                return true;
            }

            string transName = GetTransitionName(fade).ToLowerInvariant();
            // Matching is by lowercase substring of the name: "Cross Fade" or "Linear Wipe"
            // qualify, and so does an empty name.
            return string.IsNullOrEmpty(transName) ||
                   transName.Contains("dissolve") ||
                   transName.Contains("cross fade") ||
                   transName.Contains("crossfade") ||
                   transName.Contains("linear wipe");
        }

        private string GetTransitionName(Fade fade)
        {
            if (fade == null || fade.Transition == null)
            {
                // Name used in warnings when there is no transition.
                return "default";
            }

            return fade.Transition.ToString();
        }

        /// <summary>
        /// Gets duration for a transition (could be simplified)
        /// </summary>
        public Timecode GetSimplifiedDuration(Fade fade, Project project)
        {
            // Only ResolveSafe rebuilds the length from the project and the frame count; fade must
            // be non-null in every mode.
            if (mode == FcpXmlCompatibilityMode.ResolveSafe)
            {
                // Some systems work better with round frame counts
                long frames = fade.Length.FrameCount;
                return ProjectTimecode.FromFrames(project, frames);
            }

            return fade.Length;
        }
    }
}
