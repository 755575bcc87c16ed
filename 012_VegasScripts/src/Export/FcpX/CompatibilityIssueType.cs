/*
 * Lists the kinds of compatibility problems an FCPXML export can report, covering effects,
 * transitions, nesting, media, project and track properties, lost features and performance.
 */
namespace VegasScripts.Export.FcpX
{
    public enum CompatibilityIssueType
    {
        EffectNotSupported,
        EffectWillBeSimplified,
        TransitionNotSupported,
        TransitionWillBeSimplified,
        NestingTooDeep,
        NestingWillBeFlattenened,
        MediaOffline,
        MediaNotFound,
        UnsupportedProjectProperty,
        UnsupportedTrackProperty,
        FeatureWillBeLost,
        PerformanceConcern
    }
}
