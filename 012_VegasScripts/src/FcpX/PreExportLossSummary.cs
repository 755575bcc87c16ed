/*
 * Counts how much of a timeline an export will lose, in six counters, and turns those counts into
 * a user message and diagnostic entries. FromCompatibilityReport sorts each compatibility issue
 * into one counter, using the issue type and, for effect and feature-loss issues, keyword matches
 * on the issue text. GetUserMessage and EmitDiagnostics only read the counters, and both produce
 * nothing when HasAnyLoss is false.
 */
using System;
using System.Text;

namespace VegasScripts.FcpX
{
	/// <summary>
	/// Pre-export loss summary, populated from a compatibility report before
	/// export runs. Used for both the user-facing message and the emitted
	/// diagnostics.
	/// </summary>
	public sealed class PreExportLossSummary
	{
		public int GeneratorsBecomingGaps { get; set; }
		public int EventEffectsDropped { get; set; }
		public int TrackEffectsLost { get; set; }
		public int TransitionsFallingBackToCrossDissolve { get; set; }
		public int PanCropTransformsNotExported { get; set; }
		public int NestedStructuresFlattened { get; set; }

		/// <summary>
		/// Only positive counts mean loss; zero or negative values, which the public setters allow,
		/// count as no loss.
		/// </summary>
		public bool HasAnyLoss =>
			GeneratorsBecomingGaps > 0 ||
			EventEffectsDropped > 0 ||
			TrackEffectsLost > 0 ||
			TransitionsFallingBackToCrossDissolve > 0 ||
			PanCropTransformsNotExported > 0 ||
			NestedStructuresFlattened > 0;

		public static PreExportLossSummary FromCompatibilityReport(Export.FcpX.CompatibilityReport report)
		{
			var summary = new PreExportLossSummary();
			// A null report yields a summary with every counter at zero.
			if (report == null)
				return summary;

			foreach (var issue in report.Issues)
			{
				// Each issue adds to at most one counter; issue types not listed here are ignored.
				switch (issue.Type)
				{
					case Export.FcpX.CompatibilityIssueType.EffectNotSupported:
					case Export.FcpX.CompatibilityIssueType.EffectWillBeSimplified:
						// Effect issues are split by their text: one whose name, location or
						// description mentions a track effect counts as a lost track effect, and
						// any other as a dropped event effect.
						if (IsTrackEffectIssue(issue))
							summary.TrackEffectsLost++;
						else
							summary.EventEffectsDropped++;
						break;

					case Export.FcpX.CompatibilityIssueType.TransitionNotSupported:
					case Export.FcpX.CompatibilityIssueType.TransitionWillBeSimplified:
						summary.TransitionsFallingBackToCrossDissolve++;
						break;

					case Export.FcpX.CompatibilityIssueType.NestingTooDeep:
					case Export.FcpX.CompatibilityIssueType.NestingWillBeFlattenened:
						summary.NestedStructuresFlattened++;
						break;

					case Export.FcpX.CompatibilityIssueType.FeatureWillBeLost:
						CountFeatureLoss(summary, issue);
						break;
				}
			}

			return summary;
		}

		private static void CountFeatureLoss(PreExportLossSummary summary, Export.FcpX.CompatibilityIssue issue)
		{
			// Matching is case-insensitive over the name and description, but not the location,
			// and the first match wins. "Track effect inside compound clip" counts as a track
			// effect, not a flattened nest. Text that matches no keyword falls back to
			// EventEffectsDropped.
			string text = ((issue.ItemName ?? string.Empty) + " " + (issue.Description ?? string.Empty)).ToLowerInvariant();
			if (text.Contains("generated media"))
				summary.GeneratorsBecomingGaps++;
			else if (text.Contains("pan/crop") || text.Contains("pancrop"))
				summary.PanCropTransformsNotExported++;
			else if (text.Contains("track-level effect") || text.Contains("track effect"))
				summary.TrackEffectsLost++;
			else if (text.Contains("nested") || text.Contains("compound"))
				summary.NestedStructuresFlattened++;
			else
				summary.EventEffectsDropped++;
		}

		private static bool IsTrackEffectIssue(Export.FcpX.CompatibilityIssue issue)
		{
			// Null parts become empty strings, so the concatenation works with missing fields.
			string text = ((issue.ItemName ?? string.Empty) + " " + (issue.ItemLocation ?? string.Empty) + " " + (issue.Description ?? string.Empty)).ToLowerInvariant();
			return text.Contains("track-level effect") || text.Contains("track effect");
		}

		public string GetUserMessage(FcpXmlCompatibilityMode mode)
		{
			// Returns an empty string, not null, when nothing is lost.
			if (!HasAnyLoss)
				return string.Empty;

			// Layout: a header line naming the mode, one line for each nonzero counter in a fixed
			// order, then a closing line.
			var builder = new StringBuilder();
			builder.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_3239AD11B72A", FcpXmlModeSelector.GetLocalizedModeName(mode)));

			if (GeneratorsBecomingGaps > 0)
				builder.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_0162691F4ABF", GeneratorsBecomingGaps));

			if (EventEffectsDropped > 0)
				builder.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_2604DD0D7C4E", EventEffectsDropped));

			if (TrackEffectsLost > 0)
				builder.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_A3F6B4F6630F", TrackEffectsLost));

			if (TransitionsFallingBackToCrossDissolve > 0)
				builder.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_112C6928DE18", TransitionsFallingBackToCrossDissolve));

			if (PanCropTransformsNotExported > 0)
				builder.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_BA72EE628118", PanCropTransformsNotExported));

			if (NestedStructuresFlattened > 0)
				builder.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_37D06FAD8777", NestedStructuresFlattened));

			builder.AppendLine(FcpXmlLocalizedText.Export("Diagnostic_Export_C89DD4E13733"));

			// TrimEnd removes the final line break that AppendLine leaves.
			return builder.ToString().TrimEnd();
		}

		public void EmitDiagnostics(DiagnosticCollector diagnostics, FcpXmlCompatibilityMode mode)
		{
			// Nothing is emitted without a collector or when every counter is zero or less.
			if (diagnostics == null || !HasAnyLoss)
				return;

			// Each nonzero counter adds one lossy-conversion entry that carries its count and the
			// mode name; all entries share the same second text.
			if (GeneratorsBecomingGaps > 0)
			{
				diagnostics.AddLossyConversion(
					FcpXmlLocalizedText.Export("Diagnostic_Export_CADD85817A32", GeneratorsBecomingGaps, FcpXmlModeSelector.GetLocalizedModeName(mode)),
					FcpXmlLocalizedText.Export("Diagnostic_Export_D91C57088D43"),
					FcpXmlLocalizedText.Export("Diagnostic_Export_A69828749940"),
					DiagnosticCode.DataLoss);
			}

			if (EventEffectsDropped > 0)
			{
				diagnostics.AddLossyConversion(
					FcpXmlLocalizedText.Export("Diagnostic_Export_CB3B871A0CE0", EventEffectsDropped, FcpXmlModeSelector.GetLocalizedModeName(mode)),
					FcpXmlLocalizedText.Export("Diagnostic_Export_D91C57088D43"),
					FcpXmlLocalizedText.Export("Diagnostic_Export_1AE424BBF4C1"),
					DiagnosticCode.DataLoss);
			}

			if (TrackEffectsLost > 0)
			{
				diagnostics.AddLossyConversion(
					FcpXmlLocalizedText.Export("Diagnostic_Export_F93859E2FF2A", TrackEffectsLost, FcpXmlModeSelector.GetLocalizedModeName(mode)),
					FcpXmlLocalizedText.Export("Diagnostic_Export_D91C57088D43"),
					FcpXmlLocalizedText.Export("Diagnostic_Export_A72A76F8866B"),
					DiagnosticCode.DataLoss);
			}

			if (TransitionsFallingBackToCrossDissolve > 0)
			{
				diagnostics.AddLossyConversion(
					FcpXmlLocalizedText.Export("Diagnostic_Export_40B456D37EA2", TransitionsFallingBackToCrossDissolve, FcpXmlModeSelector.GetLocalizedModeName(mode)),
					FcpXmlLocalizedText.Export("Diagnostic_Export_D91C57088D43"),
					FcpXmlLocalizedText.Export("Diagnostic_Export_B3F54329B5DE"),
					DiagnosticCode.DataLoss);
			}

			if (PanCropTransformsNotExported > 0)
			{
				diagnostics.AddLossyConversion(
					FcpXmlLocalizedText.Export("Diagnostic_Export_F505E5FA5989", PanCropTransformsNotExported, FcpXmlModeSelector.GetLocalizedModeName(mode)),
					FcpXmlLocalizedText.Export("Diagnostic_Export_D91C57088D43"),
					FcpXmlLocalizedText.Export("Diagnostic_Export_FC9E99CA922A"),
					DiagnosticCode.DataLoss);
			}

			if (NestedStructuresFlattened > 0)
			{
				// Flattened nesting is reported under NestingFlattened, while every other counter
				// uses DataLoss.
				diagnostics.AddLossyConversion(
					FcpXmlLocalizedText.Export("Diagnostic_Export_2C8BABF4C8C9", NestedStructuresFlattened, FcpXmlModeSelector.GetLocalizedModeName(mode)),
					FcpXmlLocalizedText.Export("Diagnostic_Export_D91C57088D43"),
					FcpXmlLocalizedText.Export("Diagnostic_Export_8D50E5196644"),
					DiagnosticCode.NestingFlattened);
			}
		}
	}
}
