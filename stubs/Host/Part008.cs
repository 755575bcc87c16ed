// Host stand-in (namespace CalsaVel.Vegas): additions for part 008 (colour-grading panel): the
// project's bus tracks with their effects.
using System;
using System.Collections.Generic;

namespace CalsaVel.Vegas
{
    /// <summary>A bus: the video output bus or an audio bus; its effects (Part011) apply to everything routed through it.</summary>
    public partial class BusTrack
    {
        public BusTrack() : this(MediaType.Video) { }
        public BusTrack(MediaType mediaType) { MediaType = mediaType; }
        public MediaType MediaType { get; }
    }

    public partial class Project
    {
        readonly BusTrack masterBus = new BusTrack(MediaType.Audio);
        /// <summary>The project's buses: the video bus first, then the master audio bus.</summary>
        public IList<BusTrack> BusTracks => new[] { VideoBus, masterBus };
    }
}
