namespace CalsaVel.Vegas.ColorGradingPanel.Controls
{
    /// <summary>
    /// The panel's texts come from the host's string tables by their full key, e.g.
    /// "ColorGrading.AddColorGrading".
    /// </summary>
    public static class Basics
    {
        public static string LRZ(string id)
        {
            return Vegas.LRZ(id, null);
        }
    }
}
