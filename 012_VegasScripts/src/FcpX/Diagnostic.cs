/*
 * Holds one import or export message with its severity, code, context, suggestion and optional
 * exception, and renders it through localized templates. The constructor fills a missing
 * suggestion from DiagnosticCodeHelper, so the code passed in decides the default advice.
 * GetFormattedMessage builds a single line with a code badge, while ToString picks one of four
 * display templates depending on whether context and suggestion are present.
 */
using System;
using System.Collections.Generic;

namespace VegasScripts.FcpX
{
    /// <summary>
    /// Represents a diagnostic entry (error, warning, or info) with code and user-friendly messaging
    /// </summary>
    public class Diagnostic
    {
        public DiagnosticSeverity Severity { get; set; }
        public string Message { get; set; }
        public string Context { get; set; }
        public string Suggestion { get; set; }
        public Exception Exception { get; set; }
        public DiagnosticCode Code { get; set; }

        public Diagnostic(DiagnosticSeverity severity, string message, string context = null,
                         string suggestion = null, Exception exception = null,
                         DiagnosticCode code = DiagnosticCode.Success)
        {
            Severity = severity;
            Message = message;
            Context = context;
            // A null suggestion falls back to the troubleshooting text for the code; codes without
            // their own steps, Success included, get the generic text.
            Suggestion = suggestion ?? DiagnosticCodeHelper.GetTroubleshootingSteps(code);
            Exception = exception;
            Code = code;
        }

        public string GetFormattedMessage()
        {
            List<string> parts = new List<string>();

            // Add code badge if present
            if (Code != DiagnosticCode.Success)
            {
                // Success is the code without a badge, so a diagnostic built with the default code
                // gets no prefix; any other code adds a prefix such as "[FCPX-0042]".
                parts.Add("[" + DiagnosticCodeHelper.GetCodeString(Code) + "]");
            }

            parts.Add(Message);

            if (!string.IsNullOrEmpty(Context))
            {
                parts.Add(FcpXmlLocalizedText.Import("DiagnosticContext", Context));
            }

            return string.Join(" ", parts);
        }

        public override string ToString()
        {
            // The severity label's resource key is "Severity" plus the enum member name, so each
            // DiagnosticSeverity member needs a matching entry.
            string severityLabel = FcpXmlLocalizedText.Import("Severity" + Severity.ToString());

            // Context and suggestion are tested together first so the fullest template wins; empty
            // strings count as absent.
            if (!string.IsNullOrEmpty(Context) && !string.IsNullOrEmpty(Suggestion))
            {
                return FcpXmlLocalizedText.Import("DiagnosticDisplayContextSuggestion", severityLabel, Message, Context, Suggestion);
            }
            else if (!string.IsNullOrEmpty(Context))
            {
                return FcpXmlLocalizedText.Import("DiagnosticDisplayContext", severityLabel, Message, Context);
            }
            else if (!string.IsNullOrEmpty(Suggestion))
            {
                return FcpXmlLocalizedText.Import("DiagnosticDisplaySuggestion", severityLabel, Message, Suggestion);
            }
            else
            {
                return FcpXmlLocalizedText.Import("DiagnosticDisplay", severityLabel, Message);
            }
        }
    }
}
