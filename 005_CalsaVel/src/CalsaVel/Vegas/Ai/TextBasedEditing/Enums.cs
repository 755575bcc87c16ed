// The text-based editing states and kinds the models, services and views switch on.
namespace CalsaVel.Vegas.Ai.TextBasedEditing
{
    /// <summary>What is rendered for analysis: the source media, the timeline event, or the whole media.</summary>
    public enum MediaSourceType { MediaFile, TimelineEvent, MediaTotal }

    /// <summary>Analysis state of a transcription event.</summary>
    public enum AnalysisState { NotAnalyzed, Analyzing, Analyzed }
}

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers
{
    /// <summary>Analysis state of a script row; Full and Unanalyzed are what a reload finds stored.</summary>
    public enum AnalyzationState { NotAnalyzed, Analyzing, IsAnalyzed, Full, Unanalyzed }

    /// <summary>Where a row's words are rendered from and stored: the timeline event (menu Tag "0") or its take's media (Tag "1").</summary>
    public enum ScriptEventType { TrackEvent = 0, Media = 1, Take = Media, Event = TrackEvent }

    /// <summary>Kind of an entry in a subtitle word list.</summary>
    public enum SubtitleWordType { Word, Title, Divider }
}

namespace STTClient.Model
{
    /// <summary>State of the connection to the speech service.</summary>
    public enum ConnectionState { Connected, Connecting, Disconnected, Reconnecting }
}
