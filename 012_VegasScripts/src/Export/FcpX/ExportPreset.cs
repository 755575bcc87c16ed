namespace VegasScripts.Export.FcpX
{
    /// <summary>
    /// FCPXML export preset holding settings for a specific target application and use case.
    /// </summary>
    public class ExportPreset
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public VegasScripts.FcpX.FcpXmlCompatibilityMode Mode { get; set; }
        public string TargetApplication { get; set; }
        public string UseCaseGuidance { get; set; }

        public ExportPreset(string name, string description, VegasScripts.FcpX.FcpXmlCompatibilityMode mode, string targetApp, string useCase)
        {
            Name = name;
            Description = description;
            Mode = mode;
            TargetApplication = targetApp;
            UseCaseGuidance = useCase;
        }
    }
}
