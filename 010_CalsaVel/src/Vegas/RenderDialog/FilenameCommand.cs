namespace CalsaVel.Vegas.RenderDialog
{
    /// <summary>The output-file-name tokens %(token=argument); FilenameTokenCatalog holds their keywords.</summary>
    public enum FilenameCommand
    {
        Count,
        Time,
        FrameRate,
        Resolution,
        Height,
        Width,
        PixelAspect,
        FieldOrder,
        VideoBitrate,
        AspectRatio,
        HdrMode,
        TemplateTitle,
        ProjectName,
        AudioMode,
        AudioBitDepth,
        AudioBitrate,
        AudioCodec,
        SampleRate,
    }

    /// <summary>The keyword arguments a token can take.</summary>
    public enum FilenameArgumentKeyword
    {
        Project,
        Padded,
        Kbps,
        Mbps,
        Khz,
        Numerator,
        Denominator,
    }
}
