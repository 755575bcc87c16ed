/*
 * Builds the sequence element of an FCPXML document from a project: the format attributes, a
 * primary spine holding clips, gaps, transitions, fades and speed time maps, markers and chapter
 * markers, and in VegasMode a block of md key/value entries that keeps data FCPXML cannot express.
 * The constructor creates the sequence and an empty spine. SetExportContext must run before
 * SetResources. ExportMainSequenceFormat writes the attributes, ExportTrackEvent is called per
 * event, and FinalizeVegasModeMetadata appends generator entries and moves the metadata element to
 * the end. Clip refs and frame durations are read back from the document's resources element,
 * which must already hold format r1 and the assets. Losses and notes go to the context's
 * diagnostics, user warnings to the log callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ProjectInterchange.Resources.FcpXExport;
using CalsaVel.Vegas;
using VegasScripts.FcpX;

namespace VegasScripts
{
    public class FcpXSequence
    {
        /// <summary>
        /// The sequence element under the project element; its first child named spine is the
        /// primary spine that GetSpine, ExportMarker and ExportRegion look up by name.
        /// </summary>
        private readonly XmlElement eltSequence;
        /// <summary>
        /// Receives user-facing warnings such as ignored transition effects, ignored envelope
        /// curves and speed maps running outside the media; it is invoked without a null check, so
        /// it must be supplied.
        /// </summary>
        private readonly LogCallback log;
        /// <summary>
        /// Source of the format, audio and track data, and the frame rate base used to turn
        /// milliseconds and frames into timecodes in the time-map helpers.
        /// </summary>
        private readonly Project myProject;
        /// <summary>
        /// Null until SetExportContext runs; most methods treat a null context as a non-VegasMode
        /// export and then skip diagnostics.
        /// </summary>
        private ExportContext exportContext;
        /// <summary>
        /// Created only by SetResources in VegasMode; while null, transitions carry only the Cross
        /// Dissolve fallback.
        /// </summary>
        private TransitionExporter transitionExporter;
        /// <summary>
        /// Created only by SetExportContext in VegasMode; ExportTrackEventInternal then adds
        /// compositor metadata to each video clip through it.
        /// </summary>
        private CompositorExporter compositorExporter;
        /// <summary>
        /// May stay null; then FinalizeVegasModeMetadata does nothing and cross-dissolve refs are
        /// created directly on the resources element.
        /// </summary>
        private FcpXResources resources;
        /// <summary>
        /// Events already warned about a time-map value outside their media, so CheckTimeptValue
        /// logs each event at most once however many points overrun.
        /// </summary>
        private List<TrackEvent> loopedEvents = new List<TrackEvent>();

        public FcpXSequence(XmlElement eltProject, LogCallback log, Project project)
        {
            // The spine is created here so that every later eltSequence["spine"] lookup finds it,
            // even before any event has been exported.
            eltSequence = XmlHelper.AddChild(eltProject, "sequence");
            XmlHelper.AddChild(eltSequence, "spine");
            this.log = log;
            myProject = project;
        }

        /// <summary>
        /// Call before SetResources: that method builds the transition exporter only when a
        /// VegasMode context is already stored.
        /// </summary>
        public void SetExportContext(ExportContext context)
        {
            exportContext = context;
            if (context.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                compositorExporter = new CompositorExporter(context, eltSequence.OwnerDocument);
            }
        }

        /// <summary>
        /// If this runs before SetExportContext, the resources are kept but transitionExporter
        /// stays null for the rest of the export.
        /// </summary>
        public void SetResources(FcpXResources resources, Vegas vegas)
        {
            this.resources = resources;
            if (exportContext != null && exportContext.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                transitionExporter = new TransitionExporter(exportContext, eltSequence.OwnerDocument, vegas, resources);
            }
        }

        /// <summary>
        /// Builds a rational time by multiplying the frame count into the numerator and keeping the
        /// rest of the text. Example: 48 frames with "1001/24000s" give 48 × 1001 = 48048, so
        /// "48048/24000s". The text must contain a slash after an integer; with no slash IndexOf
        /// returns -1 and Substring throws. The fraction is not reduced, and in C#'s default
        /// unchecked context a product beyond long's range wraps.
        /// </summary>
        public static string GetDuration(long frameCount, string frameDuration)
        {
            int slashIndex = frameDuration.IndexOf('/');
            long numerator = long.Parse(frameDuration.Substring(0, slashIndex));
            return (frameCount * numerator).ToString() + frameDuration.Substring(slashIndex);
        }

        /// <summary>
        /// Inverse of GetDuration: both strings are parsed to seconds and the ratio rounded to a
        /// whole frame count. Example: "2002/24000s" over "1001/24000s" gives 2. An empty duration,
        /// text that does not parse, or a frame duration of zero or less yields 0 instead of
        /// throwing. Math.Round rounds a half to the even neighbour, so 2.5 frames becomes 2.
        /// </summary>
        public static long GetFrameCount(string duration, string frameDuration)
        {
            if (string.IsNullOrEmpty(duration))
            {
                return 0L;
            }

            double durationSeconds;
            if (!FcpXCommon.TryParseFcpxmlSeconds(duration, out durationSeconds))
            {
                return 0L;
            }

            double frameSeconds;
            if (!FcpXCommon.TryParseFcpxmlSeconds(frameDuration, out frameSeconds) || frameSeconds <= 0d)
            {
                return 0L;
            }

            return (long)Math.Round(durationSeconds / frameSeconds);
        }

        /// <summary>
        /// Returns the element that connected lanes hang from, the primary spine's first element
        /// child. An empty spine gets a new gap at 0s lasting the required frames. An existing gap
        /// with the anchor name is only lengthened, never shortened. Any other first element, such
        /// as a clip, is returned unchanged whatever its length, so the caller cannot assume it
        /// covers requiredEndFrame.
        /// </summary>
        public static XmlElement EnsureConnectedSpineAnchorGap(XmlElement eltPrimarySpine, long requiredEndFrame, string frameDuration)
        {
            if (eltPrimarySpine == null)
            {
                throw new ArgumentNullException("eltPrimarySpine");
            }

            if (string.IsNullOrWhiteSpace(frameDuration))
            {
                throw new ArgumentException("Frame duration is required.", "frameDuration");
            }

            // The end frame is raised to at least 1 so a new or resized anchor gap never has zero
            // length, even for an event ending at frame 0.
            long endFrame = Math.Max(1L, requiredEndFrame);
            string requiredDuration = GetDuration(endFrame, frameDuration);
            XmlElement eltFirst = GetFirstElementChild(eltPrimarySpine);
            if (eltFirst == null)
            {
                eltFirst = XmlHelper.AddChild(eltPrimarySpine, "gap");
                eltFirst.SetAttribute("name", "Connected Clip Anchor");
                eltFirst.SetAttribute("offset", "0s");
                eltFirst.SetAttribute("start", "0s");
                eltFirst.SetAttribute("duration", requiredDuration);
                return eltFirst;
            }

            // The name must match exactly (ordinal), so only gaps this method created are resized;
            // a gap with any other name at the head of the spine keeps its duration.
            if (eltFirst.Name == "gap" && string.Equals(eltFirst.GetAttribute("name"), "Connected Clip Anchor", StringComparison.Ordinal))
            {
                string currentDuration = eltFirst.GetAttribute("duration");
                if (IsDurationShorter(currentDuration, requiredDuration))
                {
                    eltFirst.SetAttribute("duration", requiredDuration);
                }
            }

            return eltFirst;
        }

        /// <summary>
        /// Skips text, whitespace and comment nodes, which a plain FirstChild would return; null
        /// when the parent has no element children.
        /// </summary>
        private static XmlElement GetFirstElementChild(XmlElement parent)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element != null)
                {
                    return element;
                }
            }

            return null;
        }

        /// <summary>
        /// A value that fails to parse on either side counts as shorter, so a malformed anchor
        /// duration is replaced by the required one.
        /// </summary>
        private static bool IsDurationShorter(string currentDuration, string requiredDuration)
        {
            double currentSeconds, requiredSeconds;
            if (!FcpXCommon.TryParseFcpxmlSeconds(currentDuration, out currentSeconds) || !FcpXCommon.TryParseFcpxmlSeconds(requiredDuration, out requiredSeconds))
            {
                return true;
            }

            return currentSeconds < requiredSeconds;
        }

        /// <summary>
        /// Sequence duration is the project length in frames times the frame duration derived from
        /// frame rate and field order; a null frame duration means the rate has no FCPXML form and
        /// stops the export with a localized error.
        /// </summary>
        private void ExportFormatDuration(XmlElement eltSequence, Project project)
        {
            long frameCount = project.Length.FrameCount;
            string frameDuration = FcpXCommon.GetFrameDuration(project.Video.FrameRate, project.Video.FieldOrder);
            if (frameDuration == null)
            {
                throw new Exception(FcpXExportRes.ErrorInvalidFrameRate);
            }

            eltSequence.SetAttribute("duration", GetDuration(frameCount, frameDuration));
        }

        private void ExportFormatAudioLayout(XmlElement eltSequence, Project project)
        {
            // Only the Stereo and Surround master bus modes map to an audioLayout value; any other
            // mode leaves the attribute off.
            AudioBusMode busMode = project.Audio.MasterBusMode;
            string layout = null;
            if (busMode == AudioBusMode.Stereo)
            {
                layout = "stereo";
            }
            else if (busMode == AudioBusMode.Surround)
            {
                layout = "surround";
            }

            if (layout != null)
            {
                eltSequence.SetAttribute("audioLayout", layout);
            }
        }

        private void ExportFormatAudioRate(XmlElement eltSequence, Project project)
        {
            // Sample rates below 32000 Hz stop the export with a localized error that includes the
            // rate.
            if (project.Audio.SampleRate < 32000u)
            {
                throw new Exception(string.Format(FcpXExportRes.ErrorInvalidAudioRate, project.Audio.SampleRate));
            }

            // Written in kilohertz with the invariant culture so the decimal separator is always a
            // dot: 48000 becomes "48k", 44100 becomes "44.1k".
            string audioRate = ((float)project.Audio.SampleRate / 1000f).ToString(CultureInfo.InvariantCulture) + "k";
            eltSequence.SetAttribute("audioRate", audioRate);
        }

        /// <summary>
        /// Writes the format attributes on this instance's sequence, then in VegasMode the private
        /// metadata: export keys, project and track properties, and finally track effect
        /// parameters, all into the same metadata element.
        /// </summary>
        public void ExportMainSequenceFormat()
        {
            ExportFormat(eltSequence, myProject);
            if (exportContext != null && exportContext.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                ExportVegasModeSequenceMetadata();
                ExportTrackEffects();
            }
        }

        private void ExportVegasModeSequenceMetadata()
        {
            XmlElement eltMetadata = GetOrCreateSequenceMetadata();
            // These keys were already written by ExportModeMetadata during ExportFormat when the
            // context asks for private metadata; SetMetadataElement updates them in place, so each
            // appears once.
            SetMetadataElement(eltMetadata, "vegas.export.mode", exportContext.Mode.ToString());
            SetMetadataElement(eltMetadata, "vegas.export.schemaVersion", "1");
            SetMetadataElement(eltMetadata, "vegas.metadata.schemaVersion", "1.0");
            // Round-trip ("o") UTC format, so two exports of the same project differ in this
            // value.
            SetMetadataElement(eltMetadata, "vegas.export.timestamp", DateTime.UtcNow.ToString("o"));
            // Project-level keys come from the resources registry and are skipped when none was
            // supplied.
            resources?.PopulateVegasModeProjectMetadata(eltMetadata);
            ExportVegasModeTrackProperties(eltMetadata);
        }

        /// <summary>
        /// Keys use the zero-based position in the project's track list, e.g. vegas.track.2.volume
        /// for the third track. Solo is written only when set. Audio tracks always get volume and a
        /// volume-envelope presence flag, plus the serialized envelope when it has points. Pan and
        /// mute envelopes are written for any track type that has points. Entries are appended, so
        /// running this twice would duplicate keys.
        /// </summary>
        private void ExportVegasModeTrackProperties(XmlElement eltMetadata)
        {
            for (int trackIndex = 0; trackIndex < myProject.Tracks.Count; trackIndex++)
            {
                Track track = myProject.Tracks[trackIndex];
                string keyPrefix = "vegas.track." + trackIndex.ToString();
                if (track.Solo)
                {
                    AddMetadataElement(eltMetadata, keyPrefix + ".solo", "1");
                }

                if (track.IsAudio())
                {
                    AudioTrack audioTrack = (AudioTrack)track;
                    // Round-trip ("R") format so the float volume parses back to the exact same
                    // value.
                    AddMetadataElement(eltMetadata, keyPrefix + ".volume", audioTrack.Volume.ToString("R", CultureInfo.InvariantCulture));
                    // Pan within 0.0001 of zero counts as centred and is not written.
                    if (Math.Abs(audioTrack.PanX) > 0.0001f)
                    {
                        AddMetadataElement(eltMetadata, keyPrefix + ".panX", audioTrack.PanX.ToString("G6", CultureInfo.InvariantCulture));
                    }

                    Envelope volumeEnvelope = track.Envelopes.FindByType(EnvelopeType.Volume);
                    AddMetadataElement(eltMetadata, keyPrefix + ".volumeEnvelopePresent", volumeEnvelope != null ? "1" : "0");
                    if (volumeEnvelope != null && volumeEnvelope.Points.Count > 0)
                    {
                        // The envelope points and their curve shapes are stored in two separate
                        // keys, both produced by AudioGainCurve.
                        AddMetadataElement(eltMetadata, keyPrefix + ".volumeEnvelope", AudioGainCurve.SerializeVegasEnvelope(volumeEnvelope));
                        AddMetadataElement(eltMetadata, keyPrefix + ".volumeEnvelopeCurves", AudioGainCurve.SerializeVegasEnvelopeCurves(volumeEnvelope));
                    }
                }

                Envelope panEnvelope = track.Envelopes.FindByType(EnvelopeType.Pan);
                if (panEnvelope != null && panEnvelope.Points.Count > 0)
                {
                    AddMetadataElement(eltMetadata, keyPrefix + ".panEnvelope", SerialiseEnvelopePoints(panEnvelope));
                }

                Envelope muteEnvelope = track.Envelopes.FindByType(EnvelopeType.Mute);
                if (muteEnvelope != null && muteEnvelope.Points.Count > 0)
                {
                    AddMetadataElement(eltMetadata, keyPrefix + ".muteEnvelope", SerialiseEnvelopePoints(muteEnvelope));
                }
            }
        }

        /// <summary>
        /// Joins points as position=value pairs separated by semicolons, the position as the
        /// timecode's Nanos value and the value at six significant digits, e.g. "0=0.5;10000000=1".
        /// An envelope with no points gives an empty string; both callers only call it when points
        /// exist.
        /// </summary>
        private static string SerialiseEnvelopePoints(Envelope envelope)
        {
            StringBuilder builder = new StringBuilder();
            foreach (EnvelopePoint point in envelope.Points)
            {
                if (builder.Length > 0)
                {
                    builder.Append(';');
                }

                builder.Append(point.X.Nanos.ToString(CultureInfo.InvariantCulture));
                builder.Append('=');
                builder.Append(point.Y.ToString("G6", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Writes one key group per pending generator id under vegas.generator.&lt;id&gt;: a
        /// generated flag and key string always, and when the media has a generator its plug-in
        /// identity, bypass, preset, and either OFX parameters or an encoded native state. Failures
        /// while reading the preset or native state become warnings and the remaining keys are
        /// still written. It reads resources without a null check; FinalizeVegasModeMetadata
        /// returns early when resources is null.
        /// </summary>
        private void ExportPendingGeneratorMetadata(XmlElement eltMetadata)
        {
            IReadOnlyDictionary<string, Media> pending = resources.GetPendingGeneratorMetadata();
            if (pending == null || pending.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<string, Media> entry in pending)
            {
                string generatorId = entry.Key;
                Media media = entry.Value;
                string keyPrefix = "vegas.generator." + generatorId;
                AddMetadataElement(eltMetadata, keyPrefix + ".generated", "true");
                // A null key string is written as an empty value so the key is present for every
                // pending generator.
                AddMetadataElement(eltMetadata, keyPrefix + ".keyString", media.KeyString ?? string.Empty);
                if (media.Generator != null)
                {
                    Effect generator = media.Generator;
                    AddMetadataElement(eltMetadata, keyPrefix + ".pluginName", generator.PlugIn?.Name ?? string.Empty);
                    AddMetadataElement(eltMetadata, keyPrefix + ".uniqueId", generator.PlugIn?.UniqueID ?? string.Empty);
                    AddMetadataElement(eltMetadata, keyPrefix + ".bypass", generator.Bypass ? "1" : "0");
                    // The preset read has its own try block, so a failure there still lets the OFX
                    // or native-state export below run.
                    try
                    {
                        string presetName = GetCurrentPresetName(generator);
                        if (!string.IsNullOrEmpty(presetName))
                        {
                            AddMetadataElement(eltMetadata, keyPrefix + ".presetName", presetName);
                        }
                    }
                    catch (Exception ex)
                    {
                        exportContext?.Diagnostics.AddWarning(FcpXmlLocalizedText.Export("Diagnostic_Export_9B68F3617068", new object[] { "preset", generatorId, ex.Message }), FcpXmlLocalizedText.Export("Diagnostic_Export_0455AC39BB41", Array.Empty<object>()), null, DiagnosticCode.Success);
                    }

                    // OFX generators get per-parameter keys; every other generator gets isOFX 0
                    // and, when encoding yields text, an opaque native state with a format tag
                    // next to it.
                    if (generator.IsOFX && generator.OFXEffect != null)
                    {
                        AddMetadataElement(eltMetadata, keyPrefix + ".isOFX", "1");
                        ExportGeneratorOFXParameters(eltMetadata, keyPrefix, generator.OFXEffect, generator.PlugIn?.Name ?? "generator");
                    }
                    else
                    {
                        AddMetadataElement(eltMetadata, keyPrefix + ".isOFX", "0");
                        try
                        {
                            // Written only when the encoder returns non-empty text; an empty
                            // result leaves both native-state keys out.
                            string nativeState = FcpXCommon.EncodeNativeGeneratorState(generator);
                            if (!string.IsNullOrEmpty(nativeState))
                            {
                                AddMetadataElement(eltMetadata, keyPrefix + ".nativeStateFormat", "vegas-native-effect-v1");
                                AddMetadataElement(eltMetadata, keyPrefix + ".nativeState", nativeState);
                            }
                        }
                        catch (Exception ex)
                        {
                            exportContext?.Diagnostics.AddWarning("Native generator state for '" + (generator.PlugIn?.Name ?? generatorId) + "' could not be exported: " + ex.Message, null, null, DiagnosticCode.Success);
                        }
                    }

                    // Logged for every generator that has an effect, whether or not the preset or
                    // state export succeeded.
                    exportContext?.Diagnostics.AddInfo(FcpXmlLocalizedText.Export("Diagnostic_Export_452F5810D386", new object[] { generatorId, generator.PlugIn?.Name }), null, null, DiagnosticCode.Success);
                }
            }
        }

        /// <summary>
        /// Null for a null effect or one with no current preset; the generator caller then omits
        /// the presetName key.
        /// </summary>
        internal static string GetCurrentPresetName(Effect effect)
        {
            EffectPreset preset = effect?.CurrentPreset;
            if (preset != null)
            {
                return preset.Name;
            }

            return null;
        }

        /// <summary>
        /// Each parameter becomes keyPrefix.param.&lt;name&gt;: animated ones get an .animated flag
        /// plus keyTimes and keyValues, static ones a single value string. The try block is per
        /// parameter, so one failing parameter yields a warning and the loop goes on to the next.
        /// </summary>
        private void ExportGeneratorOFXParameters(XmlElement eltMetadata, string keyPrefix, OFXEffect ofxEffect, string generatorName)
        {
            foreach (OFXParameter parameter in ofxEffect.Parameters)
            {
                try
                {
                    string paramKey = keyPrefix + ".param." + parameter.Name;
                    if (HasKeyframes(parameter))
                    {
                        AddMetadataElement(eltMetadata, paramKey + ".animated", "true");
                        ExportParameterKeyframes(eltMetadata, paramKey, parameter, generatorName);
                    }
                    else
                    {
                        AddMetadataElement(eltMetadata, paramKey, GetParameterValue(parameter));
                    }
                }
                catch (Exception ex)
                {
                    exportContext?.Diagnostics.AddWarning(FcpXmlLocalizedText.Export("Diagnostic_Export_9B68F3617068", new object[] { parameter?.Name, generatorName, ex.Message }), FcpXmlLocalizedText.Export("Diagnostic_Export_0455AC39BB41", Array.Empty<object>()), null, DiagnosticCode.Success);
                }
            }
        }

        /// <summary>
        /// Reuses the sequence's first metadata child so every sequence-level key lands in one
        /// element.
        /// </summary>
        private XmlElement GetOrCreateSequenceMetadata()
        {
            XmlElement eltMetadata = (XmlElement)eltSequence.SelectSingleNode("metadata");
            if (eltMetadata == null)
            {
                eltMetadata = XmlHelper.AddChild(eltSequence, "metadata");
            }

            return eltMetadata;
        }

        /// <summary>
        /// Only runs for a VegasMode export with resources set. Pending generators are read at call
        /// time, so a generator registered after this call is not written.
        /// </summary>
        internal void FinalizeVegasModeMetadata()
        {
            if (exportContext == null || exportContext.Mode != FcpXmlCompatibilityMode.VegasMode || resources == null)
            {
                return;
            }

            XmlElement eltMetadata = GetOrCreateSequenceMetadata();
            ExportPendingGeneratorMetadata(eltMetadata);
            // Appending a node that is already a child moves it, so the metadata element becomes
            // the sequence's last child, after the spine.
            eltSequence.AppendChild(eltMetadata);
        }

        /// <summary>
        /// Works on whichever sequence element it is given; ExportMainSequenceFormat passes this
        /// instance's own. The format is fixed to r1, the id that
        /// GetProjectFrameDurationFromResources later looks for, so resources must define that
        /// format.
        /// </summary>
        public void ExportFormat(XmlElement eltSequence, Project project)
        {
            ExportFormatDuration(eltSequence, project);
            eltSequence.SetAttribute("format", "r1");
            // ExportFormatDuration has already thrown when the rate has no frame duration, so this
            // value is not null here.
            string frameDuration = FcpXCommon.GetFrameDuration(project.Video.FrameRate, project.Video.FieldOrder);
            // Timecode-start problems arrive through the callback and become warnings instead of
            // exceptions; with no context they are dropped.
            eltSequence.SetAttribute("tcStart", FcpXCommon.GetProjectTimecodeStart(project, frameDuration, message =>
            {
                exportContext?.Diagnostics.AddWarning(message, FcpXmlLocalizedText.Export("Diagnostic_Export_F65337311174", Array.Empty<object>()), null, DiagnosticCode.Success);
            }));
            eltSequence.SetAttribute("tcFormat", FcpXCommon.GetProjectTimecodeFormat(project.Ruler.Format));
            ExportFormatAudioLayout(eltSequence, project);
            ExportFormatAudioRate(eltSequence, project);
            ExportModeMetadata(eltSequence, exportContext);
        }

        /// <summary>
        /// Writes only the four export marker keys, and only when the context asks for private
        /// metadata; a null element or context does nothing. SetMetadataElement keeps repeated
        /// calls from adding duplicate keys.
        /// </summary>
        public static void ExportModeMetadata(XmlElement sequenceElement, ExportContext context)
        {
            if (sequenceElement == null || context == null || !context.ShouldExportVegasPrivateMetadata())
            {
                return;
            }

            XmlElement eltMetadata = (XmlElement)sequenceElement.SelectSingleNode("metadata");
            if (eltMetadata == null)
            {
                eltMetadata = XmlHelper.AddChild(sequenceElement, "metadata");
            }

            SetMetadataElement(eltMetadata, "vegas.export.mode", context.Mode.ToString());
            SetMetadataElement(eltMetadata, "vegas.export.schemaVersion", "1");
            SetMetadataElement(eltMetadata, "vegas.metadata.schemaVersion", "1.0");
            SetMetadataElement(eltMetadata, "vegas.export.timestamp", DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Track index 0 already lives in the primary spine, so only later tracks are flattened,
        /// and only when the context flag is set.
        /// </summary>
        public static bool ShouldFlattenTrackToPrimarySpine(ExportContext context, int trackIndex)
        {
            return context != null && context.FlattenConnectedSpines && trackIndex > 0;
        }

        /// <summary>
        /// Either the context flag or the options flag is enough; index 0 or below is never
        /// flattened.
        /// </summary>
        public static bool ShouldFlattenTrackToPrimarySpine(ExportContext context, ExportOptions options, int trackIndex)
        {
            if (trackIndex <= 0)
            {
                return false;
            }

            return ShouldFlattenTrackToPrimarySpine(context, trackIndex) || options != null && options.FlattenConnectedSpines;
        }

        /// <summary>
        /// Empty for track 0 and below; otherwise the negated index as text, e.g. track 3 gives
        /// "-3".
        /// </summary>
        public static string GetFlattenedLaneAttribute(int trackIndex)
        {
            if (trackIndex <= 0)
            {
                return string.Empty;
            }

            return GetConnectedLaneForVegasTrackIndex(trackIndex).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Track index n maps to lane -n, so higher track indices sit in lower lanes; 0 and
        /// negative indices map to lane 0.
        /// </summary>
        public static int GetConnectedLaneForVegasTrackIndex(int trackIndex)
        {
            if (trackIndex <= 0)
            {
                return 0;
            }

            return -trackIndex;
        }

        /// <summary>
        /// Lanes are negated back so both kinds of coordinate sort the same way: lane -2 and track
        /// index 2 both give key 2.
        /// </summary>
        public static int GetVegasVisualTrackOrderKey(int trackCoordinate, bool isVegasTrackIndex)
        {
            if (!isVegasTrackIndex)
            {
                return -trackCoordinate;
            }

            return trackCoordinate;
        }

        /// <summary>
        /// isAudio does not affect the result; audio and video share the numbering of
        /// GetFlattenedLaneAttribute.
        /// </summary>
        public static string GetResolveSafeTimelineLaneAttribute(bool isAudio, int trackIndex)
        {
            return GetFlattenedLaneAttribute(trackIndex);
        }

        /// <summary>
        /// Offset by one so track 0 gets lane -1 instead of 0, e.g. index 2 gives "-3"; a negative
        /// index throws.
        /// </summary>
        public static string GetResolveSafeAnchoredTrackLane(int trackIndex)
        {
            if (trackIndex < 0)
            {
                throw new ArgumentOutOfRangeException("trackIndex");
            }

            return (-(trackIndex + 1)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes a lane only when flattening applies, so track 0, a null context, or an
        /// unflattened track leave the element without a lane. Only the context flag is consulted
        /// here, not ExportOptions.
        /// </summary>
        public static void ApplyFlattenedTrackLane(XmlElement timelineElement, ExportContext context, int trackIndex)
        {
            if (timelineElement == null || !ShouldFlattenTrackToPrimarySpine(context, trackIndex))
            {
                return;
            }

            timelineElement.SetAttribute("lane", GetFlattenedLaneAttribute(trackIndex));
        }

        /// <summary>
        /// A null context means generated media is exported as normal clips.
        /// </summary>
        public static bool ShouldExportGeneratedMediaAsTimingGap(ExportContext context)
        {
            return context != null && context.ShouldOmitGeneratedMedia();
        }

        /// <summary>
        /// Keeps the timeline timing where generated media is left out by putting a gap of the
        /// event's length in its place. An empty offset leaves the attribute off, an empty duration
        /// becomes 0s, an empty name gets a fixed placeholder, and the gap gets the flattened lane
        /// when that applies.
        /// </summary>
        public static XmlElement CreateGeneratedMediaTimingGap(XmlElement eltParent, string offset, string duration, string name, ExportContext context, int trackIndex)
        {
            if (eltParent == null)
            {
                throw new ArgumentNullException("eltParent");
            }

            XmlElement eltGap = XmlHelper.AddChild(eltParent, "gap");
            if (!string.IsNullOrEmpty(offset))
            {
                eltGap.SetAttribute("offset", offset);
            }

            eltGap.SetAttribute("duration", string.IsNullOrEmpty(duration) ? "0s" : duration);
            eltGap.SetAttribute("name", string.IsNullOrEmpty(name) ? "Generated media placeholder" : name);
            ApplyFlattenedTrackLane(eltGap, context, trackIndex);
            return eltGap;
        }

        /// <summary>
        /// In VegasMode only an info entry is logged. Other modes count one more generator turned
        /// into a gap and record a lossy conversion, with extra detail text only for ResolveSafe.
        /// Null name or start fall back to localized defaults.
        /// </summary>
        public static void AddGeneratedMediaFallbackDiagnostic(ExportContext context, string eventName, string eventStart, int trackDisplayIndex)
        {
            if (context == null)
            {
                return;
            }

            if (context.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                context.Diagnostics.AddInfo(FcpXmlLocalizedText.Export("Diagnostic_Export_0CD778EA1B8A", new object[] { eventName ?? FcpXmlLocalizedText.Export("GeneratedMedia", Array.Empty<object>()), eventStart ?? FcpXmlLocalizedText.Export("UnknownTime", Array.Empty<object>()), trackDisplayIndex }), null, null, DiagnosticCode.Success);
                return;
            }

            context.LossSummary.GeneratorsBecomingGaps++;
            string detail = context.Mode == FcpXmlCompatibilityMode.ResolveSafe ? FcpXmlLocalizedText.Export("ResolveGeneratedMediaGapDetail", Array.Empty<object>()) : string.Empty;
            context.Diagnostics.AddLossyConversion(FcpXmlLocalizedText.Export("Diagnostic_Export_AA7B613897F6", new object[] { eventName ?? FcpXmlLocalizedText.Export("GeneratedMedia", Array.Empty<object>()), eventStart ?? FcpXmlLocalizedText.Export("UnknownTime", Array.Empty<object>()), trackDisplayIndex, FcpXmlModeSelector.GetLocalizedModeName(context.Mode), detail }), FcpXmlLocalizedText.Export("Diagnostic_Export_A86A77734562", Array.Empty<object>()), FcpXmlLocalizedText.Export("Diagnostic_Export_FC375ECA5297", Array.Empty<object>()), DiagnosticCode.DataLoss);
        }

        /// <summary>
        /// Writes identity keys for every effect on every track as
        /// vegas.track.&lt;t&gt;.effect.&lt;e&gt;.*, using positions in the track list and in the
        /// track's effect chain; OFX effects also get an isOFX flag and their parameters, while
        /// other effects get identity keys only and no isOFX key.
        /// </summary>
        private void ExportTrackEffects()
        {
            XmlElement eltMetadata = (XmlElement)eltSequence.SelectSingleNode("metadata");
            if (eltMetadata == null)
            {
                eltMetadata = XmlHelper.AddChild(eltSequence, "metadata");
            }

            for (int trackIndex = 0; trackIndex < myProject.Tracks.Count; trackIndex++)
            {
                Track track = myProject.Tracks[trackIndex];
                if (track.Effects.Count > 0)
                {
                    for (int effectIndex = 0; effectIndex < track.Effects.Count; effectIndex++)
                    {
                        Effect effect = track.Effects[effectIndex];
                        string keyPrefix = string.Format("vegas.track.{0}.effect.{1}", trackIndex, effectIndex);
                        AddTrackEffectIdentityMetadata(eltMetadata, trackIndex, effectIndex, effect.PlugIn.Name, effect.PlugIn.UniqueID, effect.Bypass);
                        if (effect.IsOFX && effect.OFXEffect != null)
                        {
                            AddMetadataElement(eltMetadata, keyPrefix + ".isOFX", "1");
                            ExportTrackEffectParameters(eltMetadata, keyPrefix, effect.OFXEffect, effect.PlugIn.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same per-parameter handling as the generator version, but a failure is reported through
        /// AddTrackEffectParameterExportDiagnostic with the EffectSkipped code and the loop
        /// continues.
        /// </summary>
        private void ExportTrackEffectParameters(XmlElement eltMetadata, string keyPrefix, OFXEffect ofxEffect, string effectName)
        {
            foreach (OFXParameter parameter in ofxEffect.Parameters)
            {
                try
                {
                    string paramKey = keyPrefix + ".param." + parameter.Name;
                    if (HasKeyframes(parameter))
                    {
                        AddMetadataElement(eltMetadata, paramKey + ".animated", "true");
                        ExportParameterKeyframes(eltMetadata, paramKey, parameter, effectName);
                    }
                    else
                    {
                        AddMetadataElement(eltMetadata, paramKey, GetParameterValue(parameter));
                    }
                }
                catch (Exception ex)
                {
                    AddTrackEffectParameterExportDiagnostic(exportContext != null ? exportContext.Diagnostics : null, effectName, parameter != null ? parameter.Name : "unknown", ex.Message);
                }
            }
        }

        /// <summary>
        /// Example: (1, 0, "bypass") gives "vegas.track.1.effect.0.bypass"; a null or empty suffix
        /// throws.
        /// </summary>
        public static string GetTrackEffectMetadataKey(int trackIndex, int effectIndex, string suffix)
        {
            if (string.IsNullOrEmpty(suffix))
            {
                throw new ArgumentException("Metadata suffix is required.", "suffix");
            }

            return string.Format("vegas.track.{0}.effect.{1}.{2}", trackIndex, effectIndex, suffix);
        }

        /// <summary>
        /// Null name or id become empty values so all three keys are always present; bypass is
        /// written as 1 or 0.
        /// </summary>
        public static void AddTrackEffectIdentityMetadata(XmlElement eltMetadata, int trackIndex, int effectIndex, string pluginName, string uniqueId, bool bypass)
        {
            if (eltMetadata == null)
            {
                throw new ArgumentNullException("eltMetadata");
            }

            AddMetadataElement(eltMetadata, GetTrackEffectMetadataKey(trackIndex, effectIndex, "pluginName"), pluginName ?? string.Empty);
            AddMetadataElement(eltMetadata, GetTrackEffectMetadataKey(trackIndex, effectIndex, "uniqueId"), uniqueId ?? string.Empty);
            AddMetadataElement(eltMetadata, GetTrackEffectMetadataKey(trackIndex, effectIndex, "bypass"), bypass ? "1" : "0");
        }

        /// <summary>
        /// A null collector drops the message; null names and reason are replaced by placeholder
        /// text before formatting.
        /// </summary>
        public static void AddTrackEffectParameterExportDiagnostic(DiagnosticCollector diagnostics, string effectName, string parameterName, string reason)
        {
            if (diagnostics == null)
            {
                return;
            }

            diagnostics.AddWarning(FcpXmlLocalizedText.Export("Diagnostic_Export_0C77D2E99976", new object[] { parameterName ?? "unknown", effectName ?? "unknown effect", reason ?? "unknown reason" }), FcpXmlLocalizedText.Export("Diagnostic_Export_489E25F7FE24", Array.Empty<object>()), FcpXmlLocalizedText.Export("Diagnostic_Export_A8643C4D1D17", Array.Empty<object>()), DiagnosticCode.EffectSkipped);
        }

        /// <summary>
        /// Renders the animation onto a scratch param element that is never attached to the
        /// document, then copies only its keyTimes and keyValues into metadata. If either attribute
        /// is missing nothing is copied and the parameter keeps only its .animated flag. Errors are
        /// caught here, so the callers' own catch blocks do not see them.
        /// </summary>
        private void ExportParameterKeyframes(XmlElement eltMetadata, string paramKey, OFXParameter param, string effectName)
        {
            try
            {
                XmlElement eltParam = eltMetadata.OwnerDocument.CreateElement("param");
                FcpXClipExporter.ExportAnimatedParameter(eltParam, param, exportContext, effectName);
                if (eltParam.HasAttribute("keyTimes") && eltParam.HasAttribute("keyValues"))
                {
                    AddMetadataElement(eltMetadata, paramKey + ".keyTimes", eltParam.GetAttribute("keyTimes"));
                    AddMetadataElement(eltMetadata, paramKey + ".keyValues", eltParam.GetAttribute("keyValues"));
                }
            }
            catch (Exception ex)
            {
                AddTrackEffectParameterExportDiagnostic(exportContext != null ? exportContext.Diagnostics : null, effectName, param != null ? param.Name : "unknown", ex.Message);
            }
        }

        /// <summary>
        /// Delegates to the clip exporter, so track and generator parameters use the same animation
        /// test as clip effects.
        /// </summary>
        private bool HasKeyframes(OFXParameter param)
        {
            return FcpXClipExporter.IsParameterAnimated(param);
        }

        /// <summary>
        /// Same value formatting as clip-level effect parameters.
        /// </summary>
        private string GetParameterValue(OFXParameter param)
        {
            return FcpXClipExporter.OFXValueToString(param);
        }

        /// <summary>
        /// Always appends a new md entry, so the same key can occur more than once; use
        /// SetMetadataElement where a key must be unique.
        /// </summary>
        private static void AddMetadataElement(XmlElement eltMetadata, string key, string value)
        {
            XmlElement eltMd = XmlHelper.AddChild(eltMetadata, "md");
            eltMd.SetAttribute("key", key);
            eltMd.SetAttribute("value", value);
        }

        /// <summary>
        /// Updates the first md with the key or creates one. The key is placed inside a
        /// single-quoted XPath literal, so it must not contain a single quote; the fixed keys
        /// passed here contain none.
        /// </summary>
        private static void SetMetadataElement(XmlElement eltMetadata, string key, string value)
        {
            XmlElement eltMd = (XmlElement)eltMetadata.SelectSingleNode("md[@key='" + key + "']");
            if (eltMd == null)
            {
                eltMd = XmlHelper.AddChild(eltMetadata, "md");
                eltMd.SetAttribute("key", key);
            }

            eltMd.SetAttribute("value", value);
        }

        /// <summary>
        /// Reads format r1 from the resources element on every call, so resources must be built
        /// before any event, transition, fade, or marker is exported.
        /// </summary>
        private string GetProjectFrameDuration()
        {
            return GetProjectFrameDurationFromResources(eltSequence.OwnerDocument.DocumentElement["resources"]);
        }

        /// <summary>
        /// Throws when format r1 is absent; returns the attribute text, which is empty when the
        /// format has no frameDuration attribute.
        /// </summary>
        public static string GetProjectFrameDurationFromResources(XmlElement eltResources)
        {
            XmlElement eltFormat = (XmlElement)eltResources.SelectSingleNode("format[@id = \"r1\"]");
            if (eltFormat == null)
            {
                throw new Exception(FcpXExportRes.ErrorFrameDuration);
            }

            return eltFormat.GetAttribute("frameDuration");
        }

        /// <summary>
        /// Returns the id of the dissolve effect resource. With a registry that id comes from it;
        /// otherwise, or when the registry throws, the static helper works on the resources element
        /// directly. A missing resources element throws before either path.
        /// </summary>
        private string GetCrossDissolveTransitionRef()
        {
            XmlElement eltResources = eltSequence.OwnerDocument.DocumentElement["resources"];
            if (eltResources == null)
            {
                throw new Exception("FCPXML resources section is missing.");
            }

            try
            {
                if (resources != null)
                {
                    return resources.EnsureCrossDissolveEffectResource();
                }

                return FcpXResources.EnsureCrossDissolveEffectResource(eltResources, exportContext != null ? exportContext.Diagnostics : null);
            }
            catch (Exception ex)
            {
                if (exportContext != null)
                {
                    exportContext.Diagnostics.AddWarning(FcpXmlLocalizedText.Export("Diagnostic_Export_BA9606895ECB", new object[] { ex.Message }), FcpXmlLocalizedText.Export("Diagnostic_Export_D94D0F5876BC", Array.Empty<object>()), FcpXmlLocalizedText.Export("Diagnostic_Export_B341DCC02472", Array.Empty<object>()), DiagnosticCode.Success);
                }

                // The retry passes no collector; if it throws as well, the exception leaves this
                // method.
                return FcpXResources.EnsureCrossDissolveEffectResource(eltResources, (DiagnosticCollector)null);
            }
        }

        public static void AddTransitionFallbackDiagnostic(ExportContext exportContext, string transitionName, string offset, bool hasVegasMetadata)
        {
            // Same as the full overload with no clip name, track label or media path in the
            // message.
            AddTransitionFallbackDiagnostic(exportContext, transitionName, offset, hasVegasMetadata, null, null, null);
        }

        /// <summary>
        /// In VegasMode with the original transition kept in metadata, only an info entry is
        /// logged; otherwise TransitionsFallingBackToCrossDissolve is incremented and a lossy
        /// conversion recorded. A null context does nothing; an empty name becomes "custom
        /// transition".
        /// </summary>
        public static void AddTransitionFallbackDiagnostic(ExportContext exportContext, string transitionName, string offset, bool hasVegasMetadata, string clipName, string trackLabel, string mediaPath)
        {
            if (exportContext == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(transitionName))
            {
                transitionName = "custom transition";
            }

            if (exportContext.Mode == FcpXmlCompatibilityMode.VegasMode && hasVegasMetadata)
            {
                exportContext.Diagnostics.AddInfo(FcpXmlLocalizedText.Export("Diagnostic_Export_8C5BBB7A4CE2", new object[] { BuildTransitionFallbackMessage(transitionName, offset, exportContext.Mode, true, clipName, trackLabel, mediaPath) }), null, null, DiagnosticCode.Success);
                return;
            }

            exportContext.LossSummary.TransitionsFallingBackToCrossDissolve++;
            exportContext.Diagnostics.AddLossyConversion(BuildTransitionFallbackMessage(transitionName, offset, exportContext.Mode, false, clipName, trackLabel, mediaPath), FcpXmlLocalizedText.Export("Diagnostic_Export_DC5E471B5373", Array.Empty<object>()), FcpXmlLocalizedText.Export("Diagnostic_Export_69A5F2392E6D", Array.Empty<object>()), DiagnosticCode.DataLoss);
        }

        /// <summary>
        /// Example: name "Iris", offset "48048/24000s", clip "A", track label "track 2", no media
        /// path, not preserved, mode ResolveSafe gives "Transition 'Iris' at 48048/24000s on clip
        /// 'A' in track 2 will become Cross Dissolve in ResolveSafe export." followed by the
        /// sentence about the target application. When preserved, the message stops after the
        /// location parts.
        /// </summary>
        public static string BuildTransitionFallbackMessage(string transitionName, string offset, FcpXmlCompatibilityMode mode, bool preservedInVegasMetadata, string clipName, string trackLabel, string mediaPath)
        {
            string message = "Transition '" + (string.IsNullOrEmpty(transitionName) ? "custom transition" : transitionName) + "' at " + (string.IsNullOrEmpty(offset) ? "unknown offset" : offset);
            if (!string.IsNullOrEmpty(clipName))
            {
                message = message + " on clip '" + clipName + "'";
            }

            if (!string.IsNullOrEmpty(trackLabel))
            {
                message = message + " in " + trackLabel;
            }

            if (!string.IsNullOrEmpty(mediaPath))
            {
                message = message + " (media: " + mediaPath + ")";
            }

            if (preservedInVegasMetadata)
            {
                return message;
            }

            return message + " will become Cross Dissolve in " + mode.ToString() + " export. The custom transition effect will not appear in the target application.";
        }

        /// <summary>
        /// Falls back from the event name, to the take name, to the file name of the take's media,
        /// to a localized text built from the event start; null only for a null event.
        /// </summary>
        private static string GetTrackEventDisplayName(TrackEvent trackEvent)
        {
            if (trackEvent == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(trackEvent.Name))
            {
                return trackEvent.Name;
            }

            if (trackEvent.ActiveTake != null && !string.IsNullOrEmpty(trackEvent.ActiveTake.Name))
            {
                return trackEvent.ActiveTake.Name;
            }

            if (trackEvent.ActiveTake != null && trackEvent.ActiveTake.Media != null && !string.IsNullOrEmpty(trackEvent.ActiveTake.Media.FilePath))
            {
                return Path.GetFileName(trackEvent.ActiveTake.Media.FilePath);
            }

            return FcpXmlLocalizedText.Export("EventAt", new object[] { trackEvent.Start });
        }

        /// <summary>
        /// Example: a track named Music with display index 3 gives "\"Music\" (track 3)"; an
        /// unnamed one gives "track 3".
        /// </summary>
        private static string GetTrackLabel(Track track)
        {
            if (track == null)
            {
                return null;
            }

            if (!string.IsNullOrEmpty(track.Name))
            {
                return "\"" + track.Name + "\" (track " + track.DisplayIndex.ToString() + ")";
            }

            return "track " + track.DisplayIndex.ToString();
        }

        /// <summary>
        /// Null when the event, its active take, or the take's media is missing.
        /// </summary>
        private static string GetTrackEventMediaPath(TrackEvent trackEvent)
        {
            if (trackEvent == null || trackEvent.ActiveTake == null || trackEvent.ActiveTake.Media == null)
            {
                return null;
            }

            return trackEvent.ActiveTake.Media.FilePath;
        }

        /// <summary>
        /// Names the transition from its description, then the plug-in name, then a default,
        /// converts the frame offset to FCPXML time, and marks the transition as preserved whenever
        /// the mode is VegasMode.
        /// </summary>
        private void ReportTransitionFallback(Effect transition, long offset, TrackEvent trackEvent)
        {
            if (transition == null || exportContext == null)
            {
                return;
            }

            string transitionName = transition.Description;
            if (string.IsNullOrEmpty(transitionName) && transition.PlugIn != null)
            {
                transitionName = transition.PlugIn.Name;
            }

            if (string.IsNullOrEmpty(transitionName))
            {
                transitionName = "custom transition";
            }

            AddTransitionFallbackDiagnostic(exportContext, transitionName, GetDuration(offset, GetProjectFrameDuration()), exportContext.Mode == FcpXmlCompatibilityMode.VegasMode, GetTrackEventDisplayName(trackEvent), GetTrackLabel(trackEvent != null ? trackEvent.Track : null), GetTrackEventMediaPath(trackEvent));
        }

        /// <summary>
        /// Always writes a Cross Dissolve element, with offset and duration given in frames and
        /// converted through the project frame duration. Its filter children depend on the element
        /// it precedes. The fallback is then reported, and in VegasMode the transition exporter may
        /// attach the original effect to the same element.
        /// </summary>
        private void ExportTrackEventTransition(XmlElement eltParent, XmlElement eltRefElement, long offset, long duration, Effect transition, TrackEvent trackEvent)
        {
            string transitionName = "Cross Dissolve";
            string transitionRef = GetCrossDissolveTransitionRef();
            XmlElement eltTransition = eltParent.OwnerDocument.CreateElement("transition");
            // Inserting before the incoming clip puts the transition between the outgoing and
            // incoming clips in spine order; with no clip it goes at the end.
            if (eltRefElement != null)
            {
                eltParent.InsertBefore(eltTransition, eltRefElement);
            }
            else
            {
                eltParent.AppendChild(eltTransition);
            }

            eltTransition.SetAttribute("offset", GetDuration(offset, GetProjectFrameDuration()));
            eltTransition.SetAttribute("ref", transitionRef);
            eltTransition.SetAttribute("name", transitionName);
            eltTransition.SetAttribute("duration", GetDuration(duration, GetProjectFrameDuration()));
            // With no reference element the transition counts as video only.
            bool isAudio = eltRefElement != null && eltRefElement.Name == "audio";
            bool isVideo = !isAudio;
            if (eltRefElement != null)
            {
                bool isAssetClip = eltRefElement.Name == "asset-clip";
                // For an asset-clip, srcEnable "audio" means audio; any other value, including a
                // missing attribute, means video.
                isVideo = eltRefElement.Name == "video" || eltRefElement.Name == "clip" || eltRefElement.Name == "ref-clip" || (isAssetClip && eltRefElement.GetAttribute("srcEnable") != "audio");
                isAudio = eltRefElement.Name == "audio" || (isAssetClip && eltRefElement.GetAttribute("srcEnable") == "audio");
            }

            // filter-video is also written when the element is neither video nor audio, e.g. a
            // gap, so every transition has at least one filter.
            if (isVideo || !isAudio)
            {
                XmlElement eltFilterVideo = eltTransition.OwnerDocument.CreateElement("filter-video");
                eltFilterVideo.SetAttribute("ref", transitionRef);
                eltFilterVideo.SetAttribute("name", transitionName);
                eltTransition.AppendChild(eltFilterVideo);
            }

            if (isAudio)
            {
                XmlElement eltFilterAudio = eltTransition.OwnerDocument.CreateElement("filter-audio");
                eltFilterAudio.SetAttribute("ref", transitionRef);
                eltFilterAudio.SetAttribute("name", transitionName);
                eltTransition.AppendChild(eltFilterAudio);
            }

            ReportTransitionFallback(transition, offset, trackEvent);
            if (transitionExporter != null && transition != null)
            {
                transitionExporter.ExportTransitionEffect(eltTransition, transition);
            }
        }

        /// <summary>
        /// Finds or creates the amount param under adjust-blend for video or adjust-volume for any
        /// other media type, and adds a linear fade of the given frame length. A second fade of the
        /// same type on one clip throws. Gain is written when it differs from 1 by more than
        /// 0.0001, and in VegasMode a non-linear curve name as well.
        /// </summary>
        private void ExportTrackEventFade(XmlElement eltParent, string fadeType, long duration, MediaType mediaType, TrackEvent trackEvent = null)
        {
            string adjustName = mediaType == MediaType.Video ? "adjust-blend" : "adjust-volume";
            // The XPath takes the first amount param of the first matching adjust element.
            XmlElement eltParam = (XmlElement)eltParent.SelectSingleNode("./" + adjustName + "/param[@name = \"amount\"]");
            if (eltParam == null)
            {
                XmlElement eltAdjust = eltParent[adjustName];
                if (eltAdjust == null)
                {
                    eltAdjust = eltParent.OwnerDocument.CreateElement(adjustName);
                    // A new adjust element is prepended so it is the clip's first child.
                    eltParent.PrependChild(eltAdjust);
                }

                // An existing first param child is reused and given the amount name below.
                eltParam = eltAdjust["param"];
                if (eltParam == null)
                {
                    eltParam = XmlHelper.AddChild(eltAdjust, "param");
                }

                eltParam.SetAttribute("name", "amount");
            }

            if (eltParam[fadeType] != null)
            {
                throw new Exception("Clip already contains fade.");
            }

            XmlElement eltFade = eltParent.OwnerDocument.CreateElement(fadeType);
            XmlElement eltKeyframeAnimation = eltParam["keyframeAnimation"];
            if (eltKeyframeAnimation != null)
            {
                // The fade is placed ahead of any keyframeAnimation already in the param.
                eltParam.InsertBefore(eltFade, eltKeyframeAnimation);
            }
            else
            {
                eltParam.AppendChild(eltFade);
            }

            eltFade.SetAttribute("type", "linear");
            eltFade.SetAttribute("duration", GetDuration(duration, GetProjectFrameDuration()));
            if (trackEvent != null)
            {
                Fade fade = fadeType == "fadeIn" ? trackEvent.FadeIn : trackEvent.FadeOut;
                if (fade != null && Math.Abs(fade.Gain - 1f) > 0.0001f)
                {
                    eltFade.SetAttribute("gain", fade.Gain.ToString("G6", CultureInfo.InvariantCulture));
                }

                if (exportContext != null && exportContext.Mode == FcpXmlCompatibilityMode.VegasMode && fade != null && fade.Curve != CurveType.Linear)
                {
                    eltFade.SetAttribute("vegasCurve", fade.Curve.ToString());
                }
            }
        }

        /// <summary>
        /// Thin wrapper passing the fadeIn element name.
        /// </summary>
        private void ExportTrackEventFadeIn(XmlElement eltParent, long duration, MediaType mediaType, TrackEvent trackEvent = null)
        {
            ExportTrackEventFade(eltParent, "fadeIn", duration, mediaType, trackEvent);
        }

        /// <summary>
        /// Thin wrapper passing the fadeOut element name.
        /// </summary>
        private void ExportTrackEventFadeOut(XmlElement eltParent, long duration, MediaType mediaType, TrackEvent trackEvent = null)
        {
            ExportTrackEventFade(eltParent, "fadeOut", duration, mediaType, trackEvent);
        }

        /// <summary>
        /// Places the clip from the event's start and length, adjusted for transitions shared with
        /// neighbouring events: the incoming clip begins at the transition midpoint, rounded up.
        /// Example: start 100 with a 25-frame incoming fade gives offset 113 (100 + 12 + 1) and a
        /// length 13 frames shorter. An outgoing transition whose next-event fade is 25 frames
        /// trims 12 more, so the two halves add up to the overlap. ref and name are copied from the
        /// matching resources element; no match throws.
        /// </summary>
        private XmlElement CreateClipElement(XmlElement eltParent, TrackEvent trackEvent)
        {
            // Stays empty for an event at frame 0, so such a clip gets no offset attribute and no
            // leading gap.
            string offset = "";
            bool hasTransitionIn = VegasCommon.TrackEventHasTransition(trackEvent.Index - 1, trackEvent.Track.Events);
            bool hasTransitionOut = VegasCommon.TrackEventHasTransition(trackEvent.Index, trackEvent.Track.Events);
            if (trackEvent.Start.FrameCount > 0L)
            {
                long offsetFrames = trackEvent.Start.FrameCount;
                if (hasTransitionIn)
                {
                    offsetFrames += trackEvent.FadeIn.Length.FrameCount / 2L + trackEvent.FadeIn.Length.FrameCount % 2L;
                }

                offset = GetDuration(offsetFrames, GetProjectFrameDuration());
            }

            // The first event of a track placed in a spine, not inside a video or audio container,
            // gets a gap from 0 to its offset in front of it.
            if (offset != "" && trackEvent.Index == 0 && eltParent.Name != "video" && eltParent.Name != "audio")
            {
                XmlElement eltGap = XmlHelper.AddChild(eltParent, "gap");
                eltGap.SetAttribute("duration", offset);
                ApplyFlattenedTrackLane(eltGap, exportContext, trackEvent.Track.Index);
            }

            XmlElement eltClip;
            string refXPath;
            // Nested projects become ref-clips matched to a media element by the file name without
            // extension; srcEnable is the lowercased media type.
            if (VegasCommon.IsNestedProject(trackEvent.ActiveTake.Media))
            {
                eltClip = XmlHelper.AddChild(eltParent, "ref-clip");
                refXPath = "./media[@name = \"" + Path.GetFileNameWithoutExtension(trackEvent.ActiveTake.MediaPath) + "\"]";
                eltClip.SetAttribute("srcEnable", trackEvent.MediaType.ToString().ToLower());
            }
            else
            {
                bool vegasMode = exportContext != null && exportContext.Mode == FcpXmlCompatibilityMode.VegasMode;
                // VegasMode always writes asset-clip with srcEnable; other modes write a video or
                // audio element.
                eltClip = XmlHelper.AddChild(eltParent, vegasMode ? "asset-clip" : trackEvent.IsVideo() ? "video" : "audio");
                if (vegasMode)
                {
                    eltClip.SetAttribute("srcEnable", trackEvent.IsVideo() ? "video" : "audio");
                }

                Media media = trackEvent.ActiveTake.Media;
                // A subclip resolves to its parent media, so the clip points at the parent's
                // asset.
                if (media.IsSubclip())
                {
                    media = ((Subclip)media).ParentMedia;
                }

                // Generated media in VegasMode is matched by an asset uid derived from the key
                // string, since it has no file to match by path.
                if (media.IsGenerated() && vegasMode)
                {
                    string assetUid = FcpXCommon.GetAssetUid(media.KeyString ?? "");
                    refXPath = "./asset[@uid = \"" + assetUid + "\"]";
                }
                else
                {
                    refXPath = "./asset[media-rep/@src = \"" + FcpXCommon.GetExportPath(media.FilePath) + "\"]";
                }
            }

            if (offset != "")
            {
                eltClip.SetAttribute("offset", offset);
            }

            // The lookup runs under the resources element, so the asset or media must already have
            // been added there.
            XmlElement eltRef = (XmlElement)eltSequence.OwnerDocument.DocumentElement["resources"].SelectSingleNode(refXPath);
            if (eltRef == null)
            {
                throw new Exception("Failed to get ref element for trackevent.");
            }

            eltClip.SetAttribute("ref", eltRef.GetAttribute("id"));
            eltClip.SetAttribute("name", eltRef.GetAttribute("name"));
            long durationFrames = trackEvent.Length.FrameCount;
            if (hasTransitionIn)
            {
                durationFrames -= trackEvent.FadeIn.Length.FrameCount / 2L + trackEvent.FadeIn.Length.FrameCount % 2L;
            }

            if (hasTransitionOut)
            {
                durationFrames -= trackEvent.Track.Events[trackEvent.Index + 1].FadeIn.Length.FrameCount / 2L;
            }

            eltClip.SetAttribute("duration", GetDuration(durationFrames, GetProjectFrameDuration()));
            // The start may be replaced by the first time-map point when speed or reversal
            // applies.
            long startFrames = GetStartAttributeFrameCount(trackEvent);
            eltClip.SetAttribute("start", GetDuration(startFrames, GetProjectFrameDuration()));
            return eltClip;
        }

        /// <summary>
        /// Source start is the take offset, plus the incoming-transition half rounded up as in
        /// CreateClipElement, plus the media's start timecode. When the event has a speed change or
        /// is reversed, that sum is replaced by the time of the first time-map point.
        /// </summary>
        private long GetStartAttributeFrameCount(TrackEvent trackEvent)
        {
            long startFrames = trackEvent.ActiveTake.Offset.FrameCount;
            bool hasTransitionIn = VegasCommon.TrackEventHasTransition(trackEvent.Index - 1, trackEvent.Track.Events);
            if (hasTransitionIn)
            {
                startFrames += trackEvent.FadeIn.Length.FrameCount / 2L + trackEvent.FadeIn.Length.FrameCount % 2L;
            }

            startFrames += VegasCommon.GetStartTimecode(trackEvent.ActiveTake.Media);
            if (VegasCommon.EventHasSpeedChange(trackEvent) || VegasCommon.EventIsReversed(trackEvent))
            {
                startFrames = GetFirstTimePoint(trackEvent).time.FrameCount;
            }

            return startFrames;
        }

        /// <summary>
        /// Falls back from the event name to the take name to a localized default, which is also
        /// used for a null event.
        /// </summary>
        private string GetGeneratedMediaPlaceholderName(TrackEvent trackEvent)
        {
            if (trackEvent == null)
            {
                return FcpXmlLocalizedText.Export("GeneratedMediaPlaceholder", Array.Empty<object>());
            }

            if (!string.IsNullOrEmpty(trackEvent.Name))
            {
                return trackEvent.Name;
            }

            if (trackEvent.ActiveTake != null && !string.IsNullOrEmpty(trackEvent.ActiveTake.Name))
            {
                return trackEvent.ActiveTake.Name;
            }

            return FcpXmlLocalizedText.Export("GeneratedMediaPlaceholder", Array.Empty<object>());
        }

        /// <summary>
        /// Returns false, so normal clip export goes on, unless the event's media is generated and
        /// the context asks to omit generated media. Otherwise it writes a gap at the raw start and
        /// length with no transition adjustment, records the fallback, warns when fades or a
        /// transition are dropped, and returns true so the caller skips the clip.
        /// </summary>
        private bool TryExportGeneratedMediaTimingGap(XmlElement eltSpine, TrackEvent trackEvent)
        {
            if (trackEvent == null || trackEvent.ActiveTake == null || trackEvent.ActiveTake.Media == null || !VegasCommon.IsMediaGenerated(trackEvent.ActiveTake.Media) || !ShouldExportGeneratedMediaAsTimingGap(exportContext))
            {
                return false;
            }

            // An event at frame 0 gets no offset attribute.
            string offset = trackEvent.Start.FrameCount > 0L ? GetDuration(trackEvent.Start.FrameCount, GetProjectFrameDuration()) : string.Empty;
            string duration = GetDuration(trackEvent.Length.FrameCount, GetProjectFrameDuration());
            string name = GetGeneratedMediaPlaceholderName(trackEvent);
            CreateGeneratedMediaTimingGap(eltSpine, offset, duration, name, exportContext, trackEvent.Track.Index);
            AddGeneratedMediaFallbackDiagnostic(exportContext, name, trackEvent.Start.ToString(), trackEvent.Track.DisplayIndex);
            if (trackEvent.FadeIn.Length.FrameCount > 0L || trackEvent.FadeOut.Length.FrameCount > 0L || trackEvent.FadeIn.Transition != null)
            {
                // The context is non-null here because ShouldExportGeneratedMediaAsTimingGap
                // returns true only with a context.
                exportContext.Diagnostics.AddWarning(FcpXmlLocalizedText.Export("Diagnostic_Export_0A8E086CE957", new object[] { name }), FcpXmlLocalizedText.Export("Diagnostic_Export_A86A77734562", Array.Empty<object>()), FcpXmlLocalizedText.Export("Diagnostic_Export_5C14D393B33B", Array.Empty<object>()), DiagnosticCode.SimplificationApplied);
            }

            return true;
        }

        /// <summary>
        /// The connected spine's offset is the parent's start attribute, placing it at the parent's
        /// local start time; a parent without start leaves the offset off.
        /// </summary>
        private XmlElement CreateSpine(XmlElement eltParent, string lane)
        {
            XmlElement eltSpine = XmlHelper.AddChild(eltParent, "spine");
            eltSpine.SetAttribute("lane", lane);
            if (eltParent.HasAttribute("start"))
            {
                eltSpine.SetAttribute("offset", eltParent.Attributes["start"].InnerText);
            }

            return eltSpine;
        }

        /// <summary>
        /// Chooses the spine for an event. Flattened tracks and track 0 use the primary spine.
        /// Other tracks use a connected spine in lane -index under the primary spine's first child,
        /// after the anchor gap there is created or lengthened to reach the event end (start plus
        /// length in frames). An existing spine in that lane is reused, so the events of one track
        /// share one connected spine.
        /// </summary>
        private XmlElement GetSpine(XmlElement eltSequence, TrackEvent trackEvent)
        {
            XmlElement eltSpine = null;
            string lane = GetConnectedLaneForVegasTrackIndex(trackEvent.Track.Index).ToString();
            if (ShouldFlattenTrackToPrimarySpine(exportContext, trackEvent.Track.Index))
            {
                exportContext.Diagnostics?.AddInfo("Flattened track " + trackEvent.Track.DisplayIndex.ToString() + " into the primary spine for ResolveSafe compatibility.", null, null, DiagnosticCode.Success);
                return eltSequence["spine"];
            }

            if (trackEvent.Track.Index == 0)
            {
                eltSpine = eltSequence["spine"];
            }
            else if (eltSequence["spine"].HasChildNodes)
            {
                // When the first child is a clip rather than the anchor gap, it is not resized and
                // the connected spine hangs off that clip.
                EnsureConnectedSpineAnchorGap(eltSequence["spine"], trackEvent.Start.FrameCount + trackEvent.Length.FrameCount, GetProjectFrameDuration());
                eltSpine = (XmlElement)eltSequence["spine"].FirstChild.SelectSingleNode("spine[@lane=\"" + lane + "\"]");
                if (eltSpine == null)
                {
                    eltSpine = CreateSpine((XmlElement)eltSequence["spine"].FirstChild, lane);
                }
            }
            else
            {
                XmlElement eltAnchor = EnsureConnectedSpineAnchorGap(eltSequence["spine"], trackEvent.Start.FrameCount + trackEvent.Length.FrameCount, GetProjectFrameDuration());
                exportContext?.Diagnostics?.AddInfo("Inserted a valid primary-spine gap anchor for connected clip on track " + trackEvent.Track.DisplayIndex.ToString() + ".", null, null, DiagnosticCode.Success);
                eltSpine = CreateSpine(eltAnchor, lane);
            }

            return eltSpine;
        }

        /// <summary>
        /// Events should be exported in index order: leading gaps, transition halves and spine
        /// reuse all depend on the neighbouring events by index. The resources argument, not the
        /// field, is what the clip and track effect exporters receive.
        /// </summary>
        public void ExportTrackEvent(int trackEventIdx, TrackEvents trackEvents, FcpXResources.MediaFormatIdDelegate mediaFormatIdDelegate, FcpXResources resources)
        {
            ExportTrackEventInternal(eltSequence, trackEventIdx, trackEvents, mediaFormatIdDelegate, resources);
        }

        /// <summary>
        /// Per-event path: pick the spine, possibly replace the clip with a timing gap, else create
        /// the clip and set lane, mute and name. Then come the incoming transition or fade-in, the
        /// speed time map, and video properties (pan/crop, composite, compositor, effects,
        /// annotation) or audio ones (channels, gain, effects, role, annotation). The fade-out and
        /// moving metadata to the end follow.
        /// </summary>
        public void ExportTrackEventInternal(XmlElement eltSequence, int trackEventIdx, TrackEvents trackEvents, FcpXResources.MediaFormatIdDelegate mediaFormatIdDelegate, FcpXResources resources)
        {
            TrackEvent trackEvent = trackEvents[trackEventIdx];
            XmlElement eltSpine = GetSpine(eltSequence, trackEvent);
            if (TryExportGeneratedMediaTimingGap(eltSpine, trackEvent))
            {
                return;
            }

            XmlElement eltClip = CreateClipElement(eltSpine, trackEvent);
            ApplyFlattenedTrackLane(eltClip, exportContext, trackEvent.Track.Index);
            // A muted event or a muted track both make the clip inactive.
            if (trackEvent.Mute || trackEvent.Track.Mute)
            {
                eltClip.SetAttribute("active", "0");
            }

            FcpXClipExporter.ExportClipName(eltClip, trackEvent);
            bool hasTransitionIn = VegasCommon.TrackEventHasTransition(trackEventIdx - 1, trackEvents);
            // An incoming transition takes precedence over a plain fade-in; its length is the
            // event's fade-in length and its offset the event start frame.
            if (hasTransitionIn || trackEvents[trackEventIdx].FadeIn.Length.FrameCount > 0L)
            {
                long fadeInLength = trackEvent.FadeIn.Length.FrameCount;
                if (hasTransitionIn)
                {
                    long transitionOffset = trackEvent.Start.FrameCount;
                    ExportTrackEventTransition(eltSpine, eltClip, transitionOffset, fadeInLength, trackEvent.FadeIn.Transition, trackEvent);
                }
                else
                {
                    ExportTrackEventFadeIn(eltClip, fadeInLength, trackEvent.MediaType, trackEvent);
                }

                // Outside VegasMode the transition effect itself is lost, so the user is told; in
                // VegasMode the transition exporter keeps it.
                if (trackEvent.FadeIn.Transition != null)
                {
                    if (exportContext == null || exportContext.Mode != FcpXmlCompatibilityMode.VegasMode)
                    {
                        log.Invoke(string.Format(FcpXExportRes.IgnoreLogEventTransitionEffect, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    }
                }
            }

            ExportEventSpeed(eltClip, trackEvent);
            if (trackEvent.IsVideo())
            {
                VideoEvent videoEvent = (VideoEvent)trackEvent;
                ExportPanCrop(eltClip, videoEvent);
                ExportCompositeMode(eltClip, videoEvent);
                if (compositorExporter != null)
                {
                    compositorExporter.ExportCompositorMetadata(eltClip, videoEvent);
                }

                FcpXClipExporter.ExportClipEffects(eltClip, videoEvent, resources);
                // Passes whether this is the track's first event.
                FcpXClipExporter.ExportTrackEffects(eltClip, trackEvent.Track, trackEvent.Index == 0, resources, log);
                FcpXClipExporter.ExportTrackAnnotation(eltClip, trackEvent);
            }

            // Nested-project audio gets no channel, gain, effect, role or annotation data.
            if (trackEvent.IsAudio() && !VegasCommon.IsNestedProject(trackEvent.ActiveTake.Media))
            {
                AudioEvent audioEvent = (AudioEvent)trackEvent;
                AudioChannelSelection channelSelection = AudioTopology.FromVegas(audioEvent);
                // Source id and channel mapping come from the event's channel selection.
                eltClip.SetAttribute("srcID", channelSelection.SourceId.ToString());
                eltClip.SetAttribute("srcCh", channelSelection.ToSourceChannelAttribute());
                ExportVolumeGain(eltClip, audioEvent);
                FcpXClipExporter.ExportClipEffects(eltClip, audioEvent, resources);
                FcpXClipExporter.ExportTrackEffects(eltClip, trackEvent.Track, trackEvent.Index == 0, resources, log);
                FcpXClipExporter.ExportAudioRole(eltClip, audioEvent);
                FcpXClipExporter.ExportTrackAnnotation(eltClip, trackEvent);
            }

            bool hasTransitionOut = VegasCommon.TrackEventHasTransition(trackEventIdx, trackEvents);
            // A fade-out is written only when no transition follows; otherwise the next event's
            // export writes the shared transition as its incoming one.
            if (!hasTransitionOut && trackEvents[trackEventIdx].FadeOut.Length.FrameCount > 0L)
            {
                long fadeOutLength = trackEvent.FadeOut.Length.FrameCount;
                ExportTrackEventFadeOut(eltClip, fadeOutLength, trackEvent.MediaType, trackEvent);
                if (trackEvent.FadeOut.Transition != null)
                {
                    if (exportContext == null || exportContext.Mode != FcpXmlCompatibilityMode.VegasMode)
                    {
                        log.Invoke(string.Format(FcpXExportRes.IgnoreLogEventTransitionEffect, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    }
                }
            }

            // Re-appending moves existing metadata after everything added above, such as the time
            // map, adjust elements and effects.
            if (eltClip["metadata"] != null)
            {
                eltClip.AppendChild(eltClip["metadata"]);
            }
        }

        /// <summary>
        /// Extends the time map linearly from the previous point: value = prev.value + (time −
        /// prev.time) × prev.rate, in milliseconds, snapped to project timecode. Example: prev at 0
        /// ms with value 1000 ms and rate 2, new time 500 ms gives 2000 ms. The given rate is
        /// stored for the next segment and does not affect this value.
        /// </summary>
        private TimePt GetTimePoint(TrackEvent trackEvent, TimePt prevTimePt, double timeMilliSec, double playbackRate)
        {
            Timecode time = ProjectTimecode.FromMilliseconds(myProject, timeMilliSec);
            double valueMilliSec = (time.ToMilliseconds() - prevTimePt.time.ToMilliseconds()) * prevTimePt.playbackRate + prevTimePt.value.ToMilliseconds();
            Timecode value = ProjectTimecode.FromMilliseconds(myProject, valueMilliSec);
            CheckTimeptValue(valueMilliSec, trackEvent);
            return new TimePt(time, value, playbackRate);
        }

        /// <summary>
        /// Rounds media start, media end (start plus media length) and the value to whole
        /// milliseconds, and when the value falls outside that range logs a warning once per event,
        /// tracked through loopedEvents.
        /// </summary>
        private void CheckTimeptValue(double valueMilliSec, TrackEvent trackEvent)
        {
            double mediaStart = double.Parse(ProjectTimecode.FromFrames(myProject, VegasCommon.GetStartTimecode(trackEvent.ActiveTake.Media)).ToMilliseconds().ToString("0"));
            double mediaEnd = double.Parse((mediaStart + trackEvent.ActiveTake.Media.Length.ToMilliseconds()).ToString("0"));
            valueMilliSec = double.Parse(valueMilliSec.ToString("0"));
            if (valueMilliSec < mediaStart || valueMilliSec > mediaEnd)
            {
                if (!loopedEvents.Contains(trackEvent))
                {
                    log.Invoke(string.Format(FcpXExportRes.WarningLogEventSpeedChange, trackEvent.Start, trackEvent.Track.DisplayIndex));
                    loopedEvents.Add(trackEvent);
                }
            }
        }

        /// <summary>
        /// First time-map point. The rate starts from the event's playback rate, is negated for
        /// reversed events, and for video is scaled by the velocity envelope's value at time 0. The
        /// time is media start plus take offset, divided by the absolute rate. The value counts
        /// forward from media start, or backward from media end in the cases tested below.
        /// </summary>
        private TimePt GetFirstTimePoint(TrackEvent trackEvent)
        {
            long mediaStart = VegasCommon.GetStartTimecode(trackEvent.ActiveTake.Media);
            long mediaEnd = mediaStart + trackEvent.ActiveTake.Media.Length.FrameCount;
            bool reversed = VegasCommon.EventIsReversed(trackEvent);
            double playbackRate = trackEvent.PlaybackRate;
            if (reversed)
            {
                playbackRate = -playbackRate;
            }

            if (trackEvent.IsVideo())
            {
                Envelope velocityEnvelope = ((VideoEvent)trackEvent).Envelopes.FindByType(EnvelopeType.Velocity);
                if (velocityEnvelope != null)
                {
                    playbackRate *= velocityEnvelope.ValueAt(ProjectTimecode.FromFrames(myProject, 0L));
                }
            }

            long timeFrames = mediaStart + trackEvent.ActiveTake.Offset.FrameCount;
            Timecode time = ProjectTimecode.FromFrames(myProject, timeFrames);
            // A zero rate leaves the time unscaled, avoiding a division by zero.
            if (playbackRate != 0d)
            {
                time = ProjectTimecode.FromMilliseconds(myProject, time.ToMilliseconds() / Math.Abs(playbackRate));
            }

            long baseFrames = mediaStart;
            long takeOffset = trackEvent.ActiveTake.Offset.FrameCount;
            // With && binding tighter than ||, the end is used for: offset 0 with negative rate,
            // zero rate when reversed, or a positive offset when reversed. Example: reversed,
            // offset 10, media 0 to 100 frames gives base 100 and value 90.
            if (takeOffset == 0L && playbackRate < 0d || (playbackRate == 0d && reversed || takeOffset > 0L && reversed))
            {
                baseFrames = mediaEnd;
            }

            if (baseFrames == mediaEnd)
            {
                takeOffset = -takeOffset;
            }

            Timecode value = ProjectTimecode.FromFrames(myProject, baseFrames + takeOffset);
            CheckTimeptValue(value.ToMilliseconds(), trackEvent);
            return new TimePt(time, value, playbackRate);
        }

        /// <summary>
        /// Writes the number over 10000000 seconds, e.g. 5000000 gives "5000000/10000000s".
        /// </summary>
        private string GetPreciseDuration(long nanos)
        {
            return nanos.ToString() + "/10000000s";
        }

        /// <summary>
        /// Only events with a speed change or reversal get a timeMap. Without a velocity envelope
        /// it has two points: the first and one an event length later at the plain playback rate.
        /// With an envelope, each point after frame 0 and within the event adds a point at value ×
        /// signed rate, and a final point at the event end is added unless a point lies exactly
        /// there. Every point is written with linear interpolation.
        /// </summary>
        private void ExportEventSpeed(XmlElement eltClipElement, TrackEvent trackEvent)
        {
            bool reversed = VegasCommon.EventIsReversed(trackEvent);
            if (!VegasCommon.EventHasSpeedChange(trackEvent) && !reversed)
            {
                return;
            }

            Envelope velocityEnvelope = null;
            if (trackEvent.IsVideo())
            {
                velocityEnvelope = ((VideoEvent)trackEvent).Envelopes.FindByType(EnvelopeType.Velocity);
            }

            XmlElement eltTimeMap = XmlHelper.AddChild(eltClipElement, "timeMap");
            List<TimePt> timePoints = new List<TimePt>();
            TimePt firstTimePt = GetFirstTimePoint(trackEvent);
            timePoints.Add(firstTimePt);
            if (velocityEnvelope == null)
            {
                TimePt lastTimePt = GetTimePoint(trackEvent, firstTimePt, firstTimePt.time.ToMilliseconds() + trackEvent.Length.ToMilliseconds(), trackEvent.PlaybackRate);
                timePoints.Add(lastTimePt);
            }
            else
            {
                double playbackRate = trackEvent.PlaybackRate;
                if (reversed)
                {
                    playbackRate = -playbackRate;
                }

                TimePt prevTimePt = firstTimePt;
                foreach (EnvelopePoint point in velocityEnvelope.Points)
                {
                    // The frame-0 point is skipped because GetFirstTimePoint already covers the
                    // start.
                    if (point.X.FrameCount != 0L)
                    {
                        // Curve shapes are logged as ignored because every segment is written as
                        // linear.
                        if (point.Curve != CurveType.None)
                        {
                            log.Invoke(string.Format(FcpXExportRes.IgnoreLogEventPointCurve, trackEvent.Start + point.X, trackEvent.Track.DisplayIndex));
                        }

                        // Stops at the first point beyond the event end; later points are not
                        // examined.
                        if (point.X.FrameCount > trackEvent.Length.FrameCount)
                        {
                            break;
                        }

                        TimePt timePt = GetTimePoint(trackEvent, prevTimePt, firstTimePt.time.ToMilliseconds() + point.X.ToMilliseconds(), point.Y * playbackRate);
                        timePoints.Add(timePt);
                        prevTimePt = timePt;
                    }
                }

                // SingleOrDefault throws when more than one point sits exactly on the end frame.
                EnvelopePoint endPoint = velocityEnvelope.Points.SingleOrDefault(point => point.X.FrameCount == trackEvent.Length.FrameCount);
                if (endPoint == null)
                {
                    double endRate = velocityEnvelope.ValueAt(trackEvent.Length) * playbackRate;
                    TimePt endTimePt = GetTimePoint(trackEvent, prevTimePt, firstTimePt.time.ToMilliseconds() + trackEvent.Length.ToMilliseconds(), endRate);
                    timePoints.Add(endTimePt);
                }
            }

            foreach (TimePt timePt in timePoints)
            {
                XmlElement eltTimePt = XmlHelper.AddChild(eltTimeMap, "timept");
                eltTimePt.SetAttribute("time", GetPreciseDuration(timePt.time.Nanos));
                eltTimePt.SetAttribute("value", GetPreciseDuration(timePt.value.Nanos));
                eltTimePt.SetAttribute("interp", "linear");
            }
        }

        /// <summary>
        /// In VegasMode the native pan/crop state is first saved to metadata; then
        /// FcpXmlSpatialInterop tries to express the motion as FCPXML transforms. When that fails
        /// and a pan/crop export type is set, other modes count a loss and log a lossy conversion
        /// and the detail text; VegasMode relies on the saved metadata.
        /// </summary>
        private void ExportPanCrop(XmlElement eltClipElement, VideoEvent trackEvent)
        {
            if (exportContext != null && exportContext.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                ExportPanCropVegasModeMetadata(eltSequence, eltClipElement, trackEvent, exportContext);
            }

            string detail;
            bool exported = FcpXmlSpatialInterop.Export(eltClipElement, trackEvent, myProject, nanos => FcpXCommon.GetPreciseDuration(nanos), out detail);
            if (!exported && VegasCommon.GetPanCropExportType(trackEvent) != PanCropExport.ExportNotSet && exportContext != null && exportContext.Mode != FcpXmlCompatibilityMode.VegasMode)
            {
                exportContext.LossSummary.PanCropTransformsNotExported++;
                exportContext.Diagnostics.AddLossyConversion(FcpXmlLocalizedText.Export("Diagnostic_Export_E3296DC341F3", new object[] { string.IsNullOrEmpty(trackEvent.Name) ? trackEvent.Start.ToString() : trackEvent.Name, FcpXmlModeSelector.GetLocalizedModeName(exportContext.Mode) }), FcpXmlLocalizedText.Export("Diagnostic_Export_4AC3104AB587", Array.Empty<object>()), FcpXmlLocalizedText.Export("Diagnostic_Export_A1AFCDBEC8C5", Array.Empty<object>()), DiagnosticCode.DataLoss);
                exportContext.Diagnostics.AddWarning("Pan/Crop conversion detail: " + detail, null, null, DiagnosticCode.Success);
            }
        }

        /// <summary>
        /// Only for VegasMode and events with at least one motion keyframe. The clip gets a single
        /// vegas.pancrop.ref naming a prefix built from track and event index, e.g.
        /// vegas.pancrop.t1e4. The data goes into sequence metadata under that prefix: base64
        /// native state, scale-to-fill, aspect flag, keyframe count, and per keyframe its time,
        /// four corners, rotation, centre, type and smoothness.
        /// </summary>
        public static void ExportPanCropVegasModeMetadata(XmlElement sequence, XmlElement clip, VideoEvent trackEvent, ExportContext exportContext)
        {
            if (exportContext == null || exportContext.Mode != FcpXmlCompatibilityMode.VegasMode)
            {
                return;
            }

            if (trackEvent == null || trackEvent.VideoMotion == null)
            {
                return;
            }

            if (trackEvent.VideoMotion.Keyframes.Count == 0)
            {
                return;
            }

            // Uses the sequence's first metadata child or creates one; in VegasMode
            // ExportMainSequenceFormat has normally made it already.
            XmlElement eltSequenceMetadata = sequence["metadata"] ?? XmlHelper.AddChild(sequence, "metadata");
            string keyPrefix = string.Format("vegas.pancrop.t{0}e{1}", trackEvent.Track.Index, trackEvent.Index);
            XmlElement eltClipMetadata = clip["metadata"] ?? XmlHelper.AddChild(clip, "metadata");
            AddMetadataElement(eltClipMetadata, "vegas.pancrop.ref", keyPrefix);
            byte[] nativeState = trackEvent.VideoMotion.GetNativeState();
            // Native state larger than 16 MiB (16 × 1024 × 1024 bytes) stops the export before
            // anything is written under the prefix.
            if (nativeState.Length > 16777216)
            {
                throw new InvalidOperationException("Pan/Crop state exceeds the metadata size limit.");
            }

            AddMetadataElement(eltSequenceMetadata, keyPrefix + ".nativeStateFormat", "vegas-pancrop-v1");
            AddMetadataElement(eltSequenceMetadata, keyPrefix + ".nativeState", Convert.ToBase64String(nativeState));
            AddMetadataElement(eltSequenceMetadata, keyPrefix + ".scaleToFill", trackEvent.VideoMotion.ScaleToFill ? "1" : "0");
            AddMetadataElement(eltSequenceMetadata, keyPrefix + ".maintainAspect", trackEvent.MaintainAspectRatio ? "1" : "0");
            AddMetadataElement(eltSequenceMetadata, keyPrefix + ".keyframeCount", trackEvent.VideoMotion.Keyframes.Count.ToString());
            for (int keyframeIndex = 0; keyframeIndex < trackEvent.VideoMotion.Keyframes.Count; keyframeIndex++)
            {
                VideoMotionKeyframe keyframe = trackEvent.VideoMotion.Keyframes[keyframeIndex];
                string keyframeKey = string.Format("{0}.kf{1}", keyPrefix, keyframeIndex);
                AddMetadataElement(eltSequenceMetadata, keyframeKey + ".time", FcpXCommon.GetPreciseDuration(keyframe.Position.Nanos));
                AddMetadataElement(eltSequenceMetadata, keyframeKey + ".tl", FormatVertex(keyframe.TopLeft));
                AddMetadataElement(eltSequenceMetadata, keyframeKey + ".tr", FormatVertex(keyframe.TopRight));
                AddMetadataElement(eltSequenceMetadata, keyframeKey + ".br", FormatVertex(keyframe.BottomRight));
                AddMetadataElement(eltSequenceMetadata, keyframeKey + ".bl", FormatVertex(keyframe.BottomLeft));
                AddMetadataElement(eltSequenceMetadata, keyframeKey + ".rotation", keyframe.Rotation.ToString("R", CultureInfo.InvariantCulture));
                AddMetadataElement(eltSequenceMetadata, keyframeKey + ".center", FormatVertex(keyframe.Center));
                AddMetadataElement(eltSequenceMetadata, keyframeKey + ".type", keyframe.Type.ToString());
                AddMetadataElement(eltSequenceMetadata, keyframeKey + ".smoothness", keyframe.Smoothness.ToString("R", CultureInfo.InvariantCulture));
            }

            exportContext.Diagnostics.AddInfo(FcpXmlLocalizedText.Export("Diagnostic_Export_9F245F5E5FE0", new object[] { trackEvent.Start, trackEvent.Track.DisplayIndex, trackEvent.VideoMotion.Keyframes.Count }), null, null, DiagnosticCode.Success);
        }

        /// <summary>
        /// X and Y separated by a space at nine significant digits, enough to round-trip a float,
        /// e.g. "0.5 -0.25".
        /// </summary>
        private static string FormatVertex(VideoMotionVertex vertex)
        {
            return vertex.X.ToString("G9", CultureInfo.InvariantCulture) + " " + vertex.Y.ToString("G9", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A zero-length marker placed by AddMarkerElement; an empty label becomes "Marker".
        /// Nothing happens when the sequence has no spine.
        /// </summary>
        public void ExportMarker(Marker marker)
        {
            XmlElement eltSpine = eltSequence["spine"];
            if (eltSpine == null)
            {
                return;
            }

            XmlElement eltMarker = AddMarkerElement(eltSpine, "marker", marker.Position);
            eltMarker.SetAttribute("duration", "0s");
            eltMarker.SetAttribute("value", marker.Label.Length > 0 ? marker.Label : "Marker");
        }

        /// <summary>
        /// A chapter marker lasting the region's length with a poster offset of 0s; an empty label
        /// becomes "Region".
        /// </summary>
        public void ExportRegion(Region region)
        {
            XmlElement eltSpine = eltSequence["spine"];
            if (eltSpine == null)
            {
                return;
            }

            XmlElement eltChapter = AddMarkerElement(eltSpine, "chapter-marker", region.Position);
            eltChapter.SetAttribute("duration", GetPreciseDuration(region.Length.Nanos));
            eltChapter.SetAttribute("value", region.Label.Length > 0 ? region.Label : "Region");
            eltChapter.SetAttribute("posterOffset", "0s");
        }

        // A spine holds only story elements: a marker goes into the primary-spine clip or gap that begins last at or
        // before it (into an anchor gap when the spine is empty), ahead of its filters and metadata, its start in that
        // element's own time.
        private XmlElement AddMarkerElement(XmlElement eltSpine, string name, Timecode position)
        {
            XmlElement eltParent = null;
            long parentOffset = 0;
            long start = position.Nanos;
            // Transitions are excluded; among elements with equal offsets the later one in
            // document order wins because of >=, and negative parse results are clamped to 0.
            foreach (XmlElement elt in eltSpine.SelectNodes("*[not(self::transition)]"))
            {
                long offset = Math.Max(0, FcpXCommon.ParsePreciseDurationNanos(elt.GetAttribute("offset")));
                if (offset <= position.Nanos && (eltParent == null || offset >= parentOffset))
                {
                    eltParent = elt;
                    parentOffset = offset;
                    // Start in the parent's own time. Example: marker at 30000000, parent offset
                    // 10000000, parent start 5000000 give 25000000, written as
                    // "25000000/10000000s".
                    start = position.Nanos - offset + Math.Max(0, FcpXCommon.ParsePreciseDurationNanos(elt.GetAttribute("start")));
                }
            }

            // The anchor gap is made one frame longer than the marker position so the marker falls
            // inside it.
            eltParent = eltParent ?? EnsureConnectedSpineAnchorGap(eltSpine, position.FrameCount + 1, GetProjectFrameDuration());
            XmlElement eltMarker = eltSpine.OwnerDocument.CreateElement(name);
            eltMarker.SetAttribute("start", GetPreciseDuration(start));
            // A null reference node from SelectSingleNode makes InsertBefore append the marker at
            // the end.
            return (XmlElement)eltParent.InsertBefore(eltMarker, eltParent.SelectSingleNode("filter-video|filter-audio|metadata"));
        }

        /// <summary>
        /// The track's composite setting is written only on the first event of a video track other
        /// than track 0. An envelope with points becomes amount keyframes; otherwise a level not
        /// within 0.001 of 1 becomes an opacity percentage.
        /// </summary>
        private void ExportCompositeMode(XmlElement eltClipElement, VideoEvent videoEvent)
        {
            if (videoEvent.Track.Index == 0)
            {
                return;
            }

            bool isFirstEvent = videoEvent.Index == 0;
            if (!isFirstEvent)
            {
                return;
            }

            Envelope compositeEnvelope = videoEvent.Track.Envelopes.FindByType(EnvelopeType.Composite);
            if (compositeEnvelope != null && compositeEnvelope.Points.Count > 0)
            {
                ExportCompositeEnvelopeKeyframes(eltClipElement, videoEvent, compositeEnvelope);
                return;
            }

            float compositeLevel = ((VideoTrack)videoEvent.Track).CompositeLevel;
            if (Math.Abs(compositeLevel - 1f) < 0.001f)
            {
                return;
            }

            XmlElement eltBlend = eltClipElement["adjust-blend"];
            if (eltBlend == null)
            {
                eltBlend = XmlHelper.AddChild(eltClipElement, "adjust-blend");
            }

            // Two decimals at most, e.g. 0.75 gives "75" and 0.3333 gives "33.33".
            eltBlend.SetAttribute("opacity", (compositeLevel * 100f).ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Keyframes come from EnvelopeExporter, converted from track to clip time; an empty list
        /// writes nothing. Their when values are frame counts, turned into FCPXML time with the
        /// project frame duration, and all are linear.
        /// </summary>
        private void ExportCompositeEnvelopeKeyframes(XmlElement eltClipElement, VideoEvent videoEvent, Envelope envelope)
        {
            List<Keyframe> keyframes = EnvelopeExporter.TrackToClipBasedExport(videoEvent, EnvelopeType.Composite);
            if (keyframes.Count == 0)
            {
                return;
            }

            XmlElement eltBlend = eltClipElement["adjust-blend"];
            if (eltBlend == null)
            {
                eltBlend = XmlHelper.AddChild(eltClipElement, "adjust-blend");
            }

            XmlElement eltParam = (XmlElement)eltBlend.SelectSingleNode("param[@name = \"amount\"]");
            if (eltParam == null)
            {
                eltParam = XmlHelper.AddChild(eltBlend, "param");
            }

            eltParam.SetAttribute("name", "amount");
            string frameDuration = GetProjectFrameDuration();
            foreach (Keyframe keyframe in keyframes)
            {
                XmlElement eltKeyframe = XmlHelper.AddChild(eltParam, "keyframe");
                eltKeyframe.SetAttribute("time", GetDuration(keyframe.when, frameDuration));
                eltKeyframe.SetAttribute("value", keyframe.value.ToString("G6", CultureInfo.InvariantCulture));
                eltKeyframe.SetAttribute("interp", "linear");
            }

            exportContext?.Diagnostics.AddInfo(FcpXmlLocalizedText.Export("Diagnostic_Export_8E0CEAADF7B9", new object[] { keyframes.Count, videoEvent.Track.DisplayIndex }), null, null, DiagnosticCode.Success);
        }

        /// <summary>
        /// Volume and gain curve output is built from the audio event by AudioGainCurve.
        /// </summary>
        private void ExportVolumeGain(XmlElement eltClipElement, AudioEvent audioEvent)
        {
            AudioGainCurve.FromVegas(audioEvent).WriteFcpxml(eltClipElement);
        }

        /// <summary>
        /// One time-map point: time and value become the timept attributes, and playbackRate is the
        /// rate of the segment starting here, which GetTimePoint reads when computing the next
        /// point.
        /// </summary>
        private class TimePt
        {
            public Timecode time;
            public Timecode value;
            public double playbackRate;

            public TimePt(Timecode time, Timecode value, double playbackRate)
            {
                this.time = time;
                this.value = value;
                this.playbackRate = playbackRate;
            }
        }
    }
}
