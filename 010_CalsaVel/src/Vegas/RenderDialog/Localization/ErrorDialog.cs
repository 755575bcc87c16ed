// Resource class for ErrorDialog.resx: each property reads the string of the same name for the current UI culture.
using System.Globalization;
using System.Resources;

namespace CalsaVel.Vegas.RenderDialog.Localization
{
    public static class ErrorDialog
    {
        /// <summary>
        /// The base name has to equal the embedded resource's full name; if it does not, GetString
        /// throws MissingManifestResourceException.
        /// </summary>
        public static ResourceManager ResourceManager { get; } = new ResourceManager("CalsaVel.Vegas.RenderDialog.Localization.ErrorDialog", typeof(ErrorDialog).Assembly);
        /// <summary>
        /// Left null, GetString uses the thread's CurrentUICulture; setting it fixes every string
        /// here to one culture.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// Each nested class pairs a caption with a message, read from keys prefixed with the class
        /// name, e.g. InvalidFolderCaption.
        /// </summary>
        public static class InvalidFolder
        {
            /// <summary>
            /// Read again on each access, so a change to Culture shows on the next read.
            /// </summary>
            public static string Caption => ResourceManager.GetString("InvalidFolderCaption", Culture);
            public static string Message => ResourceManager.GetString("InvalidFolderMessage", Culture);
        }

        public static class DemoRestriction
        {
            public static string Caption => ResourceManager.GetString("DemoRestrictionCaption", Culture);
            public static string Message => ResourceManager.GetString("DemoRestrictionMessage", Culture);
        }

        public static class FileExists
        {
            public static string Caption => ResourceManager.GetString("FileExistsCaption", Culture);
            public static string Message => ResourceManager.GetString("FileExistsMessage", Culture);
        }
    }
}
