namespace ProjectInterchange.Resources.Import {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class ImportRes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal ImportRes() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("ProjectInterchange.Resources.Import.ImportRes", typeof(ImportRes).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        internal static string OpenDlgAllFilesFilter {
            get {
                return ResourceManager.GetString("OpenDlgAllFilesFilter", resourceCulture);
            }
        }

        internal static string OpenDlgFilterTemplate {
            get {
                return ResourceManager.GetString("OpenDlgFilterTemplate", resourceCulture);
            }
        }

        internal static string OpenDlgTitleTemplate {
            get {
                return ResourceManager.GetString("OpenDlgTitleTemplate", resourceCulture);
            }
        }
    }
}
