/*
 * Action carrying title text with an integer start position and duration, which ActionQueue passes
 * to ActionProcessor.Title.
 */
using System.Diagnostics.CodeAnalysis;

namespace Belrinor.Hub.UI
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class TitleAction : BaseAction
    {
        public TitleAction()
        {
            ActionType = ActionType.Title;
        }
        
        public string TitleText { get; set; }
        public int StartPosition { get; set; }
        public int Duration { get; set; }
    }
}
