/*
 * Action carrying only a Placement, dispatched by ActionQueue to
 * ActionProcessor.RecordTimelineCursorPosition; the lowercase property name becomes its JSON key.
 */
using System.Diagnostics.CodeAnalysis;

namespace Belrinor.Hub.UI
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class RecordTimelineCursorPosition : BaseAction
    {
        public RecordTimelineCursorPosition()
        {
            ActionType = ActionType.RecordTimelineCursorPosition;
        }
        
        public Placement placement { get; set; }
    }
}
