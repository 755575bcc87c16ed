namespace CalsaVel.Vegas.RenderDialog {
    /// <summary>
    /// Caches/persists state within a Vegas session for dialogs with similar semantics.
    /// </summary>
    public class SessionDialogState {
        public IRenderTemplateItem Template { get; set; }
        public string TargetDirectory { get; set; }
        public string TargetFileNameFormat { get; set; }
    }
}
