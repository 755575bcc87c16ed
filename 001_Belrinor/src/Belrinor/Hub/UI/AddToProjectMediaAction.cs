/*
 * Action carrying one file path for project media; its constructor sets the ActionType that
 * BaseActionConverter and ActionQueue dispatch on.
 */
using System.Diagnostics.CodeAnalysis;

namespace Belrinor.Hub.UI
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public class AddToProjectMediaAction : BaseAction
    {
        public AddToProjectMediaAction()
        {
            ActionType = ActionType.AddToProjectMedia;
        }
        
        public string FilePath { get; set; }
    }
}
