/*
 * Numeric codes attached to import diagnostics, grouped in hundreds: 100s for media, 200s for
 * effects, 300s for nesting, 400s for XML, 500s for features, 600 for project size and 900 for
 * unknown errors, with Success at zero.
 */
namespace VegasScripts.FcpX
{
    public enum DiagnosticCode
    {
        Success = 0,
        MediaNotFound = 100,
        MediaOffline = 101,
        EffectPluginNotFound = 200,
        EffectSimplified = 202,
        EffectSkipped = 203,
        DataLoss = 204,
        NestingTooDeep = 300,
        NestingFlattened = 301,
        XmlMalformed = 400,
        XmlVersionUnsupported = 401,
        FeatureNotSupported = 501,
        SimplificationApplied = 503,
        LargeProject = 600,
        UnknownError = 900
    }
}
