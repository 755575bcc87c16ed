// Stand-in for the host editor's transport, markers and regions (namespace CalsaVel.Vegas).
using System.Collections.Generic;
using System.Linq;

namespace CalsaVel.Vegas
{
    public partial class TransportControl
    {
        public Timecode CursorPosition { get; set; } = new Timecode();
        public Timecode SelectionStart { get; set; } = new Timecode();
        public Timecode SelectionLength { get; set; } = new Timecode();
        public bool IsPlaying { get; private set; }
        /// <summary>
        /// Play and Stop only flip IsPlaying in this stub and play nothing back, unlike the host,
        /// which starts and stops playback.
        /// </summary>
        public void Play() => IsPlaying = true;
        public void Stop() => IsPlaying = false;
    }

    public partial class Vegas
    {
        public TransportControl Transport { get; } = new TransportControl();
    }

    public partial class Marker
    {
        public Marker(Timecode position) : this(position, null) { }
        public Marker(Timecode position, string label) { Position = position; Label = label; }
        public Timecode Position { get; set; }
        public string Label { get; set; }
        public int Index { get; internal set; }
        public override string ToString() => $"{Label} @ {Position}";
    }

    public partial class Region : Marker
    {
        public Region(Timecode position) : this(position, new Timecode(), null) { }
        public Region(Timecode position, Timecode length) : this(position, length, null) { }
        public Region(Timecode position, Timecode length, string label) : base(position, label) { Length = length; }
        public Timecode Length { get; set; }
        public Timecode End => Position + Length;
    }

    /// <summary>Markers or regions kept in position order, as the host's ruler keeps them.</summary>
    public partial class MarkerList<T> : OwnedList<T> where T : Marker
    {
        protected override void InsertItem(int index, T item)
        {
            index = this.Count(m => m.Position <= item.Position);
            base.InsertItem(index, item);
            for (int i = 0; i < Count; i++) this[i].Index = i;
        }
    }

    public partial class Markers : MarkerList<Marker> { }
    public partial class Regions : MarkerList<Region> { }

    public partial class Project
    {
        public Markers Markers { get; } = new Markers();
        public Regions Regions { get; } = new Regions();
    }
}
