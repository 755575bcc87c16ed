namespace VegasScripts.FcpX
{
    using System;

    /// <summary>
    /// Version-gates FCPXML <c>&lt;bundle&gt;</c> export.
    /// FCPXML 1.10 introduced bundles; they are only emitted where the active
    /// FCPXML version permits them.
    /// Callers should check <see cref="CanExportBundles"/> before generating
    /// any bundle-related XML; if unsupported, the warning is recorded in diagnostics.
    /// </summary>
    public sealed class BundleMapper
    {
        private readonly FcpxmlVersionProfile _version;
        private readonly ExportDiagnosticsReport _diag;

        public BundleMapper(FcpxmlVersionProfile version, ExportDiagnosticsReport diag)
        {
            _version = version ?? throw new ArgumentNullException(nameof(version));
            _diag    = diag    ?? throw new ArgumentNullException(nameof(diag));
        }

        /// <summary>True if the current FCPXML version supports <c>&lt;bundle&gt;</c>.</summary>
        public bool CanExportBundles => _version.HasBundleSupport;

        /// <summary>
        /// Record that a bundle cannot be written because the version is too old.
        /// Returns false so callers can early-exit.
        /// </summary>
        public bool CheckBundleSupport(string bundleName)
        {
            if (_version.HasBundleSupport) return true;

            _diag.LossyConversion(
                "Bundle",
                $"Bundle '{bundleName ?? "(unnamed)"}' cannot be exported: <bundle> requires FCPXML 1.10 or newer. " +
                $"Target version is {_version.Version}.",
                "Switch the export mode to MaximumFidelity (FCPXML 1.10) to enable bundle export.");
            return false;
        }
    }
}
