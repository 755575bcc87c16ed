// Resource class for RenderOptions.resx: each property reads the string of the same name for the current UI culture.
using System.Globalization;
using System.Resources;

namespace CalsaVel.Vegas.RenderDialog.Localization
{
    public static class RenderOptions
    {
        public static ResourceManager ResourceManager { get; } = new ResourceManager("CalsaVel.Vegas.RenderDialog.Localization.RenderOptions", typeof(RenderOptions).Assembly);
        public static CultureInfo Culture { get; set; }
        public static string UseAutoReframe => ResourceManager.GetString("UseAutoReframe", Culture);
    }
}
