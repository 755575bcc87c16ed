/*
 * Translates audio settings from the Vegas API objects into FCPXML attributes. It covers the
 * sequence layout and sample rate, each clip's source channels and gain, and audio roles. Roles
 * come from ResolveRoleMapping, which tries the track's bus name first, then keywords in the track
 * name, then falls back to "dialogue". The static helpers can be used without an instance. Roles
 * are written only when ShouldExportAudioRole agrees that the exportAudioRoles switch is on and
 * the version profile's HasAudioRoleSource flag is set. Anything lost or guessed is recorded in
 * the shared diagnostics report rather than thrown.
 */
using System;
using System.Text;
using System.Xml;
using CalsaVel.Vegas;

namespace VegasScripts
{
    public sealed class AudioMapper
    {
        private readonly FcpxmlVersionProfile _version;
        private readonly ExportDiagnosticsReport _diag;
        /// <summary>
        /// When false, no role attributes are written and no unsupported-version warning is raised.
        /// </summary>
        private readonly bool _exportAudioRoles;

        /// <summary>
        /// Defaults to exporting roles, but they are still written only when the version profile
        /// supports audio-role-source.
        /// </summary>
        public AudioMapper(FcpxmlVersionProfile version, ExportDiagnosticsReport diag)
            : this(version, diag, exportAudioRoles: true)
        {
        }

        public AudioMapper(FcpxmlVersionProfile version, ExportDiagnosticsReport diag, bool exportAudioRoles)
        {
            _version = version ?? throw new ArgumentNullException("version");
            _diag = diag ?? throw new ArgumentNullException("diag");
            _exportAudioRoles = exportAudioRoles;
        }

        public void ExportSequenceAudio(XmlElement eltSequence, Project project)
        {
            // Only the Stereo and Surround bus modes have a mapping; any other mode falls back to
            // "stereo".
            var layout = MapAudioLayout(project.Audio.MasterBusMode) ?? "stereo";
            eltSequence.SetAttribute("audioLayout", layout);
            // Below 32000 Hz only a warning is recorded. audioLayout has already been set, but the
            // audioRate attribute is left off entirely.
            if (project.Audio.SampleRate < 32000)
            {
                _diag.Warning("Audio", "Sample rate " + project.Audio.SampleRate + " is below the FCPXML minimum (32000). FCP X will reject the file; Resolve will resample.", null);
                return;
            }
            // Converts to kHz with up to three decimals in invariant culture, so 48000 gives
            // "48k", 44100 gives "44.1k" and 88200 gives "88.2k".
            var khz = (float)project.Audio.SampleRate / 1000.0f;
            eltSequence.SetAttribute("audioRate", khz.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "k");
        }

        public void ExportAudioClipAttributes(XmlElement eltClip, AudioEvent audioEvent, string frameDuration)
        {
            // The topology built from the event's channel settings supplies both srcID and srcCh.
            // When it is not an exact standard mapping, the closest routing is still written and a
            // warning is logged.
            var topology = AudioTopology.FromVegas(audioEvent);
            eltClip.SetAttribute("srcID", topology.SourceId.ToString());
            eltClip.SetAttribute("srcCh", topology.ToSourceChannelAttribute());
            if (!topology.IsExactStandardMapping)
                _diag.Warning("Audio", "VEGAS channel remapping '" + audioEvent.Channels + "' has no exact FCPXML source-channel equivalent. The source channels were preserved.", "VegasMode retains the exact channel-remapping state; external applications receive the closest standard routing.");

            ExportVolumeGain(eltClip, audioEvent, frameDuration);
            // There are three outcomes. If roles are requested and supported, the role is written.
            // If they are requested but unsupported, a warning names the track and the version. If
            // they are not requested, nothing happens.
            if (ShouldExportAudioRole(_version, _exportAudioRoles))
            {
                ExportAudioRole(eltClip, audioEvent);
            }
            else if (_exportAudioRoles)
            {
                _diag.Warning("Audio", "Audio roles requested for track '" + GetTrackDisplayName(audioEvent.Track) + "', but FCPXML " + _version.Version + " does not support audio-role-source. Role metadata was omitted.", "Use FCPXML 1.9 or newer for Final Cut Pro Modern or ResolveSafe audio-role interchange.");
            }
        }

        /// <summary>
        /// Variant for a per-channel source element. It sets srcCh and gain, then writes role and
        /// active straight onto the element instead of creating an audio-role-source child. No
        /// warning is raised when the role is only a fallback.
        /// </summary>
        public void ExportAudioChannelSourceAttributes(XmlElement channelSource, AudioEvent audioEvent, string frameDuration)
        {
            if (channelSource == null)
                throw new ArgumentNullException("channelSource");
            if (audioEvent == null)
                throw new ArgumentNullException("audioEvent");

            var topology = AudioTopology.FromVegas(audioEvent);
            channelSource.SetAttribute("srcCh", topology.ToSourceChannelAttribute());
            if (!topology.IsExactStandardMapping)
                _diag.Warning("Audio", "VEGAS channel remapping '" + audioEvent.Channels + "' has no exact FCPXML source-channel equivalent. The source channels were preserved.", "VegasMode retains the exact channel-remapping state; external applications receive the closest standard routing.");

            ExportVolumeGain(channelSource, audioEvent, frameDuration);

            if (ShouldExportAudioRole(_version, _exportAudioRoles))
            {
                var roleMapping = ResolveRoleMapping(audioEvent.Track);
                channelSource.SetAttribute("role", roleMapping.Role);
                // Inactive when either the event or its whole track is muted. Otherwise this
                // writes "1", so the attribute is always explicit, unlike ApplyAudioRole, which
                // removes it when active.
                channelSource.SetAttribute("active", (audioEvent.Mute || audioEvent.Track.Mute) ? "0" : "1");
            }
        }

        public static bool ShouldExportAudioRole(FcpxmlVersionProfile version, bool exportAudioRoles)
        {
            // A null version profile counts as unsupported, so the result is false rather than an
            // exception.
            return exportAudioRoles && version != null && version.HasAudioRoleSource;
        }

        private static void ExportVolumeGain(XmlElement eltClip, AudioEvent audioEvent, string frameDuration)
        {
            AudioGainCurve.FromVegas(audioEvent).WriteFcpxml(eltClip);
        }

        private void ExportAudioRole(XmlElement eltClip, AudioEvent audioEvent)
        {
            var roleMapping = ResolveRoleMapping(audioEvent.Track);
            // The role is active only when neither the event nor its track is muted.
            ApplyAudioRole(eltClip, roleMapping.Role, !audioEvent.Mute && !audioEvent.Track.Mute);
            // InferredFromName is false only for fallbacks that end as plain "dialogue": no usable
            // bus name and no keyword in the track name, or a bus name that normalizes to nothing.
            if (!roleMapping.InferredFromName)
                _diag.Warning("Audio", "Could not infer a specific audio role from track '" + roleMapping.TrackName + "'; exported as '" + roleMapping.Role + "'.", "Name tracks with dialogue, music, or sfx/effects to produce deterministic FCPXML roles.");
        }

        private static string ResolveRole(Track track)
        {
            return ResolveRoleMapping(track).Role;
        }

        public static string ResolveRoleName(Track track)
        {
            return ResolveRoleMapping(track).Role;
        }

        public static string ResolveRoleName(string trackName, int trackIndex)
        {
            return ResolveRoleMapping(trackName, trackIndex).Role;
        }

        public static AudioRoleMapping ResolveRoleMapping(Track track)
        {
            // Use the track's bus assignment when present so users can route tracks
            // to a properly-named bus without renaming the track itself. Fall back to
            // keyword matching on the track name for tracks without a bus assignment.
            string busName = GetAudioBusName(track);
            // For example, bus "Music Bus" yields "music", and bus "Crowd FX!" matches no keyword
            // and becomes "dialogue.crowd_fx". Once a non-blank bus name exists, the track's own
            // name is never consulted.
            if (!string.IsNullOrWhiteSpace(busName))
            {
                return ResolveRoleMappingFromBusName(busName);
            }

            // A null track also reaches this point, because GetAudioBusName returns null for it.
            string trackName = track != null ? track.Name : null;
            if (!string.IsNullOrWhiteSpace(trackName))
            {
                string roleFromName = MapKnownRole(trackName);
                if (!string.IsNullOrEmpty(roleFromName))
                    return new AudioRoleMapping(roleFromName, trackName, true);
            }

            // Reached when there is no bus name and the track name is blank or matches no keyword.
            // TrackName is the literal "(no audio bus)", which is the text the warning in
            // ExportAudioRole shows.
            return new AudioRoleMapping("dialogue", "(no audio bus)", false);
        }

        /// <summary>
        /// For callers that have only a name and a zero-based index. "Track 3" at index 2 yields
        /// "dialogue.3", and a digits-only name such as "5" yields plain "dialogue". A null or
        /// empty name also gets "dialogue.&lt;index+1&gt;", and its TrackName becomes "(unnamed
        /// track)".
        /// </summary>
        public static AudioRoleMapping ResolveRoleMapping(string trackName, int trackIndex)
        {
            string roleFromName = MapKnownRole(trackName);
            if (!string.IsNullOrEmpty(roleFromName))
                return new AudioRoleMapping(roleFromName, trackName, true);

            string name = (trackName ?? string.Empty).ToLowerInvariant();
            if (IsNumericOnly(name))
                return new AudioRoleMapping("dialogue", trackName, false);

            return new AudioRoleMapping("dialogue." + (trackIndex + 1).ToString(), trackName, false);
        }

        /// <summary>
        /// A bus name that matches a keyword maps to that role; otherwise it is kept as a named
        /// dialogue variant. A name that normalizes to nothing, such as "---", falls back to plain
        /// "dialogue" with InferredFromName false.
        /// </summary>
        public static AudioRoleMapping ResolveRoleMappingFromBusName(string busName)
        {
            string roleFromName = MapKnownRole(busName);
            if (!string.IsNullOrEmpty(roleFromName))
                return new AudioRoleMapping(roleFromName, busName, true);

            // Sanitize the bus name so it's safe as an FCPXML role identifier.
            string safe = NormalizeRoleToken(busName);
            if (string.IsNullOrEmpty(safe))
                return new AudioRoleMapping("dialogue", busName, false);
            // Use the 'dialogue.<custom-name>' pattern so the custom bus name is kept
            // as a named role variant rather than collapsing to a bare 'dialogue'.
            return new AudioRoleMapping("dialogue." + safe, busName, true);
        }

        /// <summary>
        /// Returns null for null or non-audio tracks and for any exception thrown while reading
        /// BusTrack. Role resolution then falls back to the track name instead of failing the
        /// export.
        /// </summary>
        private static string GetAudioBusName(Track track)
        {
            var at = track as AudioTrack;
            if (at == null)
                return null;
            try
            {
                var bus = at.BusTrack;
                return bus != null ? bus.Name : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Case-insensitive substring test in the order music, dialogue, effects. A name containing
        /// both "music" and "voice" therefore maps to "music", and substrings match inside longer
        /// words, as "amb" does in "ambience".
        /// </summary>
        private static string MapKnownRole(string name)
        {
            var n = (name ?? string.Empty).ToLowerInvariant();
            if (n.Contains("music") || n.Contains("musik"))
                return "music";
            if (n.Contains("dialogue") || n.Contains("dialog") || n.Contains("voice") || n.Contains("speech") || n.Contains("narration") || n.Contains("comment"))
                return "dialogue";
            if (n.Contains("effect") || n.Contains("sfx") || n.Contains("sound") || n.Contains("amb") || n.Contains("atmosphere"))
                return "effects";
            return null;
        }

        /// <summary>
        /// Lowercases the input, keeps letters and digits, and collapses each run of other
        /// characters into one underscore. Leading separators are dropped because nothing is
        /// appended while the builder is empty, and one trailing underscore is trimmed. For
        /// example, "  Foley / Room 2 " becomes "foley_room_2".
        /// </summary>
        private static string NormalizeRoleToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var builder = new StringBuilder();
            bool lastWasUnderscore = false;
            var text = value.ToLowerInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(ch);
                    lastWasUnderscore = false;
                }
                else if (!lastWasUnderscore && builder.Length > 0)
                {
                    builder.Append('_');
                    lastWasUnderscore = true;
                }
            }

            if (builder.Length > 0 && builder[builder.Length - 1] == '_')
                builder.Length--;

            return builder.ToString();
        }

        /// <summary>
        /// Sets the role both on the clip and on its audio-role-source child. The first existing
        /// child of that name is reused, so repeated calls add no duplicates. A null or empty role
        /// becomes "dialogue", and the child element is returned.
        /// </summary>
        public static XmlElement ApplyAudioRole(XmlElement eltClip, string role, bool active)
        {
            if (eltClip == null)
                throw new ArgumentNullException("eltClip");
            if (string.IsNullOrEmpty(role))
                role = "dialogue";

            eltClip.SetAttribute("role", role);

            XmlElement audioRoleSource = null;
            foreach (XmlNode child in eltClip.ChildNodes)
            {
                var element = child as XmlElement;
                if (element != null && element.Name == "audio-role-source")
                {
                    audioRoleSource = element;
                    break;
                }
            }
            if (audioRoleSource == null)
                audioRoleSource = XmlHelper.AddChild(eltClip, "audio-role-source");

            audioRoleSource.SetAttribute("role", role);
            // Active is expressed by removing the attribute rather than writing "1". This also
            // clears a "0" left on the element by an earlier call.
            if (active)
                audioRoleSource.RemoveAttribute("active");
            else
                audioRoleSource.SetAttribute("active", "0");

            return audioRoleSource;
        }

        /// <summary>
        /// Empty input is not numeric, and any non-digit makes the result false. char.IsDigit also
        /// accepts non-ASCII decimal digits.
        /// </summary>
        private static bool IsNumericOnly(string s)
        {
            if (string.IsNullOrEmpty(s))
                return false;
            foreach (var c in s)
            {
                if (!char.IsDigit(c))
                    return false;
            }
            return true;
        }

        private static string MapAudioLayout(AudioBusMode mode)
        {
            switch (mode)
            {
                case AudioBusMode.Stereo: return "stereo";
                case AudioBusMode.Surround: return "surround";
                default: return null;
            }
        }

        /// <summary>
        /// Used only in warning text. A null track gives "unknown", and an unnamed track gives the
        /// localized "TrackNumber" text with a one-based number, so Index 0 shows as 1.
        /// </summary>
        private static string GetTrackDisplayName(Track track)
        {
            if (track == null)
                return "unknown";
            if (!string.IsNullOrEmpty(track.Name))
                return track.Name;
            return FcpXmlLocalizedText.Export("TrackNumber", track.Index + 1);
        }
    }

    /// <summary>
    /// Immutable result of role resolution. The constructor substitutes "dialogue" for an empty
    /// role and "(unnamed track)" for an empty name, so neither property is ever null or empty.
    /// </summary>
    public sealed class AudioRoleMapping
    {
        public string Role { get; private set; }
        public string TrackName { get; private set; }
        /// <summary>
        /// True when the role came from a keyword match or from a bus name that normalizes to
        /// something; false for fallback roles.
        /// </summary>
        public bool InferredFromName { get; private set; }

        public AudioRoleMapping(string role, string trackName, bool inferredFromName)
        {
            Role = string.IsNullOrEmpty(role) ? "dialogue" : role;
            TrackName = string.IsNullOrEmpty(trackName) ? "(unnamed track)" : trackName;
            InferredFromName = inferredFromName;
        }
    }
}
