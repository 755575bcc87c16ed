/*
 * Enumerations used by the FCPXML import path: the target Resolve version, the import strategy,
 * the kinds of import issues, severity levels, and the strategies and compatibility modes for
 * effects, transitions and XML output. None of them gives explicit values, so each member's number
 * is its position. Reordering members therefore changes any number that is stored or compared.
 */
using CalsaVel.Vegas;
using VegasScripts;

namespace VegasScripts.FcpX
{
    public enum ResolveTargetVersion
    {
        Resolve17,
        Resolve18,
        Resolve19
    }

    public enum ImportStrategy
    {
        FullFidelity,
        CompatibilityAware
    }

    public enum ImportIssueType
    {
        MediaNotFound,
        MediaOffline,
        EffectsNotSupported,
        TransitionsNotSupported,
        NestingTooDeep,
        UnsupportedVersion,
        PropertyMayNotRoundtrip,
        PerformanceConcern,
        MultipleProjectSequences,
        InvalidStructure
    }

    public enum DiagnosticSeverity
    {
        Info,
        Warning,
        LossyConversion,
        Error,
        Critical
    }

    public enum EffectExportStrategy
    {
        Export,
        Simplify,
        Omit,
        PreserveAll
    }

    public enum TransitionExportStrategy
    {
        ExportAsIs,
        ExportAsDissolve,
        SimplifyToDissolve,
        PreserveAll
    }

    public enum FcpXmlCompatibilityMode
    {
        Strict,
        Balanced,
        MaximumCompatibility,
        ResolveSafe,
        MaximumFidelity,
        VegasMode
    }
}
