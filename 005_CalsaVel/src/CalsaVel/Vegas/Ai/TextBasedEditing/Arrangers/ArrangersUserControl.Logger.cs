// The pane's shared log4net logger, which the hub checks write to.
using log4net;

namespace CalsaVel.Vegas.Ai.TextBasedEditing.Arrangers;

public partial class ArrangersUserControl
{
    public static ILog Logger { get; } = LogManager.GetLogger(typeof(ArrangersUserControl));
}
