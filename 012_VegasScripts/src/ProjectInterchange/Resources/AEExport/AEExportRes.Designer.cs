namespace ProjectInterchange.Resources.AEExport {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class AEExportRes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal AEExportRes() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("ProjectInterchange.Resources.AEExport.AEExportRes", typeof(AEExportRes).Assembly);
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

        internal static string ErrorNo51Stream {
            get {
                return ResourceManager.GetString("ErrorNo51Stream", resourceCulture);
            }
        }

        internal static string IgnoreLogEventOffline {
            get {
                return ResourceManager.GetString("IgnoreLogEventOffline", resourceCulture);
            }
        }

        internal static string IgnoreLogMediaOffline {
            get {
                return ResourceManager.GetString("IgnoreLogMediaOffline", resourceCulture);
            }
        }
    }
}
