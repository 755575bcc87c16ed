/*
 * Builds the settings for one export from a compatibility mode. The constructor stores the mode,
 * diagnostics collector and target versions, then a switch sets the nesting limit and the
 * simplify, flatten, omit and metadata flags that other exporters read. Every setter is private,
 * so these values are fixed once construction ends. The object also holds a loss summary whose
 * counters callers can fill in and read during the export.
 */
namespace VegasScripts.FcpX
{
	public class ExportContext
	{
		public FcpXmlCompatibilityMode Mode { get; private set; }
		public DiagnosticCollector Diagnostics { get; private set; }
		public string TargetVersion { get; private set; }
		public ResolveTargetVersion ResolveTargetVersion { get; private set; }
		/// <summary>
		/// Set per mode: 100 for Strict and MaximumFidelity, 10 for Balanced, 3 for
		/// MaximumCompatibility and 50 for VegasMode. ResolveSafe gets 2, 4 or 6, depending on the
		/// Resolve target.
		/// </summary>
		public int MaxNestingDepth { get; private set; }
		public bool SimplifyEffects { get; private set; }
		public bool SimplifyTransitions { get; private set; }
		public bool UngroupClips { get; private set; }
		public bool FlattenNesting { get; private set; }
		public bool NeverAbortExport { get; private set; }
		public bool PreserveMediaPaths { get; private set; }
		public bool ExportPrivateMetadata { get; private set; }
		public bool OmitUnsupportedEffects { get; private set; }
		public bool OmitGeneratedMedia { get; private set; }
		public bool FlattenConnectedSpines { get; private set; }
		/// <summary>
		/// Only the ResolveSafe case sets this to true; every other mode leaves it false.
		/// </summary>
		public bool UseResolveClipWrapper { get; private set; }

		/// <summary>
		/// Pre-export loss summary, computed by a compatibility scan before
		/// export actually runs.
		/// </summary>
		public PreExportLossSummary LossSummary { get; } = new PreExportLossSummary();

		public ExportContext(FcpXmlCompatibilityMode mode, DiagnosticCollector diagnostics, string targetVersion = null, ResolveTargetVersion resolveTargetVersion = ResolveTargetVersion.Resolve18)
		{
			Mode = mode;
			Diagnostics = diagnostics;
			// This is the default when no version is passed. The MaximumCompatibility and
			// ResolveSafe cases below replace it with their own default, and an explicit
			// targetVersion is kept in every mode.
			TargetVersion = targetVersion ?? "1.9";
			ResolveTargetVersion = resolveTargetVersion;

			// A mode value outside these six cases leaves every flag false and MaxNestingDepth at
			// 0.
			switch (mode)
			{
				case FcpXmlCompatibilityMode.Strict:
					MaxNestingDepth = 100;
					SimplifyEffects = false;
					SimplifyTransitions = false;
					UngroupClips = false;
					FlattenNesting = false;
					NeverAbortExport = false;
					PreserveMediaPaths = false;
					ExportPrivateMetadata = false;
					OmitUnsupportedEffects = false;
					OmitGeneratedMedia = false;
					FlattenConnectedSpines = false;
					break;

				case FcpXmlCompatibilityMode.Balanced:
					MaxNestingDepth = 10;
					SimplifyEffects = false;
					SimplifyTransitions = false;
					UngroupClips = true;
					FlattenNesting = false;
					NeverAbortExport = true;
					PreserveMediaPaths = false;
					ExportPrivateMetadata = false;
					OmitUnsupportedEffects = false;
					OmitGeneratedMedia = true;
					FlattenConnectedSpines = false;
					break;

				case FcpXmlCompatibilityMode.MaximumCompatibility:
					MaxNestingDepth = 3;
					SimplifyEffects = true;
					SimplifyTransitions = true;
					UngroupClips = true;
					FlattenNesting = true;
					NeverAbortExport = true;
					PreserveMediaPaths = false;
					ExportPrivateMetadata = false;
					OmitUnsupportedEffects = true;
					OmitGeneratedMedia = true;
					FlattenConnectedSpines = true;
					TargetVersion = targetVersion ?? "1.8";
					break;

				case FcpXmlCompatibilityMode.ResolveSafe:
					// Depends on the Resolve target; for example, Resolve17 gives 2.
					MaxNestingDepth = GetResolveSafeMaxNestingDepth(resolveTargetVersion);
					SimplifyEffects = true;
					SimplifyTransitions = true;
					UngroupClips = true;
					FlattenNesting = true;
					NeverAbortExport = true;
					PreserveMediaPaths = false;
					ExportPrivateMetadata = false;
					OmitUnsupportedEffects = true;
					OmitGeneratedMedia = true;
					FlattenConnectedSpines = false;
					UseResolveClipWrapper = true;
					TargetVersion = targetVersion ?? FcpxmlVersionProfile.ResolveSafe.Version;
					break;

				case FcpXmlCompatibilityMode.MaximumFidelity:
					MaxNestingDepth = 100;
					SimplifyEffects = false;
					SimplifyTransitions = false;
					UngroupClips = false;
					FlattenNesting = false;
					NeverAbortExport = false;
					PreserveMediaPaths = false;
					ExportPrivateMetadata = false;
					OmitUnsupportedEffects = false;
					OmitGeneratedMedia = false;
					FlattenConnectedSpines = false;
					break;

				case FcpXmlCompatibilityMode.VegasMode:
					MaxNestingDepth = 50;
					SimplifyEffects = false;
					SimplifyTransitions = false;
					UngroupClips = false;
					FlattenNesting = false;
					NeverAbortExport = true;
					PreserveMediaPaths = true;  // VegasMode preserves media paths for round-trip
					ExportPrivateMetadata = true;  // VegasMode exports private metadata
					OmitUnsupportedEffects = false;
					OmitGeneratedMedia = false;
					FlattenConnectedSpines = false;
					TargetVersion = targetVersion ?? "1.9";
					break;
			}
		}

		public bool ShouldExportVegasPrivateMetadata()
		{
			return ExportPrivateMetadata;
		}

		public bool ShouldOmitGeneratedMedia()
		{
			// Returns false in VegasMode whatever the flag holds, so generated media is never
			// omitted there; Balanced, for example, returns true.
			return OmitGeneratedMedia && Mode != FcpXmlCompatibilityMode.VegasMode;
		}

		private static int GetResolveSafeMaxNestingDepth(ResolveTargetVersion version)
		{
			// Resolve17 maps to 2 and Resolve19 to 6; Resolve18 and any other value fall to the
			// default of 4.
			switch (version)
			{
				case ResolveTargetVersion.Resolve17:
					return 2;
				case ResolveTargetVersion.Resolve19:
					return 6;
				default: // Resolve18
					return 4;
			}
		}
	}
}
