/*
 * Supplies the property-name strings used as sort keys for render template items. Each key is
 * derived with nameof from IRenderTemplateItem, so renaming a member there changes the key here as
 * well. IsSortDirectionInvertedFor tells which keys sort in the flipped direction.
 */
namespace CalsaVel.Vegas.RenderDialog.Sorting
{
    public static class Property
    {
        public static string Match
        {
            // A dotted path into the PropertyMatch object. Only the first part comes from nameof;
            // the MatchDifferenceValue part is a literal the compiler does not check, so renaming
            // that member would leave this key stale.
            get { return nameof(IRenderTemplateItem.PropertyMatch) + ".MatchDifferenceValue"; }
        }

        public static string Title
        {
            get { return nameof(IRenderTemplateItem.Title); }
        }

        public static string IsFavorite
        {
            get { return nameof(IRenderTemplateItem.IsFavorite); }
        }

        public static string Container
        {
            get { return nameof(IRenderTemplateItem.Container); }
        }

        public static string Codec
        {
            get { return nameof(IRenderTemplateItem.Codec); }
        }

        public static string Type
        {
            get { return nameof(IRenderTemplateItem.Type); }
        }

        public static string Resolution
        {
            get { return nameof(IRenderTemplateItem.Resolution); }
        }

        public static string FrameRate
        {
            get { return nameof(IRenderTemplateItem.FrameRate); }
        }

        public static string Ratio
        {
            get { return nameof(IRenderTemplateItem.Ratio); }
        }

        public static string FieldOrder
        {
            get { return nameof(IRenderTemplateItem.FieldOrder); }
        }

        public static string ColorDepth
        {
            get { return nameof(IRenderTemplateItem.ColorDepth); }
        }

        public static string HDRMode
        {
            get { return nameof(IRenderTemplateItem.HDRMode); }
        }

        public static string PixelAspect
        {
            get { return nameof(IRenderTemplateItem.PixelAspect); }
        }

        public static string Videobps
        {
            get { return nameof(IRenderTemplateItem.Videobps); }
        }

        public static string AudioCodec
        {
            get { return nameof(IRenderTemplateItem.AudioCodec); }
        }

        public static string AudioBitDepth
        {
            get { return nameof(IRenderTemplateItem.AudioBitDepth); }
        }

        public static string Channels
        {
            // Unlike the other keys, this one joins two member names with ';', so the result is
            // two names in one string rather than a single property path.
            get { return nameof(IRenderTemplateItem.Channels) + ";" + nameof(IRenderTemplateItem.IsMultiStreamAudio); }
        }

        public static string SampleRate
        {
            get { return nameof(IRenderTemplateItem.SampleRate); }
        }

        public static string Audiobps
        {
            get { return nameof(IRenderTemplateItem.Audiobps); }
        }

        public static string IsEnabled
        {
            get { return nameof(IRenderTemplateItem.IsEnabled); }
        }

        // Returns true if items with true value come first.
        public static bool IsSortDirectionInvertedFor(string propertyName)
        {
            // Compares by string value, so only the IsFavorite key returns true; every other name,
            // including null, returns false.
            return (propertyName == IsFavorite);
        }
    }
}
