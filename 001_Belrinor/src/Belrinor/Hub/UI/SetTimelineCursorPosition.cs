/*
 * Action pairing a Placement with an integer cursor position, dispatched by ActionQueue to
 * ActionProcessor.SetTimelineCursorPosition; both lowercase names become JSON keys as written.
 */
using System.Diagnostics.CodeAnalysis;

namespace Belrinor.Hub.UI
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class SetTimelineCursorPosition : BaseAction
    {
        public SetTimelineCursorPosition()
        {
            ActionType = ActionType.SetTimelineCursorPosition;
        }

        public Placement placement { get; set; }
        public int cursorPosition { get; set; }
    }
}
