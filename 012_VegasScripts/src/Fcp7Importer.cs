/*
 * Rebuilds an exported XML editing project inside a Vegas project. Import loads the XML, and
 * ReadChildren walks clips and bins recursively into the media pool before handing each sequence
 * to ImportSequence. ImportSequence sets the video format, then creates tracks whose clipitems
 * become events with fades, effects, playback rate, takes and pan/crop keyframes, and then adds
 * groups and markers. Three tables are shared across these steps: file ids to Media, clipitem ids
 * to events, and link groups. Groups are resolved only after every track exists, and the frame
 * rate is set before any envelope keyframe is converted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CalsaVel.Vegas;
using System.Windows.Forms;
using ProjectInterchange.Resources.Fcp7Import;

namespace VegasScripts
{
    /// <summary>
    /// One instance carries its lookup tables through a whole Import call. Nothing in this class
    /// resets mediaReferences, mediaLocations or clipItemIdTable, so a reused instance still holds
    /// entries from earlier imports. Only clipItemGroups is cleared, after each sequence's groups
    /// are built.
    /// </summary>
    public class Fcp7Importer : IImporter
    {
        /// <summary>
        /// Maps a file element's id attribute to the Media created for it. ReadChildren fills it
        /// from the bins, and ImportClipItem fills any gaps when a clipitem names a file no bin
        /// declared. Later entries with the same id replace earlier ones.
        /// </summary>
        Hashtable mediaReferences = new Hashtable();
        /// <summary>
        /// Handed to every VegasCommon.GetImportMediaPath call. This class never adds to it itself.
        /// </summary>
        List<String> mediaLocations = new List<string>();
        /// <summary>
        /// Each entry is the list of linkclipref ids from one clipitem. A list equal as a multiset
        /// to one already stored is not added again, so linked clipitems that list the same ids
        /// yield one group.
        /// </summary>
        List<List<String>> clipItemGroups = new List<List<string>>();
        /// <summary>
        /// Maps a clipitem id attribute to the TrackEvent built from it. ImportTrackEventGroups
        /// uses it to turn stored link ids back into events.
        /// </summary>
        Hashtable clipItemIdTable = new Hashtable();

        private Vegas myVegas;
        private Project myProject;
        private LogCallback log;

        /// <summary>
        /// Signature of the per-transition parameter mappers. ImportTransitionEffect calls the
        /// chosen mapper once for each parameter element of the effect, in document order.
        /// </summary>
        private delegate void paramDelegate(OFXEffect effect, XmlElement eltParam);

        /// <summary>
        /// Entry point. The log callback and the Vegas and project objects are stored in fields
        /// because every later helper reads them, so they must be set before ReadChildren runs.
        /// </summary>
        public void Import
        (
            String fileName,
            Vegas vegas,
            Project project,
            LogCallback log,
            Action createUndoBlock,
            Action disposeUndoBlock
        )
        {
            this.myVegas = vegas;
            this.myProject = project;
            this.log = log;

            XmlDocument xmlDoc = new XmlDocument();
            // With a null resolver, external resources such as DTDs or entities referenced by the
            // file are not fetched while the document loads.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fileName);

            // Looks for a project/children element under the document root. When there is none,
            // the document root itself is scanned for clips, bins and a sequence.
            XmlElement eltRoot = (XmlElement)xmlDoc.DocumentElement.SelectSingleNode("project/children");
            if (eltRoot == null)
            {
                eltRoot = xmlDoc.DocumentElement;
            }

            try
            {
                // Passing null as parent marks the top level, so clips go straight into the media
                // pool and bins under its root bin.
                ReadChildren(eltRoot, null);
            }
            catch (Exception e)
            {
                // An exception whose message is exactly "cancelled" ends the import without error.
                // Anything already added to the project stays there. Any other exception is
                // rethrown with its original stack.
                if (e.Message == "cancelled")
                {
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Handles a file element that carries only an id and refers to a fuller definition
        /// elsewhere. The XPath starts at the document root and selects the first pathurl, in
        /// document order, whose parent file has the same id. For example, an empty file element
        /// with id "file-3" resolves to the pathurl inside the earlier file element with that id.
        /// When no such pathurl exists anywhere, an exception with the resource message is thrown.
        /// </summary>
        private String GetPathurlForClip(XmlElement eltClipFile)
        {
            string xPath = "//pathurl[parent::file/@id=\"" + eltClipFile.Attributes["id"].InnerText + "\"]";
            XmlElement eltPathurl = (XmlElement)eltClipFile.SelectSingleNode(xPath);
            if (eltPathurl == null)
            {
                throw new Exception(Fcp7ImportRes.ErrorNoPathurl);
            }
            return eltPathurl.InnerText;
        }

        /// <summary>
        /// Processes one level of the tree in a fixed order: clips first, then bins (each recursing
        /// into its own children), then the first sequence element at this level. Because the
        /// recursion reaches every level, a sequence nested inside a bin is imported as well. Each
        /// sequence adds its tracks to the same project.
        /// </summary>
        private void ReadChildren(XmlElement eltChildren, MediaBin parent)
        {
            foreach (XmlElement eltClip in eltChildren.SelectNodes("clip"))
            {
                // Only the file of the first video clipitem is examined, so a clip whose media
                // lacks a video track falls through to the later branches.
                XmlElement eltClipFile = (XmlElement)eltClip.SelectSingleNode("media/video/track/clipitem/file");
                XmlElement eltPathURL = eltClipFile != null ? eltClipFile["pathurl"] : null;
                String path = null;

                // Path fallback order: the file's own pathurl, then the pathurl of another file
                // element with the same id, then the clip's name, and finally an empty string.
                if (eltPathURL != null)
                {
                    path = eltPathURL.InnerText;
                }
                else if (eltClipFile != null && eltClipFile.Attributes["id"] != null)
                {
                    path = GetPathurlForClip(eltClipFile);
                }
                else if (eltClip["name"] != null)
                {
                    // Vegas may have exported this as an audio-only clip
                    path = eltClip["name"].InnerText;
                }
                else
                {
                    path = "";
                }

                Media newMedia = null;

                // Every candidate, the empty string included, goes through GetImportMediaPath
                // before the media is created.
                path = VegasCommon.GetImportMediaPath(path, mediaLocations);

                // At the top level the media goes through MediaPool.AddMedia. Inside a bin, a
                // Media instance is created for the project and attached to that bin instead.
                if (parent == null)
                {
                    newMedia = myProject.MediaPool.AddMedia(path);
                }
                else
                {
                    newMedia = Media.CreateInstance(myProject, path);
                    parent.Add(newMedia);
                }
                // Registers the media under the file id so clipitems that reference the same file
                // reuse it instead of adding it again. Clips with no file id are not registered.
                if (eltClipFile != null && eltClipFile.Attributes["id"] != null)
                {
                    String id = eltClipFile.Attributes["id"].InnerText;
                    mediaReferences[id] = newMedia;
                }
            }

            // Each bin needs a name element and a children element. The new bin is attached to the
            // current parent, or to the root bin at the top level, before its contents are read,
            // so nested bins and media land inside it.
            foreach (XmlElement eltBin in eltChildren.SelectNodes("bin"))
            {
                String binName = eltBin["name"].InnerText;
                MediaBin newBin = new MediaBin(myProject, binName);

                if (parent == null)
                {
                    myProject.MediaPool.RootMediaBin.Add(newBin);
                }
                else
                {
                    parent.Add(newBin);
                }
                ReadChildren((XmlElement)eltBin.SelectSingleNode("children"), newBin);
            }


            // SelectSingleNode returns only the first sequence at this level. Any further sibling
            // sequences are not imported.
            XmlElement eltSequence = (XmlElement)eltChildren.SelectSingleNode("sequence");
            if (eltSequence != null)
            {
                ImportSequence(eltSequence);
            }
        }

        /// <summary>
        /// Converts clip-relative volume keyframes into track-based envelope points. The "when"
        /// value is a frame offset from the event start and is turned into seconds with the project
        /// frame rate. For example, an event at frame 100 with when 50 at 25 fps gives (100+50)/25
        /// = 6 s. Both numbers are parsed with the invariant culture. The collected keyframes go to
        /// EnvelopeImporter.ClipToTrackBasedImport.
        /// </summary>
        private void ImportVolumeAutomation(AudioEvent trackEvent, XmlElement eltEffect)
        {
            Envelope env = VegasCommon.GetTrackEnvelope(trackEvent.Track, EnvelopeType.Volume);

            var keyframes = new List<Keyframe>();
            // but only keyframes, no other nodes
            foreach (XmlElement key in eltEffect["parameter"].SelectNodes("keyframe"))
            {
                // keyframes are relative to the event start
                double secondsOfKeyframe = (trackEvent.Start.FrameCount + double.Parse(key["when"].InnerText, CultureInfo.InvariantCulture)) / myProject.Video.FrameRate;
                Timecode timecode = ProjectTimecode.FromSeconds(myProject, secondsOfKeyframe);
                // The level is divided by 3.98109 and doubled. A value of 3.98109 becomes 2.0, and
                // 1.990545 becomes 1.0.
                double value = double.Parse(key["value"].InnerText, CultureInfo.InvariantCulture) / 3.98109 * 2;

                keyframes.Add(new Keyframe(timecode.FrameCount, value));
            }
            EnvelopeImporter.ClipToTrackBasedImport(EnvelopeType.Volume, trackEvent, keyframes);
        }

        /// <summary>
        /// Works the same way as ImportVolumeAutomation but targets the composite level envelope.
        /// Percentages are divided by 100, so a keyframe value of 75 becomes 0.75 at the frame
        /// computed from the event start plus "when".
        /// </summary>
        private void ImportCompositeLevelAutomation(VideoEvent trackEvent, XmlElement eltEffect)
        {
            var keyframes = new List<Keyframe>();

            foreach (XmlElement eltKeyframe in eltEffect["parameter"].SelectNodes("keyframe"))
            {
                double secondsOfKeyframe = (trackEvent.Start.FrameCount + double.Parse(eltKeyframe["when"].InnerText, CultureInfo.InvariantCulture)) / myProject.Video.FrameRate;
                Timecode timecode = ProjectTimecode.FromSeconds(myProject, secondsOfKeyframe); ;
                double value = double.Parse(eltKeyframe["value"].InnerText, CultureInfo.InvariantCulture) / 100;

                keyframes.Add(new Keyframe(timecode.FrameCount, value));
            }

            EnvelopeImporter.ClipToTrackBasedImport(EnvelopeType.CompositeLevel, trackEvent, keyframes);
        }

        /// <summary>
        /// Only effects named "Opacity" are used, and any other video filter is skipped without a
        /// log entry. The static value sets the gain of both fades, so 50 becomes 0.5. Any
        /// keyframes under the parameter then become composite level envelope points. With several
        /// Opacity effects, the last one's static value is left on the fades.
        /// </summary>
        private void ImportVideoEventEffect(VideoEvent trackEvent, XmlElement eltClipItem)
        {
            foreach (XmlElement eltEffect in eltClipItem.SelectNodes("filter/effect"))
            {
                String name = eltEffect["name"].InnerText;
                if (name == "Opacity")
                {
                    double level = double.Parse(eltEffect["parameter"]["value"].InnerText, CultureInfo.InvariantCulture);
                    trackEvent.FadeIn.Gain = trackEvent.FadeOut.Gain = (float)(level / 100);
                    ImportCompositeLevelAutomation(trackEvent, eltEffect);
                }
            }
        }

        /// <summary>
        /// Maps audio filters by name. "Audio Levels" sets both fade gains from the static value
        /// and imports its keyframes. "Gain" converts decibels to a linear factor. "Audio Pan" is
        /// only logged. Other names are skipped silently.
        /// </summary>
        private void ImportAudioEvent(AudioEvent trackEvent, XmlElement eltClipItem)
        {
            foreach( XmlElement eltEffect in eltClipItem.SelectNodes("filter/effect") )
            {
                String name = eltEffect["name"].InnerText;
                switch( name )
                {
                    case "Audio Levels":
                        double level = double.Parse(eltEffect["parameter"]["value"].InnerText, CultureInfo.InvariantCulture);
                        // Uses the same divisor as the volume envelope, so a level of 3.98109
                        // gives a fade gain of 1.0.
                        trackEvent.FadeIn.Gain = trackEvent.FadeOut.Gain = (float)(level / 3.98109);
                        ImportVolumeAutomation(trackEvent, eltEffect);
                        break;

                    case "Gain":
                        // Converts decibels with 10^(dB/20). For example, 6 dB gives about 1.995
                        // and -6 dB gives about 0.501.
                        double gain = Math.Pow(10, double.Parse(eltEffect["parameter"]["value"].InnerText, CultureInfo.InvariantCulture) / 20);
                        trackEvent.NormalizeGain = gain;
                        break;

                    case "Audio Pan":
                        log(String.Format(Fcp7ImportRes.LogPanIgnored, trackEvent.Start,trackEvent.Track.DisplayIndex));
                        break;
                }
            }
        }

        // PPro export isn't clean enough to let us equate clipitem length to event length,
        // and Vegas will import overlapping media if transitions are present.
        // So use the transitionitems when necessary.
        private void GetClipItemStartAndLen(XmlElement eltClipItem, Timecode tcStart, Timecode tcLength, Timecode tcFadeInLen, Timecode tcFadeOutLen)
        {
            // The four Timecodes are outputs and are mutated in place. A start of -1 means the
            // clip begins inside the preceding transitionitem, so its start and fade-in come from
            // that transition. For example, a transition from 90 to 110 followed by a clip with
            // start -1 and end 200 gives start 90, fade-in 20 and length 110. The neighbouring
            // transitionitem must be the immediate sibling element, or an exception is thrown.
            long clipItemStart = long.Parse(eltClipItem["start"].InnerText);
            if (clipItemStart == -1) // this is the 2nd half of an A transition
            {
                XmlElement eltTransitionItem = (XmlElement)eltClipItem.PreviousSibling;
                if (eltTransitionItem.Name != "transitionitem")
                {
                    throw new Exception(Fcp7ImportRes.ErrorNoTransitionItemBefore);
                }
                tcStart.FrameCount = long.Parse(eltTransitionItem["start"].InnerText);
                tcFadeInLen.FrameCount = long.Parse(eltTransitionItem["end"].InnerText) - long.Parse(eltTransitionItem["start"].InnerText);
            }
            else
            {
                tcStart.FrameCount = clipItemStart;
            }
            long clipItemEnd = long.Parse(eltClipItem["end"].InnerText);
            // An end of -1 extends the clip through the following transition. For example, a clip
            // with start 0 followed by a transition from 90 to 110 gives length 110 and fade-out
            // 20, so the event covers the whole overlap.
            if (clipItemEnd == -1) // this is the 1st half of an A transition
            {
                XmlElement eltTransitionItem = (XmlElement)eltClipItem.NextSibling;
                if (eltTransitionItem.Name != "transitionitem")
                {
                    throw new Exception(Fcp7ImportRes.ErrorNoTransitionItemAfter);
                }
                tcLength.FrameCount = long.Parse(eltTransitionItem["end"].InnerText) - tcStart.FrameCount;
                tcFadeOutLen.FrameCount = long.Parse(eltTransitionItem["end"].InnerText) - long.Parse(eltTransitionItem["start"].InnerText);

            }
            else
            {
                tcLength.FrameCount = clipItemEnd - tcStart.FrameCount;
            }


        }

        /// <summary>
        /// Converts a centre offset around zero into the plugin's 0-to-1 space. It adds 0.5,
        /// negates the vertical axis and clamps both axes to [0,1]. For example, horiz 0.2 and vert
        /// 0.1 become X 0.7 and Y 0.4, while horiz 0.8 would be 1.3 and is clamped to 1.
        /// </summary>
        private void ImportCenterParameter(OFXDouble2DParameter param, XmlElement eltParam)
        {
            OFXDouble2D val2d;
            val2d.X = double.Parse(eltParam["value"]["horiz"].InnerText);
            val2d.X += 0.5;
            if (val2d.X < 0 || val2d.X > 1)
            {
                val2d.X = val2d.X > 1 ? 1 : 0;
            }
            val2d.Y = -double.Parse(eltParam["value"]["vert"].InnerText);
            val2d.Y += 0.5;
            if (val2d.Y < 0 || val2d.Y > 1)
            {
                val2d.Y = val2d.Y > 1 ? 1 : 0;
            }
            param.Value = val2d;
        }

        /// <summary>
        /// Scales each 0-255 channel to 0-1, so a red of 128 becomes about 0.502. The alpha channel
        /// is scaled the same way.
        /// </summary>
        private void ImportColorParameter(OFXRGBParameter param, XmlElement eltParam)
        {
            OFXColor clr;
            clr.A = double.Parse(eltParam["value"]["alpha"].InnerText) / 255;
            clr.R = double.Parse(eltParam["value"]["red"].InnerText) / 255;
            clr.G = double.Parse(eltParam["value"]["green"].InnerText) / 255;
            clr.B = double.Parse(eltParam["value"]["blue"].InnerText) / 255;
            param.Value = clr;
        }

        /// <summary>
        /// Maps the zoom transition's Center, Border and Color parameters. A border of 25 becomes a
        /// BorderSize of 0.25. Other parameter names, including direction, are left to
        /// ImportTransitionEffect.
        /// </summary>
        private void SonyZoomParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            switch (eltParam["name"].InnerText)
            {
                case "Center":
                    ImportCenterParameter((OFXDouble2DParameter)effect["Center"], eltParam);
                    break;
                case "Border":
                    ((OFXDoubleParameter)effect["BorderSize"]).Value = double.Parse(eltParam["value"].InnerText) / 100;
                    break;
                case "Color":
                    ImportColorParameter((OFXRGBParameter)effect["BorderColor"], eltParam);
                    break;
            }
        }

        /// <summary>
        /// Uses the same mapping as the zoom transition but writes to the split plugin's
        /// parameters.
        /// </summary>
        private void SonySplitParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            switch (eltParam["name"].InnerText)
            {
                case "Center":
                    ImportCenterParameter((OFXDouble2DParameter)effect["Center"], eltParam);
                    break;
                case "Border":
                    ((OFXDoubleParameter)effect["BorderSize"]).Value = double.Parse(eltParam["value"].InnerText) / 100;
                    break;
                case "Color":
                    ImportColorParameter((OFXRGBParameter)effect["BorderColor"], eltParam);
                    break;
            }
        }

        /// <summary>
        /// Normalises the peel direction into [-90, 270] by adding or subtracting 360, then shifts
        /// it by 90 into [0, 360]. For example, -135 becomes 225 and then 315, and 400 becomes 40
        /// and then 130. Radius is divided by 160.
        /// </summary>
        private void SonyPagePeelParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            switch (eltParam["name"].InnerText)
            {
                case "Direction":
                    {
                        double fcpAng = double.Parse(eltParam["value"].InnerText);
                        while (fcpAng < -90 || fcpAng > 270)
                        {
                            int inc = 360;
                            if (fcpAng > 270)
                            {
                                inc = -inc;
                            }
                            fcpAng += inc;
                        }
                        ((OFXDoubleParameter)effect["PeelAngle"]).Value = fcpAng + 90;
                    }
                    break;
                case "Radius":
                    ((OFXDoubleParameter)effect["FoldRadius"]).Value = double.Parse(eltParam["value"].InnerText) / 160;
                    break;
            }
        }

        /// <summary>
        /// Adds 90 to the angle and subtracts 360 while the result exceeds 360. For example, 300
        /// becomes 390 and then 30.
        /// </summary>
        private void SonySlideParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            switch (eltParam["name"].InnerText)
            {
                case "Angle":
                    {
                        double ang = double.Parse(eltParam["value"].InnerText);
                        ang += 90;
                        while (ang > 360)
                        {
                            ang -= 360;
                        }

                        ((OFXDoubleParameter)effect["Angle"]).Value = ang;
                    }
                    break;
            }
        }


        /// <summary>
        /// A Center parameter also fixes the star shape: 2 arms, ratio 0.75, 1 cycle and angle 0.
        /// These defaults are applied only when a Center parameter is present in the XML. Border is
        /// divided by 100.
        /// </summary>
        private void SonyStarWipeParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            switch (eltParam["name"].InnerText)
            {
                case "Center":
                    ImportCenterParameter((OFXDouble2DParameter)effect["Center"], eltParam);

                    ((OFXIntegerParameter)effect["Arms"]).Value = 2;
                    ((OFXDoubleParameter)effect["Ratio"]).Value = 0.75;
                    ((OFXIntegerParameter)effect["Cycles"]).Value = 1;
                    ((OFXDoubleParameter)effect["Angle"]).Value = 0;
                    break;
                case "Border":
                    ((OFXDoubleParameter)effect["Border"]).Value = double.Parse(eltParam["value"].InnerText) / 100;
                    break;
                case "Color":
                    ImportColorParameter((OFXRGBParameter)effect["BorderColor"], eltParam);
                    break;
            }
        }


        /// <summary>
        /// The 1-based Edge value indexes the table {2,0,3,1}, which selects a plugin choice. For
        /// example, value 1 picks choice 2 and value 3 picks choice 3. Values outside 1 to 4 go
        /// past the table. SqueezePreviousImage is turned on alongside. The border parameter here
        /// is named "BorderSize".
        /// </summary>
        private void SonySqueezeParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            int[] edges;
            switch (eltParam["name"].InnerText)
            {
                case "Edge":
                    edges = new int[] { 2, 0, 3, 1 };
                    OFXChoiceParameter choiceParam = (OFXChoiceParameter)effect["Start"];
                    choiceParam.Value = choiceParam.Choices[edges[int.Parse(eltParam["value"].InnerText) - 1]];
                    ((OFXBooleanParameter)effect["SqueezePreviousImage"]).Value = true;
                    break;
                case "BorderSize":
                    ((OFXDoubleParameter)effect["Border"]).Value = double.Parse(eltParam["value"].InnerText) / 100;
                    break;
                case "Color":
                    ImportColorParameter((OFXRGBParameter)effect["BorderColor"], eltParam);
                    break;
            }
        }


        /// <summary>
        /// Only the direction is transferred, as a 1-based choice index. Start Wipe, Center and
        /// Border have no target in the plugin, so a non-default value is reported through the log
        /// and otherwise dropped.
        /// </summary>
        private void SonyClockWipeParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            OFXChoiceParameter choiceParam;
            switch (eltParam["name"].InnerText)
            {
                case "Wipe Direction":
                    choiceParam = (OFXChoiceParameter)effect["Direction"];
                    choiceParam.Value = choiceParam.Choices[int.Parse(eltParam["value"].InnerText) - 1];
                    break;
                case "Start Wipe":
                    if (double.Parse(eltParam["value"].InnerText) > 0)
                    {
                        log(Fcp7ImportRes.LogClockWipeNoStarWipe);
                    }
                    break;
                case "Center":
                    if (double.Parse(eltParam["value"]["horiz"].InnerText) != 0 || double.Parse(eltParam["value"]["vert"].InnerText) != 0)
                    {
                        log(Fcp7ImportRes.LogClockWipeNoCenter);
                    }
                    break;
                case "Border":
                    if (double.Parse(eltParam["value"].InnerText) != 0)
                    {
                        log(Fcp7ImportRes.LogClockWipeNoBorder);
                    }
                    break;
            }
        }


        /// <summary>
        /// The 1-based Split value maps through {1,0,0,0}: value 1 picks choice 1 and values 2 to 4
        /// pick choice 0. Border is divided by 10 here, not 100, so 5 becomes 0.5. An off-centre
        /// Center is only logged.
        /// </summary>
        private void SonyBarnDoorParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            int[] edges;
            switch (eltParam["name"].InnerText)
            {
                case "Split":
                    edges = new int[] { 1, 0, 0, 0 };
                    OFXChoiceParameter choiceParam = (OFXChoiceParameter)effect["Orientation"];
                    choiceParam.Value = choiceParam.Choices[edges[int.Parse(eltParam["value"].InnerText) - 1]];
                    break;
                case "Center":
                    if (double.Parse(eltParam["value"]["horiz"].InnerText) != 0 || double.Parse(eltParam["value"]["vert"].InnerText) != 0)
                    {
                        log(Fcp7ImportRes.LogBarnDoorNoCenter);
                    }
                    break;
                case "Border":
                    ((OFXDoubleParameter)effect["BorderSize"]).Value = double.Parse(eltParam["value"].InnerText) / 10;
                    break;
                case "Color":
                    ImportColorParameter((OFXRGBParameter)effect["BorderColor"], eltParam);
                    break;
            }
        }


        /// <summary>
        /// The angle must be one of the exact strings "0", "180", "270" or "90". Any other text,
        /// including "90.0", throws. The angle picks a Direction choice, and PushOffPreviousImage
        /// is turned on. Border is divided by 10.
        /// </summary>
        private void SonyPushParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            int index;
            switch (eltParam["name"].InnerText)
            {
                case "Angle":
                    index = 0;
                    switch (eltParam["value"].InnerText)
                    {
                        case "0": index = 0; break;
                        case "180": index = 1; break;
                        case "270": index = 2; break;
                        case "90": index = 3; break;
                        default: throw new Exception(Fcp7ImportRes.ErrorPushInvalidAngle);
                    }
                    ((OFXChoiceParameter)effect["Direction"]).Value = ((OFXChoiceParameter)effect["Direction"]).Choices[index];

                    ((OFXBooleanParameter)effect["PushOffPreviousImage"]).Value = true;
                    break;
                case "Border":
                    ((OFXDoubleParameter)effect["BorderSize"]).Value = double.Parse(eltParam["value"].InnerText) / 10;
                    break;
                case "Color":
                    ImportColorParameter((OFXRGBParameter)effect["BorderColor"], eltParam);
                    break;
            }
        }


        /// <summary>
        /// Uses the same angle-to-choice table as the push transition, with the swap error message.
        /// Border is divided by 10. No extra flag is set.
        /// </summary>
        private void SonySwapParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            int index;
            switch (eltParam["name"].InnerText)
            {
                case "Angle":
                    index = 0;
                    switch (eltParam["value"].InnerText)
                    {
                        case "0": index = 0; break;
                        case "180": index = 1; break;
                        case "270": index = 2; break;
                        case "90": index = 3; break;
                        default: throw new Exception(Fcp7ImportRes.ErroSwapInvalidAngle);
                    }
                    ((OFXChoiceParameter)effect["Direction"]).Value = ((OFXChoiceParameter)effect["Direction"]).Choices[index];
                    break;
                case "Border":
                    ((OFXDoubleParameter)effect["BorderSize"]).Value = double.Parse(eltParam["value"].InnerText) / 10;
                    break;
                case "Color":
                    ImportColorParameter((OFXRGBParameter)effect["BorderColor"], eltParam);
                    break;
            }
        }

        /// <summary>
        /// Searches the parameter children of eltParam's own parent (the effect) for the first one
        /// whose name matches, and returns null if none does. The search includes eltParam itself.
        /// </summary>
        private XmlElement getSiblingParameter(XmlElement eltParam, String siblingName)
        {
            XmlElement parentNode = (XmlElement)eltParam.ParentNode;
            XmlElement toRet = null;
            foreach (XmlElement parameter in parentNode.SelectNodes("parameter"))
            {
                if (parameter["name"].InnerText == siblingName)
                {
                    toRet = parameter;
                    break;
                }
            }
            return toRet;
        }


        /// <summary>
        /// The angle is reduced by 90 and raised by 360 until it is non-negative, so 45 becomes -45
        /// and then 315. For Feather Edges, the sibling Border parameter gives the amount. With
        /// feathering on, a border of 30 sets Feather to 0.3. With feathering off and a positive
        /// border, only a log entry is written. With feathering off and a zero border, Feather is
        /// set to 0.
        /// </summary>
        private void SonyLinearWipeParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            switch (eltParam["name"].InnerText)
            {
                case "Angle":
                    {
                        double ang = double.Parse(eltParam["value"].InnerText) - 90;
                        while (ang < 0)
                        {
                            ang += 360;
                        }
                        ((OFXDoubleParameter)effect["Angle"]).Value = ang;
                    }
                    break;
                case "Feather Edges":
                    // Uses bool.Parse, so the value must be "true" or "false" (case-insensitive).
                    bool feather = bool.Parse(eltParam["value"].InnerText);
                    XmlElement borderElt = getSiblingParameter(eltParam, "Border");
                    if (borderElt == null)
                    {
                        if (feather)
                        {
                            log(Fcp7ImportRes.LogLinearWipeNoBorderWithFeather);
                        }
                        break;
                    }
                    double border = double.Parse(borderElt["value"].InnerText);
                    if (!feather && border > 0)
                    {
                        log(Fcp7ImportRes.LogLinearWipeNoBorder);
                    }
                    else
                    {
                        ((OFXDoubleParameter)effect["Feather"]).Value = border / 100;
                    }
                    break;
            }
        }

        /// <summary>
        /// The plugin takes either a zoom or a blur, so each case checks its sibling first. A value
        /// is applied only when the other one is absent or zero. If both are positive, neither is
        /// applied and the conflict is logged. If both are zero, both cases apply, and the one
        /// later in document order sets EffectType. Center sets the same point as both source and
        /// destination.
        /// </summary>
        private void SonyCrossEffectParamDelegate(OFXEffect effect, XmlElement eltParam)
        {
            switch (eltParam["name"].InnerText)
            {
                case "Zoom":
                    {
                        double zoom = double.Parse(eltParam["value"].InnerText);
                        XmlElement blurElt = getSiblingParameter(eltParam, "Blur");
                        if (blurElt != null)
                        {
                            double blur = double.Parse(blurElt["value"].InnerText);
                            if (blur > 0)
                            {
                                if (zoom > 0)
                                {
                                    log(Fcp7ImportRes.LogCrossEffectNotBoth);
                                }
                                break;
                            }
                        }
                        ((OFXDoubleParameter)effect["EffectSettingsMaxZoom"]).Value = (zoom / 100) * 128;
                        ((OFXChoiceParameter)effect["EffectType"]).Value = ((OFXChoiceParameter)effect["EffectType"]).Choices[1];
                        ((OFXChoiceParameter)effect["ApplyTo"]).Value = ((OFXChoiceParameter)effect["ApplyTo"]).Choices[2];
                        ((OFXDoubleParameter)effect["FadeRange"]).Value = 0;
                    }
                    break;
                case "Center":
                    ImportCenterParameter((OFXDouble2DParameter)effect["EffectSettingsSource"], eltParam);
                    ImportCenterParameter((OFXDouble2DParameter)effect["EffectSettingsDestination"], eltParam);
                    break;
                case "Blur":
                    {
                        double blur = double.Parse(eltParam["value"].InnerText);
                        XmlElement zoomElt = getSiblingParameter(eltParam, "Zoom");
                        if (zoomElt != null)
                        {
                            double zoom = double.Parse(zoomElt["value"].InnerText);
                            if (zoom > 0)
                            {
                                if (blur > 0)
                                {
                                    log(Fcp7ImportRes.LogCrossEffectNotBoth);
                                }
                                break;
                            }
                        }

                        ((OFXDoubleParameter)effect["EffectSettingsMaxBlur"]).Value = blur / 20;
                        ((OFXChoiceParameter)effect["EffectType"]).Value = ((OFXChoiceParameter)effect["EffectType"]).Choices[3];
                        ((OFXChoiceParameter)effect["ApplyTo"]).Value = ((OFXChoiceParameter)effect["ApplyTo"]).Choices[2];
                        ((OFXDoubleParameter)effect["FadeRange"]).Value = 0;
                    }
                    break;
            }
        }

        /// <summary>
        /// Picks a plugin and a parameter mapper by effect name. Some names also get a direction
        /// choice parameter, with the choice indices to use for reverse false and true. The three
        /// dissolve and fade names return early and leave the fade without a transition plugin.
        /// "Slide" is accepted only when its app-specific effect id is "slid", and any other id is
        /// logged and skipped.
        /// </summary>
        private void ImportTransitionEffect(Fade fade, XmlElement eltTransitionItem)
        {
            XmlElement eltEffect = (XmlElement)eltTransitionItem["effect"];

            PlugInNode effectPlugin = null;
            paramDelegate paramDelegate = null;

            String directionParamName = null;
            int directionParamZeroValue = -1;
            int directionParamOneValue = -1;

            String eName = eltEffect["name"].InnerText;
            switch (eName)
            {
                case "Zoom":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Zoom");
                    directionParamName = "Direction";
                    directionParamZeroValue = 0;
                    directionParamOneValue = 1;
                    paramDelegate = SonyZoomParamDelegate;
                    break;
                case "Cross Iris":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Split");
                    directionParamName = "Direction";
                    directionParamZeroValue = 1;
                    directionParamOneValue = 0;
                    paramDelegate = SonySplitParamDelegate;
                    break;
                case "Page Peel":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Page Peel");
                    paramDelegate = SonyPagePeelParamDelegate;
                    break;
                case "Slide":
                    {
                        XmlElement idElt = (XmlElement)eltEffect.SelectSingleNode("appspecificdata/data/qteffectid/whateffect");
                        if (idElt == null || idElt.InnerText != "slid")
                        {
                            log(String.Format(Fcp7ImportRes.LogImportEffectUnknown, idElt == null ? "" : idElt.InnerText));
                            return;
                        }
                        effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Slide");
                        directionParamName = "Direction";
                        directionParamZeroValue = 0;
                        directionParamOneValue = 1;
                        paramDelegate = SonySlideParamDelegate;
                    }
                    break;
                case "Diamond Iris":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Star Wipe");
                    directionParamName = "Direction";
                    directionParamZeroValue = 0;
                    directionParamOneValue = 1;
                    paramDelegate = SonyStarWipeParamDelegate;
                    break;
                case "Cross Stretch":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Squeeze");
                    paramDelegate = SonySqueezeParamDelegate;
                    break;
                case "Clock Wipe":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Clock Wipe");
                    paramDelegate = SonyClockWipeParamDelegate;
                    break;
                case "Additive Dissolve":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Dissolve");
                    paramDelegate = null;
                    break;
                case "Split Slide":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Barn Door");
                    directionParamName = "Direction";
                    directionParamZeroValue = 1;
                    directionParamOneValue = 0;
                    paramDelegate = SonyBarnDoorParamDelegate;
                    break;
                case "Push Slide":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Push");
                    paramDelegate = SonyPushParamDelegate;
                    break;
                case "Swap Slide":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Swap");
                    paramDelegate = SonySwapParamDelegate;
                    break;
                case "Edge Wipe":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Linear Wipe");
                    paramDelegate = SonyLinearWipeParamDelegate;
                    break;
                case "Cross Zoom":
                    effectPlugin = myVegas.PlugIns.GetChildByName("Vegas Cross Effect");
                    paramDelegate = SonyCrossEffectParamDelegate;
                    break;

                // video cross dissolve, do nothing
                case "Cross Dissolve":
                    return;
                case "Fade In Fade Out Dissolve":
                    return;
                case "Cross Fade ( 0dB)":
                    return;
            }

            // The first preset is applied before any mapped parameter. The mapper and direction
            // settings that follow override the preset's values, so this order matters.
            Effect transition = new Effect(effectPlugin);
            fade.Transition = transition;
            fade.Transition.CurrentPreset = fade.Transition.Presets[0];

            if (paramDelegate != null)
            {
                foreach (XmlElement eltParam in eltEffect.SelectNodes("parameter"))
                {
                    paramDelegate(fade.Transition.OFXEffect, eltParam);
                }
            }


            if (directionParamName != null)
            {
                OFXChoiceParameter directionParam = (OFXChoiceParameter)fade.Transition.OFXEffect[directionParamName];
                // The effect must have a reverse element. For example, on "Cross Iris" reverse
                // false selects choice 1 and reverse true selects choice 0.
                bool reverse = bool.Parse(eltEffect["reverse"].InnerText);
                directionParam.Value = directionParam.Choices[reverse ? directionParamOneValue : directionParamZeroValue];
            }
        }

        /// <summary>
        /// Compares two lists as multisets, where order does not matter but repeat counts do. For
        /// example, [a,b,a] matches [a,a,b], but [a,b] does not match [a,c] because c was never
        /// counted. Unequal lengths return false right away.
        /// </summary>
        private Boolean LinksGroupMatch(List<String> group1, List<String> group2)
        {
            if (group1.Count != group2.Count) { return false; }

            Dictionary<String, int> countByLinkId = new Dictionary<String, int>();

            // count contents of group 1
            foreach (String linkId in group1)
            {
                if (countByLinkId.ContainsKey(linkId))
                {
                    countByLinkId[linkId]++;
                }
                else
                {
                    countByLinkId[linkId] = 1;
                }
            }

            // subtract contents of group 2; ensure there's no group 2 links that weren't already in group 1
            foreach (String linkId in group2)
            {
                if (countByLinkId.ContainsKey(linkId))
                {
                    countByLinkId[linkId]--;
                }
                else
                {
                    return false;
                }
            }

            // count all 0's
            foreach (String linkId in countByLinkId.Keys)
            {
                if (countByLinkId[linkId] != 0) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Collects this clipitem's linkclipref ids and stores them as a group unless an equal
        /// multiset is already stored. Linked clipitems that list the same ids therefore produce a
        /// single TrackEventGroup later. A clipitem without links contributes an empty list, stored
        /// at most once.
        /// </summary>
        private void SaveClipItemsLinks(XmlElement eltClipItem)
        {
            List<String> thisGroup = new List<String>();

            foreach (XmlElement eltLink in eltClipItem.SelectNodes("link"))
            {
                thisGroup.Add(eltLink["linkclipref"].InnerText);
            }

            Boolean found = false;
            foreach (List<String> group in clipItemGroups)
            {
                if (LinksGroupMatch(group, thisGroup))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                clipItemGroups.Add(thisGroup);
            }
        }

        /// <summary>
        /// Builds one event for a clipitem. The steps are: compute placement, add the event to the
        /// track and register its id, set fade lengths, apply filters, set mute and speed, attach
        /// the media take with its offset and channels, record links, and finally set pan/crop. The
        /// event must be on the track first, because later steps read trackEvent.Track for
        /// envelopes and log messages.
        /// </summary>
        private void ImportClipItem(Track track, XmlElement eltClipItem)
        {
            Boolean isVideo = track.IsVideo();

            // All four Timecodes start at zero. The fade lengths stay zero unless the clipitem has
            // -1 at a transition edge.
            Timecode tcStart = ProjectTimecode.FromNanos(myProject, 0L);
            Timecode tcLength = ProjectTimecode.FromNanos(myProject, 0L);
            Timecode tcFadeInLength = ProjectTimecode.FromNanos(myProject, 0L);
            Timecode tcFadeOutLength = ProjectTimecode.FromNanos(myProject, 0L);
            GetClipItemStartAndLen(eltClipItem, tcStart, tcLength, tcFadeInLength, tcFadeOutLength);

            TrackEvent trackEvent;
            if (!isVideo)
            {
                // The event is created with no media. The take is added later, once the media
                // stream has been found or created.
                trackEvent = new AudioEvent(myProject, tcStart, tcLength, (string)null);
            }
            else
            {
                trackEvent = new VideoEvent(myProject, tcStart, tcLength, (string)null);
            }

            track.Events.Add(trackEvent);

            // Clipitems without an id are still imported but cannot be resolved when groups are
            // built.
            if (eltClipItem.Attributes["id"] != null)
            {
                clipItemIdTable[eltClipItem.Attributes["id"].InnerText] = trackEvent;
            }

            if (tcFadeInLength.FrameCount > 0)
            {
                // The fade length comes from the adjacent transitionitem. Dissolve and cross-fade
                // names keep a plain fade. Any other named transition is only logged, and the fade
                // keeps its length without an effect.
                trackEvent.FadeIn.Length = tcFadeInLength;

                XmlElement transitionNameElt = (XmlElement)eltClipItem.PreviousSibling.SelectSingleNode("effect/name");
                if (transitionNameElt != null && transitionNameElt.InnerText != "Cross Dissolve" && transitionNameElt.InnerText != "Fade In Fade Out Dissolve" && transitionNameElt.InnerText != "Cross Fade ( 0dB)")
                {
                    log(String.Format(Fcp7ImportRes.LogTransitionEffectIgnored, trackEvent.Start, trackEvent.Track.DisplayIndex));
                }
            }
            if (tcFadeOutLength.FrameCount > 0)
            {
                trackEvent.FadeOut.Length = tcFadeOutLength;

                XmlElement transitionNameElt = (XmlElement)eltClipItem.NextSibling.SelectSingleNode("effect/name");
                if (transitionNameElt != null && transitionNameElt.InnerText != "Cross Dissolve" && transitionNameElt.InnerText != "Fade In Fade Out Dissolve" && transitionNameElt.InnerText != "Cross Fade ( 0dB)")
                {
                    log(String.Format(Fcp7ImportRes.LogTransitionEffectIgnored, trackEvent.Start, trackEvent.Track.DisplayIndex));
                }
            }

            if (!isVideo)
            {
                ImportAudioEvent((AudioEvent)trackEvent, eltClipItem);
            }
            else
            {
                ImportVideoEventEffect((VideoEvent)trackEvent, eltClipItem);
            }

            // <enabled> not a regular property, exists only if muted?
            XmlElement eltEnabled = (XmlElement)eltClipItem.SelectSingleNode("enabled");
            // A missing enabled element means the event plays. Only an explicit "false" mutes it.
            trackEvent.Mute = eltEnabled != null && !bool.Parse(eltEnabled.InnerText);

            // Reads the speed parameter of the time remap filter as a percentage, so 50 gives a
            // playback rate of 0.5.
            XmlElement eltRateSpeed = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"timeremap\"]/parameter[parameterid = \"speed\"]/value");
            if (eltRateSpeed != null)
            {
                trackEvent.PlaybackRate = double.Parse(eltRateSpeed.InnerText) / 100;
            }
            if (eltClipItem["subclipinfo"] != null)
            {
                log(String.Format(Fcp7ImportRes.LogSubclipIgnored, trackEvent.Start, trackEvent.Track.DisplayIndex));
            }

            // Find the source media
            String mediaId = eltClipItem["file"].Attributes["id"].InnerText;
            // The clipitem must have a file element with an id. When that id was not registered
            // from the bins, the pathurl is resolved document-wide, the media is added to the pool
            // root, and it is cached for later clipitems.
            Media mediaRef = (Media)mediaReferences[mediaId];

            if (mediaRef is null)
            {
                var path = VegasCommon.GetImportMediaPath(GetPathurlForClip(eltClipItem["file"]), mediaLocations);
                mediaRef = myProject.MediaPool.AddMedia(path);
                mediaReferences[mediaId] = mediaRef;
            }

            // Takes the first stream of the event's kind. If the media has none, an offline stream
            // of that kind is created, so the take always has a stream to attach to.
            MediaStream mediaStream = !isVideo ? mediaRef.GetAudioStreamByIndex(0) : (MediaStream)mediaRef.GetVideoStreamByIndex(0);
            if (mediaStream == null)
            {
                mediaStream = mediaRef.CreateOfflineStream(isVideo ? MediaType.Video : MediaType.Audio);
            }
            // The clip's own fielddominance sets the stream's field order. When the element is
            // missing or unrecognised, GetFieldOrder returns its fallback value.
            if (isVideo)
            {
                ((VideoStream)mediaStream).FieldOrder = GetFieldOrder(eltClipItem["fielddominance"]);
            }

            trackEvent.AddTake(mediaStream, true);
            // The clipitem's in point, in frames, becomes the take offset into the source.
            trackEvent.ActiveTake.Offset = ProjectTimecode.FromFrames(myProject, long.Parse(eltClipItem["in"].InnerText));

            // Channel routing applies only to audio with online media, and trackindex is 1-based,
            // so 2 becomes 0-based index 1. Media with more than two channels gets that single
            // channel selected. Otherwise index 0 maps mono to left and any other index maps mono
            // to right.
            if (!isVideo && !mediaRef.IsOffline())
            {
                int sourceTrackIndex = 0;
                XmlElement eltSourceTrack = (XmlElement)eltClipItem.SelectSingleNode("sourcetrack/trackindex");
                if (eltSourceTrack != null)
                {
                    sourceTrackIndex = int.Parse(eltSourceTrack.InnerText) - 1;
                }

                if (((AudioStream)mediaStream).Channels > 2)		// stereo wav + mctrk -- don't try to choose the channel from the selected track
                {
                    trackEvent.ActiveTake.SetAudioChannels(sourceTrackIndex, 1);
                }
                else
                {
                    ((AudioEvent)trackEvent).Channels = (sourceTrackIndex == 0) ? ChannelRemapping.MonoToLeftPlusToRight : ChannelRemapping.MonoToRightPlusToLeft;
                }
            }


            // Links are recorded only after the event is in clipItemIdTable, so
            // ImportTrackEventGroups can resolve them.
            SaveClipItemsLinks(eltClipItem);

            // Pan/crop setters read the stream's pixel width and height, so they run only for
            // online video. Offline video with pan/crop settings is logged instead.
            if (isVideo && !mediaRef.IsOffline())
            {
                ImportPanCrop((VideoEvent)trackEvent, eltClipItem);
            }
            else if (isVideo && GetPanCropImportType(eltClipItem) != PanCropExport.ExportNotSet)
            {
                log(String.Format(Fcp7ImportRes.LogPanCropOfflineIgnored, trackEvent.Start.ToString(), trackEvent.Track.DisplayIndex));
            }
        }

        /// <summary>
        /// Moves the pan/crop box so the picture centre sits at the normalised offset. With a
        /// previous value, the offset is interpolated first. The target midpoint is half the source
        /// size minus offset times the box side lengths. For example, on a 1920x1080 source with a
        /// full-size box, horiz 0.25 gives 960 - 0.25*1920 = 480, so the box shifts by 480 - 960 =
        /// -480 on X.
        /// </summary>
        private void CenterKeyFrameSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, XmlElement eltCenterValue, XmlElement eltPrevCenterValue, float intermediateCoeficient)
        {
            if (eltCenterValue != null)
            {
                float _x = float.Parse(eltCenterValue["horiz"].InnerText);
                float _y = float.Parse(eltCenterValue["vert"].InnerText);
                if (eltPrevCenterValue != null)
                {
                    float _xp = float.Parse(eltPrevCenterValue["horiz"].InnerText);
                    float _yp = float.Parse(eltPrevCenterValue["vert"].InnerText);
                    _x = _xp + (_x - _xp) * intermediateCoeficient;
                    _y = _yp + (_y - _yp) * intermediateCoeficient;
                }

                float ax = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width / 2;
                float ay = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height / 2;

                float lx = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
                float ly = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);

                float bx = ax - _x * lx;
                float by = ay - _y * ly;
                VideoMotionVertex midpoint = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2, (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);

                float xTrans = bx - midpoint.X;
                float yTrans = by - midpoint.Y;

                keyframe.Bounds = new VideoMotionBounds(keyframe.TopLeft.X + xTrans, keyframe.TopLeft.Y + yTrans, keyframe.TopRight.X + xTrans, keyframe.TopRight.Y + yTrans, keyframe.BottomRight.X + xTrans, keyframe.BottomRight.Y + yTrans, keyframe.BottomLeft.X + xTrans, keyframe.BottomLeft.Y + yTrans);

            }
        }

        private delegate bool KeyframeComparisonDelegate(XmlElement eltKeyframe);

        /// <summary>
        /// Returns the smallest "when" among keyframes accepted by comp, whatever their order. It
        /// returns -1 when elt is null, has no keyframes, or none pass.
        /// </summary>
        private int GetFirstKeyframe(XmlElement elt, KeyframeComparisonDelegate comp)
        {
            int firstKeyframe = -1;
            if (elt != null)
            {
                foreach (XmlElement eltKeyframe in elt.SelectNodes("keyframe"))
                {
                    int when = int.Parse(eltKeyframe["when"].InnerText);
                    if (comp(eltKeyframe))
                    {
                        if (firstKeyframe == -1 || when < firstKeyframe)
                        {
                            firstKeyframe = when;
                        }
                    }
                }
            }
            return firstKeyframe;
        }

        /// <summary>
        /// Accepts any scale other than 100. Given a parameter element instead of a keyframe, it
        /// checks that parameter's static value child, which is how GetPanCropImportType tests
        /// non-keyframed settings.
        /// </summary>
        private bool ScaleKeyframeComparisonDelegate(XmlElement eltKeyframe)
        {
            return (eltKeyframe != null && float.Parse(eltKeyframe["value"].InnerText) != 100);
        }

        /// <summary>
        /// Accepts any value other than 0. Used for aspect, crop edges and rotation, whose neutral
        /// value is 0.
        /// </summary>
        private bool DefaultKeyframeComparisonDelegate(XmlElement eltKeyframe)
        {
            return (eltKeyframe != null && float.Parse(eltKeyframe["value"].InnerText) != 0);
        }

        /// <summary>
        /// Picks one pan/crop mode, because only one is imported per clip. A non-default static
        /// value wins at once, checked in this order: scale, aspect (Scale), left, right, top,
        /// bottom (Crop), then rotation (Rotate). Otherwise the earliest first non-default keyframe
        /// decides. On a tie, Scale beats Crop and Rotate, and Crop beats Rotate. For example,
        /// scale first changing at 30 and left crop at 10 gives Crop. Center and anchor offsets
        /// never select a mode by themselves.
        /// </summary>
        private PanCropExport GetPanCropImportType(XmlElement eltClipItem)
        {
            int scaleKeyframe = -1;
            int aspRatioKeyframe = -1;
            int cropKeyframe = -1;

            XmlElement eltScale = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"basic\"]/parameter[parameterid = \"scale\"]");
            XmlElement eltAspRatio = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"deformation\"]/parameter[parameterid = \"aspect\"]");
            int sp = -1;
            int ap = -1;
            sp = GetFirstKeyframe(eltScale, ScaleKeyframeComparisonDelegate);
            if (sp == -1 && ScaleKeyframeComparisonDelegate(eltScale))
            {
                return PanCropExport.Scale;
            }
            ap = GetFirstKeyframe(eltAspRatio, DefaultKeyframeComparisonDelegate);
            if (ap == -1 && DefaultKeyframeComparisonDelegate(eltAspRatio))
            {
                return PanCropExport.Scale;
            }
            // Combines the scale and aspect keyframe frames: a -1 on one side yields the other,
            // and otherwise the earlier one is kept.
            if (sp == -1 || ap == -1)
            {
                scaleKeyframe = sp == -1 ? ap : sp;
            }
            else
            {
                scaleKeyframe = Math.Min(sp, ap);
            }

            XmlElement eltLeft = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"crop\"]/parameter[parameterid = \"left\"]");
            XmlElement eltRight = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"crop\"]/parameter[parameterid = \"right\"]");
            XmlElement eltTop = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"crop\"]/parameter[parameterid = \"top\"]");
            XmlElement eltBottom = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"crop\"]/parameter[parameterid = \"bottom\"]");
            int l = -1, r = -1, t = -1, b = -1;
            l = GetFirstKeyframe(eltLeft, DefaultKeyframeComparisonDelegate);
            if (l == -1 && DefaultKeyframeComparisonDelegate(eltLeft))
            {
                return PanCropExport.Crop;
            }
            r = GetFirstKeyframe(eltRight, DefaultKeyframeComparisonDelegate);
            if (r == -1 && DefaultKeyframeComparisonDelegate(eltRight))
            {
                return PanCropExport.Crop;
            }

            t = GetFirstKeyframe(eltTop, DefaultKeyframeComparisonDelegate);
            if (t == -1 && DefaultKeyframeComparisonDelegate(eltTop))
            {
                return PanCropExport.Crop;
            }
            b = GetFirstKeyframe(eltBottom, DefaultKeyframeComparisonDelegate);
            if (b == -1 && DefaultKeyframeComparisonDelegate(eltBottom))
            {
                return PanCropExport.Crop;
            }
            // Left/right and top/bottom are merged the same way, then the two results are merged
            // into one earliest crop frame.
            int lr = -1;
            if (l == -1 || r == -1)
            {
                lr = l == -1 ? r : l;
            }
            else
            {
                lr = Math.Min(l, r);
            }
            int tb = -1;
            if (t == -1 || b == -1)
            {
                tb = t == -1 ? b : t;
            }
            else
            {
                tb = Math.Min(t, b);
            }
            if (lr == -1 || tb == -1)
            {
                cropKeyframe = lr == -1 ? tb : lr;
            }
            else
            {
                cropKeyframe = Math.Min(lr, tb);
            }

            XmlElement eltRot = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"basic\"]/parameter[parameterid = \"rotation\"]");
            int rk = -1;
            rk = GetFirstKeyframe(eltRot, DefaultKeyframeComparisonDelegate);
            if (rk == -1 && DefaultKeyframeComparisonDelegate(eltRot))
            {
                return PanCropExport.Rotate;
            }
            // With nothing non-default anywhere, no pan/crop is imported for the clip.
            if (scaleKeyframe == -1 && cropKeyframe == -1 && rk == -1)
            {
                return PanCropExport.ExportNotSet;
            }
            if (scaleKeyframe != -1 && (cropKeyframe == -1 || scaleKeyframe <= cropKeyframe) && (rk == -1 || scaleKeyframe <= rk))
            {
                return PanCropExport.Scale;
            }
            if (cropKeyframe != -1 && (scaleKeyframe == -1 || cropKeyframe < scaleKeyframe) && (rk == -1 || cropKeyframe <= rk))
            {
                return PanCropExport.Crop;
            }
            if (rk != -1 && (scaleKeyframe == -1 || rk < scaleKeyframe) && (cropKeyframe == -1 || rk < cropKeyframe))
            {
                return PanCropExport.Rotate;
            }
            return PanCropExport.ExportNotSet;
        }


        /// <summary>
        /// Scale is a percentage. The box is resized to source size times 100/scale and then moved
        /// back onto its previous midpoint. For example, 200% on 1920x1080 gives a 960x540 box
        /// centred where the old box was, which shows a magnified picture.
        /// </summary>
        private void ScaleKeyframe(VideoEvent trackEvent, VideoMotionKeyframe keyframe, XmlElement eltScaleValue, XmlElement eltPrevScaleValue, float intermediateCoeficient)
        {
            float scale = float.Parse(eltScaleValue.InnerText);
            if (eltPrevScaleValue != null)
            {
                float scalePrev = float.Parse(eltPrevScaleValue.InnerText);
                scale = scalePrev + (scale - scalePrev) * intermediateCoeficient;
            }
            float factor = 1 / (scale / 100);

            float w = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float h = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;

            VideoMotionVertex midpoint = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2, (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);

            keyframe.Bounds = new VideoMotionBounds(0, 0, w * factor, 0, w * factor, h * factor, 0, h * factor);

            VideoMotionVertex midpoint2 = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2, (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);
            float xTrans = midpoint.X - midpoint2.X;
            float yTrans = midpoint.Y - midpoint2.Y;

            keyframe.Bounds = new VideoMotionBounds(keyframe.TopLeft.X + xTrans, keyframe.TopLeft.Y + yTrans, keyframe.TopRight.X + xTrans, keyframe.TopRight.Y + yTrans, keyframe.BottomRight.X + xTrans, keyframe.BottomRight.Y + yTrans, keyframe.BottomLeft.X + xTrans, keyframe.BottomLeft.Y + yTrans);
            midpoint = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2, (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);
        }

        /// <summary>
        /// Aspect is a signed percentage stretch. A positive value widens the box: 50 gives
        /// newAR/origAR = 1.5, so the width grows by 1.5. A negative value lengthens the height:
        /// -50 gives 1 - (-0.5) = 1.5. A missing value counts as 0 and leaves the box unchanged.
        /// </summary>
        private void AspectRatioKeyframeSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, XmlElement eltAspectRatioValue, XmlElement eltPrevAspectRatioValue, float intermediateCoeficient)
        {
            float ar = eltAspectRatioValue != null ? float.Parse(eltAspectRatioValue.InnerText) : 0;
            float tw = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float th = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
            float origAR = (float)(tw / th);
            float ol = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
            float oh = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);

            VideoMotionBounds bnds = keyframe.Bounds;
            // When interpolating, one side is first reset to the source aspect relative to the
            // other. This removes the previous keyframe's stretch, rebuilding the width from the
            // height when arp is positive and the height from the width when it is negative.
            if (eltPrevAspectRatioValue != null)
            {
                float arp = float.Parse(eltPrevAspectRatioValue.InnerText);
                ar = arp + (ar - arp) * intermediateCoeficient;
                if (arp > 0)
                {
                    ol = tw * (oh / th);
                }
                else if (arp < 0)
                {
                    oh = th * (ol / tw);
                }

                bnds.TopRight.X = bnds.TopLeft.X + ol;
                bnds.BottomRight.X = bnds.BottomLeft.X + ol;
                bnds.BottomLeft.Y = bnds.TopLeft.Y + oh;
                bnds.BottomRight.Y = bnds.TopRight.Y + oh;

                // Adding a new keyframe in the middle
                long eltPrevAspectRatioValueKeyframeFramePosition = long.Parse(eltPrevAspectRatioValue.ParentNode["when"].InnerText);
                long eltAspectRatioValueKeyframeFramePosition = long.Parse(eltAspectRatioValue.ParentNode["when"].InnerText);

                // When the sign flips between the two XML keyframes and this keyframe lies in that
                // span, an extra keyframe is placed where the interpolated aspect reaches zero.
                // For example, ar -20 at frame 0 and 40 at frame 30 gives coef 20/60 and frame 10.
                if (((ar > 0) && (arp < 0)) || ((ar < 0) && (arp > 0)))
                {
                    if ((eltPrevAspectRatioValueKeyframeFramePosition < keyframe.Position.FrameCount) && (eltAspectRatioValueKeyframeFramePosition >= keyframe.Position.FrameCount))
                    {
                        long dist = (long)(eltAspectRatioValueKeyframeFramePosition - eltPrevAspectRatioValueKeyframeFramePosition);
                        float coef = (Math.Abs(arp) / (Math.Abs(arp) + Math.Abs(ar)));
                        long middleKeyFrame = (long)(eltPrevAspectRatioValueKeyframeFramePosition + dist * coef);

                        VideoMotionKeyframe equalKeyframe = null;
                        for (int i = 0; i < trackEvent.VideoMotion.Keyframes.Count; i++)
                        {
                            VideoMotionKeyframe k = trackEvent.VideoMotion.Keyframes[i];
                            if (k.Position.FrameCount == middleKeyFrame)
                            {
                                equalKeyframe = k;
                                break;
                            }
                        }

                        // After adding the midpoint keyframe, the keyframe being set is looked up
                        // again by its frame position in the keyframe collection.
                        if (equalKeyframe == null)
                        {
                            long currentKeyFrame = keyframe.Position.FrameCount;
                            Timecode kfTc = ProjectTimecode.FromFrames(myProject, middleKeyFrame);
                            equalKeyframe = new VideoMotionKeyframe(myProject, kfTc);
                            trackEvent.VideoMotion.Keyframes.Add(equalKeyframe);

                            for (int i = 0; i < trackEvent.VideoMotion.Keyframes.Count; i++)
                            {
                                VideoMotionKeyframe k = trackEvent.VideoMotion.Keyframes[i];
                                if (k.Position.FrameCount == currentKeyFrame)
                                {
                                    keyframe = k;
                                    break;
                                }
                            }
                        }

                        VideoMotionVertex midpoint = new VideoMotionVertex((equalKeyframe.TopLeft.X + equalKeyframe.BottomRight.X) / 2, (equalKeyframe.TopLeft.Y + equalKeyframe.BottomRight.Y) / 2);

                        float l = VegasCommon.GetLineLength(equalKeyframe.BottomRight, equalKeyframe.BottomLeft);
                        float h = VegasCommon.GetLineLength(equalKeyframe.BottomLeft, equalKeyframe.TopLeft);
                        float k1 = l / h;
                        float scaleFactor = 1;
                        // The inserted keyframe is reset to the source aspect inside its current
                        // box. A box wider than the source keeps its height, a taller one keeps
                        // its width, and the result is then re-centred on the old midpoint.
                        if (k1 > origAR)
                        {
                            scaleFactor = h / th;
                        }
                        else if (k1 < origAR)
                        {
                            scaleFactor = l / tw;
                        }
                        equalKeyframe.Bounds = new VideoMotionBounds(0, 0, tw * scaleFactor, 0, tw * scaleFactor, th * scaleFactor, 0, th * scaleFactor);
                        VideoMotionVertex midpoint2 = new VideoMotionVertex((equalKeyframe.TopLeft.X + equalKeyframe.BottomRight.X) / 2, (equalKeyframe.TopLeft.Y + equalKeyframe.BottomRight.Y) / 2);

                        float xTrans = midpoint.X - midpoint2.X;
                        float yTrans = midpoint.Y - midpoint2.Y;
                        equalKeyframe.Bounds = new VideoMotionBounds(equalKeyframe.TopLeft.X + xTrans, equalKeyframe.TopLeft.Y + yTrans, equalKeyframe.TopRight.X + xTrans, equalKeyframe.TopRight.Y + yTrans, equalKeyframe.BottomRight.X + xTrans, equalKeyframe.BottomRight.Y + yTrans, equalKeyframe.BottomLeft.X + xTrans, equalKeyframe.BottomLeft.Y + yTrans);

                    }
                }
            }

            if (ar != 0)
            {
                if (ar > 0)
                {
                    float newAR = ((ar / 100) + 1) * origAR;
                    bnds.TopRight.X = bnds.TopLeft.X + (ol * (newAR / origAR));
                    bnds.BottomRight.X = bnds.BottomLeft.X + (ol * (newAR / origAR));
                }
                else
                {
                    float newAR = origAR / (1 - (ar / 100));
                    bnds.BottomLeft.Y = bnds.TopLeft.Y + (oh * (origAR / newAR));
                    bnds.BottomRight.Y = bnds.TopRight.Y + (oh * (origAR / newAR));
                }
            }

            keyframe.Bounds = bnds;
        }

        /// <summary>
        /// Shifts the box by the anchor offset times its side lengths, scaled by 1 minus the ratio
        /// of source size to box size. With a box the same shape as the source, 960x540 on
        /// 1920x1080 gives 1 - 1920/960 = -1. So horiz 0.1 gives trX = -96 and the box moves +96. A
        /// full-size box gives 1 - 1 = 0, and the offset has no effect.
        /// </summary>
        private void AnchorPointKeyframeSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, XmlElement eltAnchorPointValue, XmlElement eltPrevAnchorPointValue, float intermediateCoeficient)
        {
            float ax = float.Parse(eltAnchorPointValue["horiz"].InnerText);
            float ay = float.Parse(eltAnchorPointValue["vert"].InnerText);
            if (eltPrevAnchorPointValue != null)
            {
                float axp = float.Parse(eltPrevAnchorPointValue["horiz"].InnerText);
                float ayp = float.Parse(eltPrevAnchorPointValue["vert"].InnerText);
                ax = axp + (ax - axp) * intermediateCoeficient;
                ay = ayp + (ay - ayp) * intermediateCoeficient;
            }

            float resFinalByX = 0;
            float resFinalByY = 0;
            float hRes = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float vRes = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;
            float w = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
            float h = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);
            float r = hRes / vRes;
            float rs = w / h;

            float resW = hRes;
            float resH = w;

            // When the box and source aspects differ, the axis is corrected by the ratio of the
            // two aspects, and the other dimension is used for the size factor.
            if (rs > r)
            {
                resFinalByX += r / rs;
                resW = vRes;
                resH = h;
            }
            else if (rs < r)
            {
                resFinalByY += rs / r;
                resW = hRes;
                resH = w;
            }

            float foundFactor = (resW / resH);

            resFinalByX = resFinalByX > 0 ? foundFactor * resFinalByX : foundFactor;
            resFinalByY = resFinalByY > 0 ? foundFactor * resFinalByY : foundFactor;

            resFinalByX = 1 - resFinalByX;
            resFinalByY = 1 - resFinalByY;

            float trX = ax * w * resFinalByX;
            float trY = ay * h * resFinalByY;

            keyframe.Bounds = new VideoMotionBounds(keyframe.TopLeft.X - trX, keyframe.TopLeft.Y - trY, keyframe.TopRight.X - trX, keyframe.TopRight.Y - trY, keyframe.BottomRight.X - trX, keyframe.BottomRight.Y - trY, keyframe.BottomLeft.X - trX, keyframe.BottomLeft.Y - trY);
        }

        /// <summary>
        /// Shape of every pan/crop setter. eltPrevValue is null when there is nothing to
        /// interpolate from. intermediateCoeficient is the 0-to-1 position between the previous and
        /// current XML keyframes.
        /// </summary>
        private delegate void PanCropKeyframeSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, XmlElement eltValue, XmlElement eltPrevValue, float intermediateCoeficient);

        /// <summary>
        /// Walks the XML keyframes in order and writes into the event's existing motion keyframes.
        /// Keyframes strictly after the previous XML keyframe and before the current one's index
        /// get an interpolated value. For example, with 100 at frame 0 and 200 at frame 20, a
        /// keyframe at 10 gets fraction 0.5 and value 150. Keyframes at or past the current index
        /// get the current value, and later XML keyframes overwrite them again. Keyframes before
        /// the first XML keyframe are left unchanged.
        /// </summary>
        private void ImportPanCropKeyframes(VideoEvent trackEvent, XmlElement elt, PanCropKeyframeSetter setter)
        {
            if (elt == null) { return; }

            bool keyframesExist = false;
            XmlElement eltPrevKeyframe = null;
            foreach (XmlElement eltKeyframe in elt.SelectNodes("keyframe"))
            {
                keyframesExist = true;

                int currentKeyFrameIndex = VegasCommon.GetKeyframeIndex(trackEvent, long.Parse(eltKeyframe["when"].InnerText));
                for (int j = 0; j < trackEvent.VideoMotion.Keyframes.Count; j++)
                {
                    VideoMotionKeyframe k = trackEvent.VideoMotion.Keyframes[j];
                    long currentKeyframeFramePosition = k.Position.FrameCount;
                    if (eltPrevKeyframe != null && (long.Parse(eltPrevKeyframe["when"].InnerText) < k.Position.FrameCount) && j < currentKeyFrameIndex)
                    {
                        long eltPrevKeyFrameFramePosition = long.Parse(eltPrevKeyframe["when"].InnerText);
                        long eltKeyFrameFramePosition = long.Parse(eltKeyframe["when"].InnerText);
                        float inc = (((float)(k.Position.FrameCount - eltPrevKeyFrameFramePosition)) / (((float)(eltKeyFrameFramePosition - eltPrevKeyFrameFramePosition))));
                        setter(trackEvent, k, eltKeyframe["value"], eltPrevKeyframe["value"], inc);
                    }
                    else if (j >= currentKeyFrameIndex)
                    {
                        XmlElement eltPrevValue = eltPrevKeyframe == null ? null : eltPrevKeyframe["value"];
                        setter(trackEvent, k, eltKeyframe["value"], eltPrevValue, 1);
                    }
                    // If the setter changed this keyframe's position, the loop index moves to the
                    // last keyframe found at the old frame, so iteration continues from the right
                    // place.
                    if (currentKeyframeFramePosition != k.Position.FrameCount)
                    {
                        for (int jj = 0; jj < trackEvent.VideoMotion.Keyframes.Count; jj++)
                        {
                            VideoMotionKeyframe ek = trackEvent.VideoMotion.Keyframes[jj];
                            if (ek.Position.FrameCount == currentKeyframeFramePosition)
                            {
                                j = jj;
                            }
                        }
                    }
                }
                eltPrevKeyframe = eltKeyframe;
            }
            // A parameter with no keyframes applies its static value to every motion keyframe,
            // with no previous value and a fraction of 0.
            if (!keyframesExist)
            {
                foreach (VideoMotionKeyframe k in trackEvent.VideoMotion.Keyframes)
                {
                    setter(trackEvent, k, elt["value"], null, 0);
                }
            }
        }

        /// <summary>
        /// Order matters, because each setter starts from the box the previous one left. Scale sets
        /// the size around the current centre, aspect then stretches one side, center positions the
        /// box using its current side lengths, and the anchor offset shifts it last.
        /// </summary>
        private void ImportPanCropScale(VideoEvent trackEvent, XmlElement eltClipItem)
        {
            XmlElement eltScaleXML = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"basic\"]/parameter[parameterid = \"scale\"]");
            XmlElement eltCenter = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"basic\"]/parameter[parameterid = \"center\"]");
            XmlElement eltCenterOffset = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"basic\"]/parameter[parameterid = \"centerOffset\"]");
            XmlElement eltAspectRatio = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"deformation\"]/parameter[parameterid = \"aspect\"]");

            trackEvent.VideoMotion.ScaleToFill = true;
            trackEvent.MaintainAspectRatio = false;

            ImportPanCropKeyframes(trackEvent, eltScaleXML, ScaleKeyframe);
            ImportPanCropKeyframes(trackEvent, eltAspectRatio, AspectRatioKeyframeSetter);
            ImportPanCropKeyframes(trackEvent, eltCenter, CenterKeyFrameSetter);
            ImportPanCropKeyframes(trackEvent, eltCenterOffset, AnchorPointKeyframeSetter);
        }

        /// <summary>
        /// Moves only the edge named by the parameter's parameterid, so the four crop passes build
        /// up on the same bounds. The value sits either inside a keyframe or directly under the
        /// parameter, which is why the parameter is found one or two levels up. For example, left
        /// 10 on a 1920-wide source puts the left edge at 192, and right 10 puts the right edge at
        /// 1728.
        /// </summary>
        private void CropKeyframeSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, XmlElement eltCropValue, XmlElement eltPrevCropValue, float intermediateCoeficient)
        {
            float w = ((VideoStream)trackEvent.ActiveTake.MediaStream).Width;
            float h = ((VideoStream)trackEvent.ActiveTake.MediaStream).Height;

            VideoMotionBounds bnds = keyframe.Bounds;
            XmlElement eltCropParam = eltCropValue.ParentNode.Name == "keyframe" ? (XmlElement)eltCropValue.ParentNode.ParentNode : (XmlElement)eltCropValue.ParentNode;

            float _crop = float.Parse(eltCropValue.InnerText);
            if (eltPrevCropValue != null)
            {
                float _cropp = float.Parse(eltPrevCropValue.InnerText);
                _crop = _cropp + (_crop - _cropp) * intermediateCoeficient;
            }

            if (eltCropParam["parameterid"].InnerText == "left")
            {
                bnds.TopLeft.X = w * (_crop / 100);
                bnds.BottomLeft.X = w * (_crop / 100);
            }
            else if (eltCropParam["parameterid"].InnerText == "right")
            {
                bnds.TopRight.X = w * (1 - (_crop / 100));
                bnds.BottomRight.X = w * (1 - (_crop / 100));
            }
            else if (eltCropParam["parameterid"].InnerText == "top")
            {
                bnds.TopLeft.Y = h * (_crop / 100);
                bnds.TopRight.Y = h * (_crop / 100);
            }
            else if (eltCropParam["parameterid"].InnerText == "bottom")
            {
                bnds.BottomLeft.Y = h * (1 - (_crop / 100));
                bnds.BottomRight.Y = h * (1 - (_crop / 100));
            }
            keyframe.Bounds = bnds;
        }

        /// <summary>
        /// Scale-to-fill is turned off here, unlike the scale and rotate paths.
        /// </summary>
        private void ImportPanCropCrop(VideoEvent trackEvent, XmlElement eltClipItem)
        {
            XmlElement eltLeft = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"crop\"]/parameter[parameterid = \"left\"]");
            XmlElement eltRight = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"crop\"]/parameter[parameterid = \"right\"]");
            XmlElement eltTop = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"crop\"]/parameter[parameterid = \"top\"]");
            XmlElement eltBottom = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"crop\"]/parameter[parameterid = \"bottom\"]");
            trackEvent.MaintainAspectRatio = false;
            trackEvent.VideoMotion.ScaleToFill = false;

            ImportPanCropKeyframes(trackEvent, eltLeft, CropKeyframeSetter);
            ImportPanCropKeyframes(trackEvent, eltRight, CropKeyframeSetter);
            ImportPanCropKeyframes(trackEvent, eltTop, CropKeyframeSetter);
            ImportPanCropKeyframes(trackEvent, eltBottom, CropKeyframeSetter);
        }

        /// <summary>
        /// Sets the keyframe's Center from the box centre plus the offset times the box width and
        /// height. For example, a 1920x1080 box centred at (960,540) with offsets 0.1 and -0.2 gets
        /// centre (1152,324).
        /// </summary>
        private void AnchPointRotateKeyframeSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, XmlElement eltAnchValue, XmlElement eltPrevAnchValue, float intermediateCoeficient)
        {
            float l = VegasCommon.GetLineLength(keyframe.BottomRight, keyframe.BottomLeft);
            float h = VegasCommon.GetLineLength(keyframe.BottomLeft, keyframe.TopLeft);
            VideoMotionVertex keyCenter = new VideoMotionVertex((keyframe.TopLeft.X + keyframe.BottomRight.X) / 2, (keyframe.TopLeft.Y + keyframe.BottomRight.Y) / 2);

            float xTrans = float.Parse(eltAnchValue["horiz"].InnerText);
            float yTrans = float.Parse(eltAnchValue["vert"].InnerText);
            if (eltPrevAnchValue != null)
            {
                float xTransp = float.Parse(eltPrevAnchValue["horiz"].InnerText);
                float yTransp = float.Parse(eltPrevAnchValue["vert"].InnerText);
                xTrans = xTransp + (xTrans - xTransp) * intermediateCoeficient;
                yTrans = yTransp + (yTrans - yTransp) * intermediateCoeficient;
            }

            float newCenterx = keyCenter.X + xTrans * l;
            float newCentery = keyCenter.Y + yTrans * h;
            keyframe.Center = new VideoMotionVertex(newCenterx, newCentery);
        }

        private void RotateKeyframeSetter(VideoEvent trackEvent, VideoMotionKeyframe keyframe, XmlElement eltRotateValue, XmlElement eltPrevRotateValue, float intermediateCoeficient)
        {
            double toRotate = double.Parse(eltRotateValue.InnerText);
            if (eltPrevRotateValue != null)
            {
                double toRotatep = double.Parse(eltPrevRotateValue.InnerText);
                toRotate = toRotatep + (toRotate - toRotatep) * intermediateCoeficient;
            }

            // Converts degrees to radians with the sign reversed, since -d/36000*200π equals
            // -d*π/180. For example, 90 gives -π/2.
            double fRotation = (-1 * toRotate / 36000) * (200 * Math.PI);

            keyframe.RotateBy(fRotation);
        }


        /// <summary>
        /// Center runs first, then the anchor point, then rotation, so RotateBy works on a keyframe
        /// whose position and centre are already set. Aspect is kept during this mode.
        /// </summary>
        private void ImportPanCropRotate(VideoEvent trackEvent, XmlElement eltClipItem)
        {
            XmlElement eltCenter = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"basic\"]/parameter[parameterid = \"center\"]");
            XmlElement eltRotate = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"basic\"]/parameter[parameterid = \"rotation\"]");
            XmlElement eltCenterOffset = (XmlElement)eltClipItem.SelectSingleNode("filter/effect[effectid = \"basic\"]/parameter[parameterid = \"centerOffset\"]");

            trackEvent.VideoMotion.ScaleToFill = true;
            trackEvent.MaintainAspectRatio = true;

            ImportPanCropKeyframes(trackEvent, eltCenter, CenterKeyFrameSetter);
            ImportPanCropKeyframes(trackEvent, eltCenterOffset, AnchPointRotateKeyframeSetter);
            ImportPanCropKeyframes(trackEvent, eltRotate, RotateKeyframeSetter);
        }

        /// <summary>
        /// Dispatches to the chosen mode. ExportNotSet leaves the event's motion untouched.
        /// </summary>
        private void ImportPanCrop(VideoEvent trackEvent, XmlElement eltClipItem)
        {
            PanCropExport pcType = GetPanCropImportType(eltClipItem);
            if (pcType == PanCropExport.Scale)
            {
                ImportPanCropScale(trackEvent, eltClipItem);
            }
            else if (pcType == PanCropExport.Crop)
            {
                ImportPanCropCrop(trackEvent, eltClipItem);
            }
            else if (pcType == PanCropExport.Rotate)
            {
                ImportPanCropRotate(trackEvent, eltClipItem);
            }
        }

        /// <summary>
        /// Whether tracks are video or audio is decided by the element name. Each track element
        /// adds a new track after the existing ones. Clipitems are imported in document order.
        /// Transitionitems are not visited here, because clipitems read them as their siblings.
        /// </summary>
        private void ImportTracks(XmlElement eltTracks)
        {
            bool isVideo = (eltTracks.Name == "video");

            foreach (XmlElement eltTrack in eltTracks.SelectNodes("track"))
            {
                Track track = !isVideo ? myProject.AddAudioTrack() : (Track)myProject.AddVideoTrack();

                if (!isVideo)
                {
                    ((AudioTrack)track).Volume = 3.98109f;
                }

                XmlNodeList eltEnabledMute = eltTrack.SelectNodes("enabled");
                // The first enabled element decides mute, and a track without one stays unmuted.
                track.Mute = (0 < eltEnabledMute.Count) && !bool.Parse(eltEnabledMute[0].InnerText);

                foreach (XmlElement eltClipItem in eltTrack.SelectNodes("clipitem"))
                {
                    ImportClipItem(track, eltClipItem);
                }
            }
        }

        private void ImportMarkersAndRegions(XmlElement eltSequence)
        {
            // Markers & Regions
            foreach (XmlElement eltMarker in eltSequence.SelectNodes("marker"))
            {
                // An out of -1 marks a point marker at "in". Any other out makes a region of out -
                // in frames, so in 100 and out 150 gives a 50-frame region at frame 100. Each
                // marker needs a descendant name element.
                if (long.Parse(eltMarker["out"].InnerText) != -1)
                {
                    Region marker = new Region(
                            ProjectTimecode.FromFrames(myProject, long.Parse(eltMarker["in"].InnerText)),
                            ProjectTimecode.FromFrames(myProject, long.Parse(eltMarker["out"].InnerText) - long.Parse(eltMarker["in"].InnerText)),
                            eltMarker.GetElementsByTagName("name")[0].InnerText);
                    myProject.Regions.Add(marker);
                }
                else
                {
                    Marker marker = new Marker(
                            ProjectTimecode.FromFrames(myProject, long.Parse(eltMarker["in"].InnerText)),
                            eltMarker.GetElementsByTagName("name")[0].InnerText);
                    myProject.Markers.Add(marker);
                }
            }
        }

        /// <summary>
        /// Missing anamorphic defaults to false. Missing pixelaspectratio keeps a placeholder
        /// string that matches no case, so square pixels (1.0) are used. Only the PAL-601, NTSC-601
        /// and HD-(1440x1080) names change the ratio, and the two 601 names also depend on the
        /// anamorphic flag.
        /// </summary>
        private void ImportPixelAspectRatio(XmlElement eltSequence)
        {
            // <anamorphic>
            bool anamorphic = false;
            XmlNode eltAnamorphic = eltSequence.SelectSingleNode("media/video/format/samplecharacteristics/anamorphic");
            if (eltAnamorphic != null)
            {
                anamorphic = bool.Parse(eltAnamorphic.InnerText);
            }

            // <pixelaspectratio>
            string pixelaspectratio = "default...";
            XmlNode eltPixelAspectRatio = eltSequence.SelectSingleNode("media/video/format/samplecharacteristics/pixelaspectratio");
            if (eltPixelAspectRatio != null)
            {
                pixelaspectratio = eltPixelAspectRatio.InnerText;
            }

            // set the aspect ratio
            myProject.Video.PixelAspectRatio = 1.0;
            if (pixelaspectratio == "PAL-601" && !anamorphic)
            { myProject.Video.PixelAspectRatio = 59.0 / 54.0; }
            else if (pixelaspectratio == "PAL-601" & anamorphic)
            { myProject.Video.PixelAspectRatio = 118.0 / 81.0; }
            else if (pixelaspectratio == "NTSC-601" && !anamorphic)
            { myProject.Video.PixelAspectRatio = 10.0 / 11.0; }
            else if (pixelaspectratio == "NTSC-601" & anamorphic)
            { myProject.Video.PixelAspectRatio = 40.0 / 33.0; }
            else if (pixelaspectratio == "HD-(1440x1080)")
            { myProject.Video.PixelAspectRatio = 4.0 / 3.0; }
            else
            { myProject.Video.PixelAspectRatio = 1.0; }
        }

        /// <summary>
        /// The rate element needs both timebase and ntsc. When ntsc is true, the timebase is scaled
        /// by 1000/1001, so 30 becomes about 29.97. This has to run before tracks, because envelope
        /// keyframe times are divided by this frame rate.
        /// </summary>
        private void ImportFrameRate(XmlElement eltSequence)
        {
            XmlElement eltRate = (XmlElement)eltSequence.SelectSingleNode("media/video/format/samplecharacteristics/rate");
            myProject.Video.FrameRate = double.Parse(eltRate["timebase"].InnerText);

            // for DropFrame framerate
            bool ntsc = bool.Parse(eltRate["ntsc"].InnerText);
            if (ntsc) { myProject.Video.FrameRate *= 1000.0 / 1001.0; }
        }

        /// <summary>
        /// Maps lower, upper and none to the three field orders. A missing element or any other
        /// text returns VideoFieldOrder cast from -1, which is not one of those three members.
        /// </summary>
        private VideoFieldOrder GetFieldOrder(XmlElement eltFieldDominance)
        {
            VideoFieldOrder foValue = (VideoFieldOrder)(-1);
            if (eltFieldDominance != null)
            {
                switch (eltFieldDominance.InnerText)
                {
                    case "lower":
                        foValue = VideoFieldOrder.LowerFieldFirst;
                        break;
                    case "upper":
                        foValue = VideoFieldOrder.UpperFieldFirst;
                        break;
                    case "none":
                        foValue = VideoFieldOrder.ProgressiveScan;
                        break;
                }
            }
            return foValue;
        }

        /// <summary>
        /// Width and height must be present under samplecharacteristics. Pixel aspect, frame rate
        /// and field order follow from the same format block.
        /// </summary>
        private void ImportVideoFormat(XmlElement eltSequence)
        {
            // <width>
            XmlElement eltVideoWidth = (XmlElement)eltSequence.SelectSingleNode("media/video/format/samplecharacteristics/width");
            myProject.Video.Width = int.Parse(eltVideoWidth.InnerText);

            // <height>
            XmlElement eltVideoHeight = (XmlElement)eltSequence.SelectSingleNode("media/video/format/samplecharacteristics/height");
            myProject.Video.Height = int.Parse(eltVideoHeight.InnerText);

            ImportPixelAspectRatio(eltSequence);

            ImportFrameRate(eltSequence);

            myProject.Video.FieldOrder = GetFieldOrder((XmlElement)eltSequence.SelectSingleNode("media/video/format/samplecharacteristics/fielddominance"));
        }

        /// <summary>
        /// Creates one project group per stored link list, adding the events found through
        /// clipItemIdTable. It runs after all tracks of the sequence so every linked clipitem
        /// already has its event. Clearing the list keeps a later sequence from creating these
        /// groups again.
        /// </summary>
        private void ImportTrackEventGroups()
        {
            foreach (List<String> item in clipItemGroups)
            {
                TrackEventGroup group = new TrackEventGroup(myProject);
                myProject.Groups.Add(group);
                foreach (string guid in item)
                {
                    group.Add((TrackEvent)clipItemIdTable[guid]);
                }
            }
            clipItemGroups.Clear();
        }

        private void ImportSequence(XmlElement eltSequence)
        {
            // The format comes first so the frame rate is in place before any clip automation is
            // converted.
            ImportVideoFormat(eltSequence);

            // Video tracks are created before audio tracks. A sequence missing either media
            // element simply skips it.
            List<XmlElement> tracks = new List<XmlElement>();
            tracks.Add((XmlElement)eltSequence.SelectSingleNode("media/video"));
            tracks.Add((XmlElement)eltSequence.SelectSingleNode("media/audio"));
            foreach (XmlElement eltTracks in tracks)
            {
                if (eltTracks != null)
                {
                    ImportTracks(eltTracks);
                }
            }
            ImportTrackEventGroups();

            ImportMarkersAndRegions(eltSequence);
        }
    }
}
