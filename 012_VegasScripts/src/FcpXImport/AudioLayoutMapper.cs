/*
 * Reads the audioLayout and audioRate attributes of an FCPXML sequence element and writes them
 * into a Vegas project's master bus mode and sample rate. ApplyAudioSettings drives both steps and
 * uses MapAudioLayout and ParseAudioRate to convert the values. It changes a project setting only
 * when the converted value differs from the current one. Each change or fallback is logged to the
 * shared diagnostics report.
 */
using System;
using System.Globalization;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts.FcpXImport
{
    /// <summary>
    /// Maps FCPXML audioLayout values to Vegas audio settings.
    /// </summary>
    public sealed class AudioLayoutMapper
    {
        private readonly ImportDiagnosticsReport _diag;

        public AudioLayoutMapper(ImportDiagnosticsReport diag)
        {
            // Diagnostics is required because each applied change and each mapping fallback is
            // reported through it.
            _diag = diag ?? throw new ArgumentNullException(nameof(diag));
        }

        public void ApplyAudioSettings(XmlElement eltSequence, Project project)
        {
            if (eltSequence == null || project == null)
                return;

            string layout = eltSequence.GetAttribute("audioLayout");
            if (!string.IsNullOrEmpty(layout))
            {
                // An absent or empty attribute leaves the bus mode untouched rather than forcing
                // Stereo. Only a present value is mapped, and that mapping can itself fall back to
                // Stereo.
                AudioBusMode newMode = MapAudioLayout(layout);
                if (newMode != project.Audio.MasterBusMode)
                {
                    project.Audio.MasterBusMode = newMode;
                    _diag.Info("Audio", "Set master bus mode to: " + newMode.ToString());
                }
            }

            string rate = eltSequence.GetAttribute("audioRate");
            if (!string.IsNullOrEmpty(rate))
            {
                int sampleRate = ParseAudioRate(rate);
                // ParseAudioRate returns 0 on failure. The positive check keeps an unparseable or
                // zero rate from overwriting the project's sample rate.
                if (sampleRate > 0 && sampleRate != project.Audio.SampleRate)
                {
                    project.Audio.SampleRate = (uint)sampleRate;
                    _diag.Info("Audio", "Set sample rate to: " + sampleRate + " Hz");
                }
            }
        }

        private AudioBusMode MapAudioLayout(string layout)
        {
            // Matching ignores case, so "Stereo" and "STEREO" both hit the first case. Mono and
            // any unrecognized value both resolve to Stereo; only the severity differs, info for
            // mono and a warning otherwise.
            switch (layout.ToLowerInvariant())
            {
                case "stereo":
                    return AudioBusMode.Stereo;
                case "surround":
                case "5.1":
                    return AudioBusMode.Surround;
                case "mono":
                    _diag.Info("Audio", "Mono layout mapped to Stereo (Vegas limitation).");
                    return AudioBusMode.Stereo;
                default:
                    _diag.Warning("Audio", "Unknown audioLayout '" + layout + "'; defaulting to Stereo.");
                    return AudioBusMode.Stereo;
            }
        }

        private int ParseAudioRate(string rateStr)
        {
            rateStr = rateStr.ToLowerInvariant();
            double kiloHertz;
            // Handles the kilohertz form. "48k" strips the suffix, parses 48 and returns 48000.
            // "44.1k" gives 44.1 × 1000 = 44100, and the rounding absorbs floating-point error.
            if (rateStr.EndsWith("k") && double.TryParse(rateStr.Substring(0, rateStr.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out kiloHertz))
                return (int)Math.Round(kiloHertz * 1000.0);

            rateStr = rateStr.Replace("k", "000").Replace(".", "");
            int rate;
            // A plain integer string such as "48000" passes through the replacements unchanged and
            // is returned as-is.
            if (int.TryParse(rateStr, out rate))
                return rate;

            _diag.Warning("Audio", "Could not parse audioRate: " + rateStr);
            return 0;
        }
    }
}
