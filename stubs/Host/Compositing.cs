// Stand-in for the host editor's track compositing and effect dialogs (namespace CalsaVel.Vegas).
namespace CalsaVel.Vegas
{
    public enum CompositeMode { Custom, SrcAlpha, Add, Subtract, Multiply, Cut, Screen, Overlay, HardLight, Dodge, Burn, Darken, Lighten, Difference, DifferenceSquared, Effect, SrcAlpha3D, Unknown }

    public partial class VideoTrack
    {
        public CompositeMode CompositeMode { get; set; } = CompositeMode.SrcAlpha;
        public Effect CompositeModeEffect { get; set; }
    }

    public partial class TrackEvent
    {
        /// <summary>The host opens its effect window; the stand-in only records that it was asked.</summary>
        public bool OpenVideoEffectUI() { VideoEffectUIOpened = true; return true; }
        public bool VideoEffectUIOpened { get; private set; }
    }
}
