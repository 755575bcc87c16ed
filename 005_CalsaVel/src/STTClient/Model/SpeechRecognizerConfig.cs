/*
 * Builds read-only recognizer settings from a Vegas instance. HubUrl and ProductKey are fixed
 * strings, and the preferred language is the app culture name.
 */
using CalsaVel.Vegas;

namespace STTClient.Model
{
    public class SpeechRecognizerConfig
    {
        public string HubUrl { get; private set; }
        public string ProductKey { get; private set; }
        public string PreferedLanguage { get; private set; }
        public SpeechRecognizerConfig(Vegas vegas)
        {
            HubUrl = "vegas.GetPreference(TPreferenceStringType.TPT_szSpeechRecognitionURL)";
            ProductKey = "vegas.GetPreference(TPreferenceStringType.TPT_szVEGASHubProductKey)";
            PreferedLanguage = vegas.AppCultureInfo.Name;
        }
    }
}
