/*
 * Action describing a new project: its title, frame size, frame rate, interlacing and audio
 * format, with the frame size and audio format held in small classes that serialize as nested JSON
 * objects.
 */
using System.Diagnostics.CodeAnalysis;

namespace Belrinor.Hub.UI
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class VideoResolution
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
    
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class AudioFormat
    {
        public int SampleRate { get; set; }
        public int BitDepth { get; set; }
        public int Channels { get; set; }
    }
    
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class CreateProjectAction : BaseAction
    {
        public CreateProjectAction()
        {
            ActionType = ActionType.CreateProject;
        }

        public string Title { get; set; }
        public VideoResolution Resolution { get; set; }
        /// <summary>
        /// A decimal keeps a rate such as 29.97 exact through JSON, where a double could not hold
        /// it exactly.
        /// </summary>
        public decimal Framerate { get; set; }
        public Interlacing Interlacing { get; set; }
        public AudioFormat AudioFormat { get; set; }
    }
}
