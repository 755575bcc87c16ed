/*
 * Abstract base of every action; ActionType is the tag the converter reads to pick the concrete
 * class.
 */
using System.Diagnostics.CodeAnalysis;

namespace Belrinor.Hub.UI
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    [SuppressMessage("ReSharper", "IdentifierTypo")]
    public abstract class BaseAction
    {
        public ActionType ActionType { get; set; }

        protected BaseAction() { }
    }
}
