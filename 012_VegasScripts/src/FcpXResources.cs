using VegasScripts;
using CalsaVel.Vegas;
using System;
using System.Xml;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using VegasScripts.FcpX;

namespace VegasScripts
{
    public class FcpXResources
        {
        //Generally speaking, we are trying to 
        //export the following tags:
        // format
        // asset
        // media
        // effect
        private readonly XmlElement eltResources;
        private readonly LogCallback log;

        private readonly Action createUndoBlock;
        private readonly Action disposeUndoBlock;
 
        private readonly Vegas myVegas;
        private readonly Project myProject;
        private VegasScripts.FcpX.ExportContext exportContext;

		private readonly string outputDir; // Including trailing slash.

        // Need to ensure pick a unique resource id for projectFormat. We know ids have
        // "r" prepended to a sequentially increasing id. Reserve the id we used for
        // project format.
        public const string projectFormatId = "r1";
		public const string projectRefId = "r2";
        private uint _idInternal = (uint.Parse(projectRefId.Substring(1))) + 1;
        private readonly System.Collections.Generic.Dictionary<string, Media> _pendingGeneratorMetadata = new System.Collections.Generic.Dictionary<string, Media>(StringComparer.Ordinal);


        public FcpXResources(XmlElement eltRoot, LogCallback log, Vegas vegas, Project project, Action createUndoBlock, Action disposeUndoBlock, string outputFile)
        {
            this.eltResources = XmlHelper.AddChild(eltRoot, "resources");
            this.log = log;

            this.myVegas = vegas;
            this.myProject = project;
			
            this.createUndoBlock = createUndoBlock;
            this.disposeUndoBlock = disposeUndoBlock;
            outputDir = Path.GetDirectoryName(outputFile) + "\\";
        }    

		public void SetExportContext(VegasScripts.FcpX.ExportContext context)
		{
			exportContext = context;
		}

		public VegasScripts.FcpX.ExportContext GetExportContext()
		{
			return exportContext;
		}
			

        string currResourceId
        {
            get
            {
                return "r" + (_idInternal++);
            }
        }

        private Hashtable exportedMediaIds = new Hashtable(); // Maintaining a list pointers to each media we've export a format for to ensure uniqueness.
        
 
        void ExportFieldOrder(XmlElement elt, VideoFieldOrder order)
        {
            switch (order)
            {
                case VideoFieldOrder.UpperFieldFirst:
                    {
                        elt.SetAttribute("fieldOrder", "upper first");
                        break;
                    }
                case VideoFieldOrder.LowerFieldFirst:
                    {
                        elt.SetAttribute("fieldOrder", "lower first");
                        break;
                    }
            }
        }

        // Formats are like "properties" that get stapled to things. 
        void ExportFormat(string id, double frameRate, VideoFieldOrder fieldOrder, string width, string height, string formatString, double pixelAspectRatio)
        {
            XmlElement eltFormat = XmlHelper.AddChild(eltResources, "format");
            eltFormat.SetAttribute("id", id);

            if (formatString != null)
            {
                eltFormat.SetAttribute("name", formatString);
            }

            string frameDuration = FcpXCommon.GetFrameDuration(frameRate, fieldOrder);


            // If it is null we have an undefined format. 
            if (frameDuration == null)
            {
                throw new Exception(ProjectInterchange.Resources.FcpXExport.FcpXExportRes.ErrorInvalidFrameRate);
            }


            eltFormat.SetAttribute("frameDuration", frameDuration);
            ExportFieldOrder(eltFormat, fieldOrder);

            eltFormat.SetAttribute("width", width);
            eltFormat.SetAttribute("height", height);
            
            int numerator, denominator;
            FcpXCommon.GetPixelAspectRatioParts( pixelAspectRatio, out numerator, out denominator);
            if (numerator != denominator)
            {
                eltFormat.SetAttribute("paspH", numerator.ToString(System.Globalization.CultureInfo.InvariantCulture));
                eltFormat.SetAttribute("paspV", denominator.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Export Vegas project metadata to project eltMetadata
        /// </summary>
        public void PopulateVegasModeProjectMetadata(
            System.Xml.XmlElement eltMetadata)
        {
            if (eltMetadata == null)
            {
                throw new System.ArgumentNullException("eltMetadata");
            }

            // video metadata
            AddMetadataElement(
                eltMetadata,
                VegasVideoProjectMetadataKeys[0],
                myProject.Video.PixelAspectRatio.ToString(System.Globalization.CultureInfo.InvariantCulture));

            AddMetadataElement(
                eltMetadata,
                VegasVideoProjectMetadataKeys[1],
                ((int)myProject.Video.OutputRotation).ToString());

            AddMetadataElement(
                eltMetadata,
                VegasVideoProjectMetadataKeys[2],
                ((int)myProject.Video.RenderQuality).ToString());

            AddMetadataElement(
                eltMetadata,
                VegasVideoProjectMetadataKeys[3],
                ((int)myProject.Video.MotionBlurType).ToString());

            AddMetadataElement(
                eltMetadata,
                VegasVideoProjectMetadataKeys[4],
                ((int)myProject.Video.DeinterlaceMethod).ToString());

            // audio metadata
            AddMetadataElement(
                eltMetadata,
                VegasAudioProjectMetadataKeys[0],
                myProject.Audio.BitDepth.ToString());

            AddMetadataElement(
                eltMetadata,
                VegasAudioProjectMetadataKeys[1],
                ((int)myProject.Audio.ResampleQuality).ToString());

            // ruler metadata
            AddMetadataElement(
                eltMetadata,
                VegasRulerProjectMetadataKeys[0],
                myProject.Ruler.BeatsPerMinute.ToString(System.Globalization.CultureInfo.InvariantCulture));

            AddMetadataElement(
                eltMetadata,
                VegasRulerProjectMetadataKeys[1],
                myProject.Ruler.BeatsPerMeasure.ToString());
        }

        public static readonly string[] VegasVideoProjectMetadataKeys =
        {
            // video metadata
            "vegas.video.pixelAspectRatio",
            "vegas.video.outputRotation",
            "vegas.video.renderQuality",
            "vegas.video.motionBlurType",
            "vegas.video.deinterlaceMethod"
        };

        public static readonly string[] VegasAudioProjectMetadataKeys =
        {
            // audio metadata
            "vegas.audio.bitDepth",
           "vegas.audio.resampleQuality"
        };

        public static readonly string[] VegasRulerProjectMetadataKeys =
        {
            // ruler metadata
            "vegas.ruler.beatsPerMinute",
            "vegas.ruler.beatsPerMeasure"
        };

        /// <summary>
        /// VEGAS-specific metadata keys that benefit from metadata view
        /// </summary>
        /// <returns>A key array</returns>
        public static string[] GetVegasProjectMetadataKeys()
        {
            return
                VegasVideoProjectMetadataKeys
                .Concat(VegasAudioProjectMetadataKeys)
                .Concat(VegasRulerProjectMetadataKeys)
                .ToArray();
        }

        /// <summary>
        /// Add a metadata element
        /// </summary>
        private void AddMetadataElement(
            XmlElement eltMetadata,
            string key,
            string value)
        {
            XmlHelper.AddMetadataElement(eltMetadata, key, value);
        }

        public void ExportProjectFormat()
        {
            // Need to form a format string so that it can match up with what Final Cut generates.
            // Often if the format string doesn't match, FCP will claim to be unable to find media.
            //
            // To do this we take a format from the default format list which matches
            // that passed, and if one exists use its preset's name to fill the format string.
            String formatString = FcpXCommon.GetFormatString(myProject.Video.Width, myProject.Video.Height, myProject.Video.FrameRate,
                                                             myProject.Video.FieldOrder, myProject.Video.PixelAspectRatio);

            if (formatString == FcpXCommon.UndefinedFormat)
            {
                log(ProjectInterchange.Resources.FcpXExport.FcpXExportRes.WarningLogUndefinedFormat);
            }

            // Export project format
            ExportFormat(projectFormatId, myProject.Video.FrameRate, myProject.Video.FieldOrder, myProject.Video.Width.ToString(), myProject.Video.Height.ToString(), formatString, myProject.Video.PixelAspectRatio);
        }

        // Media has already been exported if an
        // asset that references it exists.
        bool IsMediaExported(Media media)
        {
            bool result = false;

            // Get relative path for saving.
            // Build up an xpath serach string
            string searchStr;
            
            if (VegasCommon.IsNestedProject(media))
            {
                // Nested projects are exported as <media> elements
                searchStr = "./media[@name = \"" + Path.GetFileNameWithoutExtension(media.FilePath) + "\"]";
            }
            else if (media.IsGenerated()
                && exportContext != null
                && exportContext.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                if (media.KeyString == null)
                {
                    return _pendingGeneratorMetadata.ContainsValue(media);
                }
                string assetUid = FcpXCommon.GetAssetUid(media.KeyString);
                searchStr = "./asset[@uid = \"" + assetUid + "\"]";
            }
            else
            {
                // Regular media are exported as <asset> elements
                searchStr = "./asset[media-rep/@src = \"" + FcpXCommon.GetExportPath(media.FilePath) + "\"]";
            }

            // This can fail if the file path is too long.
            XmlElement eltAssetForMedia = (XmlElement)eltResources.SelectSingleNode(searchStr);

            // Have we already exported a corresponding media?
            if (null != eltAssetForMedia)
            {
                result = true;
            }
            return result;
        }

        // Exports a corresponding asset resource for the given media.
        void ExportAsset(Media media)
        {
            if (media.IsGenerated()
                && exportContext != null
                && exportContext.Mode == FcpXmlCompatibilityMode.VegasMode)
            {
                ExportGeneratedMediaAsset(media);
                return;
            }

            XmlElement eltAsset = XmlHelper.AddChild(eltResources, "asset");

            // Get relative path for saving.

            string assetID = currResourceId;
            string relPath = FcpXCommon.GetExportPath(media.FilePath);
            // FCP has no concept of subclips or media types so just use the name of the file.
            string name = Path.GetFileNameWithoutExtension(media.FilePath);

            eltAsset.SetAttribute("id", assetID);
            eltAsset.SetAttribute("name", name);
            eltAsset.SetAttribute("uid", FcpXCommon.GetAssetUid(media.FilePath));
            
            eltAsset.SetAttribute("start", FcpXSequence.GetDuration(VegasCommon.GetStartTimecode(media), FcpXSequence.GetProjectFrameDurationFromResources(eltResources)));
            eltAsset.SetAttribute("duration", FcpXCommon.GetPreciseDuration(media.Length.Nanos));

            string path = media.IsSubclip() ? ((Subclip)(media)).ParentMedia.FilePath : media.FilePath;

            if (Path.GetFileName(path).Contains(" "))
            {
                log(string.Format(ProjectInterchange.Resources.FcpXExport.FcpXExportRes.WarningLogMediaNameContainsSpaces, path));
            }
            
            // Video flags
            if (media.HasVideo())
            {
                // Set flag to indicate asset has a video stream       
                eltAsset.SetAttribute("hasVideo", "1");
            }
            
            // Audio flags
            if (media.HasAudio())
            {       
                // Always assume it has 1 audio source (maybe even more but FCP has no way to hide audio streams). 
                // Also these values are optional to leave out so if they are inaccurate disregarding this value will not be a problem.
                eltAsset.SetAttribute("hasAudio", "1");
                eltAsset.SetAttribute("audioSources", "1");

                // Setting these values isn't strictly necessary either but we can 
                // just take them from the first stream since we don't know the number of channels or sample rate
                // for audio streams that aren't selected.
                AudioStream audioStream = media.GetAudioStreamByIndex(0);

                if (audioStream != null)
                {
                    eltAsset.SetAttribute("audioChannels", audioStream.Channels.ToString());
                    eltAsset.SetAttribute("audioRate", audioStream.SampleRate.ToString());
                }
            }
            
            // Prepend media-rep to asset. Order of these elements matters. MediaRep, needs to come first, other
            // flags we randomly add above need to come afterwards.
            FcpXCommon.AppendOriginalMediaRep(eltAsset, relPath, FcpXCommon.GetAssetUid(media.FilePath));
        }

        private void ExportGeneratedMediaAsset(Media media)
        {
            XmlElement eltAsset = XmlHelper.AddChild(eltResources, "asset");

            string assetID = currResourceId;
            string name = media.KeyString ?? "Generated Media";

            eltAsset.SetAttribute("id", assetID);
            eltAsset.SetAttribute("name", name);
            eltAsset.SetAttribute("uid", FcpXCommon.GetAssetUid(media.KeyString ?? assetID));
            eltAsset.SetAttribute("start", "0s");
            eltAsset.SetAttribute("duration", FcpXCommon.GetPreciseDuration(media.Length.Nanos));

            if (media.HasVideo())
            {
                eltAsset.SetAttribute("hasVideo", "1");
            }

            if (media.HasAudio())
            {
                eltAsset.SetAttribute("hasAudio", "1");
                eltAsset.SetAttribute("audioSources", "1");
            }

            FcpXCommon.AppendOriginalMediaRep(
                eltAsset,
                "vegas://generated/" + assetID,
                FcpXCommon.GetAssetUid(media.KeyString ?? assetID));

            _pendingGeneratorMetadata[assetID] = media;

            exportContext?.Diagnostics.AddInfo(
                FcpXmlLocalizedText.Export("Diagnostic_Export_923A6A651841", name, assetID),
                null,
                null,
                VegasScripts.FcpX.DiagnosticCode.Success);
        }

        public System.Collections.Generic.IReadOnlyDictionary<string, Media> GetPendingGeneratorMetadata()
        {
            return _pendingGeneratorMetadata;
        }

        /// <summary>
        /// Export OFX generator parameters as custom metadata (VEGAS mode only)
        /// Includes keyframe data if parameters are animated
        /// </summary>
        private void ExportGeneratorParameters(XmlElement eltMetadata, OFXEffect ofxEffect, string generatorName)
        {
            foreach (OFXParameter param in ofxEffect.Parameters)
            {
                try
                {
                    string paramKey = "vegas.generator.param." + param.Name;
                    
                    // Check if parameter has keyframes
                    bool hasKeyframes = HasKeyframes(param);
                    
                    if (hasKeyframes)
                    {
                        // Export as animated parameter with keyframes
                        ExportAnimatedGeneratorParameter(eltMetadata, param, paramKey, generatorName);
                    }
                    else
                    {
                        // Export static value
                        string value = GetParameterValue(param);
                        AddMetadataElement(eltMetadata, paramKey, value);
                    }
                }
                catch (Exception ex)
                {
                    AddGeneratorParameterExportDiagnostic(
                        exportContext != null ? exportContext.Diagnostics : null,
                        generatorName,
                        param != null ? param.Name : "unknown",
                        ex.Message);
                }
            }
        }

        /// <summary>
        /// Export an animated generator parameter with keyframe times and values as separated lists
        /// </summary>
        private void ExportAnimatedGeneratorParameter(XmlElement eltMetadata, OFXParameter param, string paramKey, string generatorName)
        {
            var keyTimesBuilder = new System.Text.StringBuilder();
            var keyValuesBuilder = new System.Text.StringBuilder();

            try
            {
                // Handle different parameter types with keyframes
                if (param is OFXRGBParameter rgbParam && rgbParam.Keyframes.Count > 0)
                {
                    foreach (var keyframe in rgbParam.Keyframes)
                    {
                        var color = keyframe.Value;
                        string value = color.R.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " +
                                       color.G.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " +
                                       color.B.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimesBuilder, keyValuesBuilder, keyframe.Time, value);
                    }
                }
                else if (param is OFXRGBAParameter rgbaParam && rgbaParam.Keyframes.Count > 0)
                {
                    foreach (var keyframe in rgbaParam.Keyframes)
                    {
                        var color = keyframe.Value;
                        string value = color.R.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " +
                                       color.G.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " +
                                       color.B.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " +
                                       color.A.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimesBuilder, keyValuesBuilder, keyframe.Time, value);
                    }
                }
                else if (param is OFXDoubleParameter doubleParam && doubleParam.Keyframes.Count > 0)
                {
                    foreach (var keyframe in doubleParam.Keyframes)
                    {
                        AppendKeyframe(keyTimesBuilder, keyValuesBuilder, keyframe.Time, keyframe.Value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
                else if (param is OFXDouble2DParameter double2DParam && double2DParam.Keyframes.Count > 0)
                {
                    foreach (var keyframe in double2DParam.Keyframes)
                    {
                        string value = keyframe.Value.X.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + keyframe.Value.Y.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimesBuilder, keyValuesBuilder, keyframe.Time, value);
                    }
                }
                else if (param is OFXDouble3DParameter double3DParam && double3DParam.Keyframes.Count > 0)
                {
                    foreach (var keyframe in double3DParam.Keyframes)
                    {
                        string value = keyframe.Value.X.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + 
                                      keyframe.Value.Y.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + 
                                      keyframe.Value.Z.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
                        AppendKeyframe(keyTimesBuilder, keyValuesBuilder, keyframe.Time, value);
                    }
                }
                else if (param is OFXIntegerParameter intParam && intParam.Keyframes.Count > 0)
                {
                    foreach (var keyframe in intParam.Keyframes)
                    {
                        AppendKeyframe(keyTimesBuilder, keyValuesBuilder, keyframe.Time, keyframe.Value.ToString());
                    }
                }
                else if (param is OFXBooleanParameter boolParam && boolParam.Keyframes.Count > 0)
                {
                    foreach (var keyframe in boolParam.Keyframes)
                    {
                        AppendKeyframe(keyTimesBuilder, keyValuesBuilder, keyframe.Time, keyframe.Value ? "1" : "0");
                    }
                }

                if (keyTimesBuilder.Length > 0)
                {
                    AddMetadataElement(eltMetadata, paramKey + ".keyTimes", keyTimesBuilder.ToString());
                    AddMetadataElement(eltMetadata, paramKey + ".keyValues", keyValuesBuilder.ToString());
                }
            }
            catch (Exception ex)
            {
                AddGeneratorParameterExportDiagnostic(
                    exportContext != null ? exportContext.Diagnostics : null,
                    generatorName,
                    param != null ? param.Name : "unknown",
                    ex.Message);
            }
        }

        public static void AddGeneratorParameterExportDiagnostic(
            VegasScripts.FcpX.DiagnosticCollector diagnostics,
            string generatorName,
            string parameterName,
            string reason)
        {
            if (diagnostics == null)
            {
                return;
            }

            diagnostics.AddWarning(
                FcpXmlLocalizedText.Export(
                    "Diagnostic_Export_E72F0B1A6351",
                    parameterName ?? "unknown",
                    generatorName ?? "unknown generator",
                    reason ?? "unknown reason"),
                FcpXmlLocalizedText.Export("Diagnostic_Export_0455AC39BB41"),
                FcpXmlLocalizedText.Export("Diagnostic_Export_C9BC9EAD9F7E"),
                VegasScripts.FcpX.DiagnosticCode.EffectSkipped);
        }

        /// <summary>
        /// Append keyframe to keyTimes and keyValues lists
        /// </summary>
        private void AppendKeyframe(System.Text.StringBuilder keyTimes, System.Text.StringBuilder keyValues, Timecode time, string value)
        {
            if (keyTimes.Length > 0)
            {
                keyTimes.Append(FcpXmlLocalizedText.Export("Diagnostic_Export_41B805EA7AC0"));
                keyValues.Append(FcpXmlLocalizedText.Export("Diagnostic_Export_41B805EA7AC0"));
            }
            keyTimes.Append(FcpXCommon.GetPreciseDuration(time.Nanos));
            keyValues.Append(value);
        }

        /// <summary>
        /// Check if a parameter has keyframes (for any keyframe type)
        /// </summary>
        private bool HasKeyframes(OFXParameter param)
        {
            // Check specific keyframe types
            if (param is OFXDoubleParameter doubleParam)
                return doubleParam.Keyframes.Count > 0;
            if (param is OFXDouble2DParameter double2DParam)
                return double2DParam.Keyframes.Count > 0;
            if (param is OFXDouble3DParameter double3DParam)
                return double3DParam.Keyframes.Count > 0;
            if (param is OFXIntegerParameter intParam)
                return intParam.Keyframes.Count > 0;
            if (param is OFXBooleanParameter boolParam)
                return boolParam.Keyframes.Count > 0;
            if (param is OFXRGBParameter rgbParam)
                return rgbParam.Keyframes.Count > 0;
            if (param is OFXRGBAParameter rgbaParam)
                return rgbaParam.Keyframes.Count > 0;
                
            return false;
        }

        /// <summary>
        /// Get a string representation of a parameter's value
        /// </summary>
        private string GetParameterValue(OFXParameter param)
        {
            if (param is OFXDoubleParameter doubleParam)
                return doubleParam.Value.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
            if (param is OFXDouble2DParameter double2DParam)
                return double2DParam.Value.X.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + double2DParam.Value.Y.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
            if (param is OFXDouble3DParameter double3DParam)
                return double3DParam.Value.X.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + 
                       double3DParam.Value.Y.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + 
                       double3DParam.Value.Z.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
            if (param is OFXIntegerParameter intParam)
                return intParam.Value.ToString();
            if (param is OFXBooleanParameter boolParam)
                return boolParam.Value ? "1" : "0";
            if (param is OFXStringParameter stringParam)
                return stringParam.Value ?? "";
            if (param is OFXRGBParameter rgbParam)
                return rgbParam.Value.R.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + 
                       rgbParam.Value.G.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + 
                       rgbParam.Value.B.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
            if (param is OFXRGBAParameter rgbaParam)
                return rgbaParam.Value.R.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + 
                       rgbaParam.Value.G.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + 
                       rgbaParam.Value.B.ToString("G6", System.Globalization.CultureInfo.InvariantCulture) + " " + 
                       rgbaParam.Value.A.ToString("G6", System.Globalization.CultureInfo.InvariantCulture);
                
            return "";
        }
    
   

        void ExportSequence(
            XmlElement eltSequence,
            FcpXSequence sequence)
        {
            ExportSequence(eltSequence, sequence, myProject);
        }

        void ExportSequence(
            XmlElement eltSequence,
            FcpXSequence sequence,
            Project project)
        {
            for (int trackIndex = 0; trackIndex < project.Tracks.Count; trackIndex++)
            {
                Track currTrack = project.Tracks[trackIndex];
 
                for (int ev = 0; ev < currTrack.Events.Count; ev++)
                {
                    Take take = currTrack.Events[ev].ActiveTake;

                    // If there's no take skip it.
                    if (null == take)
                    {
                        log(string.Format(ProjectInterchange.Resources.Export.ExportRes.IgnoreLogEventNoTake, currTrack.Events[ev].Start, currTrack.DisplayIndex));
                        continue;
                    }

                    ExportTrackEvent(ev, currTrack.Events, sequence);
                    sequence.ExportTrackEventInternal(eltSequence, ev, currTrack.Events, GetMediaFormatId, this);
                }
            }
        }

        public delegate string MediaFormatIdDelegate(Media media);

   
        void ExportNestedMedia(
            string nestedProjectPath, FcpXSequence sequence)
        {
            using (Project nestedProject = myVegas.ReadProject(nestedProjectPath))
            {
                // Nested projects are exported as <media> elements. 
                // However within <media> tags, the first tag child must be a <sequence>.
                // For nested Vegas projects this would be the top level form which would include <project> elements.
                // The sequence would be the entire project.
                XmlElement eltMedia = XmlHelper.AddChild(eltResources, "media");
                eltMedia.SetAttribute("id", currResourceId);
                eltMedia.SetAttribute("name", Path.GetFileNameWithoutExtension(nestedProjectPath));
                eltMedia.SetAttribute("uid", FcpXCommon.GetAssetUid(nestedProjectPath));

                XmlElement eltNestedProjectSequence = XmlHelper.AddChild(eltMedia, "sequence");
                sequence.ExportFormat(eltNestedProjectSequence, nestedProject);

                // Nested projects get <spine> children. The spine is where all the media
                // within the nested project are listed.
                XmlElement eltNestedProjectSpine = XmlHelper.AddChild(eltNestedProjectSequence, "spine");
                
                ExportSequence(eltNestedProjectSequence, sequence, nestedProject);
            }
        }

        void ExportMediaResources(Media media, FcpXSequence sequence)
        {
            // Ignore media we've already exported.
            if (IsMediaExported(media))
            {
                return;
            }
 
            // Always export the format for video objects (It's not exported elsewhere as with audio)
            if (media.HasVideo())
            {
                // Track the id we used to export the format of this media.
				// This is so that when we export media, they can relate back to their formats and after
				// seeing many, attach them to assets.
                exportedMediaIds[media] = currResourceId;

                // Use first video stream to find resources.
                VideoStream firstVideoStream = media.GetVideoStreamByIndex(0);
                if (null == firstVideoStream)
                {
                    for (int x = 1; x <= 8 && null == firstVideoStream; x++)
                    {
                        try
                        {
                            firstVideoStream = media.GetVideoStreamByIndex(x);
                        }
                        catch
                        {
                            // Loop until the exception is thrown.
                            break;
                        }
                    }
                }

                if (null != firstVideoStream)
                {
                    ExportFormat((string)exportedMediaIds[media], firstVideoStream.FrameRate,
                        firstVideoStream.FieldOrder, firstVideoStream.Width.ToString(), firstVideoStream.Height.ToString(), null, firstVideoStream.PixelAspectRatio);
                }
            }

            //
            // Nested Project
            //
            if (VegasCommon.IsNestedProject(media))
            {
                ExportNestedMedia(media.FilePath, sequence);
            }
            else
            {
                ExportAsset(media);
            }
			
        }

        public string GetMediaFormatId(Media media)
        {
            return (string)exportedMediaIds[media];
        }

        /// <summary>
        /// Check if an effect has already been exported (prevents duplicates)
        /// </summary>
        private bool IsEffectAlreadyExported(string effectName)
        {
            XmlElement eltExistingEffect = (XmlElement)eltResources.SelectSingleNode(
                "./effect[ @name = \"" + effectName + "\"]");
            return eltExistingEffect != null;
        }

        public string EnsureCrossDissolveEffectResource()
        {
            string effectId = EnsureCrossDissolveEffectResource(
                eltResources,
                exportContext != null ? exportContext.Diagnostics : null);
            uint parsedId;
            if (effectId != null && effectId.Length > 1 && uint.TryParse(effectId.Substring(1), out parsedId) && parsedId >= _idInternal)
            {
                _idInternal = parsedId + 1;
            }
            return effectId;
        }

        public static string EnsureCrossDissolveEffectResource(
            XmlElement resourcesElement,
            VegasScripts.FcpX.DiagnosticCollector diagnostics)
        {
            if (resourcesElement == null)
            {
                throw new ArgumentNullException("resourcesElement");
            }

            const string effectName = "Cross Dissolve";
            string effectUid = FcpXCommon.GetEffectUid(effectName);
            XmlElement existingEffect = (XmlElement)resourcesElement.SelectSingleNode(
                "./effect[@name = \"" + effectName + "\" or @uid = \"" + effectUid + "\"]");
            if (existingEffect != null)
            {
                string existingId = existingEffect.GetAttribute("id");
                if (!string.IsNullOrEmpty(existingId))
                {
                    return existingId;
                }
            }

            string effectId = GetNextResourceId(resourcesElement);
            XmlElement eltEffect = XmlHelper.AddChild(resourcesElement, "effect");
            eltEffect.SetAttribute("id", effectId);
            eltEffect.SetAttribute("name", effectName);
            eltEffect.SetAttribute("uid", effectUid);
            if (diagnostics != null)
            {
                diagnostics.AddInfo(
                    FcpXmlLocalizedText.Export("Diagnostic_Export_CrossDissolveResourceAdded"),
                    null,
                    null,
                    VegasScripts.FcpX.DiagnosticCode.Success);
            }
            return effectId;
        }

        private static string GetNextResourceId(XmlElement resourcesElement)
        {
            int maxId = int.Parse(projectRefId.Substring(1));
            foreach (XmlNode child in resourcesElement.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement == null)
                {
                    continue;
                }

                string id = childElement.GetAttribute("id");
                int parsedId;
                if (id != null &&
                    id.Length > 1 &&
                    id[0] == 'r' &&
                    int.TryParse(id.Substring(1), out parsedId) &&
                    parsedId > maxId)
                {
                    maxId = parsedId;
                }
            }

            return "r" + (maxId + 1).ToString();
        }

        private void ExportTrackEventTransition(int trackEventIndex, TrackEvents trackEvents)
        {
            if (VegasCommon.TrackEventHasTransition(trackEventIndex - 1, trackEvents))
            {
                EnsureCrossDissolveEffectResource();
            }
        }

        public void ExportTrackEvent(int trackEventIndex, TrackEvents trackEvents, FcpXSequence sequence)
        {
            Media media = trackEvents[trackEventIndex].ActiveTake.Media;

            // If the object is a subclip we get the parent so we
            // can export the media resource.
            if (media.IsSubclip())
            {
                media = ((Subclip)media).ParentMedia;
            }

            // Generated media are skipped only when the export context says to omit them.
            if (!VegasCommon.IsMediaGenerated(media) ||
                (exportContext == null ||
                 !exportContext.ShouldOmitGeneratedMedia()))
            {
                ExportMediaResources(media, sequence);
            }

            ExportTrackEventTransition(trackEventIndex, trackEvents);
        }

        /// <summary>
        /// Ensure that an effect resource exists for the given Vegas effect.
        /// If the effect hasn't been exported yet, create a new effect resource.
        /// Returns the resource ID for the effect.
        /// </summary>
        public string EnsureEffectResource(Effect effect)
        {
            string effectName = effect.Description;
            string effectUid = GetEffectUniqueId(effect);
            
            // Check if we've already exported this effect
            XmlElement existingEffect = (XmlElement)eltResources.SelectSingleNode(
                "./effect[@uid = \"" + effectUid + "\"]");
            
            if (existingEffect != null)
            {
                // Effect already exported, return existing ID
                return existingEffect.GetAttribute("id");
            }
            
            // Create new effect resource
            string effectId = currResourceId;
            XmlElement eltEffect = XmlHelper.AddChild(eltResources, "effect");
            eltEffect.SetAttribute("id", effectId);
            eltEffect.SetAttribute("name", effectName);
            eltEffect.SetAttribute("uid", effectUid);
            
            return effectId;
        }

        /// <summary>
        /// Generate a unique identifier for an effect based on its plugin path and name
        /// </summary>
        private static string GetEffectUniqueId(Effect effect)
        {
            if (effect.IsOFX && effect.OFXEffect != null)
            {
                // For OFX effects, use the plugin file path and effect name as unique identifier
                string ofxPath = effect.OFXEffect.PlugInPath;
                if (!string.IsNullOrEmpty(ofxPath))
                {
                    // Extract just the filename without extension for cleaner UID
                    string filename = System.IO.Path.GetFileNameWithoutExtension(ofxPath);
                    string effectName = (effect.Description ?? "UnknownEffect").Replace(" ", "").Replace("/", "");
                    return $"OFX:{filename}:{effectName}";
                }
            }
            
            // For native Vegas effects or fallback
            string description = effect.Description ?? "UnknownEffect";
            return $"VegasPlugin:{description.Replace(" ", "").Replace("/", "")}";
        }
    }
}
