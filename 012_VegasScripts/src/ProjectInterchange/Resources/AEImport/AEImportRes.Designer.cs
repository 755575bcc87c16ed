namespace ProjectInterchange.Resources.AEImport {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class AEImportRes {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal AEImportRes() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("ProjectInterchange.Resources.AEImport.AEImportRes", typeof(AEImportRes).Assembly);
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

        internal static string ErrorIncorrectMarkerName {
            get {
                return ResourceManager.GetString("ErrorIncorrectMarkerName", resourceCulture);
            }
        }

        internal static string ErrorIncorrectMarkerTime {
            get {
                return ResourceManager.GetString("ErrorIncorrectMarkerTime", resourceCulture);
            }
        }

        internal static string ErrorInvalidProject {
            get {
                return ResourceManager.GetString("ErrorInvalidProject", resourceCulture);
            }
        }

        internal static string ErrorNoFrameRate {
            get {
                return ResourceManager.GetString("ErrorNoFrameRate", resourceCulture);
            }
        }
    }
}
