namespace CalsaVel.Vegas.VegasUtilities.Logger
{
    /// <summary>
    /// The utilities' logging service. Other parts import it with "using static"; they call none
    /// of its members yet.
    /// </summary>
    public static class Service
    {
    }
}
