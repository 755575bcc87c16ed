/*
 * Finds or adds a Color Grading video effect at one chosen level: the single selected video event,
 * the first selected video track, the first selected media with video, or the first video bus
 * track. It caches that effect, its owner and a name-keyed map of its OFX parameters in static
 * fields. ValidationLevel picks the level from the instance's FxLevels and fills that shared
 * state. The static setters resolve only while no effect is cached, so a cached effect is reused
 * until Reset or a removal clears it. The getters read only the parameter map, so a resolve must
 * have run first. Curve strings are parsed into points and compared with the parameter default,
 * with a shortcut for identity curves.
 */
using CalsaVel.RaldaVo;
using CalsaVel.Vegas.ColorGradingPanel;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Threading;
namespace CalsaVel.Vegas.ColorGradingPanel.Controls
{
    /// <summary>
    /// Only _vegas and _fxLevels belong to an instance; everything a resolve produces is static, so
    /// it is shared by every instance and every caller of the static setters and getters.
    /// </summary>
    public class Validation
    {
        /// <summary>
        /// Carries the three channel values read from a color wheel; only GetWheelRGBValues builds
        /// it, and only SetRGBParameterValue reads it.
        /// </summary>
        private struct RGBTriple
        {
            public double R { get; set; }
            public double G { get; set; }
            public double B { get; set; }
            public RGBTriple(double r, double g, double b)
            {
                R = r;
                G = g;
                B = b;
            }
        }

        /// <summary>
        /// Selects the owner the effect is looked up on. NotAssigned has no case in
        /// ValidationLevel, so that call returns whatever effect is already cached, while None
        /// always returns null.
        /// </summary>
        public enum FxLevels
        {
            NotAssigned = -1,
            None = 0,
            Event = 1,
            Track = 2,
            Media = 3,
            BusTrack = 4
        }

        /// <summary>
        /// Each lookup matches this value against an effect's PlugIn.UniqueID, and it is also
        /// passed to FindChildByUniqueID when the effect must be added. It is a public mutable
        /// static, so assigning it changes every later lookup.
        /// </summary>
        public static string FXID_COLORGRADING = "{Svfx:com.vegascreativesoftware:colorgrading}";
        /// <summary>
        /// Title of the dialog shown when the plug-in cannot be found at the track, media or bus
        /// level.
        /// </summary>
        static string scriptName = "Color Grading";
        /// <summary>
        /// Set to true when a level method caches an effect or a setter writes a value.
        /// ValidationLevel, RemoveColorGrading, Reset and the removal methods set it back to false.
        /// </summary>
        public static bool _validationSuccessed = false;
        private Vegas _vegas;
        /// <summary>
        /// Built with ToDictionary whenever an effect is cached, so duplicate parameter names would
        /// throw there. The getters index it directly, so an unknown name raises
        /// KeyNotFoundException rather than returning null.
        /// </summary>
        public static Dictionary<string, OFXParameter> _effectOfx { get; set; } = null;
        /// <summary>
        /// The cached effect; the static setters resolve only while this is null.
        /// </summary>
        public static Effect _effect { get; set; } = null;
        /// <summary>
        /// The event, track, media or bus track that holds the cached effect; it is typed as object
        /// because these four owners have different types.
        /// </summary>
        public static object _effectOwner { get; set; } = null;


        /// <summary>
        /// Fixed at construction; it picks the branch in both ValidationLevel and
        /// RemoveColorGrading.
        /// </summary>
        private readonly FxLevels _fxLevels;

        // The view and the dialog are WPF: they stay in methods of their own, so the lookups that
        // only reach them on a fallback path also run where WPF cannot load.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Vegas ViewVegas() => ColorGrading_View.Instance.Vegas;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShowDialogOk(string title, string text) => CalsaVel.Vegas.VegasUtilities.InformationDialog.ShowDialogOk(title, text);

        /// <summary>
        /// Helper method to get RGB values from a color wheel
        /// </summary>
        private static RGBTriple GetWheelRGBValues(ColorGradingColorBall colorWheel)
        {
            // Copies the wheel's current channel values as they are, with no scaling or
            // conversion.
            return new RGBTriple(
                colorWheel.R_CurrentValue,
                colorWheel.G_CurrentValue,
                colorWheel.B_CurrentValue
            );
        }
        /// <summary>
        /// vegas may be null. The event level then finds no selection because its lookups use
        /// null-conditional access. The media, bus and removal paths replace a null value with the
        /// view's Vegas.
        /// </summary>
        public Validation(Vegas vegas, FxLevels fxLevels)
        {
            _vegas = vegas;
            _fxLevels = fxLevels;
        }

        /// <summary>
        /// Clears all four pieces of shared state; ValidateEventLevel calls it before a fresh
        /// lookup so stale owner and parameter data cannot survive.
        /// </summary>
        public static void Reset()
        {
            _validationSuccessed = false;
            _effect = null;
            _effectOfx = null;
            _effectOwner = null;
        }

        /// <summary>
        /// Determines and resolves the Color Grading effect based on the current FX application level.
        /// </summary>
        /// <returns>The Color Grading effect if found or created; otherwise, null.</returns>
        public Effect ValidationLevel()
        {
            // Cleared before dispatch. The paths that return an already cached effect do not set
            // it back to true, so after such a call it stays false even though an effect is
            // returned.
            _validationSuccessed = false;

            switch (_fxLevels)
            {
                case FxLevels.None:
                    return null;

                case FxLevels.Event:
                    return ValidateEventLevel();

                case FxLevels.Track:
                    return ValidateTrackLevel();

                // ValidateMediaLevel returns _effect or null in every path where _effect is also
                // null, so dropping its result and returning _effect below gives the same value.
                case FxLevels.Media:
                    ValidateMediaLevel();
                    break;

                // The bus-track method returns nothing; its result reaches the caller only through
                // _effect.
                case FxLevels.BusTrack:
                    ValidateBusTrackLevel();
                    break;
            }

            return _effect;
        }

        /// <summary>
        /// Reuses the cached effect only while it still has a non-negative Index and a current
        /// preset. Otherwise it clears the shared state and requires exactly one selected event on
        /// the video tracks. It then reuses an existing Color Grading effect on that event or adds
        /// one.
        /// </summary>
        private Effect ValidateEventLevel()
        {
            // Reutilizzo del singleton se ancora valido
            if (_effect != null && _effect.Index >= 0 && _effect.CurrentPreset != null)
            {
                return _effect;
            }

            // Reset completo se il singleton non è valido
            Reset();

            VideoEvent videoEvent = GetFirstSelectedVideoEvent();
            if (videoEvent == null)
                return null;

            // For example, two selected events give a count of 2, so null is returned, and the
            // shared state stays cleared by the Reset above.
            if (SelectedVideoEventCount() > 1)
                return null;

            if (videoEvent.Effects != null)
            {
                List<Effect> effects = videoEvent.Effects.ToList();
                // An effect already on the event is reused, so repeated calls never stack a second
                // Color Grading instance.
                Effect effect = effects.Find(x => x.PlugIn != null && x.PlugIn.UniqueID == FXID_COLORGRADING);

                if (effect == null)
                {
                    PlugInNode plugIn = _vegas.VideoFX.FindChildByUniqueID(FXID_COLORGRADING);
                    // At this level a missing plug-in returns null without the dialog the other
                    // levels show.
                    if (plugIn == null)
                        return null;

                    effect = new Effect(plugIn);

                    // The addition runs inside an UndoBlock so it is recorded as a single undo
                    // step with the localized label.
                    using (new UndoBlock(_vegas.Project, Basics.LRZ("ColorGrading.AddColorGrading")))
                    {
                        videoEvent.Effects.Add(effect);
                    }
                }

                _effect = effect;
                // The parameter map is built only after the effect is found or added, so it always
                // matches the cached effect.
                _effectOfx = _effect.OFXEffect.Parameters.ToDictionary(ofx => ofx.Name);
                _effectOwner = videoEvent;
                _validationSuccessed = true;

                return _effect;
            }

            return null;
        }
        /// <summary>
        /// Any cached effect is returned without checking its owner or the current selection.
        /// Otherwise the first video track flagged Selected, in project order, is used.
        /// </summary>
        private Effect ValidateTrackLevel()
        {
            if (_effect != null)
            {
                return _effect;
            }

            Track track = _vegas.Project.Tracks.FirstOrDefault(track_ => track_.Selected && track_.IsVideo());

            if (track == null)
                return null;

            Effect effect = null;

            if (track.Effects != null)
            {
                // The first effect with the Color Grading ID is reused; a new one is added only
                // when none is found.
                effect = track.Effects.FirstOrDefault(effect => (effect.PlugIn != null && effect.PlugIn.UniqueID == FXID_COLORGRADING));

                if (effect == null)
                {
                    PlugInNode plugIn = _vegas.VideoFX.FindChildByUniqueID(FXID_COLORGRADING);

                    if (plugIn == null)
                    {
                        ShowDialogOk(scriptName, "Effect not found: " + FXID_COLORGRADING);
                        return null;
                    }

                    effect = new Effect(plugIn);
                    using (new UndoBlock(_vegas.Project, Basics.LRZ("ColorGrading.AddColorGrading")))
                    {
                        track.Effects.Add(effect);
                    }
                }

                // The effect is cached only if it is present in the track's collection after the
                // add. If it is not, _effect stays null and null is returned.
                if (track.Effects.Contains(effect))
                {
                    _effect = effect;
                    _effectOfx = _effect.OFXEffect.Parameters.ToDictionary(ofx => ofx.Name);
                    _effectOwner = track;
                    _validationSuccessed = true;
                }
            }
            return _effect;
        }

        /// <summary>
        /// Same flow as the track level, but the owner is the first selected media from the media
        /// pool, and media without video is rejected before any lookup.
        /// </summary>
        private Effect ValidateMediaLevel()
        {
            if (_effect != null)
            {
                return _effect;
            }
            Media media = GetFirstSelectedMedia();
            if (media == null || !media.HasVideo())
                return null;

            Effect effect = null;

            if (media.Effects != null)
            {
                // The effects collection is copied into a List so Find can be used on it.
                List<Effect> effects = new List<Effect>(media.Effects);
                effect = effects.Find(effect => (effect.PlugIn != null && effect.PlugIn.UniqueID == FXID_COLORGRADING));

                if (effect == null)
                {
                    PlugInNode plugIn = _vegas.VideoFX.FindChildByUniqueID(FXID_COLORGRADING);
                    if (plugIn == null)
                    {
                        ShowDialogOk(scriptName, "Effect not found: " + FXID_COLORGRADING);
                        return null;
                    }
                    effect = new Effect(plugIn);
                    using (new UndoBlock(_vegas.Project, Basics.LRZ("ColorGrading.AddColorGrading")))
                    {
                        media.Effects.Add(effect);
                    }
                }

                // As at the track level, the effect is cached only when the collection reports
                // that it contains it.
                if (media.Effects.Contains(effect))
                {
                    _effect = effect;
                    _effectOfx = _effect.OFXEffect.Parameters.ToDictionary(ofx => ofx.Name);
                    _effectOwner = media;
                    _validationSuccessed = true;
                }
            }
            return _effect;
        }

        /// <summary>
        /// Takes element 0 of the media pool's selected media and returns null when the selection
        /// is empty. A null _vegas is first replaced with the view's Vegas and kept for later calls
        /// on this instance.
        /// </summary>
        private Media GetFirstSelectedMedia()
        {
            if (_vegas == null)
            {
                _vegas = ViewVegas();
            }
            var selectedMedia = _vegas.Project.MediaPool.GetSelectedMedia();

            if (selectedMedia.Length < 1)
            {
                return null;
            }
            return selectedMedia[0];
        }

        /// <summary>
        /// Uses the first bus track whose media type is video, with no selection check. It does not
        /// return early on a cached effect, so it searches on every call and refreshes the shared
        /// state when it succeeds.
        /// </summary>
        private void ValidateBusTrackLevel()
        {
            if (_vegas == null)
            {
                _vegas = ViewVegas();
            }

            Effect effect = null;

            BusTrack busTrack = _vegas.Project.BusTracks.FirstOrDefault(track => track.MediaType == MediaType.Video);

            if (busTrack != null && busTrack.Effects != null)
            {
                List<Effect> effects = new List<Effect>(busTrack.Effects);
                effect = effects.Find(effect => (effect.PlugIn != null && effect.PlugIn.UniqueID == FXID_COLORGRADING));

                if (effect == null)
                {
                    PlugInNode plugIn = _vegas.VideoFX.FindChildByUniqueID(FXID_COLORGRADING);
                    if (plugIn == null)
                    {
                        ShowDialogOk(scriptName, "Effect not found: " + FXID_COLORGRADING);
                        return;
                    }
                    effect = new Effect(plugIn);

                    // This UndoBlock is built with the label alone, unlike the event, track and
                    // media levels, which also pass the project.
                    using (new UndoBlock(Basics.LRZ("ColorGrading.AddColorGrading")))
                    {
                        // effect is replaced by the value AddEffect returns, so the Contains check
                        // below tests that returned effect.
                        effect = busTrack.Effects.AddEffect(plugIn);
                    }
                }

                if (busTrack.Effects.Contains(effect))
                {
                    _effect = effect;
                    _effectOfx = _effect.OFXEffect.Parameters.ToDictionary(ofx => ofx.Name);
                    _effectOwner = busTrack;
                    _validationSuccessed = true;
                }
            }
        }

        /// <summary>
        /// Applies the same rule as the event-level resolve: exactly one selected video event. The
        /// shared state is cleared only when an effect was actually removed; otherwise the cache is
        /// left as it was.
        /// </summary>
        private void RemoveAtEventLevel()
        {
            if (_vegas == null)
            {
                _vegas = ViewVegas();
            }

            VideoEvent videoEvent = GetFirstSelectedVideoEvent();
            if (videoEvent == null)
                return;

            if (SelectedVideoEventCount() > 1)
                return;

            if (videoEvent.Effects != null)
            {
                List<Effect> effects = videoEvent.Effects.ToList();
                // Only the first matching effect is removed; any further Color Grading effects on
                // the event stay.
                Effect effect = effects.Find(x => x.PlugIn != null && x.PlugIn.UniqueID == FXID_COLORGRADING);
                if (effect != null)
                {
                    videoEvent.Effects.Remove(effect);
                    _effect = null;
                    _effectOfx = null;
                    _effectOwner = null;
                    _validationSuccessed = false;
                }
            }
        }

        /// <summary>
        /// Dispatches on the instance's level. The success flag is cleared even when nothing is
        /// removed; None and NotAssigned do nothing else.
        /// </summary>
        public void RemoveColorGrading()
        {
            _validationSuccessed = false;

            switch (_fxLevels)
            {
                case FxLevels.Event:
                    RemoveAtEventLevel();
                    break;

                case FxLevels.Track:
                    RemoveAtTrackLevel();
                    break;

                case FxLevels.Media:
                    RemoveAtMediaLevel();
                    break;

                case FxLevels.BusTrack:
                    RemoveAtBusTrackLevel();
                    break;

                case FxLevels.None:
                default:
                    break;
            }
        }

        /// <summary>
        /// Removes the first Color Grading effect from the first selected video track and clears
        /// the shared state only when one was removed.
        /// </summary>
        private void RemoveAtTrackLevel()
        {
            if (_vegas == null)
            {
                _vegas = ViewVegas();
            }

            Track track = _vegas.Project.Tracks.FirstOrDefault(track_ => track_.Selected && track_.IsVideo());

            if (track == null)
                return;

            Effect effect = null;

            if (track.Effects != null)
            {
                effect = track.Effects.FirstOrDefault(effect => (effect.PlugIn != null && effect.PlugIn.UniqueID == FXID_COLORGRADING));

                if (effect != null)
                {
                    track.Effects.Remove(effect);
                    _effect = null;
                    _effectOfx = null;
                    _effectOwner = null;
                    _validationSuccessed = false;
                }
            }
        }

        /// <summary>
        /// Removes the first Color Grading effect from the first selected media that has video, and
        /// clears the shared state only on removal.
        /// </summary>
        private void RemoveAtMediaLevel()
        {
            if (_vegas == null)
            {
                _vegas = ViewVegas();
            }

            Media media = GetFirstSelectedMedia();

            if (media == null || !media.HasVideo())
                return;

            Effect effect = null;

            if (media.Effects != null)
            {
                List<Effect> effects = new List<Effect>(media.Effects);
                effect = effects.Find(effect => (effect.PlugIn != null && effect.PlugIn.UniqueID == FXID_COLORGRADING));

                if (effect != null)
                {
                    media.Effects.Remove(effect);
                    _effect = null;
                    _effectOfx = null;
                    _effectOwner = null;
                    _validationSuccessed = false;
                }
            }
        }

        /// <summary>
        /// Works on the same bus track the resolve picks: the first video bus track, whether or not
        /// it is selected.
        /// </summary>
        private void RemoveAtBusTrackLevel()
        {
            if (_vegas == null)
            {
                _vegas = ViewVegas();
            }

            Effect effect = null;

            BusTrack busTrack = _vegas.Project.BusTracks.FirstOrDefault(track => track.MediaType == MediaType.Video);

            if (busTrack != null && busTrack.Effects != null)
            {
                List<Effect> effects = new List<Effect>(busTrack.Effects);
                effect = effects.Find(effect => (effect.PlugIn != null && effect.PlugIn.UniqueID == FXID_COLORGRADING));

                if (effect != null)
                {
                    busTrack.Effects.Remove(effect);
                    _effect = null;
                    _effectOfx = null;
                    _effectOwner = null;
                    _validationSuccessed = false;
                }
            }
        }
        /// <summary>
        /// Scans video tracks in project order and each track's events in order, returning the
        /// first selected event. A null Vegas or project yields null.
        /// </summary>
        private VideoEvent GetFirstSelectedVideoEvent()
        {
            var tracks = _vegas?.Project?.Tracks;
            if (tracks == null) return null;

            foreach (Track track in tracks)
            {
                if (track.IsVideo())
                {
                    foreach (VideoEvent videoEvent in track.Events)
                    {
                        if (videoEvent.Selected)
                            return videoEvent;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Static counterpart that returns the same first selected event. OfType skips items that
        /// are not VideoEvent instead of casting them.
        /// </summary>
        public static VideoEvent GetFirstSelectedVideoEvent(Vegas vegas)
        {
            if (vegas == null) return null;
            var project = vegas.Project;
            if (project == null) return null;

            return project.Tracks.Where(track => track.IsVideo())
                                .SelectMany(track => track.Events)
                                .OfType<VideoEvent>()
                                .FirstOrDefault(videoEvent => videoEvent.Selected);
        }

        /// <summary>
        /// Returns null, not an empty list, both when nothing matches and when vegas, its project
        /// or its tracks are null.
        /// </summary>
        public static List<Track> GetSelectedVideoTracks(Vegas vegas)
        {
            var tracksCollection = vegas?.Project?.Tracks?.Where(track => track.Selected && track.IsVideo())?.ToList();
            return tracksCollection?.Any() == true ? tracksCollection : null;
        }

        /// <summary>
        /// Counts selected events on video tracks only; selected events on other track types do not
        /// count. Returns 0 when there is no project.
        /// </summary>
        private int SelectedVideoEventCount()
        {
            var tracks = _vegas?.Project?.Tracks;
            if (tracks == null) return 0;

            int selectedVideoEventCount = 0;
            foreach (Track track in tracks)
            {
                if (track.IsVideo())
                {
                    selectedVideoEventCount += track.Events.Count(trackEvent => trackEvent.Selected);
                }
            }
            return selectedVideoEventCount;
        }

        /// <summary>
        /// Has no null checks on vegas or its project; FirstOrDefault yields null when no media is
        /// selected.
        /// </summary>
        public static Media GetFirstSelectedMedia(Vegas vegas)
        {
            return vegas.Project.MediaPool.GetSelectedMedia().FirstOrDefault();
        }

        /// <summary>
        /// Resolves only while no effect is cached, then looks the name up on the effect itself,
        /// not on the parameter map. A missing name or a parameter of another type makes the
        /// as-cast yield null, and false is returned. Any exception is swallowed and also gives
        /// false.
        /// </summary>
        public static bool SetIntegerParameterValue(string parameterName, int newValue, Vegas vegas, FxLevels fxLevels)
        {
            try
            {
                if (_effect == null)
                {
                    Validation validation = new Validation(vegas, fxLevels);
                    _effect = validation.ValidationLevel();
                }

                if (_effect == null)
                    return false;

                OFXIntegerParameter parameter = _effect.OFXEffect.FindParameterByName(parameterName) as OFXIntegerParameter;

                if (parameter != null)
                {
                        parameter.Value = newValue;
                        _validationSuccessed = true;
                        return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Same flow as the integer setter but for double parameters; SetRGBParameterValue and
        /// SetColorChannelParameterValue write through this method.
        /// </summary>
        public static bool SetParameterValue(string parameterName, double newValue, Vegas vegas, FxLevels fxLevels)
        {
            try
            {
                if (_effect == null)
                {
                    Validation validation = new Validation(vegas, fxLevels);
                    _effect = validation.ValidationLevel();
                }

                if (_effect == null)
                    return false;

                OFXDoubleParameter parameter = _effect.OFXEffect.FindParameterByName(parameterName) as OFXDoubleParameter;

                if (parameter != null)
                {
                        parameter.Value = newValue;
                        _validationSuccessed = true;
                        return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Unlike the other setters, this one does not test for a null effect after resolving. A
        /// null effect makes the parameter lookup throw, the catch swallows it, and nothing is
        /// written. The success flag is never set here.
        /// </summary>
        public static void SetBoolParameter(string parameterName, bool newValue, Vegas vegas, FxLevels fxLevels)
        {
            try
            {
                if (_effect == null)
                {
                    Validation validation = new Validation(vegas, fxLevels);
                    _effect = validation.ValidationLevel();
                }
                OFXBooleanParameter parameter = _effect.OFXEffect.FindParameterByName(parameterName) as OFXBooleanParameter;

                if (parameter != null)
                {
                        parameter.Value = newValue;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A null newValue returns false without writing. Failures are swallowed as in the other
        /// setters.
        /// </summary>
        public static bool SetStringParameterValue(string parameterName, string newValue, Vegas vegas, FxLevels fxLevels, bool checkPath = false)
        {
            try
            {
                if (_effect == null)
                {
                    Validation validation = new Validation(vegas, fxLevels);
                    _effect = validation.ValidationLevel();
                }

                if (_effect == null)
                    return false;

                OFXStringParameter parameter = _effect.OFXEffect.FindParameterByName(parameterName) as OFXStringParameter;

                if (newValue != null && parameter != null)
                {
                    // A blank value always clears the parameter. When checkPath is set, a non-blank
                    // value is written only if a file exists at that path; otherwise false is
                    // returned.
                    if (string.IsNullOrWhiteSpace(newValue) || !checkPath || System.IO.File.Exists(newValue))
                    {
                            parameter.Value = newValue;
                            _validationSuccessed = true;
                            return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// newValue is an index into the parameter's Choices; for example, 2 selects the third
        /// choice. An index outside the list throws, which is caught, and false is returned.
        /// </summary>
        public static bool SetChoiceParameterValue(string parameterName, int newValue, Vegas vegas, FxLevels fxLevels)
        {
            try
            {
                if (_effect == null)
                {
                    Validation validation = new Validation(vegas, fxLevels);
                    _effect = validation.ValidationLevel();
                }

                if (_effect == null)
                    return false;

                OFXChoiceParameter parameter = _effect.OFXEffect.FindParameterByName(parameterName) as OFXChoiceParameter;

                if (parameter != null)
                {
                        parameter.Value = parameter.Choices[newValue];
                        _validationSuccessed = true;
                        return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Writes five doubles named from parameterLabel: _R, _G and _B from the wheel values, and
        /// _U and _V from the thumb translation. Each write resolves and fails on its own, and the
        /// results are not checked. The three slider arguments must be ColorGradingVerticalSlider
        /// instances; the casts below are not guarded.
        /// </summary>
        public static void SetRGBParameterValue(bool blockEventsBeforeInitialization,
            ColorGradingColorBall colorWheel, string parameterLabel,
            object redSliderControl, object greenSliderControl, object blueSliderControl,
            Vegas vegas, FxLevels fxLevels)
        {
            // Nothing is written while the caller reports that initialization is still in
            // progress.
            if (blockEventsBeforeInitialization)
                return;

            var rgb = GetWheelRGBValues(colorWheel);
            double u = colorWheel.m_ColorWheelThumbTranslation.X;
            double v = colorWheel.m_ColorWheelThumbTranslation.Y;

            SetParameterValue(parameterLabel + "_R", rgb.R, vegas, fxLevels);
            SetParameterValue(parameterLabel + "_G", rgb.G, vegas, fxLevels);
            SetParameterValue(parameterLabel + "_B", rgb.B, vegas, fxLevels);
            SetParameterValue(parameterLabel + "_U", u, vegas, fxLevels);
            SetParameterValue(parameterLabel + "_V", v, vegas, fxLevels);

            blockEventsBeforeInitialization = true;
            ((ColorGradingVerticalSlider)redSliderControl).VerticalSliderCurrentValue = (float)rgb.R;
            ((ColorGradingVerticalSlider)greenSliderControl).VerticalSliderCurrentValue = (float)rgb.G;
            ((ColorGradingVerticalSlider)blueSliderControl).VerticalSliderCurrentValue = (float)rgb.B;
            blockEventsBeforeInitialization = false;
        }

        /// <summary>
        /// Builds the channel parameter from the adjustment type and the first character of the
        /// channel. For example, type "X" and channel "Green" give "X_G", with "X_U" and "X_V" for
        /// the thumb position. The wheel thumb is updated from its RGB values before the three
        /// writes.
        /// </summary>
        public static void SetColorChannelParameterValue(ColorGradingColorBall colorBallControl, float newValue, string colorAdjustmentType, string colorChannel, Vegas vegas, FxLevels fxLevels)
        {
            // Get the current thumb position
            var thumbTranslation = colorBallControl.m_ColorWheelThumbTranslation;
            string parameterName = $"{colorAdjustmentType}_{colorChannel[0]}";
            string paramNameU = colorAdjustmentType + "_U";
            string paramNameV = colorAdjustmentType + "_V";
            // Update the color wheel thumb with the new RGB values
            colorBallControl.UpdateWheelThumbFromRGBvalues();

            // The channel value is written first, then U and V; each call resolves and fails on
            // its own.
            SetParameterValue(parameterName, newValue, vegas, fxLevels);
            SetParameterValue(paramNameU, (float)thumbTranslation.X, vegas, fxLevels);
            SetParameterValue(paramNameV, (float)thumbTranslation.Y, vegas, fxLevels);
        }

        /// <summary>
        /// Resolves the effect on every call, so a curve write always follows the current selection
        /// state of the chosen level. The second value is true when the curve being written is
        /// equivalent to the default.
        /// </summary>
        public static (bool Success, bool AreCurvesEquivalent) SetCurveParameterValue(string parameterName, string newValues, Vegas vegas, FxLevels fxLevels)
        {
            // Returns (false, true) whenever no effect, no string parameter of that name, or an
            // exception stops the write.
            try
            {
                // Get reference to the plugin (same as other methods)
                var validation = new Validation(vegas, fxLevels);
                // The result comes from ValidationLevel, which at the track and media levels
                // returns any cached effect.
                Effect effect = validation.ValidationLevel();
                if (effect == null)
                    return (false, true);

                // The equivalence test compares the parameter's default with the new value, not
                // with the value it replaces.
                OFXStringParameter parameter = effect.OFXEffect.FindParameterByName(parameterName) as OFXStringParameter;

                if (parameter != null)
                {
                    // Compare default curve with new values
                    bool areCurvesEquivalent = AreCurvesEquivalent(parameter.Default, newValues);
                    // Set the new value
                    parameter.Value = newValues;
                    // The flag is set only after the write succeeds.
                    _validationSuccessed = true;

                    return (true, areCurvesEquivalent);
                }
            }
            catch (System.Exception)
            {
            }

            return (false, true);
        }

        /// <summary>
        /// Reads the path stored in a string parameter of the cached map. A null map, unknown name
        /// or parameter of another type throws, and the catch rethrows unchanged. A blank path
        /// gives null. A path that lacks a .cube extension or points to no existing file raises
        /// FileNotFoundException.
        /// </summary>
        public static LUT GetStringParameterValueAsLUT(string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
                throw new ArgumentNullException(nameof(parameterName), "Parameter name cannot be null or empty.");

            try
            {
                OFXStringParameter stringParam = (OFXStringParameter)_effectOfx[parameterName];

                if (stringParam == null)
                    throw new ArgumentException($"Parameter '{parameterName}' not found.", nameof(parameterName));
                string fullPath = stringParam.Value;

                if (string.IsNullOrWhiteSpace(fullPath)) return null;

                if (!fullPath.EndsWith(".cube", StringComparison.OrdinalIgnoreCase) ||
                    !System.IO.File.Exists(fullPath))
                    throw new System.IO.FileNotFoundException($"The file '{fullPath}' does not exist or is not a valid .cube file.");

                var info = new System.IO.FileInfo(fullPath);
                string fileName = System.IO.Path.GetFileNameWithoutExtension(fullPath);
                // The LUT gets the file name without extension, the full path, and null for its
                // third argument.
                return new LUT(fileName, info.FullName, null);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the stored string as is, with no file or extension check; errors from the map
        /// lookup or cast propagate.
        /// </summary>
        public static string GetStringParameter(string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
                throw new ArgumentNullException(nameof(parameterName), "Parameter name cannot be null or empty.");

            try
            {
                // return the relative Path
                OFXStringParameter stringParam = (OFXStringParameter)_effectOfx[parameterName];
                if (stringParam == null)
                    throw new ArgumentException($"Parameter '{parameterName}' not found.", nameof(parameterName));
                return stringParam.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Reads a boolean from the cached map. There is no default: a null map, missing name or
        /// wrong type throws.
        /// </summary>
        public static bool GetBooleanParameter(string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
                throw new ArgumentNullException(nameof(parameterName), "Parameter name cannot be null or empty.");

            try
            {
                OFXBooleanParameter boolParam = (OFXBooleanParameter)_effectOfx[parameterName];
                if (boolParam == null)
                    throw new ArgumentException($"Parameter '{parameterName}' not found.", nameof(parameterName));
                return boolParam.Value;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the index of the current choice, the same index SetChoiceParameterValue takes.
        /// </summary>
        public static int GetChoiceParameter(string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
                throw new ArgumentNullException(nameof(parameterName), "Parameter name cannot be null or empty.");

            try
            {
                OFXChoiceParameter choiceParam = (OFXChoiceParameter)_effectOfx[parameterName];
                if (choiceParam == null)
                    throw new ArgumentException($"Parameter '{parameterName}' not found.", nameof(parameterName));
                return choiceParam.Value.Index;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// defaultValue is returned only when no map is cached. With a map present, an unknown name
        /// still throws KeyNotFoundException.
        /// </summary>
        public static int GetIntegerParameter(string parameterName, int defaultValue = 0)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
                throw new ArgumentNullException(nameof(parameterName), "Parameter name cannot be null or empty.");

            try
            {
                if (_effectOfx != null)
                {
                        OFXIntegerParameter intParam = (OFXIntegerParameter)_effectOfx[parameterName];
                        if (intParam == null)
                            throw new ArgumentException($"Parameter '{parameterName}' not found.", nameof(parameterName));
                        return intParam.Value;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return defaultValue;
        }

        /// <summary>
        /// NaN is the default, so callers can tell that no map was cached; an unknown name still
        /// throws.
        /// </summary>
        public static double GetDoubleParameter(string parameterName, double defaultValue = double.NaN)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
                throw new ArgumentNullException(nameof(parameterName), "Parameter name cannot be null or empty.");

            try
            {
                if (_effectOfx != null)
                {
                        OFXDoubleParameter param = (OFXDoubleParameter)_effectOfx[parameterName];
                        if (param == null)
                            throw new ArgumentException($"Parameter '{parameterName}' not found.", nameof(parameterName));
                        return param.Value;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return defaultValue;
        }

        /// <summary>
        /// Returns six values in the order R, G, B, U, V, Y. SetRGBParameterValue writes only the
        /// first five. With no cached map the list is empty, and any lookup failure propagates.
        /// </summary>
        public static List<float> GetRGBParameterValue(string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
                throw new ArgumentNullException(nameof(parameterName), "Parameter name cannot be null or empty.");

            var result = new List<float>();
            try
            {
                if (_effectOfx != null)
                {
                        result.Add((float)GetDoubleParameter(parameterName + "_R"));
                        result.Add((float)GetDoubleParameter(parameterName + "_G"));
                        result.Add((float)GetDoubleParameter(parameterName + "_B"));
                        result.Add((float)GetDoubleParameter(parameterName + "_U"));
                        result.Add((float)GetDoubleParameter(parameterName + "_V"));
                        result.Add((float)GetDoubleParameter(parameterName + "_Y"));
                }
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns the stored curve string and whether it is equivalent to the parameter default;
        /// with no cached map it returns (null, true).
        /// </summary>
        public static (string curveValues, bool isDefault) GetCurveParameterValue(string parameterName)
        {
            if (string.IsNullOrWhiteSpace(parameterName))
                throw new ArgumentNullException(nameof(parameterName), "Parameter name cannot be null or empty.");

            try
            {
                if (_effectOfx != null)
                {
                    OFXStringParameter curveParam = (OFXStringParameter)_effectOfx[parameterName];
                    if (curveParam == null)
                        throw new ArgumentException($"Parameter '{parameterName}' not found.", nameof(parameterName));
                    bool isDefault = AreCurvesEquivalent(curveParam.Default, curveParam.Value);
                    return (curveParam.Value, isDefault);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return (null, true);
        }
        /// <summary>
        /// Both empty counts as equal, and only one empty as different. Two identity curves count
        /// as equal even with different point counts: a two-point and a three-point y = x curve
        /// match. Other curves are compared point by point. If parsing throws, the raw strings are
        /// compared case-insensitively.
        /// </summary>
        private static bool AreCurvesEquivalent(string defaultCurve, string currentCurve)
        {
            // Handle null/empty cases
            if (string.IsNullOrEmpty(defaultCurve) && string.IsNullOrEmpty(currentCurve))
                return true;

            if (string.IsNullOrEmpty(defaultCurve) || string.IsNullOrEmpty(currentCurve))
                return false;

            try
            {
                // Parse both curves
                List<CurvePoint> defaultPoints = ParseCurveString(defaultCurve);
                List<CurvePoint> currentPoints = ParseCurveString(currentCurve);

                // Check if both curves are linear (identity)
                if (IsLinearCurve(defaultPoints) && IsLinearCurve(currentPoints))
                    return true;

                // Compare the actual curve points
                return CompareCurvePoints(defaultPoints, currentPoints);
            }
            catch
            {
                // If parsing fails, fall back to string comparison
                return string.Equals(defaultCurve, currentCurve, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Expects colon-separated fields: a point count, then six invariant-culture numbers per
        /// point (X, Y, left tangent X and Y, right tangent X and Y). Parsing stops at the count or
        /// at the first incomplete group. For example, "2:0:0:0:0:0:0:1:1" has 9 fields and yields
        /// one point. A non-integer count yields an empty list, and a bad number throws
        /// FormatException.
        /// </summary>
        internal static List<CurvePoint> ParseCurveString(string curveString)
        {
            var points = new List<CurvePoint>();

            if (string.IsNullOrEmpty(curveString))
                return points;

            string[] parts = curveString.Split(':');
            if (parts.Length < 1 || !int.TryParse(parts[0], out int pointCount))
                return points;

            for (int i = 0; i < pointCount && (i * 6 + 6) < parts.Length; i++)
            {
                var point = new CurvePoint
                {
                    X = double.Parse(parts[i * 6 + 1], System.Globalization.CultureInfo.InvariantCulture),
                    Y = double.Parse(parts[i * 6 + 2], System.Globalization.CultureInfo.InvariantCulture),
                    LeftTangentX = double.Parse(parts[i * 6 + 3], System.Globalization.CultureInfo.InvariantCulture),
                    LeftTangentY = double.Parse(parts[i * 6 + 4], System.Globalization.CultureInfo.InvariantCulture),
                    RightTangentX = double.Parse(parts[i * 6 + 5], System.Globalization.CultureInfo.InvariantCulture),
                    RightTangentY = double.Parse(parts[i * 6 + 6], System.Globalization.CultureInfo.InvariantCulture)
                };

                points.Add(point);
            }

            return points;
        }

        /// <summary>
        /// Tangents are offsets from the point, not absolute positions; IsBezierSegmentLinear adds
        /// them to X and Y to get control points.
        /// </summary>
        internal struct CurvePoint
        {
            public double X { get; set; }
            public double Y { get; set; }
            public double LeftTangentX { get; set; }
            public double LeftTangentY { get; set; }
            public double RightTangentX { get; set; }
            public double RightTangentY { get; set; }
        }

        /// <summary>
        /// Needs at least two points. After sorting by X, the first X must be 0 and the last 1, and
        /// every Y must equal its X, all within 0.001. Each tangent whose X is non-zero must have a
        /// Y to X ratio of 1. Finally every adjacent segment's control points must lie on the
        /// segment's line.
        /// </summary>
        private static bool IsLinearCurve(List<CurvePoint> points)
        {
            if (points == null || points.Count < 2)
                return false;

            // Sort points by X to ensure proper order
            var sortedPoints = points.OrderBy(p => p.X).ToList();

            // Check if first point is at (0,0) and last point is at (1,1)
            var firstPoint = sortedPoints.First();
            var lastPoint = sortedPoints.Last();

            if (Math.Abs(firstPoint.X - 0.0) > 0.001 || Math.Abs(lastPoint.X - 1.0) > 0.001)
                return false;

            // Check if all points follow the linear equation y = x
            foreach (var point in sortedPoints)
            {
                double expectedY = point.X; // For identity curve: y = x
                if (Math.Abs(point.Y - expectedY) > 0.001)
                    return false;
            }

            // Check if tangents are consistent with linear curve
            // For a linear curve, the tangents should all point in the same direction
            // or be zero (or consistent with y = x direction)
            foreach (var point in sortedPoints)
            {
                // For linear curve y = x, tangent direction should be (1, 1) normalized
                // which means tangent X and Y should be equal (when non-zero)
                if (Math.Abs(point.LeftTangentX) > 0.001 || Math.Abs(point.LeftTangentY) > 0.001)
                {
                    // A tangent with X near zero but a non-zero Y is skipped here and left to the
                    // segment check below.
                    if (Math.Abs(point.LeftTangentX) > 0.001)
                    {
                        double ratio = point.LeftTangentY / point.LeftTangentX;
                        if (Math.Abs(ratio - 1.0) > 0.001) // Should be 1:1 for linear
                            return false;
                    }
                }

                if (Math.Abs(point.RightTangentX) > 0.001 || Math.Abs(point.RightTangentY) > 0.001)
                {
                    if (Math.Abs(point.RightTangentX) > 0.001)
                    {
                        double ratio = point.RightTangentY / point.RightTangentX;
                        if (Math.Abs(ratio - 1.0) > 0.001) // Should be 1:1 for linear
                            return false;
                    }
                }
            }

            // Additional check: interpolate between points to verify linearity
            // Some linear curves might have additional points that should be collinear
            if (sortedPoints.Count > 2)
            {
                // With the first point at (0,0) and the last at (1,1), the interpolated Y is the
                // point's X again, so this repeats the y = x test within the same tolerance.
                for (int i = 1; i < sortedPoints.Count - 1; i++)
                {
                    var currentPoint = sortedPoints[i];

                    // Linear interpolate expected Y based on X using first and last points
                    double expectedY = InterpolateLinear(
                        firstPoint.X, firstPoint.Y,
                        lastPoint.X, lastPoint.Y,
                        currentPoint.X
                    );

                    if (Math.Abs(currentPoint.Y - expectedY) > 0.001)
                        return false;
                }
            }

            // Check if the curve is actually straight by examining Bezier control points
            // For a linear curve, the control points should lie on straight lines
            for (int i = 0; i < sortedPoints.Count - 1; i++)
            {
                var startPoint = sortedPoints[i];
                var endPoint = sortedPoints[i + 1];

                if (!IsBezierSegmentLinear(startPoint, endPoint, 0.001))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The first control point is the start plus its right tangent, and the second is the end
        /// plus its left tangent. Both must lie within tolerance of the infinite line through the
        /// endpoints. For example, start (0,0) with right tangent (0.3,0.3) gives (0.3,0.3), at
        /// distance 0 from y = x. Segments shorter than the tolerance pass.
        /// </summary>
        private static bool IsBezierSegmentLinear(CurvePoint startPoint, CurvePoint endPoint, double tolerance)
        {
            // Calculate control point positions
            double cp1X = startPoint.X + startPoint.RightTangentX;
            double cp1Y = startPoint.Y + startPoint.RightTangentY;
            double cp2X = endPoint.X + endPoint.LeftTangentX;
            double cp2Y = endPoint.Y + endPoint.LeftTangentY;

            // For a linear segment, both control points should lie on the straight line
            // between start and end points

            double segmentLength = Math.Sqrt(
                Math.Pow(endPoint.X - startPoint.X, 2) +
                Math.Pow(endPoint.Y - startPoint.Y, 2)
            );

            if (segmentLength < tolerance) // Very short segment
                return true;

            // Unit vector along the segment
            double unitX = (endPoint.X - startPoint.X) / segmentLength;
            double unitY = (endPoint.Y - startPoint.Y) / segmentLength;

            // Check if control point 1 is on the line
            double cp1DistanceFromLine = DistancePointToLine(cp1X, cp1Y,
                startPoint.X, startPoint.Y,
                endPoint.X, endPoint.Y);

            // Check if control point 2 is on the line
            double cp2DistanceFromLine = DistancePointToLine(cp2X, cp2Y,
                startPoint.X, startPoint.Y,
                endPoint.X, endPoint.Y);

            return cp1DistanceFromLine <= tolerance && cp2DistanceFromLine <= tolerance;
        }

        /// <summary>
        /// Uses the line form Ax + By + C = 0 through the two points. For (0,0) to (1,1), A = 1, B
        /// = -1 and C = 0, so the point (0,1) is |0 - 1| / sqrt(2), about 0.707, away. If the two
        /// points coincide, the distance to the first point is returned.
        /// </summary>
        private static double DistancePointToLine(double px, double py,
                                                double x1, double y1,
                                                double x2, double y2)
        {
            // Distance from point to line using cross product
            double A = y2 - y1;
            double B = x1 - x2;
            double C = x2 * y1 - x1 * y2;

            double denominator = Math.Sqrt(A * A + B * B);
            if (denominator < double.Epsilon)
                return Math.Sqrt(Math.Pow(px - x1, 2) + Math.Pow(py - y1, 2));

            return Math.Abs(A * px + B * py + C) / denominator;
        }

        /// <summary>
        /// For example, the line (0,0) to (1,1) at x = 0.4 gives 0.4. When both X values coincide,
        /// y1 is returned instead of dividing by zero.
        /// </summary>
        private static double InterpolateLinear(double x1, double y1, double x2, double y2, double x)
        {
            if (Math.Abs(x2 - x1) < double.Epsilon)
                return y1; // Avoid division by zero

            return y1 + (y2 - y1) * (x - x1) / (x2 - x1);
        }

        /// <summary>
        /// Compares in list order without sorting, so the same points in a different order count as
        /// different. Counts must match, and all six fields of each pair must agree within 0.001.
        /// </summary>
        private static bool CompareCurvePoints(List<CurvePoint> points1, List<CurvePoint> points2)
        {
            if (points1.Count != points2.Count)
                return false;

            const double tolerance = 0.001;

            for (int i = 0; i < points1.Count; i++)
            {
                var p1 = points1[i];
                var p2 = points2[i];

                // Compare all coordinates with tolerance
                if (Math.Abs(p1.X - p2.X) > tolerance ||
                    Math.Abs(p1.Y - p2.Y) > tolerance ||
                    Math.Abs(p1.LeftTangentX - p2.LeftTangentX) > tolerance ||
                    Math.Abs(p1.LeftTangentY - p2.LeftTangentY) > tolerance ||
                    Math.Abs(p1.RightTangentX - p2.RightTangentX) > tolerance ||
                    Math.Abs(p1.RightTangentY - p2.RightTangentY) > tolerance)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
