/*
 * Enums shared by the action models: placement mode, import progress codes, action kinds,
 * interlacing and clip kinds.
 */
namespace Belrinor.Hub.UI
{
    public enum Placement
    {
        RelativeToCursor,
        Absolute
    }

    /// <summary>
    /// Sent to the page as integers: Started 0, Done 1, Error 2.
    /// </summary>
    public enum ImportProgress
    {
        Started,
        Done,
        Error
    }

    public enum ActionType
    {
        CreateProject,
        ImportClip,
        Title,
        AddToProjectMedia,
        RecordTimelineCursorPosition,
        SetTimelineCursorPosition
    }

    // 0=progressiveScan, 1=lowerFieldFirst, 2=upperFieldFirst
    public enum Interlacing
    {
        ProgressiveScan,
        LowerFieldFirst,
        UpperFieldFirst
    }

    public enum ClipType
    {
        Audio,
        Video,
        StockAudio,
        StockVideo,
        TtsAudio,
        Placeholder
    }
}
