// Resource class for RenderDialog.resx: each property reads the string of the same name for the current UI culture.
using System.Globalization;
using System.Resources;

namespace CalsaVel.Vegas.RenderDialog.Localization
{
    public static class RenderDialog
    {
        /// <summary>
        /// The base name has to match the embedded resource's full name, or every GetString call
        /// throws MissingManifestResourceException.
        /// </summary>
        public static ResourceManager ResourceManager { get; } = new ResourceManager("CalsaVel.Vegas.RenderDialog.Localization.RenderDialog", typeof(RenderDialog).Assembly);
        /// <summary>
        /// Also used by the nested Strings class, so setting it here changes the culture of those
        /// names as well.
        /// </summary>
        public static CultureInfo Culture { get; set; }
        /// <summary>
        /// There are four title strings, one each for the plain, new-track, new-take and prerender
        /// variants, all from the same resource file.
        /// </summary>
        public static string Title => ResourceManager.GetString("Title", Culture);
        public static string TitleToNewTrack => ResourceManager.GetString("TitleToNewTrack", Culture);
        public static string TitleToNewTake => ResourceManager.GetString("TitleToNewTake", Culture);
        public static string TitlePrerender => ResourceManager.GetString("TitlePrerender", Culture);
        public static string SelectButtonText => ResourceManager.GetString("SelectButtonText", Culture);
        public static string RenderButtonText => ResourceManager.GetString("RenderButtonText", Culture);
        public static string VideoTabTitle => ResourceManager.GetString("VideoTabTitle", Culture);
        public static string AudioTabTitle => ResourceManager.GetString("AudioTabTitle", Culture);
        public static string FavoritesTabTitle => ResourceManager.GetString("FavoritesTabTitle", Culture);
        public static string RecentTabTitle => ResourceManager.GetString("RecentTabTitle", Culture);
        public static string UsecaseTabTitle => ResourceManager.GetString("UsecaseTabTitle", Culture);
        /// <summary>
        /// Only text shown in the empty search box; it takes no part in matching.
        /// </summary>
        public static string SearchTabPlaceholder => ResourceManager.GetString("SearchTabPlaceholder", Culture);
        public static string DisabledRendererToolTip => ResourceManager.GetString("DisabledRendererToolTip", Culture);
        /// <summary>
        /// Returned as stored; any format placeholders it holds are left for the caller to fill.
        /// </summary>
        public static string ProjectResolutionFormat => ResourceManager.GetString("ProjectResolutionFormat", Culture);
        /// <summary>
        /// A resource string, not a project name, so it follows Culture like the others.
        /// </summary>
        public static string UntitledProjectName => ResourceManager.GetString("UntitledProjectName", Culture);
        public static string SwapProxyTitle => ResourceManager.GetString("SwapProxyTitle", Culture);

        /// <summary>Names of channel layouts and field orders, for the converters.</summary>
        public static class Strings
        {
            /// <summary>
            /// Each property goes through the outer class's ResourceManager and Culture, so these
            /// names come from the same resource file and follow the same culture setting.
            /// </summary>
            public static string Progressive => RenderDialog.ResourceManager.GetString("Progressive", RenderDialog.Culture);
            public static string UpperFieldFirst => RenderDialog.ResourceManager.GetString("UpperFieldFirst", RenderDialog.Culture);
            public static string LowerFieldFirst => RenderDialog.ResourceManager.GetString("LowerFieldFirst", RenderDialog.Culture);
            public static string Mono => RenderDialog.ResourceManager.GetString("Mono", RenderDialog.Culture);
            public static string Stereo => RenderDialog.ResourceManager.GetString("Stereo", RenderDialog.Culture);
            /// <summary>
            /// Returned as stored, like the layout names beside it; any placeholders in it are left
            /// for the caller to fill.
            /// </summary>
            public static string Channels => RenderDialog.ResourceManager.GetString("Channels", RenderDialog.Culture);
            public static string Multiple => RenderDialog.ResourceManager.GetString("Multiple", RenderDialog.Culture);
            public static string Surround51 => RenderDialog.ResourceManager.GetString("Surround51", RenderDialog.Culture);
            public static string Surround71 => RenderDialog.ResourceManager.GetString("Surround71", RenderDialog.Culture);
        }
    }
}
