/*
 * Bundles the mode, the diagnostics collector and the import limits derived from that mode, so
 * import code reads one object instead of switching on the mode itself. The constructor presets
 * each setting per mode; all properties stay writable, so a caller can override a preset after
 * construction.
 */
namespace VegasScripts.FcpX
{
    /// <summary>
    /// Context for FCPXML import with mode-specific settings
    /// </summary>
    public class ImportContext
    {
        public FcpXmlCompatibilityMode Mode { get; set; }
        public DiagnosticCollector Diagnostics { get; set; }
        public int MaxNestingDepth { get; set; }
        public bool CreatePlaceholders { get; set; }
        public bool ContinueOnError { get; set; }
        public bool ImportProjectProperties { get; set; }
        public ImportStrategy Strategy { get; set; }

        public ImportContext(FcpXmlCompatibilityMode mode, DiagnosticCollector diagnostics)
        {
            Mode = mode;
            Diagnostics = diagnostics;

            // Depth limits are 100 for Strict and MaximumFidelity, 50 for VegasMode, 10 for
            // Balanced, 5 for MaximumCompatibility and 2 for ResolveSafe; a mode not listed leaves
            // depth 0, all flags false and Strategy at its default value.
            switch (mode)
            {
                case FcpXmlCompatibilityMode.Strict:
                    MaxNestingDepth = 100;
                    CreatePlaceholders = false;
                    // Strict is the only preset that stops on the first error.
                    ContinueOnError = false;
                    Strategy = ImportStrategy.FullFidelity;
                    ImportProjectProperties = true;
                    break;

                case FcpXmlCompatibilityMode.Balanced:
                    MaxNestingDepth = 10;
                    CreatePlaceholders = false;
                    ContinueOnError = true;
                    Strategy = ImportStrategy.FullFidelity;
                    ImportProjectProperties = true;
                    break;

                case FcpXmlCompatibilityMode.MaximumCompatibility:
                    MaxNestingDepth = 5;
                    // Placeholders are created only by the MaximumCompatibility, ResolveSafe and
                    // VegasMode presets.
                    CreatePlaceholders = true;
                    ContinueOnError = true;
                    // CompatibilityAware is paired with the two presets that also have the lowest
                    // nesting caps.
                    Strategy = ImportStrategy.CompatibilityAware;
                    ImportProjectProperties = true;
                    break;

                case FcpXmlCompatibilityMode.ResolveSafe:
                    MaxNestingDepth = 2;
                    CreatePlaceholders = true;
                    ContinueOnError = true;
                    Strategy = ImportStrategy.CompatibilityAware;
                    ImportProjectProperties = true;
                    break;

                case FcpXmlCompatibilityMode.MaximumFidelity:
                    MaxNestingDepth = 100;
                    CreatePlaceholders = false;
                    ContinueOnError = true;
                    Strategy = ImportStrategy.FullFidelity;
                    ImportProjectProperties = true;
                    break;

                case FcpXmlCompatibilityMode.VegasMode:
                    MaxNestingDepth = 50;
                    CreatePlaceholders = true;
                    ContinueOnError = true;
                    Strategy = ImportStrategy.FullFidelity;
                    ImportProjectProperties = true;
                    break;
            }
        }
    }
}
