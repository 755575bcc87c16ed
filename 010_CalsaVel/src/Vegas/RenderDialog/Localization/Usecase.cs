// Resource class for Usecase.resx: each property reads the string of the same name for the current UI culture.
using System.Globalization;
using System.Resources;

namespace CalsaVel.Vegas.RenderDialog.Localization
{
    /// <summary>
    /// Not the same type as CalsaVel.Vegas.RenderDialog.Usecase; Usecases refers to this class as
    /// Localization.Usecase to keep the two apart.
    /// </summary>
    public static class Usecase
    {
        /// <summary>
        /// The base name has to match the embedded resource's full name, or every GetString call
        /// throws MissingManifestResourceException.
        /// </summary>
        public static ResourceManager ResourceManager { get; } = new ResourceManager("CalsaVel.Vegas.RenderDialog.Localization.Usecase", typeof(Usecase).Assembly);
        /// <summary>
        /// Left null, the strings follow the thread's CurrentUICulture.
        /// </summary>
        public static CultureInfo Culture { get; set; }
        /// <summary>
        /// Each use case has a title key and the same key with "Description" appended, and Usecases
        /// passes both to each Usecase constructor.
        /// </summary>
        public static string Youtube => ResourceManager.GetString("Youtube", Culture);
        public static string YoutubeDescription => ResourceManager.GetString("YoutubeDescription", Culture);
        public static string SocialMedia => ResourceManager.GetString("SocialMedia", Culture);
        public static string SocialMediaDescription => ResourceManager.GetString("SocialMediaDescription", Culture);
        public static string WebStreaming => ResourceManager.GetString("WebStreaming", Culture);
        public static string WebStreamingDescription => ResourceManager.GetString("WebStreamingDescription", Culture);
        public static string VideoVFX => ResourceManager.GetString("VideoVFX", Culture);
        public static string VideoVFXDescription => ResourceManager.GetString("VideoVFXDescription", Culture);
        public static string ImageCompositing => ResourceManager.GetString("ImageCompositing", Culture);
        public static string ImageCompositingDescription => ResourceManager.GetString("ImageCompositingDescription", Culture);
        /// <summary>
        /// The order here does not matter; the displayed order comes from Usecases.Collection.
        /// </summary>
        public static string DVDBluRay => ResourceManager.GetString("DVDBluRay", Culture);
        public static string DVDBluRayDescription => ResourceManager.GetString("DVDBluRayDescription", Culture);
        public static string AudioMix => ResourceManager.GetString("AudioMix", Culture);
        public static string AudioMixDescription => ResourceManager.GetString("AudioMixDescription", Culture);
        public static string Podcast => ResourceManager.GetString("Podcast", Culture);
        public static string PodcastDescription => ResourceManager.GetString("PodcastDescription", Culture);
    }
}
