using System;
using System.Linq;
using CalsaVel.Vegas;

namespace VegasScripts.FcpX
{
	/// <summary>
	/// Handles effect simplification for ResolveSafe and MaximumCompatibility modes.
	/// Omits effects that are not on the list of standard effects.
	/// </summary>
	public class EffectSimplifier
	{
		private readonly DiagnosticCollector diagnostics;
		private readonly FcpXmlCompatibilityMode mode;

		public EffectSimplifier(DiagnosticCollector diagnostics, FcpXmlCompatibilityMode mode)
		{
			this.diagnostics = diagnostics;
			this.mode = mode;
		}

		/// <summary>
		/// Determine how to handle an effect based on compatibility mode.
		/// Returns export strategy: PreserveAll, Export, or Omit.
		/// </summary>
		public EffectExportStrategy GetEffectStrategy(CalsaVel.Vegas.Effect effect)
		{
			// MaximumFidelity: preserve everything
			if (mode == FcpXmlCompatibilityMode.MaximumFidelity)
				return EffectExportStrategy.PreserveAll;

			// ResolveSafe and MaximumCompatibility: omit unsupported effects
			if (mode == FcpXmlCompatibilityMode.ResolveSafe || mode == FcpXmlCompatibilityMode.MaximumCompatibility)
			{
				if (IsStandardEffect(effect))
					return EffectExportStrategy.Export;

				// Unsupported effect
				var effectName = effect != null ? effect.Description : "unknown";
				diagnostics.AddWarning(
					FcpXmlLocalizedText.Export("Diagnostic_Export_B045D4179407", effectName, FcpXmlModeSelector.GetLocalizedModeName(mode)),
					FcpXmlLocalizedText.Export("Diagnostic_Export_81438E36CB5A"),
					FcpXmlLocalizedText.Export("Diagnostic_Export_92768C3D2501"));

				return EffectExportStrategy.Omit;
			}

			// Balanced, Strict, VegasMode: export as-is or with warnings
			if (!IsStandardEffect(effect))
			{
				var effectName = effect != null ? effect.Description : "unknown";
				diagnostics.AddWarning(
					FcpXmlLocalizedText.Export("Diagnostic_Export_17AEE21FC469", effectName),
					FcpXmlLocalizedText.Export("Diagnostic_Export_D91507F04992"));
			}

			return EffectExportStrategy.Export;
		}

		/// <summary>
		/// Check if an effect is a standard FCPXML effect.
		/// </summary>
		private bool IsStandardEffect(CalsaVel.Vegas.Effect effect)
		{
			if (effect == null || effect.PlugIn == null)
				return false;

			var description = effect.Description;
			if (string.IsNullOrEmpty(description))
				return false;

			// Whitelist of known standard effects
			var standardEffects = new[] { "Gaussian Blur", "Brightness and Contrast", "Color Corrector", "Levels" };
			foreach (var std in standardEffects)
			{
				if (description.Contains(std))
					return true;
			}

			// Other effects are not standard
			return false;
		}
	}
}
