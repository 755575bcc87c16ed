/*
 * Holds twelve getter-only strings, each set by passing a dotted key to ArrangersUserControl.LRZ,
 * grouped as title and text pairs. The initializers run when an instance is constructed, so all
 * twelve lookups happen then and the values stay fixed for that instance's lifetime.
 */
namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers;

public class LocalizedStrings
{
    /// <summary>
    /// This pair's keys put Title or Description before the name; the later pairs end in
    /// ToolTip.Title or ToolTip.Text.
    /// </summary>
    public string TooltipTitleShowPauses { get; } = ArrangersUserControl.LRZ("Tooltip.Title.ShowPauses");
    public string TooltipTextShowPauses { get; } = ArrangersUserControl.LRZ("Tooltip.Description.ShowPauses");
    public string TooltipTitleAutoRipple { get; } = ArrangersUserControl.LRZ("AutoRipple.ToolTip.Title");
    public string TooltipTextAutoRipple { get; } = ArrangersUserControl.LRZ("AutoRipple.ToolTip.Text");
    public string TooltipTitleReset { get; } = ArrangersUserControl.LRZ("Reset.ToolTip.Title");
    public string TooltipTextReset { get; } = ArrangersUserControl.LRZ("Reset.ToolTip.Text");
    public string TooltipTitleWarning { get; } = ArrangersUserControl.LRZ("Warning.ToolTip.Title");
    public string TooltipTextWarning { get; } = ArrangersUserControl.LRZ("Warning.ToolTip.Text");
    /// <summary>
    /// From here on the keys add a Show segment after the feature name.
    /// </summary>
    public string TooltipTitleShowSelectedEvents { get; } = ArrangersUserControl.LRZ("SelectedEvents.Show.ToolTip.Title");
    public string TooltipTextShowSelectedEvents { get; } = ArrangersUserControl.LRZ("SelectedEvents.Show.ToolTip.Text");
    public string TooltipTitleShowFindAndReplace { get; } = ArrangersUserControl.LRZ("FindAndReplace.Show.ToolTip.Title");
    public string TooltipTextShowFindAndReplace { get; } = ArrangersUserControl.LRZ("FindAndReplace.Show.ToolTip.Text");
}
