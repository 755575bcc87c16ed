/*
 * Turns DiagnosticCode values into localized user text, advice and an "FCPX-" code string, and
 * sorts codes into errors and warnings by numeric range. Diagnostic calls GetTroubleshootingSteps
 * for its default suggestion and GetCodeString for its message badge. All text comes from
 * FcpXmlLocalizedText resource keys, so each switch only chooses a key.
 */
namespace VegasScripts.FcpX
{
    /// <summary>
    /// Helper class for diagnostic codes and messages
    /// </summary>
    public static class DiagnosticCodeHelper
    {
        /// <summary>
        /// Eleven codes have their own message key; every other code, Success included, shares the
        /// default key.
        /// </summary>
        public static string GetUserFriendlyMessage(DiagnosticCode code)
        {
            switch (code)
            {
                case DiagnosticCode.MediaNotFound:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_713A2D6D2EFE");
                case DiagnosticCode.MediaOffline:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_7405AB0381A6");
                case DiagnosticCode.EffectPluginNotFound:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_4E5F593DF2FA");
                case DiagnosticCode.EffectSimplified:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_27020963F6CA");
                case DiagnosticCode.EffectSkipped:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_616F3194AF28");
                case DiagnosticCode.NestingTooDeep:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_B7E083CC3726");
                case DiagnosticCode.NestingFlattened:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_D0C82CF8DD95");
                case DiagnosticCode.XmlMalformed:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_56434811FACB");
                case DiagnosticCode.FeatureNotSupported:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_C7D843A6D3D5");
                case DiagnosticCode.SimplificationApplied:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_E8EE052081B3");
                case DiagnosticCode.LargeProject:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_042D64F31328");
                default:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_399C7F4CEEAB");
            }
        }

        /// <summary>
        /// Only six codes have specific steps; the rest, such as EffectSkipped, NestingFlattened or
        /// LargeProject, get the generic steps, which is also what a Diagnostic built without an
        /// explicit suggestion receives.
        /// </summary>
        public static string GetTroubleshootingSteps(DiagnosticCode code)
        {
            switch (code)
            {
                case DiagnosticCode.MediaNotFound:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_4E6582B8B281");
                case DiagnosticCode.MediaOffline:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_7CE03D375341");
                case DiagnosticCode.EffectPluginNotFound:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_6727C3DDB2FB");
                case DiagnosticCode.EffectSimplified:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_7E6F41E47F75");
                case DiagnosticCode.NestingTooDeep:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_A600B7A0BD53");
                case DiagnosticCode.XmlMalformed:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_6C66FB846554");
                default:
                    return FcpXmlLocalizedText.Import("Diagnostic_Import_F92B7DA82192");
            }
        }

        public static string GetCodeString(DiagnosticCode code)
        {
            // D4 zero-pads to at least four digits: a value of 42 gives "FCPX-0042", while 12345
            // stays "FCPX-12345".
            return string.Format("FCPX-{0:D4}", (int)code);
        }

        public static bool IsError(DiagnosticCode code)
        {
            int codeValue = (int)code;
            // Errors are values 100 to 599; EffectSkipped is excluded, so it never counts as an
            // error whatever its value.
            return codeValue >= 100 && codeValue < 600 && code != DiagnosticCode.EffectSkipped; // EffectSkipped is warning
        }

        public static bool IsWarning(DiagnosticCode code)
        {
            int codeValue = (int)code;
            // Warnings are values 600 to 899 plus EffectSkipped, so IsError and IsWarning never
            // both hold; a value such as 50 or 950 is neither.
            return (codeValue >= 600 && codeValue < 900) || code == DiagnosticCode.EffectSkipped; // EffectSkipped
        }
    }
}
