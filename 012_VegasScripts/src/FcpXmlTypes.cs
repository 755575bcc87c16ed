/*
 * Shared delegate and enum types for the FCPXML scripts. They cover plugin lookup by name,
 * keyframe remapping per track event, and a factory that builds an IExporter from an output file,
 * project, log callback and undo-block actions. They also cover audio level, pan/crop, validation
 * profile and severity choices.
 */
using System;

namespace VegasScripts
{
    public delegate CalsaVel.Vegas.PlugInNode GetPluginCallback(string pluginName);

    public enum ConvertAudioLevels { CutOffHigher, ScaleDown }

    public enum PanCropExport { ExportNotSet, Scale, Crop, Rotate, Mixed }

    public delegate Keyframe EnvelopePointRemap(CalsaVel.Vegas.TrackEvent trackEvent, Keyframe old);

    internal delegate IExporter ExporterDelegate(string outputFile, CalsaVel.Vegas.Vegas vegas, CalsaVel.Vegas.Project project, LogCallback log, System.Action createUndoBlock, System.Action disposeUndoBlock);

    public delegate void LogCallback(string log);

    public enum FcpXmlPostWriteValidationProfile
    {
        Generic,
        Resolve17,
        Resolve18,
        Resolve19,
        /// <summary>
        /// An alias with the same value as Resolve18, so a switch or comparison cannot tell the two
        /// apart.
        /// </summary>
        ResolveSafe = Resolve18,
        Vegas,
        StrictFcpx
    }

    public enum ExportDiagnosticSeverity
    {
        Info,
        Warning,
        LossyConversion,
        DroppedFeature,
        Error,
        Debug,
        Success,
        Review,
        ManualSetupRequired
    }

    internal enum FcpXmlStatusSeverity
    {
        Success,
        Information,
        Warning,
        Error
    }
}
